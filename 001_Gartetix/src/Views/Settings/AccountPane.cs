using Gartetix.Features.Setup;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.Services.Workspace;
using Gartetix.UI.DesignSystem;
using Gartetix.Windows.AppShell;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Gartetix.Views.Settings;

/// <summary>
/// Account — a profile identity card (mark, email, team). This pane also OWNS the account actions:
/// "Sign Out" and "Switch Account" show an in-card destructive confirmation when recordings are
/// still waiting to upload.
/// </summary>
public sealed class AccountPane : SettingsPane
{
    private Confirm? _confirm;
    private string? _workspaceError;

    // True only while SWITCHING teams (switch workspaces + refresh are awaited in the picker handler).
    private bool _switchingWorkspace;

    protected override void Attach()
    {
        AuthService.Instance.AuthStateChanged += OnAuthChanged;
        WorkspaceTargetStore.Instance.Changed += OnChanged;
        RecordingSessionCenter.Shared.SnapshotChanged += OnSnapshot;
        NetworkStatus.Changed += OnChanged;

        if (AuthService.Instance.IsSignedIn)
        {
            // Fire-and-forget: RefreshWorkspacesAsync catches and logs its own failures, so a
            // discarded task can't surface an unobserved exception.
            _ = RefreshWorkspacesAsync();
        }
    }

    /// <summary>
    /// This mirrors Attach exactly; a handler that is subscribed but never removed would keep this
    /// pane alive and rendering after it has been detached.
    /// </summary>
    protected override void Detach()
    {
        AuthService.Instance.AuthStateChanged -= OnAuthChanged;
        WorkspaceTargetStore.Instance.Changed -= OnChanged;
        RecordingSessionCenter.Shared.SnapshotChanged -= OnSnapshot;
        NetworkStatus.Changed -= OnChanged;
    }

    // Re-render ASYNCHRONOUSLY, so a change notification never re-enters a render in progress.
    private void OnChanged(object? sender, EventArgs e) => RenderLater();

    // A new session (a switched account) has its own workspaces for the picker.
    private void OnAuthChanged(object? sender, EventArgs e)
    {
        RenderLater();
        if (AuthService.Instance.IsSignedIn) _ = RefreshWorkspacesAsync();
    }

    // While recording or uploading, switching/signing-out is disabled, so the card must repaint
    // when that clears.
    private void OnSnapshot(object? sender, RecordingSnapshot e) => RenderLater();

    private async Task RefreshWorkspacesAsync()
    {
        // A failed load is only logged at Debug level; the pane then renders without the picker,
        // since there are no workspaces to list.
        try { await WorkspaceTargetService.ResolveAsync(); }
        catch (Exception ex) { Utilities.Logger.Debug($"[SETTINGS] Workspaces not loaded: {ex.Message}"); }
        // Storing the target raises no event, so the pane draws the loaded list itself.
        RenderLater();
    }

    // A recording in progress, or one already saved and uploading: switching or signing out is disabled.
    private static bool IsBusy => RecordingSessionCenter.Shared.HasLiveRecording || RecordingSessionCenter.Shared.HasActiveUpload;

    protected override UIElement Build()
    {
        var auth = AuthService.Instance;
        var email = auth.UserEmail;
        // The signed-out state gets its own card and none of the account rows or actions.
        if (!auth.IsSignedIn) return SignedOut();

        var lastTarget = WorkspaceTargetStore.Instance.LastTarget;
        // The stored target's team name wins over the auth service's current team, and the meta
        // line is left out when both are empty.
        var workspace = lastTarget?.TeamName ?? auth.CurrentTeam?.Name;

        // IDENTITY HEADER: the accent mark on the left (gap 12), the email at Control weight and the
        // workspace as a meta line.
        var mark = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
            VerticalAlignment = VerticalAlignment.Center,
        };
        mark.SetResourceReference(Border.BackgroundProperty, "Gartetix.Brush.Hud.Primary");
        mark.SetResourceReference(Border.BorderBrushProperty, "Gartetix.Brush.Hud.ContrastEdge");
        mark.BorderThickness = new Thickness(1);
        // Uses the first character of the email, upper-cased invariantly; "?" covers a null or
        // empty email.
        var markGlyph = Ui.Text(string.IsNullOrEmpty(email) ? "?" : email[..1].ToUpperInvariant(),
            "Gartetix.Text.Headline", "Gartetix.Brush.Hud.OnPrimary");
        markGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        markGlyph.VerticalAlignment = VerticalAlignment.Center;
        mark.Child = markGlyph;

        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var emailText = Ui.HudText(email ?? string.Empty, "Gartetix.Text.Control", "Gartetix.Brush.Hud.Fg");
        emailText.FontWeight = FontWeights.SemiBold;
        identity.Children.Add(emailText);
        if (!string.IsNullOrEmpty(workspace))
        {
            // The caption sits 2 units under the email.
            identity.Children.Add(WithTop(Ui.HudCaption(workspace, "Gartetix.Brush.Hud.Muted"), 2));
        }

