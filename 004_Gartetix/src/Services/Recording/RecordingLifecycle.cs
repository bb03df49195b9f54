using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// Where a live recording is in its life, held as one record rather than as flags spread
/// across the services that own the pieces.
///
/// The phase is changed only through this object, under one lock. Readers use
/// <see cref="Phase"/>, <see cref="Clock"/> and <see cref="Operation"/>. <see cref="OnChange"/>
/// fires on every real change. No timer runs here; elapsed time is computed on demand from
/// the recorded instants (<see cref="RecordingClock"/>).
///
/// Phase says what the take is doing. <see cref="Operation"/> is a latch that says what is
/// currently being done to it; see <see cref="BeginOperation"/>.
/// </summary>
public sealed class RecordingLifecycle
{
    private readonly Func<DateTime> _now;

    private readonly object _sync = new();
    private RecordingPhase _phase;
    private string? _recordingId;
    private RecordingClock _clock;
    private string? _interruption;
    private RecordingOperation? _operation;

    /// <summary>Stable identity, for telling one instance's events from another's.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// The legal transitions. Anything not listed here is refused.
    /// Done is reachable from every phase before it, and Done admits nothing.
    /// </summary>
    private static readonly IReadOnlyDictionary<RecordingPhase, RecordingPhase[]> Legal =
        new Dictionary<RecordingPhase, RecordingPhase[]>
        {
            [RecordingPhase.Preparing] = [RecordingPhase.Countdown, RecordingPhase.Recording, RecordingPhase.Done],
            [RecordingPhase.Countdown] = [RecordingPhase.Recording, RecordingPhase.Done],
            [RecordingPhase.Recording] = [RecordingPhase.Paused, RecordingPhase.Finishing, RecordingPhase.Done],
            [RecordingPhase.Paused] = [RecordingPhase.Recording, RecordingPhase.Finishing, RecordingPhase.Done],
            [RecordingPhase.Finishing] = [RecordingPhase.Uploading, RecordingPhase.Kept, RecordingPhase.Done],
            [RecordingPhase.Uploading] = [RecordingPhase.Kept, RecordingPhase.Done],
            [RecordingPhase.Kept] = [RecordingPhase.Uploading, RecordingPhase.Done],
            // One-way drop-out: Done admits nothing.
            [RecordingPhase.Done] = [],
        };

    /// <param name="utcNow">
    /// Clock source. Injected so tests get deterministic elapsed arithmetic; defaults to
    /// <see cref="RecordingClock.UtcNow"/>.
    /// </param>
    /// <param name="initialPhase">
    /// Where the life begins. <see cref="RecordingPhase.Preparing"/> for a normal session.
    /// </param>
    public RecordingLifecycle(Func<DateTime>? utcNow = null, RecordingPhase initialPhase = RecordingPhase.Preparing)
    {
        // The default reads the monotonic-backed clock, so a change to the system time does not
        // distort pause arithmetic.
        _now = utcNow ?? (() => RecordingClock.UtcNow);
        _phase = initialPhase;
    }

    /// <summary>
    /// Fired on every transition and clock/metadata change, so a driver can update what is shown.
    /// </summary>
    internal Action<RecordingLifecycle>? OnChange { get; set; }

    /// <summary>Current phase - the single authoritative answer to where the recording is.</summary>
    public RecordingPhase Phase
    {
        get
        {
            lock (_sync)
            {
                return _phase;
            }
        }
    }

    /// <summary>The recording id once known.</summary>
    public string? RecordingId
    {
        get
        {
            lock (_sync)
            {
                return _recordingId;
            }
        }
    }

    /// <summary>The elapsed clock state. Pair with <see cref="Phase"/> to render a timer.</summary>
    public RecordingClock Clock
    {
        get
        {
            lock (_sync)
            {
                return _clock;
            }
        }
    }

    /// <summary>
    /// Why the take is paused, when something other than the operator caused it.
    /// </summary>
    public string? Interruption
    {
        get
        {
            lock (_sync)
            {
                return _interruption;
            }
        }
    }

