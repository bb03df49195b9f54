using System.Diagnostics;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// The outcome of one recording, decided in exactly one place. Callers ask phases, not flags.
/// </summary>
public enum RecordingPhase
{
    Preparing,
    Countdown,
    Recording,
    Paused,
    Finishing,

    /// <summary>Keep/feedback shown; the upload has not started yet.</summary>
    Kept,

    Uploading,
    Done,
}

public static class RecordingPhaseExtensions
{
    /// <summary>Live = the recording has not yet reached keep, upload or done.</summary>
    public static bool IsLive(this RecordingPhase phase) =>
        phase is >= RecordingPhase.Preparing and <= RecordingPhase.Finishing;
}

/// <summary>
/// The recording's timing: measured from the take start, with every pause interval cut out.
/// While paused, the elapsed time stands still at the instant the pause began.
///
/// Immutable: the lifecycle replaces it on every change.
/// </summary>
/// <remarks>
/// Driven by <see cref="Stopwatch"/>, not <see cref="DateTime.UtcNow"/>, so adjustments to the system
/// clock are not counted as elapsed time. Inputs and results are still absolute UTC instants and
/// <see cref="TimeSpan"/> values.
/// </remarks>
public readonly record struct RecordingClock(DateTime? TakeStartUtc, TimeSpan PausedTotal, DateTime? PausedSinceUtc)
{
    // Anchored once, then read from the monotonic clock.
    private static readonly DateTime OriginUtc = DateTime.UtcNow;
    private static readonly long OriginTimestamp = Stopwatch.GetTimestamp();

    /// <summary>
    /// Wall time at startup plus monotonic elapsed time. A system clock change after startup does
    /// not move this value, so it can drift from DateTime.UtcNow.
    /// </summary>
    public static DateTime UtcNow => OriginUtc + Stopwatch.GetElapsedTime(OriginTimestamp);

    public TimeSpan Elapsed(DateTime nowUtc)
    {
        if (TakeStartUtc is not { } start)
        {
            return TimeSpan.Zero;
        }

        var paused = PausedTotal;
        if (PausedSinceUtc is { } since)
        {
            // An open pause counts up to nowUtc, which freezes elapsed time at the moment the
            // pause began.
            paused += nowUtc - since;
        }

        var elapsed = nowUtc - start - paused;
        // Clamped at zero for a nowUtc earlier than the start; for example, start 10:00:05 with
        // now 10:00:03 gives zero, not minus two seconds.
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }
}

/// <summary>
/// The one authority on a recording's phase and clock.
///
/// Transitions happen on the thread that calls them; listeners run inline right after the transition.
/// </summary>
public sealed class RecordingLifecycle
{
    // Legal edges, stated rather than inferred from where a call site happens to sit.
    private static readonly IReadOnlyDictionary<RecordingPhase, RecordingPhase[]> Legal =
        new Dictionary<RecordingPhase, RecordingPhase[]>
        {
            [RecordingPhase.Preparing] = new[] { RecordingPhase.Countdown, RecordingPhase.Recording, RecordingPhase.Done },
            [RecordingPhase.Countdown] = new[] { RecordingPhase.Recording, RecordingPhase.Done },
            [RecordingPhase.Recording] = new[] { RecordingPhase.Paused, RecordingPhase.Finishing, RecordingPhase.Done },
            [RecordingPhase.Paused] = new[] { RecordingPhase.Recording, RecordingPhase.Finishing, RecordingPhase.Done },
            [RecordingPhase.Finishing] = new[] { RecordingPhase.Uploading, RecordingPhase.Kept, RecordingPhase.Done },
            [RecordingPhase.Uploading] = new[] { RecordingPhase.Kept, RecordingPhase.Done },
            [RecordingPhase.Kept] = new[] { RecordingPhase.Uploading, RecordingPhase.Done },
            [RecordingPhase.Done] = Array.Empty<RecordingPhase>(),
        };

    /// <summary>
    /// Injectable so tests can drive the clock; by default it uses the monotonic-based
    /// RecordingClock.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly object _sync = new();
    private RecordingPhase _phase;
    private string? _recordingId;
    private RecordingClock _clock;
    private string? _interruption;

