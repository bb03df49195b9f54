using System;
using Gartetix.Infrastructure;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.Utilities;

namespace Gartetix.Services.Workspace;

/// <summary>
/// Process-wide store for the workspace destination of the next recording.
///
/// A dashboard deep link carries the workspace the user chose on the site
/// (team, collection, member). A link without a target - or a process with no
/// link at all - leaves the store empty, and the recording goes to the user's
/// own account.
///
/// The target is one recording long: once the recording it was applied to
/// finishes, the target is retired. A second recording started afterwards is
/// the user's own. Anything that could land the target in the wrong account -
/// signing out, signing in as somebody else - retires it too.
/// </summary>
public sealed class WorkspaceTargetStore
{
    #region Fields

    private readonly object _sync = new();

    private RecordingHandOff? _handOff;

    // The recording the current target was applied to. Null until then, and
    // reset whenever a new target arrives so a second, untargeted recording
    // never inherits it.
    private string? _appliedRecordingId;

    private bool _pickerRequested;

    // Hub subscription is made lazily on the first applied recording rather
    // than in the constructor, so reading HandOff / RequestedTeamId never
    // touches the hub.
    private bool _hubSubscribed;

    // The email off the server's response, for a signed-in session the
    // desktop client holds no email for. Kept only as what the server reported.
    private string? _serverReportedEmail;

    // What the most recent recording actually uploaded to.
    private WorkspaceTargetSnapshot? _lastTarget;

    #endregion

    #region Instance

    /// <summary>
    /// Shared store. The desktop app runs a single process, so one instance is
    /// the whole story.
    /// </summary>
    public static WorkspaceTargetStore Instance { get; } = new();

