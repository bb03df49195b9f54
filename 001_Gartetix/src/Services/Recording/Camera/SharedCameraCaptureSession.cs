/*
 * Runs one shared WinRT camera pipeline that live preview and video recording both draw frames
 * from. Preview callers attach and detach by reference count, recording attaches a pixel sink, and
 * the device is released only once the count is zero and no recording is active. Lifecycle calls
 * are serialized on one semaphore: opening the camera ranks the frame sources, then tries formats
 * in preference order until a frame reader starts. Each arriving frame goes first to the recording
 * sink as BGRA pixels, then, one conversion at a time, to preview subscribers as a bitmap.
 * StopAsync bumps a generation counter so that a preview start already in progress abandons
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Utilities;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Gartetix.Services.Recording.Camera;

/// <summary>
/// Single process-wide camera pipeline: WinRT MediaCapture + MediaFrameReader.
/// Preview and recording attach as consumers so we never open the device twice.
/// </summary>
public sealed class SharedCameraCaptureSession : IDisposable {
    /// <summary>
    /// Each timeout bounds one WinRT async call through WaitAsync, which throws TimeoutException
    /// when the time runs out but does not cancel the underlying operation.
    /// </summary>
    private static readonly TimeSpan InitializeTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan SetFormatTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CreateReaderTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StartReaderTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StopReaderTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The constructor is private, so this is the only instance and therefore the only owner of the
    /// device.
    /// </summary>
    public static SharedCameraCaptureSession Instance { get; } = new();

    /// <summary>
    /// Allows one lifecycle operation at a time; the preview count and the generation are also
    /// changed outside it with Interlocked.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private MediaCapture? _mediaCapture;
    private MediaFrameReader? _frameReader;
    private string? _activeDeviceId;
    /// <summary>
    /// Incremented by every preview start and by StopAsync; a start that later finds a different
    /// value stops its work.
    /// </summary>
    private int _startGeneration;
    private int _previewRefCount;
    private bool _recordingActive;
    /// <summary>
    /// A 0/1 flag that keeps preview bitmap conversions from overlapping.
    /// </summary>
    private int _frameUpdateInProgress;
    /// <summary>
    /// Holds the Environment.TickCount64 millisecond value of the last logged conversion error.
    /// </summary>
    private long _lastConversionErrorTicks;
    /// <summary>
    /// Takes the pixels, width, height and a timestamp in ticks.
    /// </summary>
    private Action<byte[], int, int, long>? _recordingSink;

    public event Action<System.Windows.Media.Imaging.BitmapSource>? PreviewFrameAvailable;

    /// <summary>The camera failed (unplugged, taken by another app) while a recording took its frames.</summary>
    public event Action? RecordingFeedLost;

    /// <summary>
    /// This is true whenever a reader exists, including when only recording is using it.
    /// </summary>
    public bool IsPreviewRunning => _frameReader != null;

    public bool IsRecording => _recordingActive;

    private SharedCameraCaptureSession() { }

    /// <summary>Attach a live-preview consumer. Starts MediaCapture+reader if needed.</summary>
    public async Task AddPreviewConsumerAsync(string deviceId) {
        // The count is raised before waiting on the gate, so a concurrent removal that takes the
        // gate first still sees this consumer and keeps the camera.
        Interlocked.Increment(ref _previewRefCount);
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try {
            // While recording, the deviceId argument is ignored and preview shows the recording's
            // device.
            if (_recordingActive) {
                // Already have frames for recording; preview will read PreviewFrameAvailable.
                return;
            }
            await EnsurePreviewPipelineAsync(deviceId).ConfigureAwait(false);
        } finally {
            _lifecycleGate.Release();
        }
    }

    /// <summary>Detach preview (frees the camera when nothing else is using it).</summary>
    public async Task RemovePreviewConsumerAsync() {
        // Clamps the count at zero when removals outnumber additions; for example, 0 becomes -1
        // and is then reset to 0.
        if (Interlocked.Decrement(ref _previewRefCount) < 0) {
            Interlocked.Exchange(ref _previewRefCount, 0);
        }

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try {
            if (_previewRefCount == 0 && !_recordingActive) {
                await StopPreviewReaderInternalAsync().ConfigureAwait(false);
                await DisposeMediaCaptureIfIdleAsync().ConfigureAwait(false);
            }
        } finally {
            _lifecycleGate.Release();
        }
    }

    /// <summary>Start raw BGRA delivery for video encoding from the shared pipeline.</summary>
    public async Task StartRecordingFeedAsync(string deviceId, Action<byte[], int, int, long> sink) {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try {
            // Reuses the open capture when it is for the same device; otherwise the old capture
            // and its reader are torn down first.
            var capture = await EnsureMediaCaptureAsync(deviceId).ConfigureAwait(false);
            if (_frameReader == null) {
                await StartPreviewReaderAsync(capture, deviceId).ConfigureAwait(false);
            }

            // StartPreviewReaderAsync only logs and returns when no source or format works, so
            // this check turns that outcome into an error for the recorder.
            if (_frameReader == null) {
                throw new InvalidOperationException("Camera frame reader could not be started for recording.");
            }

            // OnFrameArrived reads only the sink, so frames reach the recorder as soon as it is
            // set.
            _recordingSink = sink;
            _recordingActive = true;
            Logger.Info("[CAMERA_SHARED] Recording feed attached for device {DeviceId}", deviceId);
        } finally {
            _lifecycleGate.Release();
        }
    }

    public async Task StopRecordingFeedAsync() {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try {
            // Cleared before the idle check so that DisposeMediaCaptureIfIdleAsync does not see a
            // recording that is ending.
            _recordingActive = false;
            _recordingSink = null;

            // If preview consumers remain, the reader keeps running for them.
            if (_previewRefCount == 0) {
                await StopPreviewReaderInternalAsync().ConfigureAwait(false);
                await DisposeMediaCaptureIfIdleAsync().ConfigureAwait(false);
            }
        } finally {
            _lifecycleGate.Release();
        }
    }

    /// <summary>Full shutdown of the shared pipeline.</summary>
    public async Task StopAsync() {
        // Bumped before waiting on the gate, so an EnsurePreviewPipelineAsync that holds the gate
        // returns at its next generation check instead of restarting the camera.
        Interlocked.Increment(ref _startGeneration);
        Interlocked.Exchange(ref _previewRefCount, 0);
        _recordingActive = false;
        _recordingSink = null;

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try {
            await StopPreviewReaderInternalAsync().ConfigureAwait(false);
            // Unlike the idle variant, this disposes the capture whatever the counts are.
            await DisposeMediaCaptureAsync().ConfigureAwait(false);
        } finally {
            _lifecycleGate.Release();
        }
    }

    private async Task EnsurePreviewPipelineAsync(string deviceId) {
        // The compare fails only if another increment lands between these two lines.
        var generation = Interlocked.Increment(ref _startGeneration);
        if (generation != _startGeneration) {
            return;
        }

        // The same device with a running reader needs no work.
        if (_frameReader != null && string.Equals(_activeDeviceId, deviceId, StringComparison.Ordinal)) {
            return;
        }

        await StopPreviewReaderInternalAsync().ConfigureAwait(false);
        // StopAsync may have bumped the generation during the awaited stop, so this check stops
        // the restart.
        if (generation != _startGeneration) {
            return;
        }

        var capture = await EnsureMediaCaptureAsync(deviceId).ConfigureAwait(false);
        await StartPreviewReaderAsync(capture, deviceId).ConfigureAwait(false);
    }

    private async Task<MediaCapture> EnsureMediaCaptureAsync(string deviceId) {
        // A capture is reused only for the identical device id, compared ordinally.
        if (_mediaCapture != null && string.Equals(_activeDeviceId, deviceId, StringComparison.Ordinal)) {
            return _mediaCapture;
        }

        // Disposal also stops any reader attached to the old capture and clears the device id.
        await DisposeMediaCaptureAsync().ConfigureAwait(false);

        var capture = new MediaCapture();
        try {
            // Opens video only, with no audio, and asks for frames in CPU memory.
            await capture.InitializeAsync(new MediaCaptureInitializationSettings {
                StreamingCaptureMode = StreamingCaptureMode.Video,
                VideoDeviceId = deviceId,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            }).AsTask().WaitAsync(InitializeTimeout).ConfigureAwait(false);
        } catch (Exception) {
            // On failure or timeout the partly built capture is disposed and the exception is
            // rethrown; the fields stay cleared from the earlier disposal.
            try { capture.Dispose(); } catch { }
            throw;
        }

        // The failure handler is attached only once initialization has succeeded.
        capture.Failed += OnMediaCaptureFailed;
        _mediaCapture = capture;
        _activeDeviceId = deviceId;
        Logger.Info("[CAMERA_SHARED] MediaCapture initialized for device {DeviceId}", deviceId);
        return _mediaCapture;
    }

    private async Task StartPreviewReaderAsync(MediaCapture capture, string deviceId) {
        // Sources are ranked highest first by ScoreSource; OrderByDescending is stable, so sources
        // with equal scores keep the dictionary's order.
        var sources = (capture.FrameSources?.Values ?? Enumerable.Empty<MediaFrameSource>())
            .OrderByDescending(ScoreSource)
            .ToList();

        if (sources.Count == 0) {
            Logger.Warning("[CAMERA_SHARED] No frame sources after MediaCapture init");
            return;
        }

        foreach (var source in sources) {
            if (await TryStartReaderAsync(capture, source).ConfigureAwait(false)) {
                _activeDeviceId = deviceId;
                return;
            }
        }

        // Formats are logged only after every source has failed, to aid diagnosis.
        LogSupportedFormats(sources);
        Logger.Warning("[CAMERA_SHARED] Unable to start preview on any frame source/format");
    }

    private async Task StopPreviewReaderInternalAsync() {
        if (_frameReader == null) {
            return;
        }

        try {
            // Unsubscribes before stopping so no frame callbacks run during teardown; a failure or
            // timeout of the stop is ignored and the reader is disposed anyway.
            _frameReader.FrameArrived -= OnFrameArrived;
            await _frameReader.StopAsync().AsTask().WaitAsync(StopReaderTimeout).ConfigureAwait(false);
        } catch {
            // Best-effort stop.
        }

        _frameReader.Dispose();
        _frameReader = null;
    }

    private async Task DisposeMediaCaptureIfIdleAsync() {
        if (_previewRefCount > 0 || _recordingActive) {
            return;
        }
        await DisposeMediaCaptureAsync().ConfigureAwait(false);
    }

    private async Task DisposeMediaCaptureAsync() {
        // Cleared first so that a later EnsureMediaCaptureAsync cannot match a stale device id.
        _activeDeviceId = null;
        await StopPreviewReaderInternalAsync().ConfigureAwait(false);
        if (_mediaCapture == null) {
            return;
        }

        _mediaCapture.Failed -= OnMediaCaptureFailed;
        _mediaCapture.Dispose();
        _mediaCapture = null;
    }

    /// <summary>
    /// Raised by WinRT outside the gate; it only notifies recording consumers and leaves the
    /// pipeline in place.
    /// </summary>
    private void OnMediaCaptureFailed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs) {
        Logger.Warning("[CAMERA_SHARED] MediaCapture failed (0x{Code:X8}): {Message}",
            errorEventArgs.Code, errorEventArgs.Message);
        if (_recordingActive) {
            RecordingFeedLost?.Invoke();
        }
    }

    private async Task<bool> TryStartReaderAsync(MediaCapture capture, MediaFrameSource source) {
        // The list is materialized so the empty case can be detected before any formats are tried.
        var candidates = GetFormatCandidates(source).ToList();
        if (candidates.Count == 0) {
            Logger.Debug("[CAMERA_SHARED] Source {Kind}/{Stream} has no supported formats",
                source.Info.SourceKind, source.Info.MediaStreamType);
            return false;
        }

        foreach (var format in candidates) {
            try {
                // A format that fails or times out is skipped and the next candidate is tried.
                await source.SetFormatAsync(format).AsTask().WaitAsync(SetFormatTimeout).ConfigureAwait(false);
            } catch (Exception formatEx) {
                Logger.Debug("[CAMERA_SHARED] SetFormat {Subtype} failed on {Kind}/{Stream}: {Message}",
                    format.Subtype, source.Info.SourceKind, source.Info.MediaStreamType, formatEx.Message);
                continue;
            }

            MediaFrameReader reader;
            try {
                reader = await capture.CreateFrameReaderAsync(source)
                    .AsTask()
                    .WaitAsync(CreateReaderTimeout)
                    .ConfigureAwait(false);
            } catch (Exception readerEx) {
                Logger.Debug("[CAMERA_SHARED] CreateFrameReader failed for {Subtype}: {Message}",
                    format.Subtype, readerEx.Message);
                continue;
            }

            // Realtime mode lets the reader drop frames when processing falls behind, instead of
            // queueing them.
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            // Attached before StartAsync so the first frames are not missed; every failure path
            // below detaches it again before disposing the reader.
            reader.FrameArrived += OnFrameArrived;

            MediaFrameReaderStartStatus startResult;
            try {
                startResult = await reader.StartAsync().AsTask().WaitAsync(StartReaderTimeout).ConfigureAwait(false);
            } catch (Exception startEx) {
                Logger.Debug("[CAMERA_SHARED] StartAsync failed for {Subtype}: {Message}",
                    format.Subtype, startEx.Message);
                reader.FrameArrived -= OnFrameArrived;
                reader.Dispose();
                continue;
            }
            // Any other status disposes this reader and moves on to the next format.
            if (startResult == MediaFrameReaderStartStatus.Success) {
                _frameReader = reader;
                Logger.Info("[CAMERA_SHARED] Preview started ({Kind}/{Stream}, {Subtype})",
                    source.Info.SourceKind, source.Info.MediaStreamType, format.Subtype);
                return true;
            }

            Logger.Debug("[CAMERA_SHARED] StartAsync returned {Status} for {Kind}/{Stream} {Subtype}",
                startResult, source.Info.SourceKind, source.Info.MediaStreamType, format.Subtype);
            reader.FrameArrived -= OnFrameArrived;
            reader.Dispose();
        }

        return false;
    }

    /// <summary>
    /// For example, a Color preview source scores 150, a Color record source 140, and a non-color
    /// preview source 50.
    /// </summary>
    private static int ScoreSource(MediaFrameSource source) {
        var score = 0;
        if (source.Info.SourceKind == MediaFrameSourceKind.Color) {
            score += 100;
        }
        if (source.Info.MediaStreamType == MediaStreamType.VideoPreview) {
            score += 50;
        } else if (source.Info.MediaStreamType == MediaStreamType.VideoRecord) {
            score += 40;
        }
        return score;
    }

    /// <summary>
    /// Yields the first supported format of each preferred subtype in fixed order, then the first
    /// format of each remaining subtype; for example, supported [Mjpg 1080p, Nv12 720p, Mjpg 720p]
    /// gives Nv12 720p, then Mjpg 1080p.
    /// </summary>
    private static IEnumerable<MediaFrameFormat> GetFormatCandidates(MediaFrameSource source) {
        var supported = source.SupportedFormats?.ToList() ?? new List<MediaFrameFormat>();
        if (supported.Count == 0) {
            yield break;
        }

        var preferredSubtypes = new[] {
            MediaEncodingSubtypes.Nv12,
            MediaEncodingSubtypes.Yuy2,
            MediaEncodingSubtypes.Bgra8,
            MediaEncodingSubtypes.Rgb24,
            MediaEncodingSubtypes.Mjpg
        };

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var subtype in preferredSubtypes) {
            // This match is case-sensitive, while the seen set ignores case, so each subtype is
            // yielded at most once.
            var match = supported.FirstOrDefault(f => f.Subtype == subtype);
            if (match != null && seen.Add(match.Subtype)) {
                yield return match;
            }
        }

        foreach (var fmt in supported) {
            if (seen.Add(fmt.Subtype)) {
                yield return fmt;
            }
        }
    }

    private static void LogSupportedFormats(IReadOnlyList<MediaFrameSource> sources) {
        foreach (var source in sources) {
            var formats = source.SupportedFormats?
                .Select(f => f.Subtype)
                .Distinct()
                .ToList() ?? new List<string>();
            Logger.Debug("[CAMERA_SHARED] Source {Kind}/{Stream} formats: {Formats}",
                source.Info.SourceKind,
                source.Info.MediaStreamType,
                formats.Count == 0 ? "(none)" : string.Join(", ", formats));
        }
    }

    /// <summary>
    /// Runs as an async void handler, so every exception is caught inside it. The sink and the
    /// subscriber state are read once so that a concurrent detach cannot change them partway
    /// through a frame.
    /// </summary>
    private async void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args) {
        var recordingSink = _recordingSink;
        var hasPreviewConsumer = PreviewFrameAvailable != null;
        if (recordingSink == null && !hasPreviewConsumer) {
            return;
        }

        MediaFrameReference? frame = null;
        try {
            // Returns null when no frame is ready, and the frame is then skipped.
            frame = sender.TryAcquireLatestFrame();
            if (frame == null) {
                return;
            }

            if (recordingSink != null && CameraFrameConverter.TryGetRecordingBgra(frame,
                    out var recordingPixels,
                    out var recordingWidth,
                    out var recordingHeight)) {
                // Uses the frame's system-relative time and falls back to wall-clock UTC ticks,
                // which are on a different time base.
                var timestampTicks = frame.SystemRelativeTime?.Ticks ?? DateTime.UtcNow.Ticks;
                recordingSink(recordingPixels, recordingWidth, recordingHeight, timestampTicks);
            }

            if (!hasPreviewConsumer) {
                return;
            }

            // If a preview conversion is still running, this frame is not shown in preview; the
            // recorder has already received it.
            if (Interlocked.CompareExchange(ref _frameUpdateInProgress, 1, 0) != 0) {
                return;
            }

            try {
                var bitmap = await CameraFrameConverter.ToBitmapSourceAsync(frame).ConfigureAwait(false);
                if (bitmap is not null) {
                    PreviewFrameAvailable?.Invoke(bitmap);
                }
            } finally {
                Interlocked.Exchange(ref _frameUpdateInProgress, 0);
            }
        } catch (Exception conversionEx) {
            LogConversionErrorThrottled(conversionEx.Message);
        } finally {
            // The frame is disposed only after the awaited preview conversion has finished with
            // it.
            frame?.Dispose();
        }
    }

    private void LogConversionErrorThrottled(string message) {
        var now = Environment.TickCount64;
        var previous = Interlocked.Read(ref _lastConversionErrorTicks);
        // Logs at most once per 5000 ms; the read and the exchange are separate, so two threads
        // may both log at the boundary.
        if (now - previous < 5000) {
            return;
        }
        Interlocked.Exchange(ref _lastConversionErrorTicks, now);
        Logger.Debug("[CAMERA_SHARED] Frame conversion failed: {Message}", message);
    }

    public void Dispose() {
        // Blocks synchronously until the async shutdown completes, then disposes the gate.
        StopAsync().GetAwaiter().GetResult();
        _lifecycleGate.Dispose();
    }
}
