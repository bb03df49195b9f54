/*
 * Records the selected camera to an MP4 for one recording session, driven by the caller through
 * InitializeAsync, StartAsync, pause and resume, RestartAsync, and CompleteAsync or CancelAsync.
 * StartAsync prepares the output path, settles a timeline origin shared with the microphone and
 * attaches OnRecordingFrame to the shared capture session's recording feed. The encoder is created
 * on the first frame, once the frame size is known, and every later frame goes to it.
 * CompleteAsync detaches the feed, finalizes the writer on a worker thread and aligns the finished
 * file by the leading offset. Failures turn camera video off rather than failing the recording.
 */
using System.IO;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Camera;

public sealed class CameraRecorder : IDisposable
{
    /// <summary>
    /// Passed to the writer, which uses it for the media type, the bitrate and fallback frame
    /// spacing; actual sample times come from frame timestamps.
    /// </summary>
    private const int NominalFps = 30;
    private static readonly TimeSpan AttachTimeout = TimeSpan.FromSeconds(10);

    private string _outputPath;
    private readonly string? _deviceId;

    private CameraFrameSinkWriter? _writer;
    /// <summary>
    /// Volatile because it is set inside the frame callback and read by later callbacks outside the
    /// lock.
    /// </summary>
    private volatile bool _writerInitFailed;

    private bool _isEnabled;
    private bool _isRecording;
    private bool _isPaused;
    private bool _feedAttached;

    /// <summary>Elapsed recording ms when this clip's origin was captured (align playback with microphone).</summary>
    private long _leadingOffsetMs;

    private readonly object _writerInitLock = new();

    public CameraRecorder(string outputPath)
    {
        _outputPath = outputPath;
        _isEnabled = RecordingCapturePreferences.IsCameraEnabled;
        _deviceId = RecordingCapturePreferences.SelectedCameraDeviceId;
    }

    public bool IsEnabled => _isEnabled;

    public Task InitializeAsync()
    {
        if (!_isEnabled || string.IsNullOrEmpty(_deviceId))
        {
            return Task.CompletedTask;
        }

        Logger.Success("[CAMERA] Recorder ready for device {DeviceId} (frame-reader encode)", _deviceId);
        return Task.CompletedTask;
    }

