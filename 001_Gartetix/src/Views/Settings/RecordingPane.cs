/*
 * Builds the Recording pane: a countdown combo box and two desktop-cleanup switches bound to
 * Configuration, then a permissions section with one row each for microphone and camera. While the
 * pane is loaded, a one-second timer re-reads both privacy statuses. It rebuilds the whole pane
 * only when either status differs from the pair captured by the last Build, so access granted in
 * Windows shows up without reopening Settings.
 */
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Gartetix.Views.Settings;

/// Settings → Recording: countdown, desktop cleanup — and the permissions a recording leans on.
/// Microphone and Camera are optional, so they read as "optional" rather than as errors.
public sealed class RecordingPane : SettingsPane
{
    /// <summary>
    /// Created once per pane; it ticks only between Attach and Detach, which the base class runs on
    /// Loaded and Unloaded.
    /// </summary>
    readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };
    (Views.Permissions.PrivacyStatus mic, Views.Permissions.PrivacyStatus cam) _privacy;

    protected override void Attach()
    {
        // Hooked before Start so the first tick already has a handler.
        _poll.Tick += OnPoll;
        _poll.Start();
    }

    protected override void Detach()
    {
        // Stopped before unhooking so no tick runs for a pane that has left the tree.
        _poll.Stop();
        _poll.Tick -= OnPoll;
    }

    void OnPoll(object? sender, EventArgs e)
    {
        // The tuples compare element by element, so a change in either status triggers a rebuild.
        var now = (Views.Permissions.PrivacyAccess.Status(Views.Permissions.PrivacyKind.Microphone),
                   Views.Permissions.PrivacyAccess.Status(Views.Permissions.PrivacyKind.Camera));
        // Render calls Build, which recaptures _privacy, so the next tick compares against the new
        // values rather than rebuilding every second.
        if (now != _privacy) Render();
    }

    protected override UIElement Build()
    {
        // Each item carries its seconds value in Tag; an option of 0 is labelled Off instead of "0
        // seconds".
        var countdown = Ui.HudComboBox(S.Settings_Recording_Countdown);
        foreach (var seconds in Configuration.CountdownOptions)
            countdown.Items.Add(Ui.HudComboBoxItem(seconds == 0 ? S.A11y_Off : S.Settings_Recording_CountdownSeconds(seconds), seconds));
        var shown = Configuration.CountdownShownAs(Configuration.CountdownDuration);
        // If the shown value is not among the options, IndexOf returns -1 and the box shows no
        // selection.
        countdown.SelectedIndex = Array.IndexOf(Configuration.CountdownOptions, shown);
        // The handler is attached only after the initial selection, so setting SelectedIndex above
        // does not write the value back.
        countdown.SelectionChanged += (_, _) =>
        {
            // Only an item whose Tag is an int writes the duration; a cleared selection changes
            // nothing.
            if (countdown.SelectedItem is ComboBoxItem { Tag: int seconds })
                Configuration.CountdownDuration = seconds;
        };

        var recording = Ui.HudSection(null, null,
            Ui.HudRow(DsIcon.Timer, S.Settings_Recording_Countdown, null, countdown, info: S.Settings_Info_Countdown),
            Ui.HudRow(DsIcon.Display, S.Settings_Recording_HideDesktopIcons, null,
                Ui.HudSwitch(S.Settings_Recording_HideDesktopIcons, Configuration.HideDesktopIcons, v => Configuration.HideDesktopIcons = v),
                info: S.Settings_Info_HideDesktopIcons),
            Ui.HudRow(DsIcon.PanelBottom, S.Settings_Recording_HideTaskbar, null,
                Ui.HudSwitch(S.Settings_Recording_HideTaskbar, Configuration.HideMenuBarInRecording, v => Configuration.HideMenuBarInRecording = v),
                info: S.Settings_Info_HideTaskbarInRecordings));

        // Read here so the rows and the poll's comparison baseline come from the same reading.
        _privacy = (Views.Permissions.PrivacyAccess.Status(Views.Permissions.PrivacyKind.Microphone),
                    Views.Permissions.PrivacyAccess.Status(Views.Permissions.PrivacyKind.Camera));

        // These two are never required — say what each unlocks, and let the affirmative state
        // speak too rather than going loud only when broken.
        var permissions = Ui.HudSection(S.Setup_Section_Permissions, null,
            PrivacyRow(Views.Permissions.PrivacyKind.Microphone, _privacy.mic),
            PrivacyRow(Views.Permissions.PrivacyKind.Camera, _privacy.cam));

        return Ui.VStack(24, recording, permissions);
    }

    static UIElement PrivacyRow(Views.Permissions.PrivacyKind kind, Views.Permissions.PrivacyStatus status)
    {
        UIElement control;
        string caption;

        // Allowed shows a check mark, Checking shows a checking caption, and every other status
        // falls through to a button that opens the matching Windows privacy page.
        switch (status)
        {
            case Views.Permissions.PrivacyStatus.Allowed:
                var okPanel = new StackPanel { Orientation = Orientation.Horizontal };
                var check = new Glyph { Icon = DsIcon.Check, Size = 14, StrokeWidth = 2.6, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                // A resource reference rather than a fixed brush lets the check mark follow theme
                // changes.
                check.SetResourceReference(Glyph.ForegroundProperty, "Gartetix.Brush.Hud.Ok");
                okPanel.Children.Add(check);
                okPanel.Children.Add(Ui.HudText(S.Setup_Allowed, "Gartetix.Text.Label", "Gartetix.Brush.Hud.Ok"));
                control = okPanel;
                caption = Views.Permissions.PrivacyAccess.Detail(kind);
                break;
            case Views.Permissions.PrivacyStatus.Checking:
                control = Ui.HudCaption(S.Setup_Checking);
                caption = Views.Permissions.PrivacyAccess.Detail(kind);
                break;
            default:
                control = Ui.HudButton(S.Launcher_Banner_OpenSettings(S.Common_WindowsSettings),
                                       () => Views.Permissions.PrivacyAccess.OpenSettings(kind),
                                       "Gartetix.Hud.Button.Outline");
                // Every status other than Allowed or Checking gets this turned-off caption, not
                // only TurnedOff itself.
                caption = S.Setup_TurnedOff(S.Common_WindowsSettings);
                break;
        }

        // Only exactly TurnedOff gets the warning tint, so other statuses in the default branch
        // show the button without it.
        var row = Ui.HudRow(kind is Views.Permissions.PrivacyKind.Microphone ? DsIcon.Mic : DsIcon.Video,
                            Views.Permissions.PrivacyAccess.Title(kind), caption, control,
                            status == Views.Permissions.PrivacyStatus.TurnedOff ? "Gartetix.Brush.Hud.Warn" : null);
        // The spoken name always includes the Detail text and the spoken status, even when the
        // visible caption is the turned-off text.
        AutomationProperties.SetName(row, S.Setup_A11y_PermissionOptional(Views.Permissions.PrivacyAccess.Title(kind),
                                                                          Views.Permissions.PrivacyAccess.Spoken(status),
                                                                          Views.Permissions.PrivacyAccess.Detail(kind)));
        return row;
    }
}
