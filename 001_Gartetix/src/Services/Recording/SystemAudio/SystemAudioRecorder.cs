/*
 * Captures the default playback device's output through WASAPI loopback into a temporary WAV file,
 * then encodes that file to AAC at the output path. StartAsync opens the capture, pads leading
 * silence to match the shared recording timeline and starts a silent output stream.
 * OnDataAvailable appends buffers under a lock unless the recorder is paused. Pausing only drops
 * incoming buffers and adds up paused time, which LogCapturedDuration subtracts when it compares
 * captured audio with elapsed time. CompleteAsync stops capture, encodes once and reuses that
 * result on later calls. RestartAsync and CancelAsync delete both files, while Dispose stops
 * capture without deleting anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Utilities;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Gartetix.Services.Recording.SystemAudio;

public sealed class SystemAudioRecorder : IDisposable
{
    /// <summary>
    /// Guards the capture, writer and pause state, which are shared between the capture callback
    /// thread and the control methods.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Measures wall time from capture start until StopCaptureAsync and is read only by
    /// LogCapturedDuration.
    /// </summary>
    private readonly Stopwatch _captureClock = new();

    private readonly string _outputPath;
    /// <summary>
    /// Path.ChangeExtension turns "take.m4a" into "take.loopback.wav" beside the final file.
    /// </summary>
    private readonly string _tempWavPath;
    private WasapiLoopbackCapture? _capture;
    private WasapiOut? _silenceKeepAlive;
    private WaveFormat? _captureFormat;
    private WaveFileWriter? _writer;

    private bool _isEnabled;
    private bool _isRecording;
    private bool _isPaused;
    private bool _hasFinalized;
    /// <summary>
    /// Counts only bytes delivered by the capture and excludes the leading silence. A value of zero
    /// makes CompleteAsync discard the take.
    /// </summary>
    private long _audioBytesWritten;
    private TimeSpan _totalPausedDuration = TimeSpan.Zero;
    private DateTime _pauseStartUtc;

    public SystemAudioRecorder(string outputPath)
    {
        _outputPath = outputPath;
        _tempWavPath = Path.ChangeExtension(outputPath, ".loopback.wav")!;
        _isEnabled = RecordingCapturePreferences.ShouldCaptureSystemAudio;
    }

    // Whether system audio is being captured for this recording. Snapshotted at
    // construction and refreshed on restart.
    public bool IsEnabled => _isEnabled;

    public async Task StartAsync()
    {
        if (!_isEnabled)
            return;

        await Task.Run(() =>
        {
            lock (_lock)
            {
                // Makes a second StartAsync a no-op while a capture is already open.
                if (_isRecording)
                    return;

                // Initialize MediaFoundation so we can encode the loopback
                // capture to AAC at the end.
                MediaFoundationApi.Startup();

                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                var renderDevice = enumerator.GetDefaultAudioEndpoint(
                    NAudio.CoreAudioApi.DataFlow.Render,
                    NAudio.CoreAudioApi.Role.Multimedia);

                _capture = new WasapiLoopbackCapture(renderDevice);
                // The writer uses the capture's own format, so buffers are written unchanged and
                // conversion waits until encoding.
                _captureFormat = _capture.WaveFormat;
                _writer = new WaveFileWriter(_tempWavPath, _captureFormat);
                // Resets the per-take counters, because RestartAsync reuses this instance.
                _audioBytesWritten = 0;
                _totalPausedDuration = TimeSpan.Zero;

                // Pad the start of the track for the time the other captures
                // have already been running.
                long leadingMs = WriteLeadingSilence(_writer, _captureFormat);

                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += (_, _) => { };
                _capture.StartRecording();
                StartSilenceKeepAlive(renderDevice, _captureFormat);
                _captureClock.Restart();
                _isRecording = true;
                _isPaused = false;

                Logger.Info(
                    "[SYSTEM_AUDIO] Loopback capture started on {Device} ({SampleRate} Hz, {Channels} ch, silence keep-alive: {KeepAlive}, leading silence: {LeadingMs} ms)",
                    renderDevice.FriendlyName,
                    _captureFormat.SampleRate,
                    _captureFormat.Channels,
                    _silenceKeepAlive != null,
                    leadingMs);
            }
        }).ConfigureAwait(false);
    }

    // Pads the track with silence for the lead time the other captures have
    // already recorded, written in chunks of at most 64 KB. Returns the lead
    // time in milliseconds.
    private long WriteLeadingSilence(WaveFileWriter writer, WaveFormat format)
    {
        if (!CompanionRecordingTimeline.TryGetElapsedMilliseconds(out long leadMs) || leadMs <= 0)
            return 0;

        // Rounds down to whole sample frames so the channels stay aligned. For example, at 44100
        // Hz, 16-bit stereo (176400 bytes/s, BlockAlign 4), 7 ms gives 1234 raw bytes and 1232
        // written.
        long rawBytes = leadMs * format.AverageBytesPerSecond / 1000;
        long bytes = rawBytes - rawBytes % format.BlockAlign;

        // One buffer is allocated and reused for every chunk. Capping it at 64 KB keeps the int
        // cast in range for long leads.
        var buffer = new byte[(int)Math.Min(bytes, 64 * 1024)];
        long remaining = bytes;
        while (remaining > 0)
        {
            int chunk = (int)Math.Min(remaining, buffer.Length);
            writer.Write(buffer, 0, chunk);
            remaining -= chunk;
        }

        return leadMs;
    }

    // WASAPI loopback capture only raises DataAvailable while the endpoint has
    // audio to render. Recording silence must occur rather than be dropped, so a
    // second output stream plays silence to keep the endpoint rendering. The
    // keep-alive is fully optional and best-effort.
    private void StartSilenceKeepAlive(NAudio.CoreAudioApi.MMDevice device, WaveFormat format)
    {
        try
        {
            var output = new WasapiOut(device, NAudio.CoreAudioApi.AudioClientShareMode.Shared, false, 100);
            // The inner catch disposes an output that failed to initialize or play, then rethrows.
            // The outer handler logs the error and leaves the keep-alive null.
            try
            {
                output.Init(new SilenceProvider(format));
                output.Play();
                _silenceKeepAlive = output;
            }
            catch
            {
                output.Dispose();
                throw;
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(
                "[SYSTEM_AUDIO] Could not start silence keep-alive; silent gaps will be dropped: {Message}",
                ex.Message);
            _silenceKeepAlive = null;
        }
    }

    private void StopSilenceKeepAlive()
    {
        // Clearing the field before Stop means it never refers to an output that is being or has
        // been disposed, even if Stop throws.
        var output = _silenceKeepAlive;
        _silenceKeepAlive = null;
        if (output == null)
            return;

        try
        {
            output.Stop();
        }
        catch (Exception ex)
        {
            Logger.Warning("[SYSTEM_AUDIO] Stopping silence keep-alive: {Message}", ex.Message);
        }
        finally
        {
            output.Dispose();
        }
    }

    // Reports how much audio was captured against how much recording time
    // elapsed, so regressions in the silence handling are visible in the log.
    private void LogCapturedDuration()
    {
        var format = _captureFormat;
        if (format == null || format.AverageBytesPerSecond <= 0)
            return;

        // For example, 1,764,000 bytes at 176400 bytes/s is 10 s captured. With a 12 s clock and
        // 1.5 s paused, elapsed time is 10.5 s and drift is -500 ms, so this logs at Info. A drift
        // beyond ±1000 ms logs a Warning.
        var captured = TimeSpan.FromSeconds(
            Interlocked.Read(ref _audioBytesWritten) / (double)format.AverageBytesPerSecond);
        var elapsed = _captureClock.Elapsed - _totalPausedDuration;
        var drift = captured - elapsed;

        const string message =
            "[SYSTEM_AUDIO] Captured {CapturedSeconds:F2}s of audio for {ExpectedSeconds:F2}s of recording (difference {DriftMs:F0} ms)";
        if (Math.Abs(drift.TotalMilliseconds) > 1000)
            Logger.Warning(message, captured.TotalSeconds, elapsed.TotalSeconds, drift.TotalMilliseconds);
        else
            Logger.Info(message, captured.TotalSeconds, elapsed.TotalSeconds, drift.TotalMilliseconds);
    }

    public Task PauseAsync()
    {
        // The capture keeps running during a pause, and OnDataAvailable discards buffers while the
        // flag is set, so paused time never reaches the file.
        if (!_isEnabled || !_isRecording || _isPaused)
            return Task.CompletedTask;

        lock (_lock)
        {
            _isPaused = true;
            _pauseStartUtc = DateTime.UtcNow;
        }

        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        if (!_isEnabled || !_isRecording || !_isPaused)
            return Task.CompletedTask;

        lock (_lock)
        {
            // Adds this pause's span to the total that LogCapturedDuration subtracts from the
            // clock.
            _totalPausedDuration += DateTime.UtcNow - _pauseStartUtc;
            _isPaused = false;
        }

        return Task.CompletedTask;
    }

    public async Task RestartAsync(string newOutputPath)
    {
        // Deletes both the temp WAV and any encoded output from the previous take before the
        // preference is re-read.
        await StopCaptureAsync(deleteOutput: true).ConfigureAwait(false);

        // Re-read here so the toggle takes effect on this same take: an enable
        // means a fresh loopback capture begins now, and a disable leaves the
        // recorder inert. _outputPath and _tempWavPath keep the paths given at
        // construction.
        _hasFinalized = false;
        _totalPausedDuration = TimeSpan.Zero;
        _isEnabled = RecordingCapturePreferences.ShouldCaptureSystemAudio;

        if (!_isEnabled)
            return;

        // Make sure the new output directory exists before capture restarts.
        var directory = Path.GetDirectoryName(newOutputPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        await StartAsync().ConfigureAwait(false);
    }

    public async Task<string?> CompleteAsync()
    {
        if (!_isEnabled)
            return null;

        // A repeat call returns the earlier result without encoding again. It yields null if that
        // take produced no file.
        if (_hasFinalized)
            return File.Exists(_outputPath) && new FileInfo(_outputPath).Length > 0 ? _outputPath : null;

        // Keeps the temp WAV, because it is the encoder's input.
        await StopCaptureAsync(deleteOutput: false).ConfigureAwait(false);
        LogCapturedDuration();

        // Having no data means an empty take. Both files are removed and the recorder is marked
        // finalized, so later calls return null.
        if (!File.Exists(_tempWavPath) || Interlocked.Read(ref _audioBytesWritten) == 0)
        {
            TryDelete(_tempWavPath);
            TryDelete(_outputPath);
            _hasFinalized = true;
            Logger.Warning("[SYSTEM_AUDIO] No loopback samples captured");
            return null;
        }

        try
        {
            await Task.Run(() =>
            {
                using var reader = new MediaFoundationReader(_tempWavPath);
                // Encodes at 256000 bits per second. The WAV is in WASAPI's mix format, which the
                // AAC encoder doesn't take; MediaFoundationReader hands it on as PCM.
                MediaFoundationEncoder.EncodeToAac(reader, _outputPath, 256_000);
            }).ConfigureAwait(false);

            // If the encoder leaves an empty or missing file, control falls through to the cleanup
            // below and returns null.
            TryDelete(_tempWavPath);
            _hasFinalized = true;

            if (File.Exists(_outputPath) && new FileInfo(_outputPath).Length > 0)
            {
                Logger.Success("[SYSTEM_AUDIO] Encoded system audio to " + _outputPath);
                return _outputPath;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SYSTEM_AUDIO] Failed to encode system audio");
        }

        // Reached after an encoding exception or an empty output, and deletes whatever was
        // written.
        TryDelete(_tempWavPath);
        TryDelete(_outputPath);
        _hasFinalized = true;
        return null;
    }

    public async Task CancelAsync()
    {
        await StopCaptureAsync(deleteOutput: true).ConfigureAwait(false);
        // Marks the take finalized so a later CompleteAsync finds no output file and returns null
        // instead of encoding.
        _hasFinalized = true;
    }

    private async Task StopCaptureAsync(bool deleteOutput)
    {
        await Task.Run(() =>
        {
            WasapiLoopbackCapture? capture;
            // Taking the capture out of the field under the lock means only one caller ever gets a
            // non-null capture to stop and dispose.
            lock (_lock)
            {
                capture = _capture;
                _capture = null;
            }

            if (capture != null)
            {
                try
                {
                    // Unsubscribing first stops further buffers from reaching the writer once
                    // stopping begins.
                    capture.DataAvailable -= OnDataAvailable;
                    capture.StopRecording();
                }
                catch (Exception ex)
                {
                    Logger.Warning("[SYSTEM_AUDIO] StopRecording: {Message}", ex.Message);
                }
                finally
                {
                    capture.Dispose();
                }
            }

            lock (_lock)
            {
                StopSilenceKeepAlive();

                // If capture stops while paused, the open pause span is closed here, so the
                // duration log does not count it as recorded time.
                if (_isPaused)
                {
                    _totalPausedDuration += DateTime.UtcNow - _pauseStartUtc;
                }
                _captureClock.Stop();

                // Disposing the WaveFileWriter completes the WAV header. Nulling it makes any late
                // callback drop its buffer.
                _writer?.Dispose();
                _writer = null;
                _isRecording = false;
                _isPaused = false;
            }
        }).ConfigureAwait(false);

        // Deletion runs after the background stop, once the writer has released the temp file.
        if (deleteOutput)
        {
            TryDelete(_tempWavPath);
            TryDelete(_outputPath);
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
            return;

        lock (_lock)
        {
            // A null writer means capture is stopping or stopped, so late buffers are dropped.
            if (_isPaused || _writer == null)
                return;

            _writer.Write(e.Buffer, 0, e.BytesRecorded);
            // Updated with Interlocked so CompleteAsync and LogCapturedDuration can read the count
            // without taking the lock.
            Interlocked.Add(ref _audioBytesWritten, e.BytesRecorded);
        }
    }

    /// <summary>
    /// Deletion is best-effort, and any error is ignored so cleanup never throws.
    /// </summary>
    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        try
        {
            // Blocks until capture has stopped and ignores any error. Files are left on disk.
            StopCaptureAsync(deleteOutput: false).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }
}
