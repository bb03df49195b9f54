using System;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Pure timestamp math shared by the recorder. Kept separate so the sync formulas
    /// are unit-testable.
    /// </summary>
    internal static class RecordingTimelineMath
    {
        /// <summary>Upper bound on a believable mic→video offset; anything larger is treated as
        /// "unmeasured" so a single bad timestamp cannot shift every event by minutes.</summary>
        public const int MaxMicrophoneOffsetMs = 60_000;

        /// <summary>
        /// <c>_pausedTime</c> is cumulative, so its growth across a resume is the delta across the segment.
        /// Returns <see cref="TimeSpan.Zero"/> for a negative delta.
        /// </summary>
        public static TimeSpan CalculatePauseDelta(TimeSpan pausedBeforeResume, TimeSpan pausedAfterResume)
        {
            // Because the paused total only grows, a negative delta means the inputs were swapped
            // or reset; it is clamped to zero, never treated as time gained back.
            var delta = pausedAfterResume - pausedBeforeResume;
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        /// <summary>
        /// The single measured mic offset: the video clock's first real frame expressed on the
        /// microphone's QPC clock. Returns <c>null</c> when either clock instant is missing or when
        /// the result is beyond ±<see cref="MaxMicrophoneOffsetMs"/>.
        /// </summary>
        public static int? MicrophoneOffsetMs(long microphoneStartQpcTicks, long firstVideoFrameQpcTicks)
        {
            // Zero or negative tick counts mean a clock instant was never captured.
            if (microphoneStartQpcTicks <= 0 || firstVideoFrameQpcTicks <= 0)
            {
                return null;
            }

            // Divides by 10,000 ticks per ms, which assumes 100 ns ticks; e.g. a 1,234,567-tick
            // gap gives 123 ms, and a negative value means video started before the mic.
            long offsetMs = (long)Math.Round((firstVideoFrameQpcTicks - microphoneStartQpcTicks) / 10_000.0);
            // Past ±60,000 ms the offset is reported as unmeasured (null), never clamped.
            return Math.Abs(offsetMs) <= MaxMicrophoneOffsetMs ? (int)offsetMs : null;
        }

        /// <summary>
        /// Event timestamps are recalculated when they are not yet bound to a video clock, or when
        /// the video start (<c>_videoStartTime</c> / QPC pair) differs from the one they were computed against.
        /// </summary>
        public static bool ShouldRecalculateEventTimestamps(
            DateTime? currentVideoStart,
            long? currentVideoStartQpcTicks,
            DateTime newVideoStart,
            long newVideoStartQpcTicks)
        {
            // If either part of the stored start is missing, it counts as unbound and always
            // recalculates.
            if (!currentVideoStart.HasValue || !currentVideoStartQpcTicks.HasValue)
            {
                return true;  // the timestamp is not bound to a clock yet
            }

            return currentVideoStart.Value != newVideoStart || currentVideoStartQpcTicks.Value != newVideoStartQpcTicks;
        }
    }
}