    /// <summary>
    /// The operation currently in flight, or <c>null</c>.
    /// </summary>
    public RecordingOperation? Operation
    {
        get
        {
            lock (_sync)
            {
                return _operation;
            }
        }
    }

    /// <summary>
    /// Start an operation if none is running and the current phase is one of
    /// <paramref name="allowedFrom"/>. Only one operation runs at a time; a second Begin while
    /// one is in flight is refused and logged, and never ends or cancels the running one.
    /// Returns whether the operation began.
    /// </summary>
    public bool BeginOperation(RecordingOperation operation, params RecordingPhase[] allowedFrom)
    {
        RecordingPhase phase;
        RecordingOperation? running;
        bool began;
        lock (_sync)
        {
            phase = _phase;
            running = _operation;
            // An empty allowedFrom admits no phase here, so a Begin with no phases listed is
            // always refused. TryTransition instead treats an empty list as any phase.
            began = running is null && Array.IndexOf(allowedFrom, phase) >= 0;
            if (began) _operation = operation;
        }

        // Logging and OnChange run after the lock is released, so a slow handler does not hold up
        // other threads waiting on the lock.
        if (!began)
        {
            // Only the first eight characters of the id are logged.
            Logger.Warning("[SESSION] {Id}: {Operation} refused ({Phase}{Running})",
                Id.ToString()[..8], operation, phase,
                running is { } r ? $", {r} running" : string.Empty);
            return false;
        }

        Logger.Info("[SESSION] {Id}: {Operation} began", Id.ToString()[..8], operation);
        OnChange?.Invoke(this);
        return true;
    }

    /// <summary>
    /// Close an operation, whether it finished, failed, or decided not to proceed. Ending one
    /// that is not the one open does nothing, so it is safe to call from a finally block.
    /// </summary>
    public void EndOperation(RecordingOperation operation)
    {
        bool ended;
        lock (_sync)
        {
            // A late End leaves the latch as it is. This covers an End after Done has already
            // cleared the latch, and an End after a different operation has taken it.
            ended = _operation == operation;
            if (ended) _operation = null;
        }

        // Only a real change is announced.
        if (ended) OnChange?.Invoke(this);
    }

    /// <summary>Whether a move between two phases is one the machine allows, without making it.</summary>
    public static bool IsLegal(RecordingPhase from, RecordingPhase to) =>
        Legal.TryGetValue(from, out var targets) && Array.IndexOf(targets, to) >= 0;

    /// <summary>Move to <paramref name="next"/> from any phase, if the move is legal.</summary>
    public bool TransitionTo(RecordingPhase next) =>
        TryTransition(next, null);

    /// <summary>
    /// Move to <paramref name="next"/> if that move is legal from the current phase and, when
    /// <paramref name="allowedFrom"/> is given, the current phase is among them.
    /// Logs rather than throwing, and returns whether it changed anything.
    ///
    /// Refused while an operation is running, except a move to <see cref="RecordingPhase.Done"/>,
    /// which also clears the operation.
    /// </summary>
    public bool TryTransition(RecordingPhase next, params RecordingPhase[] allowedFrom) =>
        TryTransitionCore(next, by: null, allowedFrom);

    /// <summary>
    /// Move to <paramref name="next"/> while <paramref name="operation"/> holds the latch, so
    /// the operation being carried out can move the phase itself.
    /// </summary>
    public bool TryTransitionBy(RecordingOperation operation, RecordingPhase next,
        params RecordingPhase[] allowedFrom) =>
        TryTransitionCore(next, by: operation, allowedFrom);

