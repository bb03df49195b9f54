using System.Windows.Threading;
using Microsoft.Win32;
using Gartetix.Core.Enums;
using Gartetix.Core.Models.Events;
using Gartetix.Core.Models.Recording;
using Gartetix.Infrastructure;
using Gartetix.Localization;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.EventTracking;
using Gartetix.Services.Permissions;
using Gartetix.Services.Recording.Camera;
using Gartetix.Services.Recording.Configuration;
using Gartetix.Services.Recording.FileGeneration;
using Gartetix.Services.Recording.Operations;
using Gartetix.Services.Recording.Upload;
using Gartetix.Services.Storage;
using Gartetix.Services.SystemIntegration;
using Gartetix.Services.SystemServices;
using Gartetix.Services.UI;
using Gartetix.Services.WindowManagement;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Overlays;
using Gartetix.Views.Recording;
using Gartetix.Windows.Core.Exceptions;
using Rectangle = System.Drawing.Rectangle;

namespace Gartetix.Services.Recording;

/// <summary>
/// The one recording at a time: it opens the server recording, starts the capture, the encoders,
/// the companion tracks and the input journal, keeps the recording inside its limits, and at the
/// end either hands the finished files to the upload manager or throws everything away.
///
/// Phase and clock live in the <see cref="RecordingLifecycle"/> that <see cref="RecordingSessionCenter"/>
/// hands out; the legacy <see cref="RecordingState"/> the view models and shortcuts read is kept
/// in step through the state machine, which publishes to the hub.
/// </summary>
public sealed class RecordingManager : IRecordingCoordinator
{
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(1);

    /// <summary>The disk is asked about every few ticks rather than every second.</summary>
    private const int DiskCheckEveryTicks = 5;

    /// <summary>The bar's issue rows this class raises; "capture" is the bar's interruption card.</summary>
    private const string CaptureIssueId = "capture";
    private const string DiskIssueId = "disk";
    private const string MicrophoneIssueId = "mic";
    private const string CameraIssueId = "camera";

    private readonly IRecordingSessionService _sessions;
    private readonly IRecordingStateMachine _stateMachine;
    private readonly IRecordingNotificationHub _hub;
    private readonly IUploadManager _uploads;
    private readonly ICaptureOrchestrator _capture;
    private readonly IEncodingPipeline _pipeline;
    private readonly AuthService _auth;

    /// <summary>Pause, resume, restart, stop and delete run one at a time.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _eventsLock = new();
    private readonly List<TrackedEventData> _events = new();
    private readonly CameraRecordingOperation _camera = new();
    private readonly SystemAudioRecordingOperation _systemAudio = new();

    private RecordingLifecycle? _lifecycle;
    private RecordingSession? _session;
    private RecordingApiService? _api;
    private EventJournal? _journal;
    private CancellationTokenSource? _startCts;
    private TaskCompletionSource? _startFinished;
    private LiveMultipartUploader? _liveMain;
    private LiveMultipartUploader? _liveAi;
    private LiveMultipartUploader? _liveCamera;
    private PowerRequest? _power;
    private Timer? _watch;
    private int _watchTicks;
    private int _stopping;
    private bool _warnedTimeLimit;
    private bool _warnedDisk;
    private bool _aiSourceInvalidated;
    private Rectangle _area;
    private double _scale = 1;
    /// <summary>The recorded window, watched until it closes; zero for a display or an area.</summary>
    private IntPtr _window;

