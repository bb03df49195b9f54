/*
 * Turns a key and its modifiers into readable text such as "Ctrl + Alt + Shift + P", and tells
 * which keys are only modifiers and so cannot serve as a shortcut's main key.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Gartetix.Localization;

namespace Gartetix.Services.Shortcuts
{
    public static class ShortcutFormatter
    {
        public static string Format(Key key, ModifierKeys modifiers)
        {
            // Key.None marks an unbound shortcut, so the localized not-set text is shown even if
            // modifier flags are present.
            if (key == Key.None)
            {
                return S.Shortcuts_NotSet;
            }

            // Modifiers always appear in the order Ctrl, Alt, Shift, Win, whatever order the flags
            // were combined in.
            var parts = new List<string>();
            if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            parts.Add(KeyLabel(key));
            return string.Join(" + ", parts);
        }

        public static bool IsModifierOnly(Key key)
        {
            // WPF reports Key.System for a key pressed together with Alt, and the IME and dead-key
            // values stand for keys still being composed, so none of these is usable as a main
            // key.
            return key is Key.LeftCtrl or Key.RightCtrl
                or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift
                or Key.LWin or Key.RWin
                or Key.ImeProcessed or Key.System
                or Key.DeadCharProcessed;
        }

        private static string KeyLabel(Key key)
        {
            // Keys not listed fall back to the enum name, so Key.D5 shows as "D5".
            return key switch
            {
                Key.Enter => "Enter",
                Key.Escape => "Esc",
                Key.Space => "Space",
                Key.Back => "Backspace",
                Key.Delete => "Delete",
                Key.OemPlus => "+",
                Key.OemMinus => "-",
                Key.OemComma => ",",
                Key.OemPeriod => ".",
                _ => key.ToString()
            };
        }
    }
}
