using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Gartetix.Core.Models.Shortcuts;
using Gartetix.Infrastructure;
using Gartetix.Localization;
using Gartetix.Services.Shortcuts;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Settings;

namespace Gartetix.Views.Shortcuts;

/// <summary>
/// One row per editable action: a well, the label, where to record, and a field that
/// turns red when the last try was refused.
/// </summary>
public sealed class ShortcutsPane : SettingsPane
{
    // Kept on the pane, not rebuilt from settings: a refusal in the middle of listening
    // keeps every other row intact while it appears.
    private List<ShortcutBinding> _bindings = Configuration.Shortcuts;
    private readonly Dictionary<ShortcutAction, string> _errors = new();
    private ShortcutAction? _listening;
    private Window? _window;

    protected override void Attach()
    {
        // The window is captured once, so Detach unsubscribes from the same instance it subscribed
        // to.
        _window = Window.GetWindow(this);
        if (_window != null)
        {
            _window.PreviewKeyDown += OnKey;
            _window.Deactivated += OnDeactivated;
        }
    }

    protected override void Detach()
    {
        // Passes false so no render happens while the pane is being detached; live shortcuts are
        // still resumed.
        StopListening(false);
        if (_window != null)
        {
            _window.PreviewKeyDown -= OnKey;
            _window.Deactivated -= OnDeactivated;
        }
    }

    // Leaving the window while listening must not leave the shortcuts suspended.
    private void OnDeactivated(object? sender, EventArgs e) => StopListening();

    // Same activation targets, so the pane names exactly what pressing each one does in a
    // recording — not what the action is called internally.
    public static string ActionTitle(ShortcutAction action, string fallback) => action switch
    {
        ShortcutAction.PauseResumeRecording => S.Shortcuts_Action_PauseResume,
        ShortcutAction.RestartRecording => S.Shortcuts_Action_Restart,
        ShortcutAction.CancelRecording => S.Shortcuts_Action_Delete,
        ShortcutAction.CompleteRecording => S.Bar_StopAndUpload,
        ShortcutAction.ToggleSpeakerNotes => S.Shortcuts_Action_Notes,
        ShortcutAction.ToggleRecordingControls => S.Shortcuts_Action_Bar,
        _ => fallback
    };

    // Where pressing it does something, shown as a caption under the title.
    private static string? ActionHelp(ShortcutAction action) => action switch
    {
        ShortcutAction.PauseResumeRecording => S.Shortcuts_Help_PauseResume,
        ShortcutAction.RestartRecording => S.Shortcuts_Help_Restart,
        ShortcutAction.CancelRecording => S.Shortcuts_Help_Delete,
        ShortcutAction.CompleteRecording => S.Shortcuts_Help_Complete,
        ShortcutAction.ToggleSpeakerNotes => S.Shortcuts_Help_Notes,
        ShortcutAction.ToggleRecordingControls => S.Shortcuts_Help_Bar,
        _ => null
    };

    // The icon in the row's well, before the name.
    private static DsIcon ActionIcon(ShortcutAction action) => action switch
    {
        ShortcutAction.PauseResumeRecording => DsIcon.Pause,
        ShortcutAction.RestartRecording => DsIcon.Restart,
        ShortcutAction.CancelRecording => DsIcon.Trash,
        ShortcutAction.CompleteRecording => DsIcon.Upload,
        ShortcutAction.ToggleSpeakerNotes => DsIcon.Notes,
        ShortcutAction.ToggleRecordingControls => DsIcon.EyeOff,
        _ => DsIcon.Keyboard
    };

    /// <summary>
    /// A binding counts only when enabled and holding a real key; either alone shows as not set.
    /// </summary>
    private static bool IsSet(ShortcutBinding b) => b.IsEnabled && b.Key != Key.None;

    protected override UIElement Build()
    {
        // Each render rebuilds every row from _bindings and _errors, so those two fields are the
        // whole state of the view.
        var rows = _bindings.Select(Row).ToArray<UIElement>();

        var restore = Ui.HudButton(S.Settings_Shortcuts_RestoreDefaults, Restore,
            "Gartetix.Hud.Button.Outline", DsIcon.Restart);
        restore.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.VStack(16, Ui.HudSection(null, S.Settings_Shortcuts_Footer, rows), restore);
    }

