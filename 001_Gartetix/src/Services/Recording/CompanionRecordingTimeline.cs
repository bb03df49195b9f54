using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Shared timeline for recording. Video and microphone track clocks must
    /// start from the same origin, otherwise the companion audio file will be
    /// longer or shorter than the accepted video.
    /// External desktop audio uses video's relative WAV timestamps, so it does
    /// not need to be registered before the recorded process starts playback.
    /// </summary>
    public static class CompanionRecordingTimeline
    {
        private static readonly object Lock = new();

        /// <summary>
        /// Null means no origin yet; the first MarkOriginIfNeeded call after a reset starts it.
        /// </summary>
        private static Stopwatch? _stopwatch;
        private static bool _requiresSharedOrigin;

        /// <summary>
        /// Prepare the timeline for an upcoming recording.
        /// Must be called before companion audio capture starts.
        /// </summary>
        public static void PrepareForRecording(bool microphoneCompanionEnabled)
        {
            lock (Lock)
            {
                // Clears any origin left by a previous recording so the new one cannot inherit its
                // elapsed time.
                ResetInternal();
                _requiresSharedOrigin = microphoneCompanionEnabled;
            }
        }

        public static void Reset()
        {
            lock (Lock)
            {
                ResetInternal();
            }
        }

        /// <summary>
        /// Start a fresh timeline origin after recording pause.
        /// Resume must not keep elapsed pause time in companion tracks.
        /// </summary>
        public static void ResetOrigin()
        {
            lock (Lock)
            {
                // Only the origin is cleared; RequiresSharedOrigin stays as set for the recording
                // in progress.
                _stopwatch = null;
            }
        }

        public static bool RequiresSharedOrigin
        {
            get
            {
                lock (Lock)
                    return _requiresSharedOrigin;
            }
        }

        public static bool HasOrigin
        {
            get
            {
                lock (Lock)
                    return _stopwatch != null;
            }
        }

        /// <summary>
        /// Start the stopwatch on first use. Timeline preparation does not start it,
        /// so screen capture initialization doesn't delay the companion tracks.
        /// </summary>
        public static void MarkOriginIfNeeded()
        {
            lock (Lock)
            {
                // Repeat calls keep the first origin, so every track that marks it shares one
                // start time.
                _stopwatch ??= Stopwatch.StartNew();
            }
        }

        public static bool TryGetElapsedMilliseconds(out long elapsedMs)
        {
            lock (Lock)
            {
                if (_stopwatch == null)
                {
                    elapsedMs = 0;
                    return false;
                }

                // Truncated to whole milliseconds; for example 1234.9 ms elapsed is reported as
                // 1234.
                elapsedMs = (long)_stopwatch.Elapsed.TotalMilliseconds;
                return true;
            }
        }

        /// <summary>
        /// Wait for the companion capture pipeline to start from a shared origin.
        /// </summary>
        public static async Task WaitForOriginAsync(TimeSpan timeout)
        {
            // Polls every 10 ms; on timeout it only logs and returns, so callers carry on without
            // a shared origin.
            var deadline = DateTime.UtcNow + timeout;

            while (DateTime.UtcNow < deadline)
            {
                lock (Lock)
                {
                    if (_stopwatch != null)
                        return;
                }

                await Task.Delay(10).ConfigureAwait(false);
            }

            Logger.Warning("[COMPANION_TIMELINE] Timed out waiting for microphone companion origin");
        }

        private static void ResetInternal()
        {
            _stopwatch = null;
            _requiresSharedOrigin = false;
        }
    }
}
