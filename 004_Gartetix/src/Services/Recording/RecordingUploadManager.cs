/*
 * Moves each finished recording from disk to the server and keeps its upload card in step with
 * what happens. UploadAsync opens a card, may first wait for the user to keep or delete the
 * recording, marks the stored manifest as uploading and hands over to UploadLoopAsync. That loop
 * repeats AttemptAsync under a one-slot semaphore until it succeeds, the server reports the
 * recording already completed, or the user deletes it. Classify sorts each failure as sign-in,
 * transient, permanent or already completed, and WaitForDecisionAsync then waits on card buttons,
 * network changes, sign-in changes or timers to choose the next step. Card changes go through Ui
 * or OnUiAsync to the dispatcher thread, while the store, the lifecycle and the per-job fields
 * carry state between attempts.
 */
using Gartetix.Core.Models.Recording;
using Gartetix.Core.Platform;
using Gartetix.Core.Localization;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording.Operations;
using Gartetix.Services.Recording.Upload;
using Gartetix.Utilities;
using Gartetix.Views.Upload;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Gartetix.Services.Recording;

/// <summary>
/// Finishes recordings, each on an upload card of its own.
///
/// Every recording runs as a job that shows its progress and its problems on its card.
/// A failed upload keeps the recording on this computer: the upload targets are asked for
/// again on the next attempt, and nothing recorded is discarded unless the user deletes it.
/// </summary>
public sealed class RecordingUploadManager(
    AuthService authService,
    IRecordingSessionService recordingSessionService,
    PendingRecordingStore store,
    RecordingSessionCenter sessions,
    IUploadCardHost cards,
    IUiDispatcher dispatcher,
    IUrlLauncher urlLauncher,
    ISleepInhibitor sleepInhibitor,
    Func<bool>? openRecordingWhenUploaded = null,
    TimeSpan[]? automaticRetryDelays = null,
    Func<bool>? isNetworkAvailable = null,
    TimeSpan? networkRecheck = null,
    TimeSpan? slowRetry = null)
    : IUploadManager
{
    /// <summary>How many upload attempts the job makes on its own before waiting for the user.</summary>
    internal static readonly TimeSpan[] DefaultAutomaticRetryDelays =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(45)
    ];

    /// <summary>
    /// Polling interval used by RecheckNetworkAsync while offline, so a reconnect that raises no OS
    /// event is still noticed within about this long.
    /// </summary>
    internal static readonly TimeSpan DefaultNetworkRecheck = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a failed card waits while online before RecheckNetworkAsync retries on its own with
    /// Decision.Later.
    /// </summary>
    internal static readonly TimeSpan DefaultSlowRetry = TimeSpan.FromMinutes(5);

    /// <summary>Below this rate the transfer counts as slow.</summary>
    private const double SlowBytesPerSecond = 200 * 1024;

    /// <summary>How long transfer must crawl before the card says so.</summary>
    private static readonly TimeSpan SlowFor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The length of this array is the number of automatic retries; an empty array sends every
    /// transient failure straight to the Failed or Paused card.
    /// </summary>
    private readonly TimeSpan[] AutomaticRetryDelays = automaticRetryDelays ?? DefaultAutomaticRetryDelays;
    private readonly TimeSpan _networkRecheck = networkRecheck ?? DefaultNetworkRecheck;
    private readonly TimeSpan _slowRetry = slowRetry ?? DefaultSlowRetry;

    /// <summary>Uploads run one at a time.</summary>
    private readonly SemaphoreSlim OneUploadAtATime = new(1, 1);
    private readonly AuthService _authService = authService;
    private readonly IRecordingSessionService _recordingSessionService = recordingSessionService;
    private readonly PendingRecordingStore _store = store;
    private readonly RecordingSessionCenter _sessions = sessions;
    private readonly IUploadCardHost _cards = cards;
    private readonly IUiDispatcher _dispatcher = dispatcher;
    private readonly IUrlLauncher _urlLauncher = urlLauncher;
    private readonly ISleepInhibitor _sleepInhibitor = sleepInhibitor;
    /// <summary>
    /// With no setting supplied, a finished upload always tries to open in the browser, still
    /// subject to the live-recording check in SucceededAsync.
    /// </summary>
    private readonly Func<bool> _openRecordingWhenUploaded = openRecordingWhenUploaded ?? (static () => true);
    /// <summary>
    /// Called directly in UploadLoopAsync and through the exception-catching IsNetworkAvailable
    /// wrapper in the wait code.
    /// </summary>
    private readonly Func<bool> _isNetworkAvailable = isNetworkAvailable ?? NetworkInterface.GetIsNetworkAvailable;

    /// <summary>
    /// The error code the server gives when the recording was already completed.
    /// </summary>
    public const string AlreadyCompletedCode = "recording_already_completed";

    /// <summary>
    /// Entry point for one recording: askReason non-null means the recording was kept for a reason
    /// and the user must choose Upload or Delete before anything is sent. live carries the
    /// uploaders that already ran during recording, if any.
    /// </summary>
    public async Task UploadAsync(PendingRecording pending, RecordingLifecycle lifecycle,
        LiveUploadHandles? live, string? askReason)
    {
        var recordingId = pending.Manifest.RecordingId;
        // OpenCard must run on the UI thread because it creates the card and wires its button
        // events; the Job comes back through OnUiAsync.
        var job = await OnUiAsync(() => OpenCard(pending));
        // A null job means the dispatcher gave back no card, so the recording stays in the store
        // untouched.
        if (job is null)
        {
            // Nobody is drawing a window and there is nothing to attach one to.
            // The work is on disk; the next launch uploads it.
            Logger.Warning("[UPLOAD] No UI for {RecordingId}; it stays on this computer for the next launch",
                recordingId);
            return;
        }

        try
        {
            if (askReason is not null)
            {
                // The card sits in the Kept phase while it waits, and the lifecycle is put in the
                // matching Kept phase.
                lifecycle.TryTransition(RecordingPhase.Kept, RecordingPhase.Finishing, RecordingPhase.Uploading);
                Ui(() =>
                {
                    job.Card.Reason = askReason;
                    job.Card.Phase = UploadCardPhase.Kept;
                    _cards.Reveal(job.Card);
                    _cards.Announce(job.Card, S.Upload_Title_Kept);
                });
                // Only the card's Primary or Delete button can end this wait, because no network,
                // sign-in or timer trigger is passed.
                if (await WaitForDecisionAsync(job.Card) == Decision.Delete)
                {
                    await DiscardAsync(job, lifecycle, live);
                    return;
                }
            }

            // The manifest is marked Uploading on disk before the first attempt.
            _store.Update(recordingId, manifest => manifest.State = PendingRecordingState.Uploading);
            await UploadLoopAsync(job, lifecycle, live);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[UPLOAD] Upload of {RecordingId} ended unexpectedly; keeping it", recordingId);
            lifecycle.TryTransition(RecordingPhase.Kept);
            Ui(() =>
            {
                _cards.Remove(job.Card);
                _cards.ShowNotices([RecordingStrings.KeptAfterClose]);
            });
        }
    }

    private Job OpenCard(PendingRecording pending)
    {
        var manifest = pending.Manifest;
        // A default creation time has no date to show, so the accessibility label is used as the
        // subtitle instead.
        var subtitle = manifest.CreatedAtUtc == default
            ? S.A11y_Recording
            : UploadCardText.ShortDate(manifest.CreatedAtUtc.ToLocalTime(), Loc.Culture);
        var model = _cards.Open(
            manifest.RecordingId,
            UploadCardText.Title(manifest.CreatedAtUtc, manifest.DurationMs),
            subtitle);
        model.Destination = _cards.DestinationText(manifest.TeamId);

        var job = new Job(pending, model);
        // These handlers close over the job, so the buttons act on this recording's current state,
        // including OpenUrl once SucceededAsync sets it.
        model.ShowFilesRequested += (_, _) => ShowFiles(job);
        model.CopyDetailsRequested += (_, _) => CopyDetails(job);
        model.OpenRequested += (_, _) => OpenInBrowser(job.OpenUrl);
        return job;
    }

    /// <summary>
    /// Each pass takes the upload slot, runs one attempt and returns on success; on failure it
    /// frees the slot, classifies the error and waits for a decision. automaticRetries counts the
    /// silent retries used. It returns to zero after any decision except Later, so the slow
    /// five-minute retry never buys another set of quick retries.
    /// </summary>
    private async Task UploadLoopAsync(Job job, RecordingLifecycle lifecycle, LiveUploadHandles? live)
    {
        var pending = job.Pending;
        var recordingId = job.RecordingId;
        var automaticRetries = 0;

        while (true)
        {
            // One upload runs at a time; the others show as waiting.
            if (!OneUploadAtATime.Wait(0))
            {
                Ui(() => job.Card.Phase = UploadCardPhase.Waiting);
                await OneUploadAtATime.WaitAsync();
            }
            // Always assigned before it is read, because the success path returns from inside the
            // try.
            Exception failure;
            try
            {
                // The lifecycle is moved to its Uploading phase at the start of every attempt,
                // including retries after a Kept phase.
                lifecycle.TryTransition(RecordingPhase.Uploading, RecordingPhase.Finishing, RecordingPhase.Kept);
                Ui(() =>
                {
                    var card = job.Card;
                    card.Progress = 0;
                    card.Detail = null;
                    card.IsSlow = false;
                    card.Reason = null;
                    card.PrimaryDisabledReason = null;
                    card.Phase = UploadCardPhase.Saving;
                    _cards.MarkUploadStarted(card);
                });

                // Per-attempt progress state is reset so quarter announcements and slow detection
                // start over with each retry.
                job.AnnouncedQuarter = 0;
                job.SlowSince = null;
                job.LastSample = null;
                // The size is taken from disk before transfer, so progress fractions can be turned
                // into a byte rate in ReportProgress.
                job.TotalBytes = UploadBytes(pending);

                // The sleep guard lives only for this block, so the machine may sleep while a
                // failed card waits for a decision.
                using var guard = _sleepInhibitor.Acquire("Uploading a Gartetix recording");
                try
                {
                    // Progress can arrive off the UI thread, so every report is marshalled through
                    // Ui before it touches the card.
                    var response = await AttemptAsync(pending, live,
                        value => Ui(() => ReportProgress(job, value)));
                    await SucceededAsync(job, lifecycle, response);
                    return;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }
            finally
            {
                // The slot is released before any waiting below, so another queued job can upload
                // while this card shows its problem.
                OneUploadAtATime.Release();
            }

            // The failed attempt's uploaders are closed; the next attempt opens its own.
            await DisposeLiveAsync(live);
            // Clearing live makes the next AttemptAsync request fresh upload targets instead of
            // reusing disposed uploaders.
            live = null;
            // Kept on the job for CopyDetails, which prefers it to the reason persisted on the
            // manifest.
            job.LastError = failure;

            var kind = Classify(failure);
            Logger.Error(failure, "[UPLOAD] Upload attempt for {RecordingId} failed ({Kind})", recordingId, kind);

            // The server already has the recording as completed: an earlier attempt got
            // through and only its response was lost.
            if (kind == UploadFailureKind.AlreadyCompleted)
            {
                Logger.Warning("[UPLOAD] Server reports {RecordingId} already completed; treating the earlier attempt as the upload",
                    recordingId);
                // A null response means SucceededAsync shows no workspace notices and has no edit
                // link, so the watch page becomes the open target.
                await SucceededAsync(job, lifecycle, response: null);
                return;
            }

            lifecycle.TryTransition(RecordingPhase.Kept, RecordingPhase.Uploading);
            // The redacted message is persisted as the manifest's reason, and CopyDetails uses it
            // when this session has no LastError.
            _store.Update(recordingId, manifest => manifest.Reason = Logger.RedactSensitiveText(failure.Message));

            // Transient failures are retried on their own a few times. A file that is gone
            // or a workspace that refused the upload would fail the same way again.
            if (kind == UploadFailureKind.Transient && automaticRetries < AutomaticRetryDelays.Length)
            {
                var delay = AutomaticRetryDelays[automaticRetries++];
                // Offline, no timer is set: the wait ends only when the network comes back or the
                // user acts, and the retry count is still used up.
                var offline = !_isNetworkAvailable();
                ShowProblem(job,
                    UploadCardPhase.Paused,
                    offline ? RecordingStrings.UploadOffline : RecordingStrings.UploadUnreachable,
                    S.Upload_Title_Paused);
                var pausedDecision = await WaitForDecisionAsync(
                    job.Card,
                    waitForNetwork: offline,
                    autoAfter: offline ? null : delay,
                    offline: offline);
                if (pausedDecision != Decision.Delete)
                {
                    continue;
                }

                await DiscardAsync(job, lifecycle, live);
                return;
            }

            // Sign-in problems are expected rather than faults, so only other failures go to the
            // reporter, and that reporter runs at most once per recording.
            if (kind != UploadFailureKind.SignIn)
            {
                ReportFailureOnce(pending, failure);
            }

            // A transient failure with no network shows as Paused rather than Failed, and the wait
            // below then polls for the network instead of using the slow retry.
            var offlineWhileFailed = kind == UploadFailureKind.Transient && !_isNetworkAvailable();
            switch (kind)
            {
                case UploadFailureKind.SignIn:
                    ShowProblem(job, UploadCardPhase.SignedOut, null, S.Upload_Title_SignIn);
                    break;
                case UploadFailureKind.Transient:
                    ShowProblem(job,
                        offlineWhileFailed ? UploadCardPhase.Paused : UploadCardPhase.Failed,
                        offlineWhileFailed ? RecordingStrings.UploadOffline : RecordingStrings.UploadFinishFailed,
                        offlineWhileFailed ? S.Upload_Title_Paused : S.Upload_Title_Failed);
                    break;
                // Reached for Permanent failures; a 4xx status other than 401, 408 or 429, or a
                // forbidden response, shows as Rejected, anything else as Failed.
                default:
                    ShowProblem(job,
                        IsServerRefusal(failure) ? UploadCardPhase.Rejected : UploadCardPhase.Failed,
                        FailureReason(failure), S.Upload_Title_Failed);
                    break;
            }

            // Transient failures end on the network returning (Automatic) or, when online, on the
            // slow retry timer (Later); sign-in failures end once the recording's account is
            // signed in; any card can end on Primary or Delete.
            var decision = await WaitForDecisionAsync(
                job.Card,
                waitForNetwork: kind == UploadFailureKind.Transient,
                waitForSignIn: kind == UploadFailureKind.SignIn,
                owner: pending.Manifest,
                offline: offlineWhileFailed);

            // "Sign in" starts the sign-in and waits until the recording's account is signed in.
            while (decision == Decision.Primary
                && kind == UploadFailureKind.SignIn
                && (!_authService.IsSignedIn || BelongsToAnotherAccount(pending.Manifest)))
            {
                _authService.InitiateSignInAsync(_authService.IsSignedIn);
                decision = await WaitForDecisionAsync(job.Card, waitForSignIn: true, owner: pending.Manifest);
            }

            if (decision != Decision.Later)
            {
                // Any decision other than the slow retry's Later resets the automatic budget, so
                // after the user retries or the network returns, a transient failure gets the full
                // set of short delays again.
                automaticRetries = 0;
            }

            if (decision != Decision.Delete)
            {
                continue;
            }

            await DiscardAsync(job, lifecycle, live);
            return;
        }
    }

    /// <summary>
    /// Clears any half-finished delete confirmation so a new problem never shows on a card still
    /// asking "delete?", then reveals the card and announces it.
    /// </summary>
    private void ShowProblem(Job job, UploadCardPhase phase, string? reason, string announcement)
    {
        Ui(() =>
        {
            job.Card.IsConfirmingDelete = false;
            job.Card.Reason = reason;
            job.Card.Phase = phase;
            _cards.Reveal(job.Card);
            _cards.Announce(job.Card, announcement);
        });
    }

    /// <summary>
    /// Runs on the UI thread through the Ui wrapper. It updates the bar and remaining-time text,
    /// announces 25%, 50% and 75% once each, and flags the card as slow when the estimated byte
    /// rate stays low.
    /// </summary>
    private void ReportProgress(Job job, double value)
    {
        var card = job.Card;
        // Reports that arrive after the card has moved to a problem or Done phase are dropped, so
        // a late event cannot drag a finished card back to Uploading.
        if (card.Phase is not (UploadCardPhase.Saving or UploadCardPhase.Uploading))
        {
            return;
        }

        value = Math.Clamp(value, 0, 1);
        card.Phase = UploadCardPhase.Uploading;
        card.Progress = value;
        card.Detail = UploadCardText.RemainingText(value, _cards.UploadElapsed(card));

        // Only quarter steps are announced, not every progress event.
        var quarter = (int)(value * 4);
        if (quarter > job.AnnouncedQuarter && quarter < 4)
        {
            job.AnnouncedQuarter = quarter;
            _cards.Announce(card, S.Upload_A11y_Percent(quarter * 25));
        }

        if (job.TotalBytes <= 0)
        {
            return; // No size to measure a rate against.
        }

        var now = DateTime.UtcNow;
        // transferred is an estimate: the fraction applied to the on-disk size of the video files.
        var transferred = value * job.TotalBytes;
        if (job.LastSample is not var (since, start))
        {
            job.LastSample = (now, transferred);
            return;
        }

        var elapsed = (now - since).TotalSeconds;
        // LastSample is not moved here, so the window keeps growing until at least two seconds
        // separate the two samples.
        if (elapsed < 2)
        {
            return; // Two samples in the same instant only guess a rate.
        }

        // Example: with 100 MiB total, moving from 0.10 to 0.11 over 5 seconds is 1,048,576 / 5 ≈
        // 209,715 bytes per second, just above the 204,800 limit, so the card is not slow.
        var rate = (transferred - start) / elapsed;
        job.LastSample = (now, transferred);

        if (rate >= SlowBytesPerSecond)
        {
            job.SlowSince = null;
            card.IsSlow = false;
            return;
        }

        // SlowSince marks the first slow sample in a row; IsSlow turns on only after more than 30
        // seconds of slow samples with no fast one between them.
        job.SlowSince ??= now;
        if (now - job.SlowSince.Value > SlowFor)
        {
            card.IsSlow = true;
        }
    }

    /// <summary>
    /// The bytes of the video files that have to cross the internet, before any transfer has started.
    /// </summary>
    private static long UploadBytes(PendingRecording pending)
    {
        // Only the three video files count; audio, thumbnail and events are left out. A file that
        // is missing, unnamed or throws an IOException adds nothing, so the total can be zero.
        long total = 0;
        foreach (var path in new[]
                 {
                     pending.Manifest.VideoFile,
                     pending.Manifest.AiVideoFile,
                     pending.Manifest.CameraVideoFile
                 })
        {
            // PathOf turns the manifest's file entry into a full path, or null when there is none.
            var full = pending.PathOf(path);
            try
            {
                if (full is not null && File.Exists(full))
                {
                    total += new FileInfo(full).Length;
                }
            }
            catch (IOException)
            {
            }
        }
        return total;
    }

    /// <summary>
    /// False when either the manifest or the session has no user id, so recordings without an owner
    /// upload under whoever is signed in.
    /// </summary>
    private bool BelongsToAnotherAccount(PendingRecordingManifest manifest)
    {
        var signedInUser = _authService.UserId;
        return manifest.UserId is not null && signedInUser is not null && manifest.UserId != signedInUser;
    }

    /// <summary>
    /// One full attempt: check the owner and the main video, choose the AI source, reuse the live
    /// uploaders or build fresh ones from refreshed targets, then hand every file to
    /// RecordingCompletionV2. Its exceptions propagate to UploadLoopAsync for classification.
    /// </summary>
    private async Task<RecordingApiService.CompleteRecordingResponse?> AttemptAsync(PendingRecording pending,
        LiveUploadHandles? live, Action<double> onProgress)
    {
        var manifest = pending.Manifest;
        if (BelongsToAnotherAccount(manifest))
        {
            // Only the account that recorded uploads. Keeping the video beats sending it
            // into a workspace it was not recorded in.
            throw new AuthenticationRequiredException("The recording belongs to another account");
        }

        var videoPath = pending.VideoPath;
        // A missing or zero-length main video can never upload; FileNotFoundException is
        // classified as Permanent and shown as files missing.
        if (videoPath is null || !File.Exists(videoPath) || new FileInfo(videoPath).Length == 0)
        {
            throw new FileNotFoundException(RecordingStrings.UploadFilesMissing, videoPath);
        }

        var aiPath = pending.PathOf(manifest.AiVideoFile);
        var cameraPath = pending.PathOf(manifest.CameraVideoFile);
        // The AI file is used only when no timing reset invalidated it and Mp4Inspector finds it
        // playable; otherwise the main video stands in as the AI source.
        var aiUsable = !manifest.AiSourceInvalidatedByTimingReset && aiPath is not null && Mp4Inspector.IsPlayable(aiPath);
        var aiUploadPath = aiUsable ? aiPath! : videoPath;
        // When a live AI uploader exists but its file cannot be used, all live uploaders are
        // disposed and live is cleared, so the fresh-target branch builds new ones with the main
        // video as the AI source.
        if (live?.Ai is not null && !aiUsable)
        {
            Logger.Warning("[UPLOAD] AI video of {RecordingId} can't be used; uploading the main video as its source",
                manifest.RecordingId);
            await live.Ai.DisposeAsync().ConfigureAwait(false);
            await live.Main.DisposeAsync().ConfigureAwait(false);
            if (live.Camera is not null)
            {
                await live.Camera.DisposeAsync().ConfigureAwait(false);
            }
            live = null; // the uploaders are created again below
        }

        LiveMultipartUploader? main;
        LiveMultipartUploader? ai;
        LiveMultipartUploader? camera;
        V2CompanionUploadUrls companionUrls;
        if (live is not null)
        {
            // The uploaders that ran during the recording carry on.
            (main, ai, camera, companionUrls) = (live.Main, live.Ai, live.Camera, live.Companion);
        }
        else
        {
            var api = new RecordingApiService(_authService);
            // Targets are requested anew on every attempt without live uploaders, then applied to
            // a throwaway session that only carries the ids.
            var targets = await api.RefreshUploadTargetsV2Async(
                manifest.TeamId, manifest.RecordingId).ConfigureAwait(false);
            var session = new RecordingSession
            {
                RecordingId = manifest.RecordingId,
                TeamId = manifest.TeamId
            };
            _recordingSessionService.ApplyRefreshedV2UploadTargets(session, targets);
            // The main multipart target and the companion URLs are required; without them the
            // attempt throws InvalidOperationException, which Classify treats as Permanent.
            if (session.MainVideoMultipart is null || session.V2CompanionUrls is null)
            {
                throw new InvalidOperationException(
                    "The server returned no upload targets for this recording.");
            }

            main = new LiveMultipartUploader(api,
                RecordingApiService.MultipartUploadKind.MainVideo, manifest.TeamId, manifest.RecordingId,
                session.MainVideoMultipart, videoPath, logPrefix: "MainVideoResume");
            // The AI and camera uploaders are optional: each is created only when the server gave
            // a target and the file exists with content.
            ai = session.AiInferenceVideoMultipart is not null && IsNonEmptyFile(aiUploadPath)
                ? new LiveMultipartUploader(api, RecordingApiService.MultipartUploadKind.AiInferenceVideo,
                    manifest.TeamId, manifest.RecordingId,
                    session.AiInferenceVideoMultipart, aiUploadPath, logPrefix: "AiVideoResume")
                : null;
            camera = session.CameraVideoMultipart is not null && IsNonEmptyFile(cameraPath)
                ? new LiveMultipartUploader(api, RecordingApiService.MultipartUploadKind.CameraVideo,
                    manifest.TeamId, manifest.RecordingId,
                    session.CameraVideoMultipart, cameraPath, logPrefix: "CameraVideoResume")
                : null;
            companionUrls = session.V2CompanionUrls;
        }

        // Only the fraction reaches the card; the part name is dropped. Progress<T> posts to
        // whatever context was current when it was built, and after the ConfigureAwait(false)
        // awaits above that need not be the UI thread, which is why the caller's callback goes
        // through Ui.
        var progress = new Progress<(double fraction, string part)>(p => onProgress(p.fraction));

        // A manifest without a viewport is sent as a default ViewportDimensions instead of
        // failing.
        var viewportJson = _recordingSessionService.SerializeViewportDimensions(
            manifest.Viewport ?? new ViewportDimensions());

        var completion = new RecordingCompletionV2(
            manifest.TeamId,
            manifest.RecordingId,
            _authService,
            companionUrls,
            _store);

        // Every path is passed even when the file may be absent, and the completion step decides
        // what to do with it.
        return await completion.ExecuteAsync(
            videoPath,
            pending.PathOf(manifest.AudioFile),
            pending.PathOf(manifest.MicrophoneAudioFile),
            pending.PathOf(manifest.SystemAudioFile),
            cameraPath,
            aiUploadPath,
            pending.PathOf(manifest.ThumbnailFile),
            PendingRecordingStore.LoadRawEvents(pending),
            viewportJson,
            manifest.AiInferenceSourceStartOffsetMs,
            manifest.AiSourceInvalidatedByTimingReset,
            videoDurationMs: manifest.DurationMs,
            microphoneOffsetMs: manifest.MicrophoneOffsetMs,
            cameraInMainVideo: manifest.CameraInMainVideo,
            liveMainUploader: main,
            liveAiUploader: ai,
            liveCameraUploader: camera,
            progress: progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Called on a real success and on an already-completed report with response null. The store
    /// entry is removed first, so the recording is never retried once this runs.
    /// </summary>
    private async Task SucceededAsync(Job job, RecordingLifecycle lifecycle, RecordingApiService.CompleteRecordingResponse? response)
    {
        var manifest = job.Pending.Manifest;
        _store.Remove(manifest.RecordingId);
        lifecycle.TryTransition(RecordingPhase.Done);
        Logger.Success("[UPLOAD] Recording {RecordingId} uploaded", manifest.RecordingId);

        // Workspace notices are shown in the bar.
        if (response is not null)
        {
            // Workspace notices come from both the manifest and the server response.
            Ui(() => _cards.ShowNotices([manifest.WorkspaceNoticeMessage, response.WorkspaceNotice?.Message]));
        }

        var webApp = _authService.Context.Server.WebAppUrl;
        // The server's edit link is used only if TrustedWebAppUrl accepts it for the configured
        // web app; a rejected link is logged with the web app's host and the watch page is used
        // instead.
        var edit = UploadCardText.TrustedWebAppUrl(response?.EditUrl, webApp);
        if (response is not null && !string.IsNullOrEmpty(response.EditUrl) && edit is null)
        {
            Logger.Warning("[UPLOAD] Not opening the edit link the server sent (not https on {Host})",
                new Uri(webApp).Host);
        }

        var watch = UploadCardText.WatchUrl(webApp, manifest.TeamId, manifest.RecordingId);
        job.OpenUrl = edit ?? watch;

        await OnUiAsync(() =>
        {
            var card = job.Card;

            // The recording goes into the recent list, linked to the watch page, or to
            // the edit link when there is no watch page.
            if (watch is not null || edit is not null)
            {
                // The recent list prefers the watch page, while the open target prefers the edit
                // link; at least one is non-null inside this branch.
                var target = (watch ?? edit)!;
                _cards.AddRecent(manifest.RecordingId,
                    UploadCardText.BaseTitle(manifest.CreatedAtUtc),
                    manifest.DurationMs is > 0 ? (int)Math.Round(manifest.DurationMs.Value / 1000d) : null,
                    target.AbsoluteUri);
            }

            // The browser is not opened while another recording is live, so a new tab does not pop
            // up over the session being recorded.
            var open = _openRecordingWhenUploaded() && job.OpenUrl is not null && !_sessions.HasLiveRecording;
            if (open)
            {
                OpenInBrowser(job.OpenUrl);
            }

            card.IsConfirmingDelete = false;
            card.Progress = 1;
            card.OpenedInBrowser = open;
            card.Phase = UploadCardPhase.Done;
            _cards.Announce(card, S.Upload_Title_Uploaded);
            // The card closes after 2 seconds when the browser took over, otherwise after 4 so the
            // Done state can be read.
            _cards.CloseAfter(card, TimeSpan.FromSeconds(open ? 2 : 4));
            return true;
        });
    }

    /// <summary>
    /// Removes the card at once, then closes the uploaders and asks the server to cancel. A failed
    /// cancel is only logged, and the local files are still removed from the store.
    /// </summary>
    private async Task DiscardAsync(Job job, RecordingLifecycle lifecycle, LiveUploadHandles? live)
    {
        var manifest = job.Pending.Manifest;
        Logger.Info("[UPLOAD] User deleted {RecordingId} from its upload card", manifest.RecordingId);
        Ui(() =>
        {
            _cards.Announce(job.Card, S.Bar_A11y_Deleted);
            _cards.Remove(job.Card);
        });

        var api = new RecordingApiService(_authService);
        await DisposeLiveAsync(live);
        try
        {
            await api.CancelRecordingV2Async(manifest.TeamId, manifest.RecordingId);
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Server cancel after delete failed: {Message}", ex.Message);
        }

        _store.Remove(manifest.RecordingId);
        lifecycle.TryTransition(RecordingPhase.Done);
    }

    private void OpenInBrowser(Uri? url)
    {
        if (url is null)
        {
            return;
        }

        // The launch runs detached, so a slow or failing launcher never blocks the UI thread;
        // every outcome is logged inside.
        async Task OpenAsync()
        {
            try
            {
                if (!await _urlLauncher.OpenAsync(url).ConfigureAwait(false))
                {
                    Logger.Warning("[UPLOAD] No browser opened the recording");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to open the recording in the browser");
            }
        }

        // The task is discarded on purpose; OpenAsync catches its own exceptions.
        _ = OpenAsync();
    }

    private void ShowFiles(Job job)
    {
        // Shows the main video when it still exists, otherwise its folder; with neither present
        // nothing opens.
        var target = job.Pending.VideoPath;
        try
        {
            if (target is not null && File.Exists(target))
            {
                _cards.ShowInFileManager(target);
            }
            else if (Directory.Exists(job.Pending.Directory))
            {
                _cards.ShowInFileManager(job.Pending.Directory);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Opening the file manager failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Puts enough on the clipboard to say what happened, to whoever was sent it.
    ///
    /// No token, no path under the home directory and no file name: the workspace and
    /// recording ids plus the error's own message.
    /// </summary>
    private void CopyDetails(Job job)
    {
        var manifest = job.Pending.Manifest;
        var lines = new List<string>
        {
            "Recording: " + manifest.RecordingId,
            $"Gartetix {_authService.Context.Platform.AppVersion} ({RuntimeInformation.OSDescription})"
        };
        if (!string.IsNullOrEmpty(manifest.TeamId))
        {
            lines.Add("Workspace: " + manifest.TeamId);
        }
        // An error from this session wins; otherwise the reason saved on the manifest by an
        // earlier attempt is used, and it was already redacted when stored.
        if (job.LastError is { } last)
        {
            lines.Add("Error: " + last.GetType().Name + ": " + Logger.RedactSensitiveText(last.Message));
        }
        else if (!string.IsNullOrEmpty(manifest.Reason))
        {
            lines.Add("Last error: " + manifest.Reason);
        }

        try
        {
            _cards.CopyToClipboard(string.Join(Environment.NewLine, lines));
            _cards.Announce(job.Card, S.Upload_A11y_DetailsCopied);
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Copying details failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// The flag is set on the in-memory manifest and persisted in the store, so neither a retry nor
    /// a relaunch reports the same recording twice.
    /// </summary>
    private void ReportFailureOnce(PendingRecording pending, Exception failure)
    {
        var manifest = pending.Manifest;
        if (manifest.FailureReported)
        {
            return;
        }

        manifest.FailureReported = true;
        _store.Update(manifest.RecordingId, m => m.FailureReported = true);
        RecordingFailureReporter.Report(_authService,
            new RecordingSession { RecordingId = manifest.RecordingId, TeamId = manifest.TeamId },
            failure, "upload", viewportAvailable: true);
    }

    /// <summary>
    /// Waits for the first of: the card's primary button, a confirmed delete, the network coming
    /// back, the right account signing in, the slow-retry timer or autoAfter. The first
    /// TrySetResult wins and later triggers are ignored. Everything hooked is unhooked in finally.
    /// </summary>
    private async Task<Decision> WaitForDecisionAsync(UploadCardModel card,
        bool waitForNetwork = false, bool waitForSignIn = false,
        TimeSpan? autoAfter = null, PendingRecordingManifest? owner = null, bool offline = false)
    {
        // RunContinuationsAsynchronously keeps the awaiting upload loop from resuming inline on
        // the event-raising thread, such as the UI or a network callback thread.
        var decided = new TaskCompletionSource<Decision>(TaskCreationOptions.RunContinuationsAsynchronously);

        EventHandler onPrimary = (_, _) => decided.TrySetResult(Decision.Primary);
        EventHandler onDelete = (_, _) => decided.TrySetResult(Decision.Delete);
        // These two network handlers are hooked whenever waitForNetwork is set, online or not, so
        // any reported reconnection ends the wait with Automatic.
        NetworkAvailabilityChangedEventHandler onNetwork = (_, e) =>
        {
            if (e.IsAvailable)
            {
                decided.TrySetResult(Decision.Automatic);
            }
        };
        NetworkAddressChangedEventHandler onAddress = (_, _) =>
        {
            if (IsNetworkAvailable())
            {
                decided.TrySetResult(Decision.Automatic);
            }
        };
        EventHandler onAuth = (_, _) =>
        {
            if (_authService.IsSignedIn && (owner is null || !BelongsToAnotherAccount(owner)))
            {
                decided.TrySetResult(Decision.Automatic);
            }
        };

        // Card events are hooked on the UI thread and awaited, so a click cannot be missed between
        // showing the card and waiting.
        await OnUiAsync(() =>
        {
            card.PrimaryRequested += onPrimary;
            card.DeleteConfirmed += onDelete;
            return true;
        });

        using var stopRecheck = new CancellationTokenSource();
        try
        {
            if (waitForNetwork)
            {
                // The notifications can miss a connection coming back, so the network is
                // also checked directly and again on a timer.
                NetworkChange.NetworkAvailabilityChanged += onNetwork;
                NetworkChange.NetworkAddressChanged += onAddress;
                // Covers a network that came back before the handlers were hooked.
                if (offline && IsNetworkAvailable())
                {
                    decided.TrySetResult(Decision.Automatic);
                }
                // Not awaited; it runs until it decides or stopRecheck cancels it in finally.
                // Online it becomes the slow retry, offline the poll.
                RecheckNetworkAsync(decided, offline, stopRecheck.Token);
            }

            if (waitForSignIn)
            {
                _authService.AuthStateChanged += onAuth;
            }

            // Already signed in as the recording's account ends the wait at once, since no state
            // change event would follow.
            if (waitForSignIn && _authService.IsSignedIn && (owner is null || !BelongsToAnotherAccount(owner)))
            {
                decided.TrySetResult(Decision.Automatic);
            }

            if (autoAfter is { } delay)
            {
                // Example: autoAfter of 5 seconds and no click gives Automatic after 5 seconds; a
                // Delete within that time returns Delete.
                return await Task.WhenAny(decided.Task, Task.Delay(delay)) == decided.Task
                    ? await decided.Task
                    : Decision.Automatic;
            }

            return await decided.Task;
        }
        finally
        {
            // Every wait unhooks what it hooked.
            stopRecheck.Cancel();
            NetworkChange.NetworkAvailabilityChanged -= onNetwork;
            NetworkChange.NetworkAddressChanged -= onAddress;
            _authService.AuthStateChanged -= onAuth;
            // Unhooking the card events is posted rather than awaited, so the loop can continue
            // without waiting for the UI thread.
            Ui(() =>
            {
                card.PrimaryRequested -= onPrimary;
                card.DeleteConfirmed -= onDelete;
            });
        }
    }

    /// <summary>
    /// Online, tries the upload again after a while. Offline, checks on its own for the
    /// network coming back, because the OS notification can miss it.
    /// </summary>
    private async Task RecheckNetworkAsync(
        TaskCompletionSource<Decision> decided, bool offline, CancellationToken stop)
    {
        // Cancellation from stop ends either mode quietly.
        try
        {
            if (!offline)
            {
                await Task.Delay(_slowRetry, stop).ConfigureAwait(false);
                Logger.Info("[UPLOAD] Trying the upload again (slow retry)");
                decided.TrySetResult(Decision.Later);
                return;
            }

            // The loop also ends when the wait was decided by something else between polls.
            while (!decided.Task.IsCompleted)
            {
                await Task.Delay(_networkRecheck, stop).ConfigureAwait(false);
                if (IsNetworkAvailable())
                {
                    Logger.Info("[UPLOAD] The network is back; continuing the upload");
                    decided.TrySetResult(Decision.Automatic);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A throwing check counts as offline, so neither the wait handlers nor the poll fail because
    /// of it.
    /// </summary>
    private bool IsNetworkAvailable()
    {
        try
        {
            return _isNetworkAvailable();
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Checking the network failed: {Error}", ex.GetType().Name);
            return false; // Cannot look; the recheck asks again.
        }
    }

    /// <summary>
    /// Walks the exception and its inner exceptions from the outside in, and the first level that
    /// matches decides. Example: a 404 HttpRequestException is Permanent; a 408, 429, 5xx or
    /// missing status is Transient; a chain with no known type anywhere is Permanent.
    /// </summary>
    public static UploadFailureKind Classify(Exception ex)
    {
        for (Exception? cursor = ex; cursor is not null; cursor = cursor.InnerException)
        {
            if (cursor is AuthenticationRequiredException)
            {
                return UploadFailureKind.SignIn;
            }

            // A recording the server already completed is not a failure to retry.
            if (IsAlreadyCompleted(cursor))
            {
                return UploadFailureKind.AlreadyCompleted;
            }

            // A forbidden response or a missing file would fail the same way on every retry.
            if (cursor is ApiForbiddenException or FileNotFoundException)
            {
                return UploadFailureKind.Permanent;
            }

            if (cursor is HttpRequestException http)
            {
                return http.StatusCode is { } status
                    && status >= HttpStatusCode.BadRequest && status < HttpStatusCode.InternalServerError
                    && status is not HttpStatusCode.RequestTimeout and not HttpStatusCode.TooManyRequests
                    ? UploadFailureKind.Permanent
                    : UploadFailureKind.Transient;
            }

            // Network-level errors and timeouts, including a timed-out HttpClient request
            // surfacing as TaskCanceledException, are worth retrying.
            if (cursor is IOException or SocketException or TimeoutException or TaskCanceledException)
            {
                return UploadFailureKind.Transient;
            }
        }

        return UploadFailureKind.Permanent;
    }

    /// <summary>
    /// The phrase a server message carries when the recording was already completed.
    /// </summary>
    private const string AlreadyCompletedMarker = "already completed";

    /// <summary>The server says this recording was already completed.</summary>
    public static bool IsAlreadyCompleted(Exception ex)
    {
        // Three ways to recognise it: the code in the exception's Data, the whole message equal to
        // the code, or the phrase appearing anywhere in the message, ignoring case.
        return string.Equals(ex.Data["code"] as string, AlreadyCompletedCode, StringComparison.Ordinal)
            || string.Equals(ex.Message?.Trim(), AlreadyCompletedCode, StringComparison.Ordinal)
            || ex.Message?.Contains(AlreadyCompletedMarker, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// A refusal by the server. Retrying asks the same question and gets the same answer,
    /// so this is reported and left in front of the person.
    /// </summary>
    public static bool IsServerRefusal(Exception ex)
    {
        // Used only to pick Rejected over Failed on the card. A forbidden exception anywhere in
        // the chain counts, as does any 4xx HTTP status except 401, 408 and 429.
        if (ApiForbiddenException.Find(ex) is not null)
        {
            return true;
        }

        for (Exception? cursor = ex; cursor is not null; cursor = cursor.InnerException)
        {
            if (cursor is HttpRequestException
                {
                    StatusCode: { } status
                } && status is >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError
                  && status != HttpStatusCode.Unauthorized
                  && status != HttpStatusCode.RequestTimeout
                  && status != HttpStatusCode.TooManyRequests)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the reason text for a non-transient failure: the server's own wording of a forbidden
    /// response when UploadCardText can make it readable, otherwise a generic workspace rejection.
    /// Only the outer exception is checked for FileNotFoundException.
    /// </summary>
    private static string? FailureReason(Exception ex)
    {
        if (ApiForbiddenException.Find(ex) is { } forbidden)
        {
            return UploadCardText.ReadableServerReason(forbidden.Message) is { } server
                ? server
                : S.Upload_Failed_WorkspaceRejected;
        }

        // The video is checked at the start of an attempt. A missing file is as final
        // as a refusal.
        return ex is FileNotFoundException
            ? RecordingStrings.UploadFilesMissing
            : RecordingStrings.UploadFinishFailed;
    }

    /// <summary>
    /// Used to decide whether an optional AI or camera uploader is worth creating.
    /// </summary>
    private static bool IsNonEmptyFile(string? path)
        => !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 0;

    /// <summary>
    /// Each uploader is disposed separately, so one that throws is logged and does not keep the
    /// others open.
    /// </summary>
    private static async Task DisposeLiveAsync(LiveUploadHandles? live)
    {
        if (live is null)
        {
            return;
        }
        foreach (var uploader in new[] { live.Main, live.Ai, live.Camera })
        {
            if (uploader is not null)
            {
                try { await uploader.DisposeAsync(); }
                catch (Exception ex) { Logger.Warning("[UPLOAD] Dispose uploader: {Message}", ex.Message); }
            }
        }
    }

    /// <summary>
    /// What ends a wait: one of the card's buttons, or the job itself retrying.
    /// </summary>
    private enum Decision
    {
        /// <summary>
        /// The user pressed the card's primary button, such as Retry or Sign in.
        /// </summary>
        Primary,
        Delete,
        /// <summary>
        /// The job resumed on its own: a timer ran out, the network returned or the right account
        /// signed in.
        /// </summary>
        Automatic,
        /// <summary>
        /// Only from the online slow retry; the loop retries but keeps its automatic retry count.
        /// </summary>
        Later,
    }

    /// <summary>
    /// Runs inline on the UI thread, otherwise posts without waiting, so from a background thread
    /// the change may land after code that follows the call.
    /// </summary>
    private void Ui(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _dispatcher.Post(action);
        }
    }

    /// <summary>
    /// Unlike Ui, this waits for the UI thread, so the caller gets the function's return value.
    /// </summary>
    private async Task<T> OnUiAsync<T>(Func<T> func)
    {
        if (_dispatcher.CheckAccess())
        {
            return func();
        }

        var result = default(T?)!;
        await _dispatcher.InvokeAsync(() => result = func()).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// One recording being finished, together with its upload card.
    /// </summary>
    private sealed class Job(PendingRecording pending, UploadCardModel card)
    {
        public PendingRecording Pending { get; } = pending;

        public UploadCardModel Card { get; } = card;

        public string RecordingId => Pending.Manifest.RecordingId;

        /// <summary>
        /// Set after each failed attempt and never cleared.
        /// </summary>
        public Exception? LastError { get; set; }

        /// <summary>The edit link when the server gave one, otherwise the watch page.</summary>
        public Uri? OpenUrl { get; set; }

        /// <summary>What has to cross the internet, in bytes, before transfer starts.</summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Highest quarter announced in the current attempt, 0 to 3.
        /// </summary>
        public int AnnouncedQuarter { get; set; }

        /// <summary>
        /// When the current run of slow samples began; null while the rate is fine or not yet
        /// measured.
        /// </summary>
        public DateTime? SlowSince { get; set; }

        /// <summary>
        /// The last progress sample used for the rate: its time and the estimated bytes sent by
        /// then.
        /// </summary>
        public (DateTime at, double position)? LastSample { get; set; }
    }
}
