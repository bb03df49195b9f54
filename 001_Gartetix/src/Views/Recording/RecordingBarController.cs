using System.Windows;
using System.Windows.Threading;
using Gartetix.Services.Recording;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Notes;
using Gartetix.Views.Overlays;

namespace Gartetix.Views.Recording;

/// <summary>
/// Owns the recording bar of the live recording: its windows, its model, and the tick that moves
/// the clock and the meter. The bar's buttons go to the <see cref="RecordingManager"/>; what the
/// recording runs into comes back through the calls here, from any thread.
/// </summary>
public sealed class RecordingBarController
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>Above the taskbar, clear of the screen's bottom edge.</summary>
    private const double BottomOffsetDip = 24;

    private readonly RecordingBarModel _model = new();
    private readonly Dictionary<string, Action<BarIssueButton>> _issueActions = new();
    private RecordingBarWindow? _window;
    private RecordingBarConfirmWindow? _confirmWindow;
    private TaskCompletionSource<bool>? _confirmation;
    private DispatcherTimer? _tick;
    private MicrophoneLevelProbe? _probe;
    private Func<TimeSpan>? _elapsed;
    private nint _monitor;

    public static RecordingBarController Shared { get; } = new();

    private RecordingBarController()
    {
        _model.OnPauseResume = () => _ = _model.IsPaused
            ? RecordingManager.Instance.ResumeRecordingAsync()
            : RecordingManager.Instance.PauseRecordingAsync();
        _model.OnAskRestart = () => _ = RecordingManager.Instance.ConfirmAndRestartRecordingAsync();
        _model.OnAskDelete = () => _ = RecordingManager.Instance.ConfirmAndCancelRecordingAsync();
        _model.OnConfirm = _ => Decide(true);
        _model.OnDismissConfirmation = () => Decide(false);
        _model.OnStop = () => _ = RecordingManager.Instance.CompleteRecordingAsync();
        _model.OnNotes = () =>
        {
            NotesWindowManager.Shared.Toggle();
            _model.SetNotesVisible(NotesWindowManager.Shared.IsVisible);
        };
        _model.OnToggleCameraPreview = () =>
        {
            var visible = !_model.IsCameraPreviewVisible;
            CameraPreviewManager.Instance.SetPreviewVisible(visible);
            _model.SetCamera(_model.IsCameraOn, _model.CameraLost, visible);
        };
        _model.OnDismissLimitNotice = () => _model.SetLimitNotice(null);
        _model.OnIssueAction = (id, button) =>
        {
            if (_issueActions.TryGetValue(id, out var action)) action(button);
        };
    }

    /// <summary>Opens the bar on <paramref name="monitor"/> for a recording that has just started.</summary>
    public void Show(nint monitor, Func<TimeSpan> elapsed, bool microphoneOn, bool cameraOn) => OnUi(() =>
    {
        CloseWindows();
        _model.Reset();
        _issueActions.Clear();
        _elapsed = elapsed;
        _monitor = monitor;
        _model.SetMicrophone(microphoneOn, lost: false);
        _model.SetCamera(cameraOn, lost: false, previewVisible: !Configuration.CameraPreviewHidden);
        _model.SetNotesVisible(NotesWindowManager.Shared.IsVisible);
        _probe = microphoneOn ? new MicrophoneLevelProbe() : null;

        _window = new RecordingBarWindow(_model);
        _window.Present(() => _window.PlaceAboveWorkAreaBottom(monitor, 0, BottomOffsetDip));
        _tick = new DispatcherTimer(TickInterval, DispatcherPriority.Background, (_, _) => Tick(), Dispatcher.CurrentDispatcher);
        _tick.Start();
        Tick();
    });

    /// <summary>The recording ended: every bar window goes and the model starts clean next time.</summary>
    public void Close() => OnUi(() =>
    {
        CloseWindows();
        _model.Reset();
        _issueActions.Clear();
        _elapsed = null;
    });

    /// <summary>Hidden by its shortcut or the tray; read on the UI thread.</summary>
    public bool IsHidden => _window is { IsVisible: false };

    /// <summary>The bar's shortcut: hides the bar without touching the recording, or brings it back.</summary>
    public void ToggleVisible() => OnUi(() =>
    {
        if (_window == null) return;
        if (_window.IsVisible)
        {
            _window.Hide();
        }
        else
        {
            _window.Present(() => _window.PlaceAboveWorkAreaBottom(_monitor, 0, BottomOffsetDip));
        }
    });

    public void SetPaused(bool paused) => OnUi(() => _model.SetPaused(paused));

    public void SetSaving(bool saving) => OnUi(() => _model.SetSaving(saving));

    public void SetBusy(bool busy) => OnUi(() => _model.SetBusy(busy));

    public void SetLimitNotice(string? notice) => OnUi(() => _model.SetLimitNotice(notice));

    public void SetMicrophoneLost() => OnUi(() => _model.SetMicrophone(_model.IsMicrophoneOn, lost: true));

    public void SetCameraLost() => OnUi(() => _model.SetCamera(_model.IsCameraOn, lost: true, _model.IsCameraPreviewVisible));

    /// <summary>Shows <paramref name="issue"/>, or replaces the one with its id; its buttons call <paramref name="onAction"/>.</summary>
    public void ShowIssue(BarIssue issue, Action<BarIssueButton> onAction) => OnUi(() =>
    {
        _issueActions[issue.Id] = onAction;
        if (_model.HasIssue(issue.Id)) _model.ReplaceIssue(issue.Id, _ => issue);
        else _model.AddIssue(issue);
    });

    public void RemoveIssue(string id) => OnUi(() =>
    {
        _issueActions.Remove(id);
        _model.RemoveIssue(id);
    });

    /// <summary>Tells screen readers what just happened to the recording.</summary>
    public void Announce(string text) => OnUi(() => HudAnnouncer.Announce(_window?.View, text, important: true));

    /// <summary>
    /// Asks for a restart or a delete above the bar. True when the user confirms; false when they
    /// keep recording, or the bar closes first.
    /// </summary>
    public Task<bool> ConfirmAsync(BarConfirmation confirmation)
    {
        var asked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(() =>
        {
            if (_window == null)
            {
                asked.TrySetResult(false);
                return;
            }

            // A second question replaces the first, which counts as kept.
            _confirmation?.TrySetResult(false);
            _confirmation = asked;
            _model.SetConfirmation(confirmation);
            if (!_window.IsVisible)
            {
                _window.Present(() => _window.PlaceAboveWorkAreaBottom(_monitor, 0, BottomOffsetDip));
            }

            _confirmWindow ??= new RecordingBarConfirmWindow(_model);
            _confirmWindow.Present(PlaceConfirmation);
            _confirmWindow.TakeKeyboard();
        });
        return asked.Task;
    }

    private void Decide(bool confirmed)
    {
        var pending = _confirmation;
        _confirmation = null;
        _model.SetConfirmation(null);
        _confirmWindow?.Dismiss(close: false);
        pending?.TrySetResult(confirmed);
    }

    /// <summary>The question sits just above the bar, centred on it.</summary>
    private void PlaceConfirmation()
    {
        if (_confirmWindow == null || _window == null) return;
        var bar = _window.SurfaceBoundsPixels;
        var own = _confirmWindow.SurfaceBoundsPixels;
        if (bar.IsEmpty || own.IsEmpty)
        {
            _confirmWindow.PlaceOnMonitor(_monitor, HudAnchor.Center);
            return;
        }

        var gap = (int)Math.Round(8 * HudScreens.Scale(_monitor));
        _confirmWindow.MoveSurfaceTo(bar.Left + (bar.Width - own.Width) / 2, bar.Top - own.Height - gap);
        _confirmWindow.ClampToWorkArea();
    }

    private void Tick()
    {
        var elapsed = _elapsed?.Invoke() ?? TimeSpan.Zero;
        _model.Seconds = (int)elapsed.TotalSeconds;
        _model.SecondsUntilLimit = RecordingLimits.ShouldWarnAboutTimeLimit(elapsed)
            ? (int)Math.Ceiling((RecordingLimits.MaxDuration - elapsed).TotalSeconds)
            : null;
        if (_probe != null && !_model.MicrophoneLost)
        {
            _model.MicLevel = _model.IsPaused || _model.IsSaving ? 0 : _probe.Read();
        }

        // The notes close from their own window too; the bar's toggle follows.
        _model.SetNotesVisible(NotesWindowManager.Shared.IsVisible);
    }

    private void CloseWindows()
    {
        _tick?.Stop();
        _tick = null;
        _probe?.Dispose();
        _probe = null;
        var pending = _confirmation;
        _confirmation = null;
        pending?.TrySetResult(false);
        Close(ref _confirmWindow);
        Close(ref _window);
    }

    private static void Close<T>(ref T? window) where T : HudWindow
    {
        var closing = window;
        window = null;
        try
        {
            closing?.Close();
        }
        catch (InvalidOperationException ex)
        {
            // Already closing; nothing left to do.
            Logger.Debug("[BAR] Window was already closing: {Message}", ex.Message);
        }
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