        var header = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(mark, Dock.Left);
        header.Children.Add(mark);
        header.Children.Add(identity);
        // Null or empty parts are skipped, so the screen-reader name never has a leading or
        // dangling ", ".
        AutomationProperties.SetName(header, string.Join(", ", new[] { email, workspace }.Where(s => !string.IsNullOrEmpty(s))));

        var rows = new List<UIElement> { header };

        // Default workspace picker — only recordable workspaces are listed.
        var workspaces = lastTarget?.Workspaces?.Where(w => w.IsRecordable).ToList() ?? new List<Windows.Core.Models.API.UserWorkspace>();
        if (workspaces.Count > 0)
        {
            var combo = Ui.HudComboBox(S.Settings_Account_DefaultWorkspace);
            combo.Width = 200;
            combo.IsEnabled = NetworkStatus.IsOnline && !_switchingWorkspace;
            foreach (var workspaceItem in workspaces)
            {
                combo.Items.Add(Ui.HudComboBoxItem(workspaceItem.Name, workspaceItem.PublicId));
            }
            var currentId = workspaces.FirstOrDefault(w => w.IsCurrent)?.PublicId ?? lastTarget?.TeamId;
            // Math.Max clamps a -1 from FindIndex to 0, so when the current team isn't among the
            // recordable workspaces, or currentId is null, the picker shows the first workspace
            // instead of no selection.
            combo.SelectedIndex = Math.Max(0, workspaces.FindIndex(w => w.PublicId == currentId));
            combo.SelectionChanged += async (_, _) =>
            {
                // Setting SelectedIndex above fires SelectionChanged too; comparing with currentId
                // turns that first call, and any reselect of the current team, into a no-op.
                if (combo.SelectedItem is not ComboBoxItem { Tag: string id } || id == currentId) return;
                // The flag stays set across both awaits, so a Render during the switch (for
                // example from a Changed event) rebuilds the combo disabled and a second switch
                // can't start.
                _switchingWorkspace = true;
                _workspaceError = null;
                try
                {
                    await WorkspaceTargetService.SwitchWorkspaceAsync(id);
                    await RefreshWorkspacesAsync();
                }
                catch (Exception ex)
                {
                    Utilities.Logger.Warning($"[SETTINGS] Switching the workspace failed: {ex.Message}");
                    // The raw exception message is kept and shown in the error banner below the
                    // picker until the next switch attempt clears it.
                    _workspaceError = ex.Message;
                }
                // The flag is reset after both the success and the failure path, and Render then
                // rebuilds the picker with the refreshed list or the error banner.
                _switchingWorkspace = false;
                Render();
            };

            rows.Add(Ui.HudRow(
                DsIcon.Users,
                S.Settings_Account_DefaultWorkspace,
                S.Settings_Account_DefaultWorkspace_Subtitle,
                combo,
                null,
                S.Settings_Info_DefaultWorkspace));
        }

        if (_workspaceError != null)
        {
            rows.Add(Ui.Padded(Ui.HudBanner(
                BannerKind.Error,
                S.Settings_Account_WorkspaceError,
                _workspaceError), 12));
        }

        var busy = IsBusy;
        // PAIRED ACTIONS: Switch then Sign Out — neither is the primary.
        var online = NetworkStatus.IsOnline;
        var switchButton = Ui.HudButton(S.Settings_Account_SwitchAccount, () => Ask(Confirm.Switch), "Gartetix.Hud.Button.Outline");
        // Switching needs both an idle recorder and the network; Sign Out only needs the idle
        // recorder.
        switchButton.IsEnabled = !busy && online;
        var signOut = Ui.HudButton(S.Settings_Account_SignOut, () => Ask(Confirm.SignOut), "Gartetix.Hud.Button.Outline");
        signOut.IsEnabled = !busy;
        var actions = new StackPanel();
        actions.Children.Add(Ui.HStack(8, switchButton, signOut));
        if (busy)
        {
            actions.Children.Add(WithTop(Ui.HudCaption(S.Settings_Account_Busy, "Gartetix.Brush.Hud.Muted"), 8));
        }
        else if (!online)
        {
            // Switching needs the network and Sign Out doesn't, so only switching is disabled;
            // this caption explains why.
            actions.Children.Add(WithTop(Ui.HudCaption(S.Launcher_BannerOffline_Title, "Gartetix.Brush.Hud.Muted"), 8));
        }