    public async Task StartAsync()
    {
        if (!_isEnabled || string.IsNullOrEmpty(_deviceId) || _isRecording)
        {
            return;
        }

        try
        {
            // Removes an old file at the path before capture starts.
            if (File.Exists(_outputPath))
            {
                File.Delete(_outputPath);
            }

            var dir = Path.GetDirectoryName(_outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[CAMERA] Could not prepare output path; continuing without camera video");
            _isEnabled = false;
            return;
        }

        // When a shared origin is required, waits up to 5 s for it and then marks it here if it is
        // still missing.
        if (CompanionRecordingTimeline.RequiresSharedOrigin)
        {
            await CompanionRecordingTimeline.WaitForOriginAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (!CompanionRecordingTimeline.HasOrigin)
            {
                Logger.Warning("[CAMERA] Microphone origin missing after wait; using camera-owned timeline");
                CompanionRecordingTimeline.MarkOriginIfNeeded();
            }
        }
        else
        {
            CompanionRecordingTimeline.MarkOriginIfNeeded();
        }

        // E.g. if the origin was marked 250 ms before this point, the offset is 250 and is passed
        // to the aligner on completion; without an origin it is 0.
        _leadingOffsetMs = CompanionRecordingTimeline.TryGetElapsedMilliseconds(out var elapsedMs)
            ? elapsedMs
            : 0L;

        _writerInitFailed = false;
        _isPaused = false;

        try
        {
            // WaitAsync only stops waiting after 10 s and throws, which sends a slow or failing
            // attach to AbortFailedStartAsync.
            await SharedCameraCaptureSession.Instance
                .StartRecordingFeedAsync(_deviceId, OnRecordingFrame)
                .WaitAsync(AttachTimeout)
                .ConfigureAwait(false);

            _feedAttached = true;
            _isRecording = true;
            Logger.Info("[CAMERA] Recording started to {Path} (leading offset {OffsetMs}ms)",
                _outputPath, _leadingOffsetMs);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[CAMERA] Failed to start camera feed; continuing without camera video");
            await AbortFailedStartAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Double-checked creation: the fast path reads _writer without the lock, and the locked path
    /// rechecks before building a writer sized from this frame. An init failure sets
    /// _writerInitFailed, which makes every later frame return early.
    /// </summary>
    private void OnRecordingFrame(byte[] bgra, int width, int height, long timestampTicks)
    {
        if (!_isRecording || _isPaused || _writerInitFailed)
        {
            return;
        }

        // Fast path when writer already exists
        var writer = _writer;
        if (writer == null)
        {
            lock (_writerInitLock)
            {
                if (_writerInitFailed)
                {
                    return;
                }

                if (_writer == null)
                {
                    try
                    {
                        var w = new CameraFrameSinkWriter(_outputPath, NominalFps);
                        w.Initialize(width, height);
                        _writer = w;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("[CAMERA] Encoder init failed; no camera video: {Message}", ex.Message);
                        _writerInitFailed = true;
                        return;
                    }
                }

                writer = _writer;
            }
        }

        writer.SubmitFrame(bgra, width, height, timestampTicks);
    }

    public Task PauseAsync()
    {
        if (_isRecording && !_isPaused)
        {
            // With no writer created yet, there is nothing to pause, and the flag alone makes the
            // callback drop frames.
            _isPaused = true;
            _writer?.Pause();
        }

        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        if (_isRecording && _isPaused)
        {
            _isPaused = false;
            _writer?.Resume();
        }

        return Task.CompletedTask;
    }

    public async Task RestartAsync(string newOutputPath)
    {
        // The current clip is completed first and its path is discarded; the enabled preference is
        // read again, and an empty new path keeps the old one.
        await CompleteAsync().ConfigureAwait(false);

        _isEnabled = RecordingCapturePreferences.IsCameraEnabled;
        if (!_isEnabled)
        {
            return;
        }

        if (!string.IsNullOrEmpty(newOutputPath))
        {
            _outputPath = newOutputPath;
        }

        await InitializeAsync().ConfigureAwait(false);
        await StartAsync().ConfigureAwait(false);
    }

    public async Task<string?> CompleteAsync()
    {
        if (!_isEnabled)
        {
            return null;
        }

        // Stops the feed before the writer is taken and finalized.
        await DetachFeedAsync().ConfigureAwait(false);

        var writer = _writer;
        _writer = null;

        _isRecording = false;
        _isPaused = false;

        string? finalizedPath = null;
        if (writer != null)
        {
            // Run on a worker thread because Complete can block up to 10 s joining the drain
            // thread; the following Dispose skips its join because Complete already ran.
            finalizedPath = await Task.Run(() => writer.Complete()).ConfigureAwait(false);
            writer.Dispose();
        }

        // Only a finalized, non-empty file is aligned and returned.
        if (finalizedPath != null && File.Exists(finalizedPath) && new FileInfo(finalizedPath).Length > 0)
        {
            await CameraVideoTimelineAligner.AlignLeadingOffsetAsync(finalizedPath, _leadingOffsetMs).ConfigureAwait(false);
            return finalizedPath;
        }

        return null;
    }

    /// <summary>
    /// Unlike CompleteAsync, the writer is disposed without Finalize and the output file is
    /// deleted.
    /// </summary>
    public async Task CancelAsync()
    {
        await DetachFeedAsync().ConfigureAwait(false);

        var writer = _writer;
        _writer = null;

        _isRecording = false;
        _isPaused = false;

        writer?.Dispose();

        try
        {
            if (File.Exists(_outputPath))
            {
                File.Delete(_outputPath);
            }
        }
        catch
        {
            // ignored
        }
    }

    private async Task AbortFailedStartAsync()
    {
        await DetachFeedAsync().ConfigureAwait(false);

        var writer = _writer;
        _writer = null;
        writer?.Dispose();

        _isRecording = false;
        _isPaused = false;
        // Disabling camera video here makes a later CompleteAsync return null at once.
        _isEnabled = false;

        try
        {
            if (File.Exists(_outputPath))
            {
                File.Delete(_outputPath);
            }
        }
        catch
        {
            // ignored
        }
    }

    private async Task DetachFeedAsync()
    {
        if (!_feedAttached)
        {
            return;
        }

        // Cleared before awaiting so repeated calls do not stop the feed twice; a failed stop is
        // only logged.
        _feedAttached = false;

        try
        {
            await SharedCameraCaptureSession.Instance.StopRecordingFeedAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning("[CAMERA] Detach recording feed failed: {Message}", ex.Message);
        }
    }

    public void Dispose()
    {
        try
        {
            // Blocks until completion finishes and swallows any error.
            CompleteAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignored
        }
    }
}
