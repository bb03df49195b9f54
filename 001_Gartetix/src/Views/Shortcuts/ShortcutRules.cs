using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using Gartetix.Core.Models.Shortcuts;
using Gartetix.Localization;
using Gartetix.Services.Shortcuts;

namespace Gartetix.Views.Shortcuts;

/// <summary>
/// What decides whether a combination of keys is valid, is taken or is not assigned.
/// </summary>
/// <remarks>
/// Whether a combination is free at the system level is asked of Windows one combination
/// at a time, by trying to register it for a moment.
/// </remarks>
public static class ShortcutRules
{
    public enum Problem
    {
        /// <summary>
        /// No problem: the combination can be used.
        /// </summary>
        None,

        /// <summary>
        /// Letter, number or symbol without Ctrl and without Alt.
        /// </summary>
        NeedsModifier,

        /// <summary>
        /// The combination types a character on the current keyboard layout.
        /// </summary>
        TypesCharacter,

        /// <summary>
        /// Already bound to another action of the application.
        /// </summary>
        UsedByGartetix,

        /// <summary>
        /// Already taken by the operating system or another program.
        /// </summary>
        UsedBySystem
    }

    /// <summary>
    /// These are virtual-key codes, used as indexes into the 256-byte key-state array passed to
    /// ToUnicodeEx.
    /// </summary>
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LSHIFT = 0xA0;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RMENU = 0xA5;

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyEx(uint uCode, uint uMapType, nint dwhkl);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
        [Out] StringBuilder pwszBuff, int cchBuff, uint wFlags, nint dwhkl);

    /// <summary>
    /// Whether the combination has a modifier that keeps it away from the text: Ctrl or
    /// Alt.
    /// </summary>
    public static bool HasRequiredModifier(ModifierKeys modifiers) =>
        modifiers.HasFlag(ModifierKeys.Control) || modifiers.HasFlag(ModifierKeys.Alt);

    /// <summary>
    /// Checks a combination for an action against the rules and the other bindings.
    /// </summary>
    public static (Problem Problem, ShortcutBinding Other) Check(ShortcutAction action,
        Key key, ModifierKeys modifiers, IEnumerable<ShortcutBinding> bindings,
        System.Func<Key, ModifierKeys, bool> typesCharacter)
    {
        // The order of checks decides which problem is reported: modifier first, then text, then
        // conflicts with the application's own bindings. UsedBySystem is never produced here.
        if (!HasRequiredModifier(modifiers))
            return (Problem.NeedsModifier, null);

        if (typesCharacter(key, modifiers))
            return (Problem.TypesCharacter, null);

        // Bindings for the same action and disabled bindings do not count as conflicts. Modifiers
        // must match exactly, so Ctrl+K and Ctrl+Shift+K do not collide.
        var other = bindings.FirstOrDefault(b =>
            b.Action != action && b.IsEnabled && b.Key == key && b.Modifiers == modifiers);

        return other is null
            ? (Problem.None, null)
            : (Problem.UsedByGartetix, other);
    }

    /// <summary>
    /// <c>Ctrl+Shift+6</c>, <c>Ctrl+Alt+Left</c>.
    /// </summary>
    public static string Format(Key key, ModifierKeys modifiers)
    {
        var parts = new List<string>();

        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

        // Digit keys are named D0 to D9: the D is dropped.
        var name = ShortcutFormatter.Format(key, ModifierKeys.None);
        // For example, "D6" becomes "6". Names such as "Down" are left whole, because they do not
        // match the two-character pattern.
        parts.Add(name is ['D', var digit] && char.IsDigit(digit) ? name[1..] : name);

        return string.Join("+", parts);
    }

    /// <summary>
    /// <c>Ctrl Shift 6</c>, <c>Ctrl Alt Left</c>.
    /// </summary>
    public static string Spoken(Key key, ModifierKeys modifiers) =>
        Format(key, modifiers).Replace("+", " ");

    public static string Message(Problem problem, string keys, ShortcutBinding other) =>
        problem switch
        {
            Problem.NeedsModifier => S.Settings_Shortcuts_NeedsModifier,
            Problem.TypesCharacter => S.Settings_Shortcuts_TypesCharacter(keys),
            Problem.UsedByGartetix => S.Settings_Shortcuts_InUse(keys,
                other is not null ? ShortcutsPane.ActionTitle(other.Action, other.Title) : string.Empty),
            Problem.UsedBySystem => S.Settings_Shortcuts_UsedBySystem(keys),
            _ => string.Empty
        };

    /// <summary>
    /// Whether the combination is typed as text by the keyboard being used. Ctrl+Alt acts
    /// as AltGr on many layouts, so the keyboard layout decides it.
    /// </summary>
    public static bool TypesCharacter(Key key, ModifierKeys modifiers)
    {
        // The Windows modifier is not asked for: a combination with it never becomes text
        // in the application.
        if (modifiers.HasFlag(ModifierKeys.Windows))
            return false;

        // Only Ctrl+Alt is tested. Without both, Check has already rejected the combination or it
        // cannot act as AltGr.
        if (!modifiers.HasFlag(ModifierKeys.Control) || !modifiers.HasFlag(ModifierKeys.Alt))
            return false;

        var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0)
            return false;

        var state = new byte[256];
        // The high bit 0x80 marks a key as down. Both the generic key and one side are set so that
        // the layout sees Ctrl and Alt held.
        state[VK_CONTROL] = state[VK_LCONTROL] = 0x80;
        state[VK_MENU] = state[VK_RMENU] = 0x80;

        if (modifiers.HasFlag(ModifierKeys.Shift))
            state[VK_SHIFT] = state[VK_LSHIFT] = 0x80;

        var text = new StringBuilder(8);
        var layout = GetKeyboardLayout(0);
        var scanCode = MapVirtualKeyEx(virtualKey, 0, layout);

        // Flag 0x4 keeps ToUnicodeEx from changing the keyboard state, so dead keys are not left
        // pending. A negative return, meaning a dead key, also counts as typing. Control
        // characters do not.
        return ToUnicodeEx(virtualKey, scanCode, state, text, text.Capacity, 0x4, layout) != 0
               && text.Length > 0
               && !char.IsControl(text[0]);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Whether the operating system takes the combination: it is registered for a moment,
    /// and if Windows refuses, something else holds it.
    /// </summary>
    public static bool UsedBySystem(Key key, ModifierKeys modifiers)
    {
        var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0)
            return false;

        uint flags = 0;
        if (modifiers.HasFlag(ModifierKeys.Alt)) flags |= 0x0001;
        if (modifiers.HasFlag(ModifierKeys.Control)) flags |= 0x0002;
        if (modifiers.HasFlag(ModifierKeys.Shift)) flags |= 0x0004;
        if (modifiers.HasFlag(ModifierKeys.Windows)) flags |= 0x0008;

        // The probe uses a fixed id in the application range 0x0000 to 0xBFFF. With a null window
        // the registration belongs to the calling thread, so the id only needs to avoid the
        // thread's own hotkeys.
        const int probe = 0xBFF0;

        const uint noRepeat = 0x4000;

        // Registration can fail for reasons other than the combination being taken, and any
        // failure is reported as used by the system. Only on success is the probe released.
        if (!RegisterHotKey(nint.Zero, probe, flags | noRepeat, virtualKey))
            return true;

        UnregisterHotKey(nint.Zero, probe);
        return false;
    }
}
