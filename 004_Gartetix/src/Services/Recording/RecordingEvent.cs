namespace Gartetix.Services.Recording
{
    /// <summary>
    /// An atomic recording event. Every numeric parameter is carried in the foundation's measured/actual unit; receivers
    /// convert at the UI edge, never here. A user stop or discard is deliberately NOT an event: that is a direct command.
    /// </summary>
    public abstract record RecordingEvent
    {
        /// The capture was interrupted and the audio is held and resumable.
        public sealed record CaptureInterrupted(CaptureInterruption Reason, string? Message) : RecordingEvent;

        /// The resume task ran its setup; the Active reattach confirms it actually came up.
        public sealed record CaptureResumed : RecordingEvent;

        /// The resume task's setup failed; the session routes to ResumeFailed instead of Interrupted.
        public sealed record CaptureResumeFailed(string? Message) : RecordingEvent;

        /// A capture track was permanently lost (overlay teardown, out of scope of interruptions).
        public sealed record TrackLost(RecordingTrack Track) : RecordingEvent;

        /// The wall-clock limit guard's approach warning; the receiver maps it to a cue and language.
        public sealed record TimeLimitApproaching(TimeSpan Remaining) : RecordingEvent;

        /// The wall-clock regulation end fired. Only Regulation runs regulate by wall clock.
        public sealed record TimeLimitReached : RecordingEvent;

        /// The data target's free-space guard; the receiver owns the threshold and its language.
        public sealed record DiskSpaceLow(long FreeBytes) : RecordingEvent;

        /// The recording stopped early; the reason travels as text.
        public sealed record StoppedEarly(string? Reason) : RecordingEvent;
    }
}
