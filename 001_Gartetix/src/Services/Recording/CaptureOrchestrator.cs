/*
 * Drives two screen capture services on one display: a main stream with the cursor hidden and an
 * AI stream with it shown. Their frames, and the main stream's interruptions, are re-raised as
 * this class's own events. Initialize must run first. StartCaptureAsync picks the display and
 * crop, saves them as restart state and starts only the main stream.
 * StartAiCaptureAfterMainReadyAsync starts the AI stream once per session after a configured
 * delay, and a generation counter lets it notice an intervening Stop or start. RestartCaptureAsync
 * uses the saved device name, bounds and crop to find the display again.
 */
using Gartetix.Core.Models.Recording;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Services.Recording.Configuration;
using Gartetix.Services.WindowManagement;
using Gartetix.Utilities;
using SharpDX.Direct3D11;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gartetix.Services.Recording
{
    public sealed class CaptureOrchestrator : ICaptureOrchestrator, IDisposable
    {
        private readonly DisplayManager _displayManager;
        private ScreenCaptureService? _screenCapture;
        private ScreenCaptureService? _aiScreenCapture;
        /// <summary>
        /// Holds 0 or 1 and is touched only through Interlocked or Volatile. It becomes 1 once a
        /// delayed AI start is claimed, and goes back to 0 on StartCaptureAsync, on a failed
        /// delayed start and on Dispose.
        /// </summary>
        private int _aiCaptureStarted;
        /// <summary>
        /// Bumped on every start and stop, so a delayed AI start can tell its session has ended.
        /// </summary>
        private int _captureGeneration;
        // Stable display identifier (DeviceName) + source area, used to find the
        // right display again after the user plugs monitors in or out mid-recording.
        private string? _targetDeviceName;
        /// <summary>
        /// The requested area in virtual-screen coordinates for application and area recordings,
        /// null for full-display ones; RestartCaptureAsync checks the fit only when it has a value.
        /// </summary>
        private System.Drawing.Rectangle? _targetCropInScreen;
        /// <summary>
        /// Display bounds at start time; restart compares the found display's location against them
        /// so the display-relative crop on the services still lines up.
        /// </summary>
        private System.Drawing.Rectangle _targetBounds;

        public event EventHandler<CapturedFrameData>? FrameReceived;
        public event EventHandler<CapturedFrameData>? AiFrameReceived;
        /// <summary>
        /// Raised only from the main service; the AI service's interruptions are never subscribed.
        /// </summary>
        public event EventHandler<CaptureInterruption>? CaptureInterrupted;
        /// <summary>
        /// Zero before any start and after Dispose, which makes the delayed AI start return without
        /// doing anything.
        /// </summary>
        public IntPtr CaptureMonitorHandle { get; private set; }
        public string? CaptureDisplayName { get; private set; }

        public CaptureOrchestrator(DisplayManager displayManager)
        {
            _displayManager = displayManager;
        }

        /// <summary>
        /// Can be called again: existing services are unsubscribed and disposed before new ones are
        /// built, so handlers are never attached twice.
        /// </summary>
        public void Initialize()
        {
            DisposeCaptureServices();
            _screenCapture = new ScreenCaptureService();
            _screenCapture.InitializeDevice();
            // The main stream hides the cursor and the AI stream shows it; apart from this, the
            // two services differ only in which events are forwarded.
            _screenCapture.SetCursorCaptureEnabled(false);
            _screenCapture.FrameReceived += HandleFrameReceived;
            _screenCapture.CaptureInterrupted += HandleCaptureInterrupted;

            _aiScreenCapture = new ScreenCaptureService();
            _aiScreenCapture.InitializeDevice();
            _aiScreenCapture.SetCursorCaptureEnabled(true);
            _aiScreenCapture.FrameReceived += HandleAiFrameReceived;
        }

        /// <summary>
        /// Throws before Initialize and after Dispose, since the services are null then.
        /// </summary>
        public Device GetMainCaptureDevice()
            => _screenCapture?.GetD3DDevice() ?? throw new InvalidOperationException("Main capture device is not initialized.");

        public Device GetAiCaptureDevice()
            => _aiScreenCapture?.GetD3DDevice() ?? throw new InvalidOperationException("AI capture device is not initialized.");

        public async Task StartCaptureAsync(RecordingSession session, string displayId, System.Drawing.Rectangle recordingArea)
        {
            if (_screenCapture == null || _aiScreenCapture == null)
                throw new InvalidOperationException("Capture services were not initialized.");

            try
            {
                Logger.Info("[CAPTURE_ORCH] Starting screen capture for {DisplayId}: {Width}x{Height}", displayId, recordingArea.Width, recordingArea.Height);

                DisplayInfo? targetDisplay;
                System.Drawing.Rectangle cropRegion;

                // RecordingType is compared as an exact string; any other value falls through to
                // full-display capture.
                if (session.RecordingType == "application" || session.RecordingType == "area")
                {
                    if (session.RecordingType == "application")
                    {
                        if (session.WindowHandle == IntPtr.Zero)
                            throw new InvalidOperationException("Application recording requires a target window handle.");

                        // Application recordings find the display through the window first, then
                        // the area, then the id; the primary display is the last resort.
                        targetDisplay = ResolveApplicationRecordingDisplay(_displayManager, session.WindowHandle, recordingArea, displayId)
                            ?? _displayManager.GetPrimaryDisplay();
                    }
                    else
                    {
                        targetDisplay = ResolveTargetDisplay(_displayManager, displayId, recordingArea)
                            ?? _displayManager.GetPrimaryDisplay();
                    }
                    if (targetDisplay == null)
                        throw new InvalidOperationException("No display found for cropped recording.");

                    // Convert the recording area from virtual-screen coordinates into
                    // coordinates relative to the display the frame comes from.
                    cropRegion = new System.Drawing.Rectangle(
                        recordingArea.X - targetDisplay.Bounds.X,
                        recordingArea.Y - targetDisplay.Bounds.Y,
                        recordingArea.Width,
                        recordingArea.Height);

                    // Both services get the same display-relative crop. For example, recordingArea
                    // (2020, 50, 800, 600) on a display whose bounds start at (1920, 0) gives
                    // (100, 50, 800, 600). The size is passed through unclipped.
                    _screenCapture.SetCropArea(cropRegion);
                    _aiScreenCapture.SetCropArea(cropRegion);
                }
                else
                {
                    // Full display recording
                    targetDisplay = ResolveTargetDisplay(_displayManager, displayId) ?? _displayManager.GetPrimaryDisplay();
                    if (targetDisplay == null)
                        throw new InvalidOperationException("No display found for display recording.");

                    // Null clears any crop left from an earlier session, so the whole display is
                    // captured.
                    _screenCapture.SetCropArea(null);
                    _aiScreenCapture.SetCropArea(null);
                }

                // Written before the capture starts, so these hold the new target even if
                // StartCaptureFromMonitor then throws.
                CaptureMonitorHandle = targetDisplay.Handle;
                CaptureDisplayName = targetDisplay.Name;
                _targetDeviceName = targetDisplay.DeviceName;
                _targetBounds = targetDisplay.Bounds;
                _targetCropInScreen = session.RecordingType == "application" || session.RecordingType == "area"
                    ? recordingArea
                    : null;
                // The increment makes any delayed AI start still waiting from an earlier session
                // give up, and clearing the flag lets this session's own delayed start run.
                Interlocked.Increment(ref _captureGeneration);
                Interlocked.Exchange(ref _aiCaptureStarted, 0);

                // Only the main stream starts here; the AI stream waits for
                // StartAiCaptureAfterMainReadyAsync.
                _screenCapture.StartCaptureFromMonitor(targetDisplay.Handle);

                // Everything above runs synchronously, so the returned task is already complete.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[CAPTURE_ORCH] Failed to start screen capture");
                throw;
            }
        }

        /// <summary>
        /// Later calls in the same session return at once, since the exchange below finds the flag
        /// already at 1.
        /// </summary>
        public async Task StartAiCaptureAfterMainReadyAsync()
        {
            if (_aiScreenCapture == null)
                return;

            // Only one delayed AI start per main-capture session.
            if (Interlocked.Exchange(ref _aiCaptureStarted, 1) == 1)
                return;

            // Returning here leaves the flag at 1, so no further delayed start happens until
            // StartCaptureAsync clears it.
            if (CaptureMonitorHandle == IntPtr.Zero)
                return;

            try
            {
                // The snapshot is taken before the delay; a Stop or new StartCaptureAsync during
                // the wait increments the counter, and the check below then drops this start. A
                // negative configured delay is clamped to zero.
                var generation = Volatile.Read(ref _captureGeneration);
                var delayMs = Math.Max(0, ConfigurationManager.Instance.Configuration.Encoder.AiStartupDelayMs);
                if (delayMs > 0)
                    await Task.Delay(delayMs);

                if (generation != Volatile.Read(ref _captureGeneration))
                    return;

                // Reads CaptureMonitorHandle as it is now, which RestartCaptureAsync may have
                // changed during the delay without bumping the generation.
                _aiScreenCapture.StartCaptureFromMonitor(CaptureMonitorHandle);
                Logger.Success($"[CAPTURE_ORCH] AI capture started for: {CaptureDisplayName ?? "selected display"}");
            }
            catch (Exception ex)
            {
                // Clearing the flag on failure lets a later call try the AI start again.
                Interlocked.Exchange(ref _aiCaptureStarted, 0);
                Logger.Error(ex, "[CAPTURE_ORCH] Failed to start delayed AI capture");
            }
        }

        public void Pause()
        {
            _screenCapture?.Pause();
            _aiScreenCapture?.Pause();
        }

        public void Resume()
        {
            _screenCapture?.Resume();
            _aiScreenCapture?.Resume();
        }

        public void Stop()
        {
            // Bumped before stopping so a delayed AI start still in its delay sees a new
            // generation and doesn't start. The flag is left alone; the next StartCaptureAsync
            // resets it.
            Interlocked.Increment(ref _captureGeneration);
            _screenCapture?.StopCapture();
            _aiScreenCapture?.StopCapture();
        }

        /// <summary>
        /// Every failure ends in false rather than an exception: no prior start, display gone, crop
        /// no longer fitting, or an error starting the main stream.
        /// </summary>
        public async Task<bool> RestartCaptureAsync()
        {
            if (_screenCapture == null || _aiScreenCapture == null || string.IsNullOrEmpty(_targetDeviceName))
                return false;

            // Refreshed so displays attached or removed since the start are seen; the match is by
            // DeviceName ignoring case, not by the old handle.
            _displayManager.Refresh();
            var display = _displayManager.GetAllDisplays()
                .FirstOrDefault(d => string.Equals(d.DeviceName, _targetDeviceName, StringComparison.OrdinalIgnoreCase));
            if (display == null)
            {
                Logger.Warning("[CAPTURE_ORCH] Can't resume: display {Display} isn't connected", _targetDeviceName);
                return false;
            }

            // If a display was moved or resized since the recording began, a
            // cropped region may no longer fit inside it — better to pause than
            // hand the encoder frames from the wrong part of the screen.
            if (_targetCropInScreen is { } crop
                && (display.Bounds.Location != _targetBounds.Location || !display.Bounds.Contains(crop)))
            {
                // Example: a start had bounds at (1920, 0) and crop (2020, 50, 1000, 600). If the
                // display now sits at (0, 0), the location test fails. If it shrank to 1024 wide,
                // its right edge 2944 is left of the crop's 3020, so Contains fails. The location
                // must match because the services' crop was made relative to the old bounds.
                Logger.Warning("[CAPTURE_ORCH] Can't resume: {Crop} no longer fits display {Bounds}", crop, display.Bounds);
                return false;
            }

            try
            {
                // Both streams stop before either restarts; the crop already set on the services
                // is kept, which the location check above keeps valid.
                _screenCapture.StopCapture();
                _aiScreenCapture.StopCapture();
                CaptureMonitorHandle = display.Handle;
                CaptureDisplayName = display.Name;
                _screenCapture.StartCaptureFromMonitor(display.Handle);
                Logger.Success("[CAPTURE_ORCH] Capture restarted on {Display}", display.Name);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[CAPTURE_ORCH] Restarting capture failed");
                return false;
            }

            // The AI stream is best-effort: a failure to restart it shouldn't
            // keep the main recording paused.
            try
            {
                // Restarts the AI stream only if its delayed start was already claimed; otherwise
                // a later delayed start picks up the new CaptureMonitorHandle.
                if (Volatile.Read(ref _aiCaptureStarted) == 1)
                    _aiScreenCapture.StartCaptureFromMonitor(display.Handle);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[CAPTURE_ORCH] AI capture didn't restart; continuing without it");
            }

            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Gives (0, 0) before Initialize or after Dispose.
        /// </summary>
        public (int width, int height) GetCaptureDimensions()
            => _screenCapture?.GetCaptureDimensions() ?? (0, 0);

        /// <summary>Total frames the main capture has delivered so far, including invalid ones.</summary>
        public long MainFramesArrived => _screenCapture?.TotalFramesArrived ?? 0;

        /// <summary>
        /// Clearing the handle and flag returns the orchestrator to its pre-start state, but
        /// Initialize must run again before another start.
        /// </summary>
        public void Dispose()
        {
            DisposeCaptureServices();
            CaptureMonitorHandle = IntPtr.Zero;
            CaptureDisplayName = null;
            Interlocked.Exchange(ref _aiCaptureStarted, 0);
        }

        /// <summary>
        /// Resolution order: DeviceName match ignoring case, then the display holding fallbackArea,
        /// then the primary display.
        /// </summary>
        private static DisplayInfo? ResolveTargetDisplay(
            DisplayManager displayManager,
            string? displayId,
            System.Drawing.Rectangle? fallbackArea = null)
        {
            // Refreshed on every call so a reconnected or newly attached display is found.
            displayManager.Refresh();

            if (!string.IsNullOrWhiteSpace(displayId))
            {
                var displayById = displayManager
                    .GetAllDisplays()
                    .FirstOrDefault(d => string.Equals(d.DeviceName, displayId, StringComparison.OrdinalIgnoreCase));

                if (displayById != null)
                    return displayById;
            }

            if (fallbackArea.HasValue)
            {
                var displayByArea = displayManager.GetDisplayFromRectangle(fallbackArea.Value);
                if (displayByArea != null)
                    return displayByArea;
            }

            return displayManager.GetPrimaryDisplay();
        }

        private static DisplayInfo? ResolveApplicationRecordingDisplay(
            DisplayManager displayManager,
            IntPtr windowHandle,
            System.Drawing.Rectangle recordingArea,
            string? fallbackDisplayId = null)
        {
            displayManager.Refresh();

            if (windowHandle != IntPtr.Zero)
            {
                var displayByWindow = displayManager.GetDisplayForWindow(windowHandle);
                if (displayByWindow != null)
                    return displayByWindow;
            }

            var displayByArea = displayManager.GetDisplayFromRectangle(recordingArea);
            if (displayByArea != null)
                return displayByArea;

            // Tries the id, then the area again, and ends at the primary display.
            return ResolveTargetDisplay(displayManager, fallbackDisplayId, recordingArea);
        }

        /// <summary>
        /// Re-raised with the orchestrator as sender, so subscribers never see the inner services.
        /// </summary>
        private void HandleFrameReceived(object? sender, CapturedFrameData frameData)
        {
            FrameReceived?.Invoke(this, frameData);
        }

        private void HandleCaptureInterrupted(object? sender, CaptureInterruption reason)
        {
            CaptureInterrupted?.Invoke(this, reason);
        }

        private void HandleAiFrameReceived(object? sender, CapturedFrameData frameData)
        {
            AiFrameReceived?.Invoke(this, frameData);
        }

        /// <summary>
        /// Handlers are detached before Dispose so a disposed service can't forward frames. The
        /// fields are then nulled, so starts and device getters throw until Initialize runs again.
        /// </summary>
        private void DisposeCaptureServices()
        {
            if (_screenCapture != null)
            {
                _screenCapture.FrameReceived -= HandleFrameReceived;
                _screenCapture.CaptureInterrupted -= HandleCaptureInterrupted;
                _screenCapture.Dispose();
                _screenCapture = null;
            }

            if (_aiScreenCapture != null)
            {
                _aiScreenCapture.FrameReceived -= HandleAiFrameReceived;
                _aiScreenCapture.Dispose();
                _aiScreenCapture = null;
            }
        }
    }
}