    /// <summary>
    /// Identifies one session for as long as this lifecycle object lives.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public RecordingLifecycle(
        Func<DateTime>? utcNow = null,
        RecordingPhase initialPhase = RecordingPhase.Preparing)
    {
        _now = utcNow ?? (() => RecordingClock.UtcNow);
        _phase = initialPhase;
    }

    internal Action<RecordingLifecycle>? OnChange { get; set; }

    public RecordingPhase Phase
    {
        get { lock (_sync) { return _phase; } }
    }

    public string? RecordingId
    {
        get { lock (_sync) { return _recordingId; } }
    }

    public RecordingClock Clock
    {
        get { lock (_sync) { return _clock; } }
    }

    /// <summary>Non-null while paused on something other than a user pause.</summary>
    public string? Interruption
    {
        get { lock (_sync) { return _interruption; } }
    }

    public static bool IsLegal(RecordingPhase from, RecordingPhase to) =>
        Legal.TryGetValue(from, out var allowed) && Array.IndexOf(allowed, to) >= 0;

    /// <summary>
    /// Transition checked only against the legal edges from the current phase.
    /// </summary>
    public bool TransitionTo(RecordingPhase next) => TryTransition(next, null);

    /// <summary>
    /// Legality comes from the CURRENT phase, so a caller's assumption of its predecessor cannot go
    /// stale. A no-op request is refused silently.
    /// </summary>
    public bool TryTransition(RecordingPhase next, params RecordingPhase[]? allowedFrom)
    {
        RecordingPhase from;
        DateTime now;

        lock (_sync)
        {
            from = _phase;

            // An empty or null allowedFrom imposes no extra restriction; only the legal edge table
            // applies then.
            if ((allowedFrom is { Length: > 0 } && Array.IndexOf(allowedFrom, from) < 0) ||
                !IsLegal(from, next))
            {
                // A refused request for the current phase, such as Paused to Paused, is not an
                // edge in the table and is dropped without a warning.
                if (from != next)
                {
                    Logger.Warning("[SESSION] {Id}: {From} -> {To} refused", Id.ToString()[..8], from, next);
                }

                return false;
            }

            now = _now();
            _phase = next;
            // PausedSinceUtc is set only if no pause is already open, so a pause started by
            // StartTake keeps its earlier start instant.
            if (next == RecordingPhase.Paused && _clock.PausedSinceUtc is null)
            {
                _clock = _clock with { PausedSinceUtc = now };
            }

            // Leaving Paused folds the open interval into the total; for example, 3 seconds paused
            // on top of 2 gives PausedTotal 5 and closes the pause.
            if (from == RecordingPhase.Paused && _clock.PausedSinceUtc is { } since)
            {
                _clock = _clock with { PausedTotal = _clock.PausedTotal + (now - since), PausedSinceUtc = null };
            }

            if (next != RecordingPhase.Paused)
            {
                _interruption = null;
            }
        }

        Logger.Info("[SESSION] {Id}: {From} -> {To}", Id.ToString()[..8], from, next);
        // Runs outside the lock, so the handler may read the properties; two racing transitions
        // can notify in either order.
        OnChange?.Invoke(this);
        return true;
    }

    public void SetRecordingId(string? recordingId)
    {
        lock (_sync) { _recordingId = recordingId; }
        OnChange?.Invoke(this);
    }

    /// <summary>
    /// Start or RESTART the take clock at the instant capture begins, clearing any paused time.
    /// </summary>
    public void StartTake(DateTime startUtc)
    {
        lock (_sync)
        {
            _clock = new RecordingClock(
                startUtc,
                PausedTotal: TimeSpan.Zero,
                // a replay can land mid-Pause; the pause is still open at this instant
                PausedSinceUtc: _phase == RecordingPhase.Paused ? startUtc : null);
        }

        OnChange?.Invoke(this);
    }

    /// <summary>
    /// An interruption is a recording that paused on its own. Pauses through the one transition gate,
    /// so it is legal from Recording; when already paused, only the reason is recorded.
    /// </summary>
    public bool Interrupt(string reason)
    {
        // Phase is read before the transition without holding the lock; TryTransition checks the
        // current phase again, and if it refuses, no reason is recorded.
        if (Phase != RecordingPhase.Paused &&
            !TryTransition(RecordingPhase.Paused, RecordingPhase.Recording))
        {
            return false;
        }

        // The reason is set after the transition and its notification, so OnChange fires twice and
        // the first time Interruption is still null.
        lock (_sync) { _interruption = reason; }
        OnChange?.Invoke(this);
        return true;
    }
}
