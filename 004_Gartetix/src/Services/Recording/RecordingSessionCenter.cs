using Gartetix.Core.Models.Recording;
using Gartetix.Core.Platform;
using Gartetix.Services.API;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// The one arbiter of every recording session. Start/resume, upload and UI are all actors emitting facts and
/// reading snapshots. The arbiter means mutual exclusion of the foreground session, snapshot reads, and tracking uploads.
/// </summary>
public sealed class RecordingSessionCenter
{
	private static readonly Lazy<RecordingSessionCenter> _shared = new(
		() => new RecordingSessionCenter());

	private readonly Action<Action> _post;
	private readonly Func<DateTime> _now;
	private readonly object _sync = new();
	private readonly HashSet<RecordingLifecycle> _uploads = [];
	private RecordingLifecycle? _current;

	/// <summary>The ONE shared arbiter. Tests construct their own.</summary>
	public static RecordingSessionCenter Shared => _shared.Value;

	/// <summary>The platform hop UI facts run through; null outside a host (tests, background builds).</summary>
	public static IUiDispatcher? Dispatcher { get; set; }

	/// <summary>The newest snapshot by value. Dispatcher-posted observation is the primary pattern; this read IS the truth.</summary>
	public RecordingSnapshot Live { get; private set; } = new();

	/// <summary>
	/// The synchronous hand-off and dispatcher hops are seams so tests run on their own thread and read snapshots directly;
	/// the production wiring is a dispatcher hop and <see cref="RecordingClock.UtcNow"/>.
	/// </summary>
	public RecordingSessionCenter(Action<Action>? post = null, Func<DateTime>? utcNow = null)
	{
		_post = post ?? PostToDispatcher;
		_now = utcNow ?? (() => RecordingClock.UtcNow);
	}

	/// <summary>The newest snapshot, observed on the application dispatcher. The primary pattern; Live is the truth after.</summary>
	public event EventHandler<RecordingSnapshot>? SnapshotChanged;

	/// <summary>Recording incidents, observed on the application dispatcher.</summary>
	public event EventHandler<RecordingEvent>? Events;

	/// <summary>The active session, if any.</summary>
	public RecordingLifecycle? Current
	{
		get { lock (_sync) { return _current; } }
	}

	/// <summary>True while a recording is live - the single truth for every "is there a recording/session" question.</summary>
	public bool HasLiveRecording => Current?.Phase.IsLive() == true;

	/// <summary>True while a completed recording is still uploading.</summary>
	public bool HasActiveUpload
	{
		// Sessions in Kept are members but do not count as an active upload.
		get { lock (_sync) { return _uploads.Any(u => u.Phase == RecordingPhase.Uploading); } }
	}

	/// <summary>
	/// Start a recording: claims the single foreground session. Null when another session already owns it - the
	/// caller discards the set-up capture and tells the user.
	/// </summary>
	public RecordingLifecycle? Begin()
	{
		// Built outside the lock; if the claim is refused it is simply dropped, and because
		// OnChange is attached only after a successful claim, a refused session never calls back
		// into the center.
		var session = new RecordingLifecycle(_now, RecordingPhase.Preparing);
		lock (_sync)
		{
			// Only a live session blocks the claim; a non-live one is replaced.
			if (_current is { Phase: var busyPhase } && busyPhase.IsLive())
			{
				Logger.Warning("[SESSION] Start ignored - a recording is already {Phase}", busyPhase);
				return null;
			}
			_current = session;
		}
		// Hooked after the lock is released, then published once so observers see Preparing
		// without waiting for the first change.
		session.OnChange = SessionDidChange;
		SessionDidChange(session);
		return session;
	}

	/// <summary>
	/// An upload is a second, concurrent session over an immutable artifact; tracking it makes "is an upload
	/// running" a fact rather than a UI-level guess. It ends at <see cref="RecordingPhase.Done"/>.
	/// </summary>
	public RecordingLifecycle TrackUpload()
	{
		// Added at Kept so the upload is tracked before its first phase change.
		var session = new RecordingLifecycle(_now, RecordingPhase.Kept) { OnChange = SessionDidChange };
		lock (_sync)
		{
			_uploads.Add(session);
		}
		return session;
	}

	/// <summary>Post a recording event from any thread; it is raised through the dispatcher hop.</summary>
	public void Post(RecordingEvent recordingEvent)
		=> _post(() => Events?.Invoke(this, recordingEvent));

	/// <summary>
	/// Called once per session change. Folds upload membership into the center's own set, then republishes
	/// the snapshot only when this session is current.
	/// </summary>
	private void SessionDidChange(RecordingLifecycle session)
	{
		var phase = session.Phase;
		RecordingSnapshot? snapshot = null;
		lock (_sync)
		{
			// Only Done removes a session, so a tracked upload that never reaches Done is never
			// removed.
			if (phase is RecordingPhase.Uploading)
			{
				_uploads.Add(session);
			}
			else if (phase == RecordingPhase.Done)
			{
				_uploads.Remove(session);
			}

			// A session that is no longer current, such as an upload, never changes Live.
			if (ReferenceEquals(_current, session))
			{
				// A session leaving the live phases gives up the foreground slot, so the next
				// Begin can claim it, and observers get an empty snapshot.
				if (!phase.IsLive()) { _current = null; }
				snapshot = phase.IsLive()
					? new RecordingSnapshot(phase, session.RecordingId, session.Clock, session.Interruption)
					: new RecordingSnapshot();
				Live = snapshot;
			}
		}
		// Raised after the lock is released, so handlers never run while _sync is held, even when
		// the hop runs the action directly.
		if (snapshot is not null)
		{
			_post(() => SnapshotChanged?.Invoke(this, snapshot));
		}
	}

	/// <summary>The production hop: the registered dispatcher; without one (tests/background) the action runs directly.</summary>
	private static void PostToDispatcher(Action action)
	{
		if (Dispatcher is { } dispatcher) { dispatcher.Post(action); }
		else { action(); }
	}
}

/// <summary>
/// Everything an extracted initializer produced for the setup pass to install, travelling out of the
/// initializer as one sealed bundle.
/// </summary>
public sealed class RecordingSessionInitializationResult
{
	public required RecordingApiService ApiService { get; init; }
	public required RecordingSession Session { get; init; }
}
