/*
 * Shows where recordings go as a ghost button reading "Team › Project" and lets the user switch
 * workspace from a drop-down menu. A cached target is drawn at once; when the control loads, it
 * subscribes to store and sign-in changes and resolves a fresh target. Render rebuilds the whole
 * content from the shared _snapshot and _loading fields. OpenMenu, PickAsync and RefreshAsync
 * change those fields and then call Render again. Unloading unsubscribes and cancels any refresh
 * still running.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.Services.Workspace;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Workspace;

namespace Gartetix.Views.Launcher;

/// <summary>
/// Shows the team and project that recordings go to. Clicking it opens a menu to switch workspace.
/// </summary>
public sealed class LauncherWorkspaceLabel : ContentControl
{
    /// <summary>
    /// The last resolved target, seeded from the store's cached LastTarget so the label has text
    /// before the first refresh finishes.
    /// </summary>
    private WorkspaceTargetSnapshot? _snapshot;
    /// <summary>
    /// The refresh in flight; each new refresh cancels the one before, so only the latest result is
    /// drawn.
    /// </summary>
    private CancellationTokenSource? _refresh;
    /// <summary>
    /// _attached stops a second Loaded from subscribing twice; _loading means no resolve has
    /// finished yet.
    /// </summary>
    private bool _attached, _loading = true;
    private Button? _button;

    public LauncherWorkspaceLabel()
    {
        Focusable = false;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        _snapshot = WorkspaceTargetStore.Instance.LastTarget;
        // The loading state is shown only when there is no cached target.
        _loading = _snapshot is null;
        Render();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    /// <summary>
    /// Empty when there is no team name; otherwise the team alone or "Team › Project". For example,
    /// team "Design" with a blank project gives "Design".
    /// </summary>
    private static string Value(WorkspaceTargetSnapshot? s) => s is null || string.IsNullOrWhiteSpace(s.TeamName)
        ? string.Empty : string.IsNullOrWhiteSpace(s.ProjectName) ? s.TeamName : s.TeamName + " › " + s.ProjectName;

    /// <summary>
    /// The error view appears only once loading is over and there is neither a label nor any
    /// workspace to pick.
    /// </summary>
    private bool Failed => !_loading && string.IsNullOrEmpty(Value(_snapshot)) && (_snapshot?.Workspaces.Count ?? 0) == 0;

    private void Render()
    {
        var value = Value(_snapshot);
        if (Failed)
        {
            var error = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
            error.Children.Add(Text(S.Launcher_RecordTo, 11, "Gartetix.Brush.Hud.Muted"));
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Text(S.Launcher_WorkspacesFailed, 13, "Gartetix.Brush.Hud.Muted"));
            var retry = LinkButton(S.Common_TryAgain);
            retry.Margin = new Thickness(6, 0, 0, 0);
            // _loading is set before Render so the loading text replaces the error while the retry
            // runs.
            retry.Click += (_, _) => { _loading = true; Render(); _ = RefreshAsync(); };
            row.Children.Add(retry);
            error.Children.Add(row);
            Content = error;
            // With no button, OpenMenu returns at once, so no menu can open over the error view.
            _button = null;
            return;
        }

        var stack = new StackPanel();
        stack.Children.Add(Text(S.Launcher_RecordTo, 11, "Gartetix.Brush.Hud.Muted"));
        var row2 = new StackPanel { Orientation = Orientation.Horizontal };
        var title = Text(string.IsNullOrEmpty(value) ? S.Launcher_WorkspacesLoading : value, 13,
            string.IsNullOrEmpty(value) ? "Gartetix.Brush.Hud.Muted" : "Gartetix.Brush.Hud.Fg");
        title.FontWeight = string.IsNullOrEmpty(value) ? FontWeights.Normal : FontWeights.SemiBold;
        title.MaxWidth = 220;
        row2.Children.Add(title);
        var chevron = new Glyph { Icon = DsIcon.ChevronDown, Size = 14, StrokeWidth = 2, Margin = new Thickness(4, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        chevron.SetResourceReference(Glyph.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
        row2.Children.Add(chevron);
        stack.Children.Add(row2);
        var button = new Button { Content = stack, HorizontalContentAlignment = HorizontalAlignment.Left, Tag = "workspace" };
        button.SetResourceReference(StyleProperty, "Gartetix.Hud.Button.Ghost");
        // A NaN height lets the button size itself to its two text lines instead of a fixed height
        // from the style.
        button.Height = double.NaN; button.Padding = new Thickness(8, 5, 8, 5);
        // The tooltip is the label plus the notice on a second line; it is left out when both are
        // empty.
        button.ToolTip = string.IsNullOrWhiteSpace(_snapshot?.NoticeMessage)
            ? string.IsNullOrEmpty(value) ? null : value : value + "\n" + _snapshot.NoticeMessage;
        AutomationProperties.SetName(button, S.Launcher_RecordTo);
        AutomationProperties.SetItemStatus(button, value);
        AutomationProperties.SetHelpText(button, S.A11y_OpensMenu);
        button.Click += (_, _) => OpenMenu();
        _button = button;
        Content = button;
    }

    private void OpenMenu()
    {
        if (_button is null) return;
        var menu = LauncherMenus.New();
        if (_snapshot is null || _snapshot.Workspaces.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = _loading ? S.Launcher_WorkspacesLoading : S.Launcher_WorkspacesFailed, IsEnabled = false });
        }
        else foreach (var workspace in _snapshot.Workspaces)
        {
            // Team ids are compared ignoring case to find the checked entry.
            var current = string.Equals(workspace.PublicId, _snapshot.TeamId, StringComparison.OrdinalIgnoreCase);
            var item = new MenuItem { Header = string.IsNullOrWhiteSpace(workspace.Name) ? workspace.PublicId : workspace.Name, IsChecked = current };
            if (!workspace.IsRecordable)
            {
                item.IsEnabled = false;
                item.ToolTip = S.Launcher_WorkspaceDisabledTooltip;
                ToolTipService.SetShowOnDisabled(item, true);
            }
            else
            {
                // Only recordable workspaces get a click handler; the rest stay disabled but still
                // show their tooltip.
                item.Click += async (_, _) => await PickAsync(workspace, current);
            }
            menu.Items.Add(item);
        }
        LauncherMenus.Open(menu, _button, 260);
    }

    private async Task PickAsync(Gartetix.Windows.Core.Models.API.UserWorkspace workspace, bool isCurrent)
    {
        // Re-picking the current workspace does nothing unless the store holds a pending HandOff.
        if (isCurrent && WorkspaceTargetStore.Instance.HandOff is null) return;
        try
        {
            await WorkspaceTargetService.SwitchWorkspaceAsync(workspace.PublicId);
            Logger.Info("[LAUNCHER_WORKSPACE] Switched workspace");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[LAUNCHER_WORKSPACE] Failed to switch workspace");
            WorkspaceNoticeToast.ShowMessages([ex.Message]);
        }
        // The refresh runs after success and after failure, so the label matches the server's
        // state either way.
        await RefreshAsync();
    }

    private void Attach()
    {
        if (_attached) return;
        _attached = true;
        WorkspaceTargetStore.Instance.Changed += OnChanged;
        AuthService.Instance.AuthStateChanged += OnChanged;
        // Only this first refresh may open the picker when one has been requested.
        _ = RefreshAsync(true);
    }

    private void Detach()
    {
        if (!_attached) return;
        _attached = false;
        WorkspaceTargetStore.Instance.Changed -= OnChanged;
        AuthService.Instance.AuthStateChanged -= OnChanged;
        _refresh?.Cancel();
    }

    /// <summary>
    /// Dispatcher.InvokeAsync runs the refresh on this control's UI thread, whatever thread raised
    /// the event.
    /// </summary>
    private void OnChanged(object? sender, EventArgs e) => _ = Dispatcher.InvokeAsync(() => RefreshAsync());

    private async Task RefreshAsync(bool openMenuIfRequested = false)
    {
        _refresh?.Cancel();
        var cts = new CancellationTokenSource();
        _refresh = cts;
        // When signed out, nothing is resolved or redrawn, so the current content stays.
        if (!AuthService.Instance.IsSignedIn) return;
        try
        {
            var snapshot = await WorkspaceTargetService.ResolveAsync(cts.Token);
            // Detach or a newer refresh cancelled this one, so its result is dropped.
            if (cts.IsCancellationRequested) return;
            _snapshot = snapshot;
            _loading = false;
            Render();
            // ConsumePickerRequest is called only when the caller asks for it. The menu then opens
            // only if there are at least two workspaces to choose from.
            if (openMenuIfRequested && WorkspaceTargetStore.Instance.ConsumePickerRequest() && snapshot?.Workspaces.Count >= 2)
                OpenMenu();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Warning("[LAUNCHER_WORKSPACE] Failed to resolve workspace: " + ex.Message);
            // The old snapshot is kept, so the error view shows only if it held nothing usable.
            _loading = false;
            Render();
        }
    }

    private static TextBlock Text(string text, double size, string brush)
    {
        var tb = new TextBlock { Text = text, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis };
        tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return tb;
    }

    /// <summary>
    /// Shared as internal so other launcher views can build the same link-styled button.
    /// </summary>
    internal static Button LinkButton(string text)
    {
        var b = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center };
        b.SetResourceReference(StyleProperty, "Gartetix.Hud.Button.Link");
        return b;
    }
}
