/*
 * Shows the state of the app updater in a small HUD dialog, and starts a check on opening unless
 * one is already checking, downloading or installing. The constructor builds the layout,
 * subscribes to the shared UpdateService and UpdateCoordinator, and calls Refresh once. Later
 * changes from either source go through RefreshLater, which folds bursts into one Refresh on the
 * window's dispatcher. Refresh rebuilds the title, message, progress bar and primary button from
 * the packaging mode, updater availability and current state. The primary button either opens the
 * store page or retries the check.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Gartetix.Core.Enums;
using Gartetix.Localization;
using Gartetix.Services.Updates;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;

namespace Gartetix.Views.Updates;

public sealed class UpdateStatusWindow : DsWindow
{
    /// <summary>
    /// Both are process-wide instances that outlive this window, which is why the handlers attached
    /// in the constructor are removed again on Closed.
    /// </summary>
    private readonly UpdateService _service = UpdateService.Instance;
    private readonly UpdateCoordinator _coordinator = UpdateCoordinator.Shared;
    private readonly TextBlock _title = Settings.Ui.HudText(null, "Gartetix.Text.DialogTitle", "Gartetix.Brush.Hud.Fg");
    private readonly TextBlock _message = Settings.Ui.HudText(null, "Gartetix.Text.Body", "Gartetix.Brush.Hud.Muted");
    private readonly ProgressBar _progress = new()
    {
        Minimum = 0,
        Maximum = 1,
        Margin = new Thickness(0, 16, 0, 0)
    };
    private readonly Button _primary;
    private readonly Button _close;
    /// <summary>
    /// Last state for which a live-region event was raised; it starts as null, so the first Refresh
    /// counts as a change.
    /// </summary>
    private UpdateState? _announcedState;
    /// <summary>
    /// Is 1 while a Refresh is queued on the dispatcher and 0 otherwise; it is swapped with
    /// Interlocked so that handlers raised on any thread leave at most one pending Refresh.
    /// </summary>
    private int _refreshQueued;

    public UpdateStatusWindow()
    {
        Surface = DsWindowSurface.Hud;
        Title = S.Updates_Window_Caption;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        _title.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        _message.TextWrapping = TextWrapping.Wrap;
        _message.Margin = new Thickness(0, 8, 0, 0);
        // Polite lets screen readers read message changes after their current speech; the
        // announcement itself is raised in Refresh.
        AutomationProperties.SetLiveSetting(_message, AutomationLiveSetting.Polite);
        _progress.Style = Settings.Ui.Find("Gartetix.Hud.Progress");
        AutomationProperties.SetName(_progress, S.Updates_A11y_Progress);
        _primary = Settings.Ui.HudButton(S.Common_TryAgain, OnPrimary, "Gartetix.Hud.Button.Primary");
        _primary.Margin = new Thickness(0, 0, 8, 0);
        _close = Settings.Ui.HudButton(S.Common_Close, Close, "Gartetix.Hud.Button.Outline");
        _close.IsCancel = true;
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        actions.Children.Add(_primary);
        actions.Children.Add(_close);
        Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Children = { _title, _message, _progress, actions }
        };

        _service.PropertyChanged += OnServiceChanged;
        _coordinator.Changed += OnCoordinatorChanged;
        Closed += (_, _) =>
        {
            _service.PropertyChanged -= OnServiceChanged;
            _coordinator.Changed -= OnCoordinatorChanged;
        };
        // Focus goes to the primary button when the first Refresh made it visible, otherwise to
        // Close, which also answers Escape through IsCancel.
        Loaded += (_, _) => (_primary.IsVisible ? _primary : _close).Focus();
        Refresh();
        // Avoids restarting work already under way; in any other state, including Failed or
        // UpToDate, opening the window triggers a fresh check.
        if (_service.CurrentState is not (UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing))
        {
            _coordinator.CheckNow();
        }
    }

    private void OnServiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Refresh reads only these two service properties, so other property changes are ignored.
        if (e.PropertyName is nameof(UpdateService.CurrentState) or nameof(UpdateService.DownloadProgress))
        {
            RefreshLater();
        }
    }

    private void OnCoordinatorChanged(object? sender, System.EventArgs e) => RefreshLater();

    private void RefreshLater()
    {
        // A refresh is already pending and will read the latest state when it runs, so this call
        // can be dropped.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1)
        {
            return;
        }
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The flag is cleared before Refresh, not after, so a change that arrives while
            // Refresh runs queues another pass instead of being lost.
            Interlocked.Exchange(ref _refreshQueued, 0);
            Refresh();
        });
    }

    private void OnPrimary()
    {
        // Packaged installs are updated through the store, so the button opens the store page
        // instead of running the coordinator's check.
        if (StorePackageHelper.IsPackaged)
        {
            _ = StorePackageHelper.OpenStorePageAsync();
            return;
        }
        _coordinator.CheckNow();
    }

    private void Refresh()
    {
        // When the coordinator blocks recording, the title and a leading paragraph say an update
        // is required, whatever the state below.
        var blocked = _coordinator.IsRecordingBlocked;
        _title.Text = blocked ? S.Updates_Title_Required : S.Settings_Section_Updates;
        var lines = new List<string>();
        if (blocked)
        {
            lines.Add(S.Updates_Required_Body);
        }
        // Every state-dependent element is reset first, so each branch only switches on what it
        // needs and nothing lingers from the previous state.
        _progress.Visibility = Visibility.Collapsed;
        _progress.IsIndeterminate = false;
        _primary.Visibility = Visibility.Collapsed;
        if (StorePackageHelper.IsPackaged)
        {
            lines.Add(S.Settings_Updates_Store);
            _primary.Content = S.Updates_OpenStore;
            _primary.Visibility = Visibility.Visible;
        }
        else if (!UpdateService.IsAvailable)
        {
            lines.Add(S.Updates_Status_Unavailable);
        }
        else switch (_service.CurrentState)
        {
            case UpdateState.Idle or UpdateState.Checking:
                lines.Add(S.Settings_Updates_Checking);
                ShowProgress(null);
                break;
            case UpdateState.UpToDate:
                lines.Add(S.Updates_Status_UpToDate(UpdateService.CurrentVersion));
                break;
            case UpdateState.UpdateAvailable:
                lines.Add(S.Updates_Status_Downloading);
                ShowProgress(null);
                break;
            case UpdateState.Downloading:
                // DownloadProgress is used as a fraction. For example, 0.375 shows as about 38
                // percent in the current culture's format and fills the bar to 0.375. A value of 0
                // keeps the plain downloading text with an indeterminate bar.
                var percent = Math.Clamp(_service.DownloadProgress, 0, 1);
                lines.Add(percent > 0 ? S.Settings_Updates_DownloadingPercent(
                              percent.ToString("P0", System.Globalization.CultureInfo.CurrentCulture))
                          : S.Updates_Status_Downloading);
                ShowProgress(percent > 0 ? percent : null);
                break;
            case UpdateState.ReadyToInstall:
                lines.Add(_coordinator.InstallsOnQuitOnly
                    ? S.Updates_Status_InstallOnQuit
                    : S.Updates_Status_WaitingForIdle);
                break;
            case UpdateState.Installing:
                lines.Add(S.Updates_Status_Installing);
                ShowProgress(null);
                break;
            case UpdateState.Failed:
                // While recording is blocked, the failure text gets the retry-every-minute note as
                // a second line.
                lines.Add(blocked ? S.Updates_Status_Failed + "\n" + S.Updates_Status_RetryEveryMinute
                    : S.Updates_Status_Failed);
                _primary.Content = S.Common_TryAgain;
                _primary.Visibility = Visibility.Visible;
                break;
        }
        _message.Text = string.Join("\n\n", lines);
        // Enter triggers the primary button only while it is shown.
        _primary.IsDefault = _primary.Visibility == Visibility.Visible;
        // Raises the live-region event only when the state changes, so updates to the download
        // percentage rewrite the text without being read out each time.
        if (_announcedState != _service.CurrentState)
        {
            _announcedState = _service.CurrentState;
            var peer = UIElementAutomationPeer.FromElement(_message);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    /// <summary>
    /// A null fraction shows a running indeterminate bar; a value sets the bar within its 0 to 1
    /// range.
    /// </summary>
    private void ShowProgress(double? fraction)
    {
        _progress.Visibility = Visibility.Visible;
        _progress.IsIndeterminate = fraction is null;
        if (fraction is { } value)
        {
            _progress.Value = value;
        }
    }
}
