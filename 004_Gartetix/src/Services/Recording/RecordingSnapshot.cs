namespace Gartetix.Services.Recording
{
    /// <summary>
    /// The last known value of every fact - the one thing UI goes by. Readers render this on their own dispatcher;
    /// going stale is impossible, there is exactly one truth.
    /// </summary>
    public sealed record RecordingSnapshot(
        RecordingPhase? Phase = null,
        string? RecordingId = null,
        RecordingClock Clock = default,
        string? Interruption = null);
}