    private WorkspaceTargetStore()
    {
        // Drop the legacy default project id.
        Configuration.RemoveLegacyDefaultProjectId();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Fired whenever the target changes, or the recording it was applied to
    /// finishes.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The pending hand-off, or null when there is no workspace target.
    /// </summary>
    public RecordingHandOff? HandOff
    {
        get
        {
            lock (_sync)
                return _handOff;
        }
    }

    /// <summary>
    /// The team the next recording uploads to, or null when the user's own.
    /// </summary>
    public string? RequestedTeamId => HandOff?.TeamId;

    /// <summary>
    /// The collection the next recording uploads to, or null when not specified.
    /// </summary>
    public string? RequestedProjectId => HandOff?.ProjectId;

    /// <summary>
    /// What the most recent recording uploaded to.
    /// </summary>
    public WorkspaceTargetSnapshot? LastTarget
    {
        get
        {
            lock (_sync)
                return _lastTarget;
        }
    }

    /// <summary>
    /// The email the desktop client knows the signed-in session by, or the one
    /// the server last reported when the client holds none.
    /// </summary>
    public string? SignedInEmail
    {
        get
        {
            // Our own session's email, when we have one.
            string? email = null;

            try
            {
                // A failure reading the auth service is logged and treated like having no email,
                // so the server-reported fallback still applies.
                email = AuthService.Instance.UserEmail;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[WORKSPACE] Could not read the signed-in email: {ex.Message}");
            }

            // Whitespace-only email from the session counts as none and falls through to the
            // server's value.
            if (!string.IsNullOrWhiteSpace(email))
                return email;

            // Otherwise fall back to the email the server reported.
            lock (_sync)
                return _serverReportedEmail;
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Record the workspace target a deep link asked for.
    ///
    /// Passing <see langword="null"/> means "no target - the recording belongs
    /// to the user" and behaves exactly like an empty store.
    /// </summary>
    public void SetFromDeepLink(RecordingHandOff? handOff)
    {
        lock (_sync)
        {
            _handOff = handOff;
            // A new target starts untied, so the end of a recording begun before this link cannot
            // retire it.
            _appliedRecordingId = null;
            _lastTarget = null;
        }

        Logger.Info(
            handOff is null
                ? "[WORKSPACE] Deep link carried no workspace target; using the current workspace"
                : $"[WORKSPACE] Hand-off from link: team={handOff.TeamId != null}, collection={handOff.ProjectId != null}, user={handOff.UserId != null}");

        // Raised outside the lock so handlers can read the store's properties without re-entering
        // it from another thread.
        RaiseChanged();
    }

    /// <summary>
    /// Drop the pending target and the last target.
    /// Safe to call with nothing pending.
    /// </summary>
    public void Clear(string reason)
    {
        bool wasSet;

        lock (_sync)
        {
            // Change is raised only when something was actually held, so repeated clears with
            // nothing pending stay silent.
            wasSet = _handOff != null || _lastTarget != null;
            _handOff = null;
            _appliedRecordingId = null;
            _lastTarget = null;
        }

        if (wasSet)
        {
            Logger.Info($"[WORKSPACE] Recording target reset ({reason})");
            RaiseChanged();
        }
    }

    /// <summary>A session began; keep the link's target only for its own user.</summary>
    public void OnSignedIn(string userId)
    {
        // Drop the legacy default project id.
        Configuration.RemoveLegacyDefaultProjectId();

        bool keptTarget;

        lock (_sync)
        {
            // The target survives sign-in only when the link named a user and that user is not a
            // different account from the one signing in; a link with no user id is always dropped
            // here.
            keptTarget =
                _handOff != null &&
                !string.IsNullOrWhiteSpace(_handOff.UserId) &&
                !RecordingHandOffParser.IsDifferentAccount(_handOff.UserId, userId);

            if (!keptTarget)
                _handOff = null;

            _appliedRecordingId = null;
            _lastTarget = null;
            // The previous session's server email and picker request belong to that session and
            // must not carry over to the new user.
            _serverReportedEmail = null;
            _pickerRequested = false;
        }

        Logger.Info(keptTarget
            ? "[WORKSPACE] Signed in as the link's account; keeping its workspace target"
            : "[WORKSPACE] Signed in; recording target reset");

        RaiseChanged();
    }

    /// <summary>
    /// A session ended. The stored session is gone, so a member target would
    /// otherwise point at an account that no longer holds it.
    /// </summary>
    public void OnSignedOut()
    {
        Configuration.RemoveLegacyDefaultProjectId();

        lock (_sync)
        {
            _handOff = null;
            _appliedRecordingId = null;
            _lastTarget = null;
            _serverReportedEmail = null;
            _pickerRequested = false;
        }

        RaiseChanged();
    }

    /// <summary>
    /// Mark the target as belonging to <paramref name="recordingId"/>, so it is
    /// retired when that recording finishes. With no target pending the mark
    /// is cleared.
    /// </summary>
    public void MarkApplied(string recordingId)
    {
        EnsureHubSubscription();

        lock (_sync)
            _appliedRecordingId = _handOff != null ? recordingId : null;
    }

    /// <summary>Record what the recording that just settled uploaded to.</summary>
    public void SetLastTarget(WorkspaceTargetSnapshot snapshot)
    {
        lock (_sync)
            _lastTarget = snapshot;
    }

    /// <summary>
    /// Remember the email the server reported for the workspace we upload to.
    /// Empty or null changes nothing.
    /// </summary>
    public void RememberServerEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return;

        lock (_sync)
            _serverReportedEmail = email.Trim();
    }

    /// <summary>Ask the shell to open the workspace picker.</summary>
    public void RequestPicker()
    {
        lock (_sync)
            _pickerRequested = true;
    }

    /// <summary>Take a pending picker request, resetting it.</summary>
    public bool ConsumePickerRequest()
    {
        lock (_sync)
        {
            // Read and reset under one lock so two callers can never both take the same request.
            bool result = _pickerRequested;
            _pickerRequested = false;
            return result;
        }
    }

    #endregion

    #region Hub relay

    private void EnsureHubSubscription()
    {
        lock (_sync)
        {
            if (_hubSubscribed)
                return;

            // When the hub is not yet registered, the subscription is retried on the next
            // MarkApplied; until then, recordings that finish do not retire the target.
            var hub = AppServices.TryGetService<IRecordingNotificationHub>();
            if (hub == null)
                return;

            // Subscribing inside the lock and setting the flag afterwards means concurrent
            // MarkApplied calls attach the handler only once.
            hub.StateChanged += OnRecordingStateChanged;
            _hubSubscribed = true;
        }
    }

    private void OnRecordingStateChanged(object? sender, RecordingStateChangedEventArgs e)
    {
        if (e.CurrentState != Core.Enums.RecordingState.Idle)
            return;

        // Only a transition out of a recording state counts as a recording ending; an Idle-to-Idle
        // report or a change from some other state must not retire a target.
        bool wasRecording = e.PreviousState is
            Core.Enums.RecordingState.Preparing
            or Core.Enums.RecordingState.Recording
            or Core.Enums.RecordingState.Paused
            or Core.Enums.RecordingState.Completing or Core.Enums.RecordingState.Uploading;

        if (!wasRecording)
            return;

        bool tied;
        lock (_sync)
            tied = _appliedRecordingId != null;

        // Any recording that ends while a target is marked retires it, whichever recording id it
        // was; with no mark, the target stays for the next recording.
        if (tied)
            Clear("recording finished");
    }

    private void RaiseChanged()
    {
        try
        {
            // A throwing handler is logged and swallowed so it cannot abort the sign-in, sign-out
            // or clear that raised the event.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[WORKSPACE] Changed handler failed: {ex.Message}");
        }
    }

    #endregion
}