    private UIElement Row(ShortcutBinding binding)
    {
        var action = binding.Action;
        var title = ActionTitle(action, binding.Title);

        // Title and caption stay readable when the window narrows; the field is pinned to
        // the right so the key always shows.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var label = Ui.HudText(title, "Gartetix.Text.Label", "Gartetix.Brush.Hud.Fg");
        text.Children.Add(label);

        var help = ActionHelp(action);
        if (!string.IsNullOrEmpty(help))
        {
            var caption = Ui.HudCaption(help, "Gartetix.Brush.Hud.Muted");
            caption.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(caption);
        }

        // An error is the caption under the label; the field's border turns red too.
        if (_errors.TryGetValue(action, out var problem))
        {
            var caption = Ui.HudCaption(problem, "Gartetix.Brush.Hud.Danger");
            caption.Margin = new Thickness(0, 2, 0, 0);
            // Named separately so screen readers announce it as an error, not as plain caption
            // text.
            AutomationProperties.SetName(caption, S.Settings_Shortcuts_A11y_Error(problem));
            text.Children.Add(caption);
        }

        // At most one row listens at a time, since _listening holds a single action.
        var listening = _listening == action;

        // Listening reads as prose, not as a key that can be clicked again.
        UIElement body = listening
            ? Ui.HudText(S.Settings_Shortcuts_Typing, "Gartetix.Text.Control", "Gartetix.Brush.Hud.SelFg")
            : IsSet(binding)
                ? new Kbd { Text = ShortcutRules.Format(binding.Key, binding.Modifiers) }
                : Ui.HudText(S.Shortcuts_NotSet, "Gartetix.Text.Control", "Gartetix.Brush.Hud.Muted");

        // The field is an outline button.
        var field = new Button
        {
            Style = Ui.Find("Gartetix.Hud.Button.Outline"),
            Content = body,
            MinWidth = 120,
            Padding = new Thickness(6, 0, 10, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };

        if (listening)
        {
            field.SetResourceReference(Control.BackgroundProperty, "Gartetix.Brush.Hud.SelBg");
            field.SetResourceReference(Control.BorderBrushProperty, "Gartetix.Brush.Hud.SelRing");
        }
        else if (problem != null)
            field.SetResourceReference(Control.BorderBrushProperty, "Gartetix.Brush.Hud.Danger");

        // The name stays constant while the status below changes, so the field is announced by
        // action and read out by current key.
        AutomationProperties.SetName(field, S.Settings_Shortcuts_A11y_Field(title));
        AutomationProperties.SetHelpText(field, listening
            ? S.Settings_Shortcuts_A11y_EscCancels
            : S.Settings_Shortcuts_A11y_Records);
        AutomationProperties.SetItemStatus(field, listening
            ? S.Settings_Shortcuts_A11y_Typing
            : IsSet(binding) ? ShortcutRules.Spoken(binding.Key, binding.Modifiers) : S.Shortcuts_NotSet);

        // Clicking the listening row again cancels; clicking any other row moves listening there.
        field.Click += (_, _) =>
        {
            if (_listening == action) StopListening();
            else StartListening(action);
        };

        // Deferred to Input priority so focus moves only after the rebuilt row is in the tree;
        // focusing during Build would target an element not yet attached.
        if (listening)
            Dispatcher.BeginInvoke(new Func<bool>(() => field.Focus()), DispatcherPriority.Input);

        var clear = Ui.HudButton(S.Settings_Shortcuts_Clear, () =>
        {
            _errors.Remove(action);
            // Saved as disabled with no key, so IsSet is false and the row shows "not set".
            Save(action, Key.None, ModifierKeys.None, false);
        }, "Gartetix.Hud.Button.Ghost");
        // Nothing to clear when the action is disabled or has no key.
        clear.IsEnabled = IsSet(binding);
        AutomationProperties.SetName(clear, S.Settings_Shortcuts_A11y_Clear(title));

        var controls = Ui.HStack(8, field, clear);

        // The well fixes the indent, so every title starts at the same place and the
        // accessories line up at the right.
        var inner = new DockPanel();
        var well = new HudWell
        {
            Icon = ActionIcon(action),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(well, Dock.Left);
        inner.Children.Add(well);
        inner.Children.Add(text);

        return Ui.HudRowChrome(new AccessoryRow(label, inner, controls)
        {
            Spacing = 12,
            StackedIndent = Ui.HudTextIndent,
            TitleIndent = Ui.HudTextIndent
        });
    }

    // ------------------------------------------------------------------
    // Recorder
    // ------------------------------------------------------------------

    private static ShortcutManager? Manager => AppServices.TryGetService<ShortcutManager>();

    private void StartListening(ShortcutAction action)
    {
        // Fresh attempt: re-opening a row that had an error retries instead of showing
        // the old refusal.
        _errors.Remove(action);
        _listening = action;
        // Suspends the live shortcuts while the keys feed the recorder, then shows the row.
        Manager?.SetSuspended(true);
        Render();
    }

    private void StopListening(bool render = true)
    {
        // Repeated calls from Detach, Deactivated and Restore must not resume the manager twice or
        // render a pane that is going away.
        if (_listening is null) return;

        _listening = null;
        Manager?.SetSuspended(false);
        if (render) Render();
    }

    // The recorder: canceled by Esc, it ignores modifiers pressed alone and waits for the
    // key that completes the combination. Every rule is ShortcutRules, so a key this panel
    // accepts is one the manager will run.
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Only runs while a row is listening; otherwise keys reach the window untouched.
        if (_listening is not { } action) return;

        // Alt combinations arrive as Key.System with the real key in SystemKey; keys taken
        // by an input method arrive as ImeProcessed with the real key in ImeProcessedKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.ImeProcessed) key = e.ImeProcessedKey;

        // Marked handled before any checks so the key never reaches the focused button or the
        // window, including Esc and modifiers pressed alone.
        e.Handled = true;

        if (key == Key.Escape)
        {
            StopListening();
            return;
        }

        // Returns with the recorder still open, so pressing Ctrl and then a letter records one
        // combination.
        if (ShortcutFormatter.IsModifierOnly(key))
            return;

        var modifiers = Keyboard.Modifiers;

        // The Windows key is not part of Keyboard.Modifiers; read it from the keys themselves.
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
            modifiers |= ModifierKeys.Windows;

        var keys = ShortcutRules.Format(key, modifiers);

        var (problem, holder) = ShortcutRules.Check(action, key, modifiers, _bindings, ShortcutRules.TypesCharacter);

        // A key that needs a modifier keeps the recorder open so a combination can follow.
        if (problem == ShortcutRules.Problem.NeedsModifier)
        {
            // No StopListening here: the row keeps listening and shows the hint until a modifier
            // combination arrives or Esc cancels.
            _errors[action] = ShortcutRules.Message(problem, keys, holder);
            Render();
            return;
        }

        // A combination the system takes for itself is refused too.
        if (problem == ShortcutRules.Problem.None && ShortcutRules.UsedBySystem(key, modifiers))
            problem = ShortcutRules.Problem.UsedBySystem;

        // Listening ends before the result is applied, so Save and the error path each render
        // once, with live shortcuts already resumed.
        StopListening(render: false);

        if (problem != ShortcutRules.Problem.None)
        {
            _errors[action] = ShortcutRules.Message(problem, keys, holder);
            Render();
            return;
        }

        // A stale refusal from an earlier try must not stay beside a key that was accepted.
        _errors.Remove(action);
        Save(action, key, modifiers, enabled: true);

        // Announced once, from the pane — the field keeps the key's own form.
        Announce(S.Settings_Shortcuts_A11y_SetTo(ActionTitle(action, string.Empty), ShortcutRules.Spoken(key, modifiers)));
    }

    private void Save(ShortcutAction action, Key key, ModifierKeys modifiers, bool enabled)
    {
        // An action with no binding in the list is ignored rather than added.
        var binding = _bindings.FirstOrDefault(b => b.Action == action);
        if (binding == null) return;

        binding.Key = key;
        binding.Modifiers = modifiers;
        binding.IsEnabled = enabled;

        // Re-read after saving so the pane shows what the settings hold.
        Configuration.Shortcuts = _bindings;
        _bindings = Configuration.Shortcuts;
        Render();
    }

    private void Restore()
    {
        // Without render, since the pane renders once after the defaults are loaded.
        StopListening(render: false);
        // Old refusals belong to the previous bindings and would point at keys that are now gone.
        _errors.Clear();
        Configuration.Shortcuts = ShortcutDefaults.CreateDefaults();
        _bindings = Configuration.Shortcuts;
        Render();

        // Shown after the render so the toast appears over the restored rows.
        DsToasts.Show(S.Settings_Shortcuts_Restored, null, BannerKind.Success);
    }

    // ------------------------------------------------------------------
    // Narrator
    // ------------------------------------------------------------------

    // Raised by the pane itself: a button that merely takes focus is read out of context.
    private void Announce(string text)
    {
        try
        {
            // Falls back to creating a peer when none exists yet, since the notification needs one
            // to be raised from.
            var peer = UIElementAutomationPeer.FromElement(this)
                       ?? UIElementAutomationPeer.CreatePeerForElement(this);
            // ImportantMostRecent drops older queued notices with the same activity id, so quick
            // successive changes read only the latest.
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.ImportantMostRecent,
                text, "GartetixShortcut");
        }
        catch (Exception ex)
        {
            // A failed announcement is logged and ignored; the binding has already been saved.
            Logger.Debug($"[SHORTCUTS] Narrator notification failed: {ex.Message}");
        }
    }
}