    public RecordingManager(
        IRecordingSessionService sessions,
        IRecordingStateMachine stateMachine,
        IRecordingNotificationHub hub,
        IUploadManager uploads,
        ICaptureOrchestrator capture,
        IEncodingPipeline pipeline,
        AuthService auth)
    {
        _sessions = sessions;
        _stateMachine = stateMachine;
        _hub = hub;
        _uploads = uploads;
        _capture = capture;
        _pipeline = pipeline;
        _auth = auth;

        // The legacy state reaches its listeners through the hub, with the recording it belongs to.
        _stateMachine.StateChanged += (_, e) =>
            _hub.PublishStateChanged(e.PreviousState, e.CurrentState, _session?.RecordingId, e.StatusMessage);

        // The capture and the encoders are singletons reused by every recording, so they are
        // wired once; frames that arrive with no encoder are disposed by the pipeline.
        _capture.FrameReceived += (_, frame) => _ = _pipeline.EncodeMainFrameAsync(frame);
        _capture.AiFrameReceived += (_, frame) => _ = _pipeline.EncodeAiFrameAsync(frame);
        _capture.CaptureInterrupted += (_, reason) => _ = InterruptAsync(reason);
        _pipeline.FirstFrameReceived += OnFirstFrame;
        _pipeline.EncoderTimingReset += (_, _) => _aiSourceInvalidated = true;
        _pipeline.DeviceLost += (_, error) => OnDeviceLost(error);
        _pipeline.MicrophoneLost += (_, _) => OnMicrophoneLost();
        SharedCameraCaptureSession.Instance.RecordingFeedLost += OnCameraLost;
        GlobalEventMonitor.Instance.InputReceived += OnInput;
        // Asleep, the PC records nothing: the recording pauses itself until Resume.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend && HasLiveRecording) _ = InterruptAsync(CaptureInterruption.Sleep);
        };
    }

    /// <summary>The same object the service provider hands out.</summary>
    public static RecordingManager Instance => AppServices.GetRequiredService<RecordingManager>();

    public RecordingState State => _stateMachine.State;

    public bool IsRecording => _stateMachine.IsRecording;

    /// <summary>From the start until the files are handed on: preparing, recording, paused or finishing.</summary>
    public bool HasLiveRecording => _lifecycle?.Phase.IsLive() == true;

    /// <summary>The last recording's id and the screen area it recorded, in physical pixels.</summary>
    public (string, Rectangle)? LastRecordingArea { get; private set; }

    // ──────────────────────────────────────────────────────────────────────
    //  Start
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Starts a recording of <paramref name="region"/> ("display", "application" or "area") on
    /// <paramref name="display"/> (a device name). <paramref name="width"/> and
    /// <paramref name="height"/> are the recorded area in logical pixels — the viewport the events
    /// are measured in; <paramref name="sourceRect"/> is the area in physical screen pixels.
    /// Returns once the capture runs; a failure is shown to the user, cleaned up and rethrown.
    /// </summary>
    public async Task StartRecordingAsync(string teamId, string display, int width, int height, string region,
        string name, Rectangle? sourceRect = null, IntPtr hwnd = default)
    {
        var lifecycle = RecordingSessionCenter.Shared.Begin();
        if (lifecycle == null)
        {
            throw new InvalidOperationException(S.Launcher_StartBlocked_Running);
        }

        if (!_stateMachine.TryTransition(RecordingState.Preparing, [RecordingState.Idle]))
        {
            lifecycle.TryTransition(RecordingPhase.Done);
            throw new InvalidOperationException(S.Launcher_StartBlocked_Running);
        }

        var cts = new CancellationTokenSource();
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _lifecycle = lifecycle;
        _startCts = cts;
        _startFinished = finished;
        try
        {
            await StartCoreAsync(lifecycle, teamId, display, width, height, region, name, sourceRect, hwnd, cts.Token);
        }
        catch (Exception ex)
        {
            var cancelled = cts.IsCancellationRequested;
            var session = _session;
            await AbortStartAsync(lifecycle, cancelled);

            if (cancelled)
            {
                Logger.Info("[RECORDING] Start cancelled by the user");
                return;
            }

            Logger.Error(ex, "[RECORDING] Starting the recording failed");
            _hub.PublishFault(ex, "start");
            if (session != null)
            {
                RecordingFailureReporter.Report(_auth, session, ex, "start");
            }

            await RecordingErrorHandler.Instance.ShowErrorAsync(ex, nameof(RecordingManager));
            throw;
        }
        finally
        {
            _startCts = null;
            finished.TrySetResult();
        }
    }

    private async Task StartCoreAsync(RecordingLifecycle lifecycle, string teamId, string display, int width, int height,
        string region, string name, Rectangle? sourceRect, IntPtr hwnd, CancellationToken token)
    {
        var store = PendingRecordingStore.Shared;

        // Refused before anything exists on the server: a recording that can't be written would
        // only leave an empty one behind.
        var free = RecordingLimits.FreeBytesAt(store.Root);
        if (!RecordingLimits.CanStart(free))
        {
            throw new RecordingManagerError(ErrorCategory.Recording, S.Launcher_StartBlocked_Disk,
                RecordingStrings.FreeUpSpaceToRecord);
        }

        var displays = DisplayManager.Instance;
        displays.Refresh();
        var target = displays.GetAllDisplays()
                         .FirstOrDefault(d => string.Equals(d.DeviceName, display, StringComparison.OrdinalIgnoreCase))
                     ?? (sourceRect is { } rect ? displays.GetDisplayFromRectangle(rect) : null)
                     ?? displays.GetPrimaryDisplay()
                     ?? throw RecordingManagerError.InitializationFailed("No display to record");
        _area = region == "display" || sourceRect is null ? target.Bounds : sourceRect.Value;
        _window = hwnd;
        _scale = width > 0 ? _area.Width / (double)width : target.DpiScale > 0 ? target.DpiScale : 1;

        // The bubble exists, invisible and excluded from capture, before the first frame is taken.
        OnUi(() => CameraPreviewManager.Instance.PrepareHiddenPreviewShell());

        var init = await _sessions.CreateSessionAsync(teamId, region, name, hwnd);
        var session = init.Session;
        _session = session;
        _api = init.ApiService;
        session.ViewportDimensions = new ViewportDimensions
        {
            Width = width > 0 ? width : _area.Width,
            Height = height > 0 ? height : _area.Height,
            ScaleFactor = _scale
        };
        lifecycle.SetRecordingId(session.RecordingId);
        LastRecordingArea = (session.RecordingId, _area);
        token.ThrowIfCancellationRequested();

        // Saved before the first frame, so a crash mid-recording leaves a folder the next launch
        // recovers.
        store.Save(NewManifest(session, PendingRecordingState.Recording));
        _journal = new EventJournal(store.DirectoryFor(session.RecordingId));
        _journal.Reset();
        lock (_eventsLock)
        {
            _events.Clear();
        }

        _aiSourceInvalidated = false;
        _warnedTimeLimit = false;
        _warnedDisk = false;
        var microphoneId = RecordingCapturePreferences.IsMicrophoneEnabled ? Utilities.Configuration.SelectedMicrophoneId : null;
        CompanionRecordingTimeline.PrepareForRecording(!string.IsNullOrWhiteSpace(microphoneId));

        _capture.Initialize();
        await _capture.StartCaptureAsync(session, target.DeviceName, _area);
        var (captureWidth, captureHeight) = _capture.GetCaptureDimensions();
        var encoder = ConfigurationManager.Instance.Configuration.Encoder;
        await _pipeline.InitializeAsync(new EncodingPipelineInitializeRequest
        {
            VideoPath = session.VideoFilePath,
            AiSourceVideoPath = session.AiInferenceSourceVideoPath,
            AudioPath = session.AudioFilePath,
            MicrophoneAudioPath = session.MicrophoneAudioFilePath,
            MainWidth = captureWidth,
            MainHeight = captureHeight,
            // The AI capture crops the same area, so its frames have the same size.
            AiWidth = captureWidth,
            AiHeight = captureHeight,
            MainDevice = _capture.GetMainCaptureDevice(),
            AiDevice = _capture.GetAiCaptureDevice(),
            TargetFps = encoder.TargetFPS,
            AiTargetFps = encoder.AiTargetFPS
        });
        _pipeline.StartEncoders();
        token.ThrowIfCancellationRequested();

        await _pipeline.StartAudioAsync(microphoneId, PermissionManager.Instance.IsMicrophonePermissionGranted);
        await StartCompanionTracksAsync(session);
        token.ThrowIfCancellationRequested();

        if (!GlobalEventMonitor.Instance.Start())
        {
            DsToasts.Show(S.Toast_InputLimited_Title, S.Toast_InputLimited_Message, BannerKind.Warning);
        }

        StartLiveUploads(session);
        _power = PowerRequest.Acquire("Recording with Gartetix", keepDisplayOn: true);
        // The cover: the recorded area as it goes live, named in the manifest so that a recording
        // recovered after a crash has it too. Without it the upload takes one from the video.
        try
        {
            session.ThumbnailFilePath = await ThumbnailGenerator.GenerateAsync(_area, session.RecordingId);
            store.Save(NewManifest(session, PendingRecordingState.Recording));
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] The cover couldn't be taken; recording without it");
        }

        token.ThrowIfCancellationRequested();

        // The moment the recording starts: from here on a cancel is a delete.
        lifecycle.TryTransition(RecordingPhase.Recording, RecordingPhase.Preparing, RecordingPhase.Countdown);
        Move(RecordingState.Recording, RecordingState.Preparing);
        SystemProtectionManager.Instance.EnableProtections();
        StartupSoundPlayer.Instance.PlayStartBeep();
        _watchTicks = 0;
        _watch = new Timer(_ => Watch(), null, WatchInterval, WatchInterval);

        var cropped = region != "display";
        OnUi(() =>
        {
            RecordingBarController.Shared.Show(
                HudScreens.MonitorFromPixel(_area.Left + _area.Width / 2, _area.Top + _area.Height / 2),
                Elapsed,
                _pipeline.IsAudioRecording,
                _camera.IsActive);
            if (cropped)
            {
                // The dim bands go around the area; the bubble has to stay above them.
                RecordingOverlayManager.Instance.ShowRecordingOverlay(target, _area,
                    () => CameraPreviewManager.Instance.BringPreviewAboveRecordingOverlay());
            }

            CameraPreviewManager.Instance.ShowPreviewIfNeeded();
        });
        Logger.Success("[RECORDING] Recording {RecordingId} started ({Region}, {Width}x{Height})",
            session.RecordingId, region, captureWidth, captureHeight);
    }

    /// <summary>The camera and app sound are extras: a failure leaves the recording without them.</summary>
    private async Task StartCompanionTracksAsync(RecordingSession session)
    {
        try
        {
            await _camera.PrepareAsync(session.CameraVideoFilePath);
            await _camera.StartAsync();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] The camera didn't start; recording without it");
            await Quietly(_camera.CancelAsync());
            _camera.Dispose();
        }

        try
        {
            _systemAudio.Prepare(session.SystemAudioFilePath);
            await _systemAudio.StartAsync();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] App sound didn't start; recording without it");
            await Quietly(_systemAudio.CancelAsync());
            _systemAudio.Dispose();
        }
    }

    /// <summary>The videos go up while they are written, so Stop only has the tail left to send.</summary>
    private void StartLiveUploads(RecordingSession session)
    {
        if (_api == null || !session.UsesV2Recording)
        {
            return;
        }

        _liveMain = new LiveMultipartUploader(_api, RecordingApiService.MultipartUploadKind.MainVideo,
            session.TeamId, session.RecordingId, session.MainVideoMultipart, _pipeline.MainVideoOutputPath, "MainVideoLive");
        _liveMain.StartPolling();
        if (session.AiInferenceVideoMultipart != null)
        {
            _liveAi = new LiveMultipartUploader(_api, RecordingApiService.MultipartUploadKind.AiInferenceVideo,
                session.TeamId, session.RecordingId, session.AiInferenceVideoMultipart, _pipeline.AiVideoOutputPath, "AiVideoLive");
            _liveAi.StartPolling();
        }

        if (session.CameraVideoMultipart != null && _camera.IsActive && _camera.OutputPath != null)
        {
            _liveCamera = new LiveMultipartUploader(_api, RecordingApiService.MultipartUploadKind.CameraVideo,
                session.TeamId, session.RecordingId, session.CameraVideoMultipart, _camera.OutputPath, "CameraVideoLive");
            _liveCamera.StartPolling();
        }
    }

    private async Task AbortStartAsync(RecordingLifecycle lifecycle, bool cancelled)
    {
        var session = _session;
        try
        {
            await StopEverythingAsync();
            if (session != null)
            {
                // A start the user called off leaves nothing on the server; a failed one has been
                // reported and stays there as failed.
                if (cancelled)
                {
                    await CancelOnServerAsync(session);
                }

                await RecordingResourceManager.Instance.ForceCleanupWithCancellationAsync(session);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RECORDING] Cleaning up after the start failed");
        }

        // The countdown stays: it is where a failure is shown.
        OnUi(() =>
        {
            RecordingBarController.Shared.Close();
            RecordingOverlayManager.Instance.CloseRecordingOverlay(immediate: true);
            CameraPreviewManager.Instance.ClosePreview();
        });
        lifecycle.TryTransition(RecordingPhase.Done);
        Forget();
        _stateMachine.ResetToIdle();
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Pause, resume, restart
    // ──────────────────────────────────────────────────────────────────────

    public Task PauseRecordingAsync() => UnderGateAsync("pause", async lifecycle =>
    {
        if (!lifecycle.TryTransition(RecordingPhase.Paused, RecordingPhase.Recording))
        {
            return;
        }

        Move(RecordingState.Paused, RecordingState.Recording);
        await PauseTracksAsync();
        RecordingBarController.Shared.SetPaused(true);
        RecordingBarController.Shared.Announce(S.Bar_A11y_PausedAnnouncement);
    });

    public Task ResumeRecordingAsync() => UnderGateAsync("resume", async lifecycle =>
    {
        if (lifecycle.Phase != RecordingPhase.Paused)
        {
            return;
        }

        // After an interruption the capture itself is gone and has to come back first; until it
        // does the recording stays paused with everything it had.
        if (lifecycle.Interruption != null)
        {
            if (!await _capture.RestartCaptureAsync())
            {
                RecordingBarController.Shared.ShowIssue(CaptureIssue(lifecycle.Interruption, RecordingStrings.CaptureResumeFailed), OnCaptureIssue);
                return;
            }

            RecordingBarController.Shared.RemoveIssue(CaptureIssueId);
            RecordingSessionCenter.Shared.Post(new RecordingEvent.CaptureResumed());
        }

        if (!lifecycle.TryTransition(RecordingPhase.Recording, RecordingPhase.Paused))
        {
            return;
        }

        Move(RecordingState.Recording, RecordingState.Paused);
        // The companion tracks must not count the pause as recorded time.
        CompanionRecordingTimeline.ResetOrigin();
        _capture.Resume();
        await _pipeline.ResumeAsync();
        await Quietly(_camera.ResumeAsync());
        await Quietly(_systemAudio.ResumeAsync());
        RecordingBarController.Shared.SetPaused(false);
        RecordingBarController.Shared.Announce(S.Bar_A11y_Resumed);
    });

    /// <summary>Throws away what was recorded so far and records again into fresh files, same recording.</summary>
    public Task RestartRecordingAsync() => UnderGateAsync("restart", async lifecycle =>
    {
        var session = _session;
        if (session == null || lifecycle.Phase is not (RecordingPhase.Recording or RecordingPhase.Paused)
            || lifecycle.Interruption != null)
        {
            return;
        }

        RecordingBarController.Shared.SetBusy(true);
        try
        {
            if (lifecycle.Phase == RecordingPhase.Paused)
            {
                _capture.Resume();
                await _pipeline.ResumeAsync();
                await Quietly(_camera.ResumeAsync());
                await Quietly(_systemAudio.ResumeAsync());
                lifecycle.TryTransition(RecordingPhase.Recording, RecordingPhase.Paused);
                Move(RecordingState.Recording, RecordingState.Paused);
            }

            // The live uploads point at files that are about to be thrown away.
            await StopLiveUploadsAsync();
            var discarded = new[] { _pipeline.MainVideoOutputPath, _pipeline.AiVideoOutputPath, _camera.OutputPath };
            await _pipeline.RestartAsync();
            var cameraPath = TempFileManager.Instance.CreateTempFile("camera-video-" + DateTime.UtcNow.Ticks, "mp4", session.RecordingId);
            await Quietly(_camera.RestartAsync(cameraPath));
            // App sound starts over in the file it had.
            await Quietly(_systemAudio.RestartAsync(session.SystemAudioFilePath));
            session.CameraVideoFilePath = cameraPath;
            foreach (var path in discarded)
            {
                DeleteQuietly(path);
            }

            lock (_eventsLock)
            {
                _events.Clear();
            }

            _journal?.Reset();
            _warnedTimeLimit = false;
            _warnedDisk = false;
            _aiSourceInvalidated = false;
            lifecycle.StartTake(RecordingClock.UtcNow);
            RecordingBarController.Shared.SetLimitNotice(null);
            await RestartOnServerAsync(session);
            Logger.Info("[RECORDING] Recording {RecordingId} restarted", session.RecordingId);
        }
        finally
        {
            RecordingBarController.Shared.SetBusy(false);
        }
    });

    /// <summary>
    /// The server drops what was uploaded and opens new uploads; the new files stream to them.
    /// When that fails the files go up at the end instead.
    /// </summary>
    private async Task RestartOnServerAsync(RecordingSession session)
    {
        if (_api == null || !session.UsesV2Recording)
        {
            return;
        }

        try
        {
            await _api.RestartRecordingV2Async(session.TeamId, session.RecordingId);
            var refreshed = await _api.RefreshUploadTargetsV2Async(session.TeamId, session.RecordingId);
            _sessions.ApplyRefreshedV2UploadTargets(session, refreshed);
            StartLiveUploads(session);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] The server restart failed; the files upload after Stop");
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Confirmations and the bar
    // ──────────────────────────────────────────────────────────────────────

    public async Task ConfirmAndRestartRecordingAsync()
    {
        if (State is RecordingState.Recording or RecordingState.Paused
            && await RecordingBarController.Shared.ConfirmAsync(BarConfirmation.Restart))
        {
            await RestartRecordingAsync();
        }
    }

    public async Task ConfirmAndCancelRecordingAsync()
    {
        if (State is RecordingState.Recording or RecordingState.Paused
            && await RecordingBarController.Shared.ConfirmAsync(BarConfirmation.Delete))
        {
            await CancelRecordingAsync();
        }
    }

    public void ToggleRecordingControlBarVisibility()
    {
        if (HasLiveRecording)
        {
            RecordingBarController.Shared.ToggleVisible();
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Stop, keep, delete
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>Stop: the files are finished, saved beside their manifest and handed to the upload manager.</summary>
    public Task CompleteRecordingAsync() => FinishAsync(keptBecause: null, handOff: true);

    /// <summary>
    /// Quit or Windows shutting down: the recording stops and stays on this PC; at the next launch
    /// its upload card asks before it goes up. A start still preparing has nothing to keep and is called off.
    /// </summary>
    public async Task StopAndKeepForExitAsync()
    {
        if (_lifecycle?.Phase == RecordingPhase.Preparing)
        {
            await CancelRecordingAsync();
            return;
        }

        await FinishAsync(keptBecause: null, handOff: false);
    }

    /// <summary>Delete: nothing is kept, here or on the server.</summary>
    public async Task CancelRecordingAsync()
    {
        var lifecycle = _lifecycle;
        if (lifecycle == null)
        {
            return;
        }

        if (lifecycle.Phase == RecordingPhase.Preparing)
        {
            // The start cleans up after itself once it sees the cancel; one already past its last
            // check is live by now and is deleted below all the same.
            _startCts?.Cancel();
            await (_startFinished?.Task ?? Task.CompletedTask);
            if (!ReferenceEquals(_lifecycle, lifecycle))
            {
                return;
            }
        }

        await UnderGateAsync("delete", async current =>
        {
            var session = _session;
            if (session == null || !current.TryTransition(RecordingPhase.Done, RecordingPhase.Recording, RecordingPhase.Paused))
            {
                return;
            }

            Logger.Info("[RECORDING] Deleting recording {RecordingId}", session.RecordingId);
            await StopEverythingAsync();
            await CancelOnServerAsync(session);
            try
            {
                await RecordingResourceManager.Instance.ForceCleanupWithCancellationAsync(session);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[RECORDING] Cleaning up the deleted recording failed");
            }

            RecordingBarController.Shared.Announce(S.Bar_A11y_Deleted);
            await CloseRecordingUiAsync();
            Forget();
            _stateMachine.ResetToIdle();
        });
    }

    /// <summary>
    /// Stops and keeps the recording. <paramref name="keptBecause"/> is the reason it stopped on
    /// its own (time limit, full disk, a failing encoder): the card then says so and waits for the
    /// user before uploading. Without <paramref name="handOff"/> the recording waits for the next launch.
    /// </summary>
    private async Task FinishAsync(string? keptBecause, bool handOff)
    {
        await UnderGateAsync("stop", async lifecycle =>
        {
            var session = _session;
            if (session == null || !lifecycle.TryTransition(RecordingPhase.Finishing, RecordingPhase.Recording, RecordingPhase.Paused))
            {
                return;
            }

            Move(RecordingState.Completing, RecordingState.Recording, RecordingState.Paused);
            RecordingBarController.Shared.SetSaving(true);
            var recorded = lifecycle.Clock.Elapsed(RecordingClock.UtcNow);
            var store = PendingRecordingStore.Shared;
            PendingRecordingManifest manifest;
            LiveUploadHandles? live = null;
            try
            {
                // Read while the microphone still records: stopping it clears both.
                var microphoneRecorded = _pipeline.IsAudioRecording;
                var microphoneOffsetMs = _pipeline.MicrophoneOffsetMs;
                var (problems, cameraPath, systemAudioPath) = await StopTracksAsync();

                if (RecordingLimits.IsTooShort(recorded))
                {
                    Logger.Info("[RECORDING] {RecordingId} lasted {Seconds:F1} s; too short to keep", session.RecordingId, recorded.TotalSeconds);
                    await StopLiveUploadsAsync();
                    await CancelOnServerAsync(session);
                    store.Remove(session.RecordingId);
                    lifecycle.TryTransition(RecordingPhase.Done);
                    DsToasts.Show(RecordingStrings.TooShort, null, BannerKind.Info);
                    await EndAsync(session);
                    return;
                }

                manifest = NewManifest(session, PendingRecordingState.Kept);
                manifest.VideoFile = NameIfWritten(_pipeline.MainVideoOutputPath);
                manifest.AiVideoFile = NameIfWritten(_pipeline.AiVideoOutputPath);
                manifest.MicrophoneAudioFile = microphoneRecorded ? NameIfWritten(_pipeline.MicrophoneAudioOutputPath) : null;
                manifest.AudioFile = NameIfWritten(session.AudioFilePath);
                manifest.CameraVideoFile = NameIfWritten(cameraPath);
                manifest.SystemAudioFile = NameIfWritten(systemAudioPath);
                var videoMs = _pipeline.VideoDuration.TotalMilliseconds;
                manifest.DurationMs = (int)(videoMs > 0 ? videoMs : recorded.TotalMilliseconds);
                manifest.MicrophoneOffsetMs = microphoneOffsetMs;
                manifest.AiSourceInvalidatedByTimingReset = _aiSourceInvalidated;
                var aiStart = _pipeline.AiFirstFrameQpcTicks;
                var mainStart = _pipeline.FirstFrameQpcTicks;
                // Both are 100 ns ticks on the same clock; the AI capture starts after the main one.
                manifest.AiInferenceSourceStartOffsetMs = aiStart > 0 && mainStart > 0
                    ? (int)Math.Max(0, (aiStart - mainStart) / TimeSpan.TicksPerMillisecond)
                    : 0;
                manifest.Reason = keptBecause ?? (problems.Count > 0 ? RecordingStrings.ReasonTrackIncomplete : null);

                FlushJournal();
                List<TrackedEventData> events;
                lock (_eventsLock)
                {
                    events = _events.ToList();
                }

                store.SaveRawEvents(session.RecordingId, events);
                manifest.RawEventsFile = PendingRecordingStore.RawEventsFileName;
                store.Save(manifest);
                // The events are safe in the raw-events file; the journal was only their crash copy.
                _journal?.Delete();

                if (handOff && _liveMain != null)
                {
                    live = new LiveUploadHandles(_liveMain, _liveAi, _liveCamera, session.V2CompanionUrls);
                    _liveMain = _liveAi = _liveCamera = null;
                }
                else
                {
                    await StopLiveUploadsAsync();
                }
            }
            catch (Exception ex)
            {
                // Whatever made it to disk is kept; the card says why and the user decides.
                Logger.Error(ex, "[RECORDING] Finishing {RecordingId} failed; keeping what was written", session.RecordingId);
                _hub.PublishFault(ex, "stop");
                await StopLiveUploadsAsync();
                manifest = NewManifest(session, PendingRecordingState.Kept);
                manifest.VideoFile = NameIfWritten(_pipeline.MainVideoOutputPath);
                manifest.AiVideoFile = NameIfWritten(_pipeline.AiVideoOutputPath);
                manifest.DurationMs = (int)recorded.TotalMilliseconds;
                manifest.Reason = keptBecause ?? RecordingStrings.ReasonGeneric;
                store.Save(manifest);
            }

            Logger.Success("[RECORDING] Recording {RecordingId} stopped after {Seconds:F1} s", session.RecordingId, recorded.TotalSeconds);
            Move(RecordingState.Uploading, RecordingState.Completing);
            var pending = new PendingRecording(manifest, store.DirectoryFor(session.RecordingId));
            if (handOff)
            {
                // Handed over while the lifecycle is still current, so the upload card knows where
                // on screen the recording was; the upload moves it on from Finishing.
                _ = _uploads.UploadAsync(pending, lifecycle, live, manifest.Reason);
            }
            else
            {
                lifecycle.TryTransition(RecordingPhase.Kept);
            }

            await EndAsync(session);
        });
    }

    /// <summary>What a recording does on its own when it runs into a limit or a broken encoder.</summary>
    private void StopAndKeep(string reason)
    {
        if (Interlocked.Exchange(ref _stopping, 1) == 1)
        {
            return;
        }

        RecordingSessionCenter.Shared.Post(new RecordingEvent.StoppedEarly(reason));
        RecordingBarController.Shared.Announce(S.Bar_A11y_StoppedEarly(HudParts.Clock((int)Elapsed().TotalSeconds)));
        _ = Task.Run(async () =>
        {
            try
            {
                await FinishAsync(reason, handOff: true);
            }
            finally
            {
                Interlocked.Exchange(ref _stopping, 0);
            }
        });
    }

    private async Task<(IReadOnlyList<string> Problems, string? CameraPath, string? SystemAudioPath)> StopTracksAsync()
    {
        StopWatching();
        GlobalEventMonitor.Instance.Stop();
        _pipeline.MarkStopRequested();
        _capture.Stop();
        var problems = await _pipeline.CompleteAsync();
        string? cameraPath = null;
        string? systemAudioPath = null;
        try
        {
            cameraPath = await _camera.StopAndFinalizeAsync();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] The camera track couldn't be finished");
        }

        try
        {
            systemAudioPath = await _systemAudio.StopAndFinalizeAsync();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] The app sound track couldn't be finished");
        }

        return (problems, cameraPath, systemAudioPath);
    }

    /// <summary>Cancels every track and the live uploads; used by delete and by a failed start.</summary>
    private async Task StopEverythingAsync()
    {
        StopWatching();
        GlobalEventMonitor.Instance.Stop();
        _capture.Stop();
        await Quietly(_pipeline.CancelAsync());
        await Quietly(_camera.CancelAsync());
        await Quietly(_systemAudio.CancelAsync());

        await StopLiveUploadsAsync();
        ReleaseDevices();
        SystemProtectionManager.Instance.ForceDisableProtections();
    }

    /// <summary>After stop or delete: the devices, the protections and the recording's windows go.</summary>
    private async Task EndAsync(RecordingSession session)
    {
        ReleaseDevices();
        SystemProtectionManager.Instance.ForceDisableProtections();
        RecordingResourceManager.Instance.CleanupRecordingResources(session);
        await CloseRecordingUiAsync();
        Forget();
        _stateMachine.ResetToIdle();
    }

    private void ReleaseDevices()
    {
        _power?.Dispose();
        _power = null;
        _capture.Dispose();
        _pipeline.Dispose();
        _camera.Dispose();
        _systemAudio.Dispose();
        CompanionRecordingTimeline.Reset();
    }

    private static async Task CloseRecordingUiAsync()
    {
        OnUi(() =>
        {
            RecordingOverlayManager.Instance.CloseRecordingOverlay();
            CameraPreviewManager.Instance.ClosePreview();
        });
        await RecordingResourceManager.Instance.CloseRecordingUIAsync();
    }

    private void Forget()
    {
        _session = null;
        _lifecycle = null;
        _api = null;
        _journal = null;
    }

    private async Task StopLiveUploadsAsync()
    {
        foreach (var uploader in new[] { _liveMain, _liveAi, _liveCamera })
        {
            if (uploader != null)
            {
                await Quietly(uploader.DisposeAsync().AsTask());
            }
        }

        _liveMain = _liveAi = _liveCamera = null;
    }

    private async Task CancelOnServerAsync(RecordingSession session)
    {
        try
        {
            await (_api ?? new RecordingApiService(_auth)).CancelRecordingV2Async(session.TeamId, session.RecordingId);
        }
        catch (Exception ex)
        {
            Logger.Warning("[RECORDING] Server cancel of {RecordingId} failed: {Message}", session.RecordingId, ex.Message);
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  While recording
    // ──────────────────────────────────────────────────────────────────────

    private TimeSpan Elapsed() => _lifecycle?.Clock.Elapsed(RecordingClock.UtcNow) ?? TimeSpan.Zero;

    /// <summary>The main video's first frame is its time zero, and the events' and the bar's too.</summary>
    private void OnFirstFrame(object? sender, EventArgs e)
    {
        _lifecycle?.StartTake(RecordingClock.UtcNow);
        _ = _capture.StartAiCaptureAfterMainReadyAsync();
    }

    /// <summary>On the hook thread: the event is placed in the recorded area and on the recording's clock.</summary>
    private void OnInput(TrackedEventData input)
    {
        var lifecycle = _lifecycle;
        if (lifecycle == null || lifecycle.Phase != RecordingPhase.Recording)
        {
            return;
        }

        var clock = lifecycle.Clock;
        if (clock.TakeStartUtc == null)
        {
            return;
        }

        input.Timestamp = (int)clock.Elapsed(RecordingClock.UtcNow).TotalMilliseconds;
        // Events are in the viewport's logical pixels, relative to the recorded area.
        input.X = (int)Math.Round((input.X - _area.X) / _scale);
        input.Y = (int)Math.Round((input.Y - _area.Y) / _scale);
        lock (_eventsLock)
        {
            _events.Add(input);
        }
    }

    private void FlushJournal()
    {
        _journal?.Append(written =>
        {
            lock (_eventsLock)
            {
                // Fewer events than written means a restart cleared them: the journal starts over.
                return written <= _events.Count ? _events.GetRange(written, _events.Count - written) : null;
            }
        });
    }

    /// <summary>Once a second: the journal, the time limit and, every few ticks, the disk.</summary>
    private void Watch()
    {
        var lifecycle = _lifecycle;
        var session = _session;
        if (lifecycle == null || session == null || lifecycle.Phase is not (RecordingPhase.Recording or RecordingPhase.Paused))
        {
            return;
        }

        try
        {
            FlushJournal();
            var recorded = lifecycle.Clock.Elapsed(RecordingClock.UtcNow);
            if (RecordingLimits.HasReachedTimeLimit(recorded))
            {
                Logger.Warning("[RECORDING] {RecordingId} reached the time limit", session.RecordingId);
                RecordingSessionCenter.Shared.Post(new RecordingEvent.TimeLimitReached());
                StopAndKeep(RecordingStrings.TimeLimitReached);
                return;
            }

            if (!_warnedTimeLimit && RecordingLimits.ShouldWarnAboutTimeLimit(recorded))
            {
                _warnedTimeLimit = true;
                RecordingSessionCenter.Shared.Post(new RecordingEvent.TimeLimitApproaching(RecordingLimits.MaxDuration - recorded));
                RecordingBarController.Shared.SetLimitNotice(RecordingStrings.TimeLimitWarning);
                RecordingBarController.Shared.Announce(S.Bar_A11y_FiveMinutesLeft);
            }

            // Told once: after Resume the area the window filled goes on being recorded.
            if (_window != IntPtr.Zero && WindowCatalog.Current(_window) is null)
            {
                _window = IntPtr.Zero;
                _ = InterruptAsync(CaptureInterruption.WindowClosed);
            }

            if (++_watchTicks % DiskCheckEveryTicks != 0)
            {
                return;
            }

            var free = RecordingLimits.FreeBytesAt(PendingRecordingStore.Shared.DirectoryFor(session.RecordingId));
            switch (RecordingLimits.Evaluate(free))
            {
                case DiskSpaceAction.StopAndKeep:
                    Logger.Warning("[RECORDING] {Free} left on disk; stopping and keeping {RecordingId}",
                        RecordingLimits.FormatBytes(free), session.RecordingId);
                    RecordingSessionCenter.Shared.Post(new RecordingEvent.DiskSpaceLow(free));
                    StopAndKeep(RecordingStrings.DiskStopped);
                    break;
                case DiskSpaceAction.Warn when !_warnedDisk:
                    _warnedDisk = true;
                    RecordingSessionCenter.Shared.Post(new RecordingEvent.DiskSpaceLow(free));
                    RecordingBarController.Shared.ShowIssue(
                        new BarIssue(DiskIssueId, BarIssueKind.Warning, RecordingStrings.DiskLowTitle, RecordingStrings.DiskLowBody, S.Bar_Stop),
                        _ => CompleteRecordingAsync());
                    RecordingBarController.Shared.Announce(S.Bar_A11y_DiskAlmostFull);
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] Watching the recording failed");
        }
    }

    private void StopWatching()
    {
        Interlocked.Exchange(ref _watch, null)?.Dispose();
    }

    /// <summary>The capture was cut off (display, window, sleep): the recording pauses itself and keeps everything.</summary>
    private Task InterruptAsync(CaptureInterruption reason) => UnderGateAsync("interruption", async lifecycle =>
    {
        var wasRecording = lifecycle.Phase == RecordingPhase.Recording;
        var title = reason switch
        {
            CaptureInterruption.DisplayLost => RecordingStrings.CapturePausedDisplay,
            CaptureInterruption.WindowClosed => RecordingStrings.CapturePausedWindow,
            CaptureInterruption.Sleep => RecordingStrings.CapturePausedSleep,
            _ => RecordingStrings.CapturePausedGeneric
        };
        if (!lifecycle.Interrupt(title))
        {
            return;
        }

        Logger.Warning("[RECORDING] Capture interrupted ({Reason}); recording paused", reason);
        if (wasRecording)
        {
            Move(RecordingState.Paused, RecordingState.Recording);
            await PauseTracksAsync();
        }

        RecordingSessionCenter.Shared.Post(new RecordingEvent.CaptureInterrupted(reason, title));
        RecordingBarController.Shared.SetPaused(true);
        RecordingBarController.Shared.ShowIssue(CaptureIssue(title, null), OnCaptureIssue);
    });

    private static BarIssue CaptureIssue(string title, string? detail) =>
        new(CaptureIssueId, BarIssueKind.Error, title, detail, S.Bar_Resume, S.Bar_Stop, S.Bar_DeleteEllipsis);

    private void OnCaptureIssue(BarIssueButton button)
    {
        _ = button switch
        {
            BarIssueButton.Primary => ResumeRecordingAsync(),
            BarIssueButton.Secondary => CompleteRecordingAsync(),
            _ => ConfirmAndCancelRecordingAsync()
        };
    }

    private async Task PauseTracksAsync()
    {
        _capture.Pause();
        await _pipeline.PauseAsync();
        await Quietly(_camera.PauseAsync());
        await Quietly(_systemAudio.PauseAsync());
    }

    /// <summary>The GPU was reset or the video can no longer be written: keep what is there.</summary>
    private void OnDeviceLost(RecordingManagerError error)
    {
        if (!HasLiveRecording)
        {
            return;
        }

        Logger.Error(error, "[RECORDING] The encoder stopped; keeping the recording");
        _hub.PublishFault(error, "encoding");
        StopAndKeep(RecordingStrings.ReasonEncoder);
    }

    private void OnMicrophoneLost()
    {
        Logger.Warning("[RECORDING] The microphone went away; recording continues without sound");
        RecordingSessionCenter.Shared.Post(new RecordingEvent.TrackLost(RecordingTrack.Microphone));
        RecordingBarController.Shared.SetMicrophoneLost();
        RecordingBarController.Shared.ShowIssue(
            new BarIssue(MicrophoneIssueId, BarIssueKind.Warning, S.Bar_InterruptionMic_Title, S.Bar_InterruptionMic_Message, S.Common_OK),
            _ => RecordingBarController.Shared.RemoveIssue(MicrophoneIssueId));
    }

    private void OnCameraLost()
    {
        if (!HasLiveRecording)
        {
            return;
        }

        Logger.Warning("[RECORDING] The camera went away; recording continues without it");
        RecordingSessionCenter.Shared.Post(new RecordingEvent.TrackLost(RecordingTrack.Camera));
        RecordingBarController.Shared.SetCameraLost();
        CameraPreviewManager.Instance.HidePreviewForLostCamera();
        RecordingBarController.Shared.ShowIssue(
            new BarIssue(CameraIssueId, BarIssueKind.Warning, S.Bar_InterruptionCamera_Title, S.Bar_InterruptionCamera_Message, S.Common_OK),
            _ => RecordingBarController.Shared.RemoveIssue(CameraIssueId));
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Helpers
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>Runs a verb on the live recording, one verb at a time; faults are logged and published.</summary>
    private async Task UnderGateAsync(string verb, Func<RecordingLifecycle, Task> action)
    {
        await _gate.WaitAsync();
        try
        {
            if (_lifecycle is { } lifecycle)
            {
                await action(lifecycle);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RECORDING] {Verb} failed", verb);
            _hub.PublishFault(ex, verb);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Move(RecordingState to, params RecordingState[] from)
    {
        if (_stateMachine.TryTransition(to, from) && _session is { } session)
        {
            session.State = to;
        }
    }

    private PendingRecordingManifest NewManifest(RecordingSession session, PendingRecordingState state) => new()
    {
        RecordingId = session.RecordingId,
        TeamId = session.TeamId,
        UserId = _auth.UserId,
        CreatedAtUtc = session.StartTime,
        State = state,
        VideoFile = Path.GetFileName(session.VideoFilePath),
        AiVideoFile = Path.GetFileName(session.AiInferenceSourceVideoPath),
        ThumbnailFile = NameIfWritten(session.ThumbnailFilePath),
        WorkspaceNoticeMessage = session.WorkspaceNoticeMessage,
        Viewport = session.ViewportDimensions
    };

    /// <summary>The file's name when something was written to it; files live in the recording's folder.</summary>
    private static string? NameIfWritten(string? path) =>
        !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 0 ? Path.GetFileName(path) : null;

    private static void DeleteQuietly(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Logger.Debug("[RECORDING] Couldn't delete {File}: {Message}", Path.GetFileName(path), ex.Message);
        }
    }

    private static async Task Quietly(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[RECORDING] A companion step failed");
        }
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// Waits for <paramref name="task"/> on the UI thread without blocking it: the dispatcher keeps
    /// running (the task's own continuations need it) until the task ends or the time is up.
    /// </summary>
    public static bool WaitPumping(Task task, TimeSpan timeout)
    {
        if (task.IsCompleted)
        {
            return true;
        }

        if (Dispatcher.FromThread(Thread.CurrentThread) == null)
        {
            try
            {
                return task.Wait(timeout);
            }
            catch (AggregateException)
            {
                return true;
            }
        }

        var frame = new DispatcherFrame();
        // Setting Continue wakes the frame from any thread.
        using var timer = new Timer(_ => frame.Continue = false, null, timeout, Timeout.InfiniteTimeSpan);
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        return task.IsCompleted;
    }
}
