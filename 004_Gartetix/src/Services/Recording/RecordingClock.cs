namespace Gartetix.Services.Recording;

/// <summary>
/// What a recording's elapsed time is computed from, held as instants rather than as a
/// running tally: a start instant, the total time spent paused, and the instant the current
/// pause began, if any.
/// </summary>
public readonly record struct RecordingClock(
    DateTime? TakeStartUtc,
    TimeSpan PausedTotal,
    DateTime? PausedSinceUtc)
{
    // The current instant is the UTC time captured once at startup plus the monotonic time
    // elapsed since then, so later changes to the wall clock do not move it.
    private static readonly DateTime OriginUtc = DateTime.UtcNow;
    private static readonly long OriginTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>
    /// The origin pair is captured once, when the type is first used; each read then costs one
    /// timestamp.
    /// </summary>
    public static DateTime UtcNow => OriginUtc + System.Diagnostics.Stopwatch.GetElapsedTime(OriginTimestamp);

    public DateTime? TakeStartUtc { get; init; } = TakeStartUtc;
    public TimeSpan PausedTotal { get; init; } = PausedTotal;
    public DateTime? PausedSinceUtc { get; init; } = PausedSinceUtc;

    /// <summary>
    /// How long the take has been recording as of <paramref name="nowUtc"/>.
    /// Paused time is excluded; an unstarted take reads as zero.
    /// </summary>
    public TimeSpan Elapsed(DateTime nowUtc)
    {
        if (TakeStartUtc is not { } start) return TimeSpan.Zero;
        // While paused, the reading is frozen at the pause start. For example, with a start at
        // 10:00:00, 30 s paused earlier and a pause open since 10:02:00, elapsed is 90 s for any
        // later now.
        var current = (PausedSinceUtc ?? nowUtc) - start - PausedTotal;
        // A now earlier than the start plus the paused total reads as zero rather than negative.
        return current < TimeSpan.Zero ? TimeSpan.Zero : current;
    }
}
