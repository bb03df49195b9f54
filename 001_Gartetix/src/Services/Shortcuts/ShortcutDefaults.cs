/*
 * Holds the built-in global shortcut set and turns persisted bindings into a complete, editable
 * list. All is one shared list of six bindings, each using Ctrl+Alt+Shift with a single key.
 * CreateDefaults and MergeWithDefaults clone or rebuild every entry, so the shared instances are
 * never handed out. When merging, saved data decides only whether a binding is enabled and which
 * keys it uses. The set of actions, their order and their texts always come from All.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Gartetix.Core.Models.Shortcuts;

namespace Gartetix.Services.Shortcuts
{
    public static class ShortcutDefaults
    {
        /// <summary>
        /// The order here is the order MergeWithDefaults returns, and the actions listed here are
        /// the only ones it returns, so a new action must be added here to survive merging.
        /// </summary>
        public static IReadOnlyList<ShortcutBinding> All { get; } = new List<ShortcutBinding>
        {
            new ShortcutBinding
            {
                Action = ShortcutAction.PauseResumeRecording,
                Title = "Pause / Resume recording",
                Description = "Toggle the active recording between paused and recording.",
                Key = Key.P,
                Modifiers = ModifierKeys.Shift | ModifierKeys.Control | ModifierKeys.Alt
            },
            new ShortcutBinding
            {
                Action = ShortcutAction.RestartRecording,
                Title = "Restart recording",
                Description = "Discard the current take and start a fresh recording.",
                Key = Key.R,
                Modifiers = ModifierKeys.Shift | ModifierKeys.Control | ModifierKeys.Alt
            },
            new ShortcutBinding
            {
                Action = ShortcutAction.CancelRecording,
                Title = "Cancel recording",
                Description = "Cancel the current recording session.",
                Key = Key.X,
                Modifiers = ModifierKeys.Shift | ModifierKeys.Control | ModifierKeys.Alt
            },
            new ShortcutBinding
            {
                Action = ShortcutAction.CompleteRecording,
                Title = "Complete recording",
                Description = "Finish recording and start processing/uploading it.",
                Key = Key.Enter,
                Modifiers = ModifierKeys.Shift | ModifierKeys.Control | ModifierKeys.Alt
            },
            new ShortcutBinding
            {
                Action = ShortcutAction.ToggleSpeakerNotes,
                Title = "Show / hide speaker notes",
                Description = "Toggle the floating notes window.",
                Key = Key.N,
                Modifiers = ModifierKeys.Shift | ModifierKeys.Control | ModifierKeys.Alt
            },
            new ShortcutBinding
            {
                Action = ShortcutAction.ToggleRecordingControls,
                Title = "Show / hide recording controls",
                Description = "Toggle the floating recording controls during a recording.",
                Key = Key.C,
                Modifiers = ModifierKeys.Shift | ModifierKeys.Control | ModifierKeys.Alt
            }
        };

        public static List<ShortcutBinding> CreateDefaults()
        {
            // Each entry is cloned so that edits on the returned list, such as rebinding a key in
            // settings, do not change All.
            return All.Select(s => s.Clone()).ToList();
        }

        /// <summary>
        /// Merge persisted (possibly partial) bindings with the known defaults, so actions
        /// added in later versions still get their built-in combination.
        /// </summary>
        public static List<ShortcutBinding> MergeWithDefaults(IEnumerable<ShortcutBinding>? saved)
        {
            // Saved entries whose Action is not a defined enum value are dropped, and for a
            // duplicated action only the first saved entry is kept. A null input yields an empty
            // map, so every action falls back to its default.
            var savedByAction = saved?
                .Where(s => System.Enum.IsDefined(typeof(ShortcutAction), s.Action))
                .GroupBy(s => s.Action)
                .ToDictionary(g => g.Key, g => g.First())
                ?? new Dictionary<ShortcutAction, ShortcutBinding>();

            // Example: if saved holds only CancelRecording bound to Ctrl+Q, the result still has
            // all six entries in All's order. Cancel uses Ctrl+Q with its saved enabled flag, and
            // the other five are clones of the defaults.
            return All.Select(defaultBinding =>
            {
                if (!savedByAction.TryGetValue(defaultBinding.Action, out var persisted))
                {
                    return defaultBinding.Clone();
                }
                // Title and Description come from the defaults rather than the saved copy, so text
                // changes in All reach users with older settings.
                return new ShortcutBinding
                {
                    Action = defaultBinding.Action,
                    Title = defaultBinding.Title,
                    Description = defaultBinding.Description,
                    IsEnabled = persisted.IsEnabled,
                    Key = persisted.Key,
                    Modifiers = persisted.Modifiers
                };
            }).ToList();
        }
    }
}