        // The IN-CARD confirmation. The confirm button takes focus once the card is laid out;
        // Cancel stays one click away.
        if (_confirm is { } confirm)
        {
            // The waiting list is read again on each render, so if the uploads drain while the
            // confirmation is open, the banner disappears even though _confirm stays set.
            var waiting = WaitingMessage(email);
            if (waiting != null)
            {
                var switching = confirm == Confirm.Switch;
                var cancel = Ui.HudButton(S.Common_Cancel, () => { _confirm = null; Render(); }, "Gartetix.Hud.Button.Outline");
                cancel.Height = 28;
                var go = Ui.HudButton(switching ? S.Setup_SwitchAccount : S.Settings_Account_SignOut, () => Do(confirm), "Gartetix.Hud.Button.Primary");
                go.Height = 28;
                // IsDefault lets Enter confirm the destructive action, which matches giving it
                // focus.
                go.IsDefault = true;
                actions.Children.Add(WithTop(Ui.HudBanner(
                    BannerKind.Warning,
                    switching ? S.Settings_Account_ConfirmSwitch_Title : S.Settings_Account_ConfirmSignOut_Title,
                    waiting,
                    Ui.HStack(8, cancel, go)), 12));
                // Focus is queued at Input priority because the button isn't in the visual tree
                // yet while Build is still running.
                _ = Dispatcher.BeginInvoke(() => go.Focus(), DispatcherPriority.Input);
            }
        }

        // One card with the identity header and settings rows, the actions below it.
        return Ui.VStack(16, Ui.HudSection(null, null, rows.ToArray()), actions);
    }

    // Sets only the top margin of the element.
    private static FrameworkElement WithTop(FrameworkElement element, double top)
    {
        element.Margin = new Thickness(0, top, 0, 0);
        return element;
    }

    /// <summary>
    /// The signed-out state — what signing in offers, carrying the sign-in button itself.
    /// </summary>
    private static UIElement SignedOut()
    {
        // Width and height share one constant so the well stays a 44x44 square.
        const double size = 44;
        var avatar = new HudWell
        {
            Icon = DsIcon.User,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Ds.SetCornerRadius(avatar, new CornerRadius(12));
        Ds.SetIconSize(avatar, 20);

        var title = Ui.HudText(S.Settings_Account_SignedOut_Title, "Gartetix.Text.Headline",
            "Gartetix.Brush.Hud.Fg");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextAlignment = TextAlignment.Center;
        title.Margin = new Thickness(0, 16, 0, 0);

        var body = Ui.HudText(S.Settings_Account_SignedOut_Message, "Gartetix.Text.Control",
            "Gartetix.Brush.Hud.Muted");
        body.TextAlignment = TextAlignment.Center;
        body.MaxWidth = 340;
        body.Margin = new Thickness(0, 6, 0, 0);

        // false selects plain sign-in, while Do passes true when switching accounts.
        var signIn = Ui.HudButton(S.Common_SignIn, () => Shell.ShowSignIn(false), "Gartetix.Hud.Button.Primary");
        signIn.HorizontalAlignment = HorizontalAlignment.Center;
        signIn.Margin = new Thickness(0, 16, 0, 0);

        var empty = new StackPanel { Margin = new Thickness(24, 40, 24, 40) };
        empty.Children.Add(avatar);
        empty.Children.Add(title);
        empty.Children.Add(body);
        empty.Children.Add(signIn);
        // ONE card around the empty state.
        return Ui.HudSection(null, null, empty);
    }

    // The warning about recordings still waiting to upload, or null when there are none.
    private static string? WaitingMessage(string? email)
    {
        var waiting = PendingRecordingStore.Shared.Waiting();
        if (waiting.Count == 0) return null;
        return string.IsNullOrEmpty(email)
            ? S.Settings_Account_Waiting(waiting.Count)
            : S.Settings_Account_WaitingAs(waiting.Count, waiting.Count, email);
    }

    private void Ask(Confirm confirm)
    {
        // With nothing waiting to upload, the action runs at once and no confirmation is shown.
        if (WaitingMessage(AuthService.Instance.UserEmail) == null) { Do(confirm); return; }
        _confirm = confirm;
        Render();
    }

    private void Do(Confirm confirm)
    {
        // _confirm is cleared before the action so the following Render no longer shows the
        // banner, whichever action ran.
        _confirm = null;
        if (confirm == Confirm.Switch) Shell.ShowSignIn(true);
        else AuthService.Instance.SignOut();
        Render();
    }

    private enum Confirm { Switch, SignOut }
}
