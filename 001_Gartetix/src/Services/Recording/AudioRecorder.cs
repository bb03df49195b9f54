/*
 * Records microphone audio through a Windows MediaCapture in audio-only mode into a 48 kHz stereo
 * AAC M4A file. When the session completes, NAudio turns that file into a separate 16 kHz mono AAC
 * spoken track. Callers must run InitializeAsync, then StartAsync, optionally
 * PauseAsync/ResumeAsync or RestartAsync, and finally CompleteAsync or CancelAsync. These methods
 * share the _isRecording and _isPaused flags, the current LowLagMediaRecording and the active
 * microphone path, which RestartAsync can swap for a new file. A capture failure sets a one-way
 * lost flag and raises Lost without stopping the recording.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Gartetix.Utilities;
using Gartetix.Services.Recording.Configuration;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Records microphone audio as AAC/M4A and creates the spoken processing track separately.
    /// </summary>
    public class AudioRecorder : IDisposable
    {
        /// <summary>
        /// The spoken track is re-encoded at 24 kbps, 16 kHz mono, while the microphone file is
        /// captured at 256 kbps, 48 kHz stereo. The 24 MiB limit only triggers a log warning in
        /// LogCompletedAudioStats and does not cut the file.
        /// </summary>
        private const uint SpokenBitrate = 24000;
        private const uint SpokenSampleRate = 16000;
        private const uint MicrophoneBitrate = 256000;
        private const uint MicrophoneSampleRate = 48000;
        private const uint MicrophoneChannelCount = 2;
        private const float SpokenGain = 1.2f;
        private const long MaxSpokenFileSizeBytes = 24L * 1024 * 1024;

        private readonly object _lockObject = new();
        private readonly string _spokenOutputPath;
        private readonly string _microphoneOutputPath;

        /// <summary>
        /// Starts equal to _microphoneOutputPath, and RestartAsync repoints it at each new restart
        /// file. CompleteAsync, CancelAsync and spoken-track generation all act on this path, not
        /// on the constructor path.
        /// </summary>
        private string _activeMicrophoneOutputPath;
        private MediaCapture _mediaCapture;
        private LowLagMediaRecording _mediaRecording;
        private bool _isRecording;
        private bool _isPaused;
        private bool _isInitialized;
        /// <summary>
        /// Wall-clock start, pause start and accumulated frame-aligned pause time, used only to
        /// compute the logged duration in CompleteAsync.
        /// </summary>
        private DateTime _recordingStartTime;
        private DateTime _pauseStartTime;
        private TimeSpan _totalPausedDuration = TimeSpan.Zero;
        /// <summary>
        /// Set to 1 by the first capture failure and never cleared within this class, so IsLost
        /// stays true for the rest of the instance's life.
        /// </summary>
        private int _lost;
        public bool IsRecording => _isRecording;

        /// <summary>
        /// QPC tick count (10 MHz) at the instant this recorder's pipeline started capturing.
        /// Zero if the recorder never started.
        /// </summary>
        public long StartedQpcTicks { get; private set; }

        /// <summary>
        /// Converts Stopwatch ticks to 100 ns units. For example, with a Frequency of 3,000,000 a
        /// timestamp of 3,000,000 becomes 10,000,000, which is one second. When Frequency is
        /// already 10 MHz, the value passes through unchanged.
        /// </summary>
        private static long QpcNowTicks()
        {
            return (long)Math.Round(Stopwatch.GetTimestamp() * 1e7 / Stopwatch.Frequency);
        }
        public bool IsPaused => _isPaused;

        /// <summary>
        /// Raised once when the microphone capture fails mid-session.
        /// </summary>
        public event EventHandler Lost;

        /// <summary>True once the microphone capture has failed.</summary>
        public bool IsLost => Volatile.Read(ref _lost) != 0;

        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first failing call sees 0,
        /// logs and raises Lost. Any later call sees 1 and returns.
        /// </summary>
        private void OnCaptureFailed(MediaCapture sender, MediaCaptureFailedEventArgs args)
        {
            // Guard against the device firing Failed more than once.
            if (Interlocked.Exchange(ref _lost, 1) == 1) return;
            Logger.Warning(
                "[AUDIO] Microphone lost (0x{Code:X8}): {Message}; the recording continues without it",
                args.Code, args.Message);
            Lost?.Invoke(this, EventArgs.Empty);
        }

        public string SpokenOutputPath => _spokenOutputPath;
        public string ActiveMicrophoneOutputPath => _activeMicrophoneOutputPath;

        public AudioRecorder(string spokenOutputPath, string microphoneOutputPath)
        {
            _spokenOutputPath = spokenOutputPath;
            _microphoneOutputPath = microphoneOutputPath;
            _activeMicrophoneOutputPath = microphoneOutputPath;
        }

        /// <summary>
        /// A second call only logs and returns. The Failed handler is attached only after the
        /// native initialization succeeds, so a failed init never leaves a handler behind. Any
        /// exception is logged and rethrown.
        /// </summary>
        public async Task InitializeAsync(string deviceId = null)
        {
            if (_isInitialized)
            {
                Logger.Warning("AudioRecorder already initialized");
                return;
            }

            Logger.Info("Initializing audio recorder");

            try
            {
                // Just create the media capture for audio only
                _mediaCapture = new MediaCapture();
                var initSettings = new MediaCaptureInitializationSettings();

                // Set the specific audio device if provided
                if (!string.IsNullOrEmpty(deviceId))
                {
                    initSettings.AudioDeviceId = deviceId;
                    Logger.Info("Using specified audio device: {DeviceId}", deviceId);
                }

                initSettings.StreamingCaptureMode = StreamingCaptureMode.Audio;

                await _mediaCapture.InitializeAsync(initSettings);
                _mediaCapture.Failed += OnCaptureFailed;
                _isInitialized = true;

                Logger.Success("Audio recorder initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize audio recorder");
                _isInitialized = false;
                throw;
            }
        }

        public async Task StartAsync()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("AudioRecorder not initialized");
            }

            if (_isRecording)
            {
                Logger.Warning("Already recording audio");
                return;
            }

            Logger.Info("Starting audio recording");

            try
            {
                // StorageFile.GetFileFromPathAsync requires an existing file, so the directory and
                // an empty file are created first when missing.
                EnsureParentDirectory(_activeMicrophoneOutputPath);

                if (!File.Exists(_activeMicrophoneOutputPath))
                {
                    File.Create(_activeMicrophoneOutputPath).Dispose();
                    Logger.Info("Created microphone audio file: {Path}", _activeMicrophoneOutputPath);
                }

                var audioFile = await StorageFile.GetFileFromPathAsync(_activeMicrophoneOutputPath);
                var mediaProfile = CreateMicrophoneRecordingProfile();
                _mediaRecording = await _mediaCapture.PrepareLowLagRecordToStorageFileAsync(mediaProfile, audioFile);

                // StartedQpcTicks is taken after the native start returns, so it marks the point
                // capture was running rather than when the start was requested.
                await _mediaRecording.StartAsync();
                StartedQpcTicks = QpcNowTicks();
                _isRecording = true;
                _recordingStartTime = DateTime.UtcNow;
                _totalPausedDuration = TimeSpan.Zero;
                CompanionRecordingTimeline.MarkOriginIfNeeded();

                Logger.Success("Microphone audio recording started successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to start audio recording");
                _isRecording = false;
                throw;
            }
        }

        /// <summary>
        /// Pausing while not recording, or while already paused, only logs a warning. The native
        /// pause keeps hardware resources. The flags change only after it completes, so if it
        /// throws, _isPaused stays false.
        /// </summary>
        public async Task PauseAsync()
        {
            if (!_isRecording)
            {
                Logger.Warning("Cannot pause - not recording");
                return;
            }

            if (_isPaused)
            {
                Logger.Warning("Already paused");
                return;
            }

            var mediaRecording = _mediaRecording ?? throw new InvalidOperationException(
                "Audio recorder is missing the active recording session.");

            Logger.Info("Pausing audio recording");

            // The pause method and its enum argument are resolved by name at runtime through
            // InvokeLowLagRecordingAsync rather than bound directly.
            await InvokeLowLagRecordingAsync(mediaRecording, nameof(LowLagMediaRecording.PauseAsync), nameof(global::Windows.Media.Devices.MediaCapturePauseBehavior.RetainHardwareResources));

            lock (_lockObject)
            {
                _isPaused = true;
                _pauseStartTime = DateTime.UtcNow;
            }

            Logger.Info("Audio recording paused");
        }

        /// <summary>
        /// Mirrors PauseAsync: it returns with a warning unless currently paused, calls the native
        /// resume, and then adds the pause length to _totalPausedDuration under the lock.
        /// </summary>
        public async Task ResumeAsync()
        {
            if (!_isRecording)
            {
                Logger.Warning("Cannot resume - not recording");
                return;
            }

            if (!_isPaused)
            {
                Logger.Warning("Not paused");
                return;
            }

            var mediaRecording = _mediaRecording ?? throw new InvalidOperationException(
                "Audio recorder is missing the active recording session.");

            Logger.Info("Resuming audio recording");

            await InvokeLowLagRecordingAsync(mediaRecording, nameof(LowLagMediaRecording.ResumeAsync));

            lock (_lockObject)
            {
                var actualPauseDuration = DateTime.UtcNow - _pauseStartTime;

                // Align pause duration to frame boundaries to prevent A/V sync drift
                var fps = ConfigurationManager.Instance.Configuration.Encoder.TargetFPS;
                // The pause length is rounded to whole frames at the encoder's target FPS. For
                // example, at 30 fps frameTicks is 333,333. A 1.02 s pause gives round(30.6) = 31
                // frames, so 10,333,323 ticks (about 1.0333 s) are added.
                var frameTicks = 10_000_000L / fps;
                var frameCount = (long)Math.Round(actualPauseDuration.TotalSeconds * fps);
                var alignedPauseDuration = TimeSpan.FromTicks(frameCount * frameTicks);

                _totalPausedDuration += alignedPauseDuration;
                _isPaused = false;

                Logger.Info("Resumed with frame-aligned pause duration: {Duration}ms", alignedPauseDuration.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Finishes the current file and starts a fresh one on the same MediaCapture. The old file
        /// is kept on disk. The recording flags are cleared first, so a failure anywhere leaves the
        /// recorder not recording, and the exception is rethrown.
        /// </summary>
        public async Task RestartAsync()
        {
            if (!_isRecording)
            {
                throw new InvalidOperationException("Not recording");
            }

            Logger.Info("Restarting audio recording");

            try
            {
                _isRecording = false;
                _isPaused = false;

                if (_mediaRecording != null)
                {
                    await _mediaRecording.FinishAsync();
                    _mediaRecording = null;
                }

                await Task.Delay(50);

                // The new file sits beside the constructor's microphone path and keeps its
                // extension, for example microphone-audio-restarted-<unix seconds>.m4a.
                // WriteAllText creates it empty, or empties it if it already exists.
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var directory = Path.GetDirectoryName(_microphoneOutputPath);
                var extension = Path.GetExtension(_microphoneOutputPath);
                var newFileName = $"microphone-audio-restarted-{timestamp}{extension}";
                var newPath = Path.Combine(directory ?? "", newFileName);

                Logger.Info("Creating new microphone audio file: {Path}", newPath);

                EnsureParentDirectory(newPath);
                File.WriteAllText(newPath, string.Empty);
                _activeMicrophoneOutputPath = newPath;

                var audioFile = await StorageFile.GetFileFromPathAsync(_activeMicrophoneOutputPath);
                var mediaProfile = CreateMicrophoneRecordingProfile();
                _mediaRecording = await _mediaCapture.PrepareLowLagRecordToStorageFileAsync(mediaProfile, audioFile);

                await _mediaRecording.StartAsync();
                StartedQpcTicks = QpcNowTicks();
                _isRecording = true;
                _recordingStartTime = DateTime.UtcNow;
                // The pause total and start time are reset, so CompleteAsync's duration covers
                // only the segment since the last restart.
                _totalPausedDuration = TimeSpan.Zero;
                _isPaused = false;
                CompanionRecordingTimeline.MarkOriginIfNeeded();

                Logger.Success($"Audio recording restarted successfully with file: {newFileName}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to restart audio recording");
                _isRecording = false;
                throw;
            }
        }

        /// <summary>
        /// Stops capture and disposes the MediaCapture, so InitializeAsync is needed again before
        /// another StartAsync. It then logs stats for the microphone file, builds the spoken track
        /// from that finished file, and logs stats for it. Errors are logged and rethrown.
        /// </summary>
        public async Task CompleteAsync()
        {
            if (!_isRecording)
            {
                throw new InvalidOperationException("Not recording");
            }

            Logger.Info("Completing audio recording");

            try
            {
                _isRecording = false;
                _isPaused = false;

                if (_mediaRecording != null)
                {
                    await _mediaRecording.FinishAsync();
                    _mediaRecording = null;
                }

                if (_mediaCapture != null)
                {
                    _mediaCapture.Dispose();
                    _mediaCapture = null;
                    _isInitialized = false;
                }

                // The duration is wall time since the last start minus the frame-aligned pauses.
                // For example, 120 s elapsed with 10.0333 s paused gives about 109.97 s.
                var duration = (DateTime.UtcNow - _recordingStartTime) - _totalPausedDuration;
                LogCompletedAudioStats(_activeMicrophoneOutputPath, duration, "microphone");

                await GenerateSpokenTrackFromMicrophoneAsync().ConfigureAwait(false);
                LogCompletedAudioStats(_spokenOutputPath, duration, "spoken");

                Logger.Success($"Audio recording completed. Duration: {duration.TotalSeconds}s");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to complete audio recording");
                throw;
            }
        }

        /// <summary>
        /// Does nothing when not recording. Otherwise it finishes the native recording and deletes
        /// both the active microphone file and the spoken file. The MediaCapture stays initialized,
        /// and errors are logged rather than rethrown.
        /// </summary>
        public async Task CancelAsync()
        {
            if (!_isRecording)
            {
                return;
            }

            Logger.Info("Cancelling audio recording");

            try
            {
                _isRecording = false;
                _isPaused = false;

                if (_mediaRecording != null)
                {
                    await _mediaRecording.FinishAsync();
                    _mediaRecording = null;
                }

                TryDeleteFile(_activeMicrophoneOutputPath);
                TryDeleteFile(_spokenOutputPath);

                Logger.Success("Audio recording cancelled");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error cancelling audio recording");
            }
        }

        /// <summary>
        /// Skips generation when the microphone file is missing or empty. Otherwise the blocking
        /// Media Foundation work runs on a thread-pool thread. The M4A is decoded to float samples,
        /// scaled by 1.2, resampled to 16 kHz 16-bit mono, and encoded to AAC at the spoken path.
        /// </summary>
        private async Task GenerateSpokenTrackFromMicrophoneAsync()
        {
            if (!File.Exists(_activeMicrophoneOutputPath))
            {
                Logger.Warning("Microphone audio file missing; skipping spoken track generation");
                return;
            }

            var sourceInfo = new FileInfo(_activeMicrophoneOutputPath);

            if (sourceInfo.Length == 0)
            {
                Logger.Warning("Microphone audio file is empty; skipping spoken track generation");
                return;
            }

            EnsureParentDirectory(_spokenOutputPath);

            await Task.Run(() =>
            {
                MediaFoundationApi.Startup();

                using var reader = new MediaFoundationReader(_activeMicrophoneOutputPath);
                var gained = new NAudio.Wave.SampleProviders.VolumeSampleProvider(reader.ToSampleProvider()) { Volume = SpokenGain };
                var spokenFormat = new WaveFormat((int)SpokenSampleRate, 16, 1);
                using var resampler = new MediaFoundationResampler(new NAudio.Wave.SampleProviders.SampleToWaveProvider(gained), spokenFormat);
                // In NAudio's MediaFoundationResampler, 60 is the top of the 1–60 quality range.
                resampler.ResamplerQuality = 60;
                MediaFoundationEncoder.EncodeToAac(resampler, _spokenOutputPath, (int)SpokenBitrate);
            }).ConfigureAwait(false);

            Logger.Info("Generated spoken audio track at {Path}", _spokenOutputPath);
        }

        /// <summary>
        /// Starts from the high-quality M4A preset and overrides bitrate, sample rate and channel
        /// count with the class constants. It throws if the preset has no audio part.
        /// </summary>
        private static MediaEncodingProfile CreateMicrophoneRecordingProfile()
        {
            var profile = MediaEncodingProfile.CreateM4a(AudioEncodingQuality.High);

            if (profile.Audio == null)
            {
                throw new InvalidOperationException("M4A profile did not include audio settings.");
            }

            profile.Audio.Bitrate = MicrophoneBitrate;
            profile.Audio.SampleRate = MicrophoneSampleRate;
            profile.Audio.ChannelCount = MicrophoneChannelCount;

            Logger.Info(
                "AudioRecorder using microphone profile: AAC {BitrateKbps} kbps, {SampleRateHz} Hz, {Channels} channel(s)",
                MicrophoneBitrate / 1000,
                MicrophoneSampleRate,
                MicrophoneChannelCount);

            return profile;
        }

        private static void LogCompletedAudioStats(string path, TimeSpan duration, string trackName)
        {
            if (!File.Exists(path))
            {
                Logger.Warning("{Track} audio recording completed but file was not found: {Path}", trackName, path);
                return;
            }

            var fileInfo = new FileInfo(path);
            var sizeBytes = fileInfo.Length;
            var sizeMb = sizeBytes / (1024.0 * 1024.0);
            // Durations under one second are treated as one second, which avoids dividing by zero.
            // For example, 3,145,728 bytes over 60 s gives 25,165,824 bits / 60 / 1000 ≈ 419.4
            // kbps.
            var safeDurationSeconds = Math.Max(duration.TotalSeconds, 1);
            var averageBitrateKbps = (sizeBytes * 8.0) / safeDurationSeconds / 1000.0;

            Logger.Info(
                "{Track} audio finalized: size={SizeMb:F2} MB, avg bitrate={BitrateKbps:F1} kbps, duration={DurationSeconds:F1}s",
                trackName,
                sizeMb,
                averageBitrateKbps,
                duration.TotalSeconds);

            // Only the spoken track is checked against the 24 MiB limit, and exceeding it only
            // adds a warning.
            if (trackName == "spoken" && sizeBytes > MaxSpokenFileSizeBytes)
            {
                Logger.Warning(
                    "Spoken audio recording exceeded hard size limit: size={SizeMb:F2} MB, limit={LimitMb} MB",
                    sizeMb,
                    MaxSpokenFileSizeBytes / (1024L * 1024L));
            }
        }

        /// <summary>
        /// A bare file name has an empty directory part, which is skipped so nothing is created.
        /// </summary>
        private static void EnsureParentDirectory(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Delete failures are logged and swallowed, so CancelAsync continues with the next file.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not delete audio file: {Path}", path);
            }
        }

        /// <summary>
        /// Finds a public method with the given name that takes no parameters, or one parameter
        /// when an enum name is passed. It throws NotSupportedException if none exists. The enum
        /// name is parsed case-insensitively into that parameter's type. A WinRT IAsyncAction or a
        /// Task result is awaited, null counts as complete, and any other result type throws.
        /// </summary>
        private static async Task InvokeLowLagRecordingAsync(LowLagMediaRecording mediaRecording, string methodName, string enumArgumentName = null)
        {
            var method = mediaRecording.GetType().GetMethods()
                .FirstOrDefault(m =>
                    string.Equals(m.Name, methodName, StringComparison.Ordinal) &&
                    (enumArgumentName == null
                        ? m.GetParameters().Length == 0
                        : m.GetParameters().Length == 1));

            if (method == null)
            {
                throw new NotSupportedException(
                    $"LowLagMediaRecording.{methodName} is not available in this Windows runtime.");
            }

            var result = enumArgumentName == null
                ? method.Invoke(mediaRecording, null)
                : method.Invoke(mediaRecording, new[]
                {
                    Enum.Parse(method.GetParameters()[0].ParameterType, enumArgumentName, ignoreCase: true),
                });

            switch (result)
            {
                case global::Windows.Foundation.IAsyncAction asyncAction:
                    await asyncAction;
                    break;
                case Task task:
                    await task;
                    break;
                case null:
                    break;
                default:
                    throw new InvalidOperationException(
                        $"{methodName} returned unsupported async type {result.GetType().FullName}.");
            }
        }

        /// <summary>
        /// While recording, it blocks on CompleteAsync on a thread-pool thread, which also builds
        /// the spoken track, and only logs failures. If CompleteAsync got far enough, the capture
        /// is already null and the final Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            Logger.Info("Disposing AudioRecorder");

            if (_isRecording)
            {
                try
                {
                    Task.Run(() => CompleteAsync()).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error completing audio on dispose");
                }
            }

            _mediaRecording = null;
            _mediaCapture?.Dispose();
        }
    }
}