    /// <summary>
    /// <paramref name="by"/> names the operation making the move; a running operation other
    /// than it blocks every move except one to <see cref="RecordingPhase.Done"/>.
    /// </summary>
    private bool TryTransitionCore(RecordingPhase next, RecordingOperation? by,
        RecordingPhase[] allowedFrom)
    {
        RecordingPhase from;
        RecordingOperation? blocked;
        bool moved;
        DateTime now;
        lock (_sync)
        {
            from = _phase;
            // The running operation blocks the move unless the caller is that operation or the
            // move is to Done. With no operation running, nothing is blocked.
            blocked = _operation is not null && (by is null || _operation != by) && next != RecordingPhase.Done
                ? _operation
                : null;
            // A null or empty allowedFrom puts no limit on the starting phase, but the legal table
            // still applies. A move to the current phase is never in the table, so it is always
            // refused.
            moved = blocked is null && (allowedFrom is not { Length: > 0 }
                || Array.IndexOf(allowedFrom, from) >= 0)
                && IsLegal(from, next);
            if (moved)
            {
                // The instant is taken inside the lock and only for a real move, so pause instants
                // follow the order in which transitions were applied.
                now = _now();
                _phase = next;

                // Done ends whatever operation was left open.
                if (next == RecordingPhase.Done)
                {
                    _operation = null;
                }

                // A pause that is already open, as when StartTake ran while paused, keeps its
                // original start instant, so none of its time is dropped.
                if (next == RecordingPhase.Paused && _clock.PausedSinceUtc is null)
                {
                    _clock = _clock with { PausedSinceUtc = now };
                }

                // Any move out of Paused (to Recording, Finishing or Done) adds the open pause to
                // the total. Pausing at 10:00:05 and resuming at 10:00:20 adds 15 seconds to
                // PausedTotal.
                if (from == RecordingPhase.Paused && _clock.PausedSinceUtc is { } since)
                {
                    _clock = _clock with
                    {
                        PausedTotal = _clock.PausedTotal + (now - since),
                        PausedSinceUtc = null
                    };
                }

                // The interruption only describes a pause; cleared once no longer paused.
                if (next != RecordingPhase.Paused)
                    _interruption = null;
            }
        }

        if (!moved)
        {
            // A refused request for the phase already held is logged only when an operation
            // blocked it, so repeated requests stay quiet.
            if (from != next || blocked is not null)
                Logger.Warning("[SESSION] {Id}: {From} -> {To} refused{Blocked}", Id.ToString()[..8], from, next,
                    blocked is { } held ? $" ({held} running)" : string.Empty);
            return false;
        }

        Logger.Info("[SESSION] {Id}: {From} -> {To}", Id.ToString()[..8], from, next);
        OnChange?.Invoke(this);
        return true;
    }

    /// <summary>
    /// Set the recording id.
    /// </summary>
    public void SetRecordingId(string recordingId)
    {
        lock (_sync)
        {
            _recordingId = recordingId;
        }

        OnChange?.Invoke(this);
    }

    /// <summary>
    /// Start the recording clock at <paramref name="startUtc"/>, with nothing yet paused.
    /// If the lifecycle is already paused, the clock starts paused at that same instant.
    /// Elapsed time is computed on demand from these instants - no timer runs for it.
    /// </summary>
    public void StartTake(DateTime startUtc)
    {
        lock (_sync)
        {
            // This replaces the whole clock, so a second call discards any paused total gathered
            // so far.
            _clock = new RecordingClock(startUtc,
                PausedTotal: TimeSpan.Zero,
                PausedSinceUtc: _phase == RecordingPhase.Paused ? startUtc : null);
        }

        OnChange?.Invoke(this);
    }

    /// <summary>
    /// The recorder lost its recording state without the operator intending to stop. Expressed
    /// as a move to <see cref="RecordingPhase.Paused"/>, with <paramref name="reason"/> kept in
    /// <see cref="Interruption"/>.
    ///
    /// Returns whether the take is now paused for that reason; a refused move changes nothing.
    /// </summary>
    public bool Interrupt(string reason)
    {
        // Already paused: record the reason rather than moving.
        if (Phase != RecordingPhase.Paused
            && !TryTransition(RecordingPhase.Paused, RecordingPhase.Recording))
        {
            return false;
        }

        // The reason is written after the move because a move to any other phase clears it. While
        // already paused, a new reason replaces the old one.
        lock (_sync)
        {
            _interruption = reason;
        }

        // After a real move, listeners are notified twice: once for the phase and once for the
        // reason.
        OnChange?.Invoke(this);
        return true;
    }
}
