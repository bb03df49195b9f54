using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Core.Models.Recording;
using Gartetix.Localization;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording.Operations;
using Gartetix.Services.Recording.Upload;
using Gartetix.Services.Updates;
using Gartetix.Services.Workspace;
using Gartetix.Utilities;
using Gartetix.Views.Upload;

namespace Gartetix.Services.Recording;

/// <summary>
/// Takes a recording from this PC to its workspace.
///
/// It drives an <see cref="UploadCardModel"/>, retries on its own where it can and asks the user
/// where it cannot. A failure leaves the recording in the pending store for the next launch.
/// </summary>
public sealed class RecordingUploadManager : IUploadManager
{
    // Per second, measured over at least two seconds. Staying below this for a while earns the
    // card a "slow" hint; going above it clears the hint.
    private const double SlowBytesPerSecond = 200 * 1024;

    /// <summary>Automatic attempts spread over a minute before the user is asked anything.</summary>
    private static readonly TimeSpan[] AutomaticRetryDelays =
    {
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(45)
    };

    private static readonly TimeSpan SlowFor = TimeSpan.FromSeconds(30);

    /// <summary>One upload at a time, machine-wide.</summary>
    private static readonly SemaphoreSlim OneUploadAtATime = new(1, 1);

    private readonly AuthService _authService;
    private readonly IRecordingSessionService _recordingSessionService;
    private readonly IRecordingNotificationHub _notificationHub;
    private readonly IUploadSurface _surface;
    private readonly PendingRecordingStore _store = PendingRecordingStore.Shared;

    public RecordingUploadManager(
        AuthService authService,
        IRecordingSessionService recordingSessionService,
        IRecordingNotificationHub notificationHub,
        IUploadSurface surface)
    {
        _authService = authService;
        _recordingSessionService = recordingSessionService;
        _notificationHub = notificationHub;
        _surface = surface;
    }

    /// <summary>Uploads one recording to a card, retrying and asking until it lands or is deleted.</summary>
    public async Task UploadAsync(
        PendingRecording pending,
        RecordingLifecycle lifecycle,
        LiveUploadHandles? live,
        string? askReason)
    {
        var recordingId = pending.Manifest.RecordingId;

        // Only the fresh hand-off still knows where the recording was on screen.
        var fresh = ReferenceEquals(RecordingSessionCenter.Shared.Current, lifecycle);
        var job = await OnUiAsync(() => OpenCard(pending, fresh));
        // OnUiAsync returns null when there is no dispatcher or it is shutting down. The manifest
        // is left as it is, so the recording is picked up at the next launch.
        if (job == null)
        {
            Logger.Warning("[UPLOAD] No UI for {RecordingId}; it stays on this PC for the next launch", recordingId);

            // Without a card there is no screen to wait on. Leave it for the next launch.
            return;
        }

        try
        {
            // A non-null askReason means the recording was already kept for a reason. Upload waits
            // for the user's go-ahead, and only Delete stops it.
            if (askReason != null)
            {
                // The recording is already safe, so the card shows it as kept and waits for the
                // user's choice before uploading.
                lifecycle.TryTransition(RecordingPhase.Kept, RecordingPhase.Finishing, RecordingPhase.Uploading);
                Ui(() =>
                    {
                        job.Card.Reason = askReason;
                        job.Card.Phase = UploadCardPhase.Kept;
                        _surface.Reveal(job.Card);
                        _surface.Announce(job.Card, S.Upload_Title_Kept);
                    });

                if (await WaitForDecisionAsync(job.Card, waitForNetwork: false, waitForSignIn: false) == Decision.Delete)
                {
                    await DiscardAsync(job, lifecycle, live);
                    return;
                }
            }

            // Persisted before the first attempt, so the store records that an upload was under
            // way if the process ends mid-transfer.
            _store.Update(recordingId, m => m.State = PendingRecordingState.Uploading);
            await UploadLoopAsync(job, lifecycle, live);
        }
        catch (Exception ex)
        {
            // Never let an unexpected fault leave the recording lost. It is already on disk, so the
            // safe answer is to keep it and say where it is.
            Logger.Error(ex, "[UPLOAD] Upload of {RecordingId} ended unexpectedly; keeping it", recordingId);
            // The phase is moved to Kept without a list of allowed source phases.
            lifecycle.TryTransition(RecordingPhase.Kept);
            Ui(() =>
                {
                    _surface.Remove(job.Card);
                    _surface.ShowNotices(RecordingStrings.KeptAfterClose);
                });
        }
    }

    private Job OpenCard(PendingRecording pending, bool fresh)
    {
        var model = _surface.Open(pending, fresh);
        model.Destination = DestinationText(pending.Manifest.TeamId);

        var job = new Job(pending, model);
        // The handlers close over the job, so ShowFiles, CopyDetails and Open always see its
        // latest LastError and OpenUrl.
        model.ShowFilesRequested += (_, _) => ShowFiles(job);
        model.CopyDetailsRequested += (_, _) => CopyDetails(job);
        model.OpenRequested += (_, _) => OpenInBrowser(job.OpenUrl);
        return job;
    }

    // ──────────────────────────────────────────────────────────────────────
    //  The upload + retry loop
    // ──────────────────────────────────────────────────────────────────────

    private async Task UploadLoopAsync(Job job, RecordingLifecycle lifecycle, LiveUploadHandles? live)
    {
        var pending = job.Pending;
        var recordingId = job.RecordingId;
        var automaticRetries = 0;

        while (true)
        {
            // Assigned only in the catch below; the success path returns, so every pass that
            // reaches the classification has a failure.
            Exception? failure;

            // One at a time.
            if (!OneUploadAtATime.Wait(0))
            {
                // Waiting its turn, the recording is finished: a new one may start meanwhile.
                lifecycle.TryTransition(RecordingPhase.Kept, RecordingPhase.Finishing);
                Ui(() => job.Card.Phase = UploadCardPhase.Waiting);
                await OneUploadAtATime.WaitAsync();
            }
            // The finally releases exactly the one slot taken above, whether the attempt
            // succeeded, failed or threw out of the UI or lifecycle calls.
            try
            {
                lifecycle.TryTransition(RecordingPhase.Uploading, RecordingPhase.Finishing, RecordingPhase.Kept);
                Ui(() =>
                {
                    // Every pass starts from a clean card and clean rate sampling, so the figures
                    // from a failed attempt never bleed into the retry.
                    job.Card.Progress = 0;
                    job.Card.Detail = null;
                    job.Card.IsSlow = false;
                    job.Card.Reason = null;
                    job.Card.PrimaryDisabledReason = null;
                    job.Card.Phase = UploadCardPhase.Saving;
                    _surface.MarkUploadStarted(job.Card);
                });
                job.AnnouncedQuarter = 0;
                job.SlowSince = null;
                job.LastSample = null;
                // Only the video, AI video and camera files are counted. Progress is a fraction of
                // this sum, so audio and thumbnail bytes never show in the rate.
                job.TotalBytes = UploadBytes(pending);

                // Held only for the length of one attempt. While the upload waits for a decision,
                // the power request is released.
                using (PowerRequest.Acquire("Uploading a Gartetix recording", keepDisplayOn: false))
                {
                    try
                    {
                        var response = await AttemptAsync(pending, live, value =>
                            Ui(() => ReportProgress(job, value)));

                        await SucceededAsync(job, lifecycle, response);
                        return;
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                }
            }
            finally
            {
                OneUploadAtATime.Release();
            }

            // The live uploaders are used for at most one attempt. Later attempts always request
            // fresh targets in AttemptAsync, because live is null from here on.
            await DisposeLiveAsync(live);
            live = null;

            job.LastError = failure;
            // Classify only picks the retry path. Whether the card shows Refused or Failed is
            // decided separately by IsServerRefusal.
            var kind = Classify(failure);
            Logger.Error(failure, "[UPLOAD] Upload attempt for {RecordingId} failed ({Kind})", recordingId, kind);
            _notificationHub.PublishFault(failure, "upload");

            if (kind == UploadFailureKind.AlreadyCompleted)
            {
                // The server says the workspace already has this recording, so the earlier attempt
                // actually landed. Retrying would only reproduce the error.
                Logger.Warning(
                    "[UPLOAD] Server reports {RecordingId} already completed; treating the earlier attempt as the upload",
                    recordingId);
                await SucceededAsync(job, lifecycle, response: null);
                return;
            }

            lifecycle.TryTransition(RecordingPhase.Kept, RecordingPhase.Uploading);
            // The reason is persisted redacted, so CopyDetails can show it after a restart when no
            // exception is held in memory.
            _store.Update(recordingId, m => m.Reason = Logger.RedactSensitiveText(failure.Message));

            Decision decision;

            // At most three automatic attempts (5 s, 15 s, then 45 s). Only Transient failures use
            // them, and the counter goes back to zero after any answer from the user.
            if (kind == UploadFailureKind.Transient
                && automaticRetries < AutomaticRetryDelays.Length)
            {
                var delay = AutomaticRetryDelays[automaticRetries++];
                // Checked again on every failure. With no network there is no timer: the card
                // waits for NetworkAvailabilityChanged or the user, though the attempt still
                // counts against the three.
                var noNetwork = !NetworkInterface.GetIsNetworkAvailable();
                ShowProblem(job, UploadCardPhase.Paused,
                    noNetwork ? RecordingStrings.UploadOffline : RecordingStrings.UploadUnreachable,
                    S.Upload_Title_Paused);

                decision = await WaitForDecisionAsync(
                    job.Card,
                    waitForNetwork: noNetwork,
                    waitForSignIn: false,
                    autoAfter: noNetwork ? null : delay);

                if (decision == Decision.Delete)
                {
                    await DiscardAsync(job, lifecycle, live);
                    return;
                }

                // Primary, Automatic and a timed-out delay all lead to the same thing, another
                // attempt.
                continue;
            }

            // One report per recording for a failure that signing in will not fix.
            if (kind != UploadFailureKind.SignIn)
            {
                ReportFailureOnce(pending, failure);
            }

            switch (kind)
            {
                case UploadFailureKind.SignIn:
                    ShowProblem(job, UploadCardPhase.SignedOut, reason: null, S.Upload_Title_SignIn);
                    break;
                case UploadFailureKind.Transient:
                    // The automatic attempts are used up. The honest state is a Retry button, not
                    // an automatic loop that never ends.
                    if (!NetworkInterface.GetIsNetworkAvailable())
                    {
                        ShowProblem(job, UploadCardPhase.Paused, RecordingStrings.UploadOffline, S.Upload_Title_Paused);
                        break;
                    }

                    ShowProblem(job, UploadCardPhase.Failed, RecordingStrings.UploadFinishFailed, S.Upload_Title_Failed);
                    break;
                default:
                    ShowProblem(
                        job,
                        IsServerRefusal(failure) ? UploadCardPhase.Rejected : UploadCardPhase.Failed,
                        FailureReason(failure),
                        S.Upload_Title_Failed);
                    break;
            }

            // Network and sign-in events resolve this wait only for the kind that needs them.
            // Permanent failures wait for the user alone, with no timer.
            decision = await WaitForDecisionAsync(
                job.Card,
                waitForNetwork: kind == UploadFailureKind.Transient,
                waitForSignIn: kind == UploadFailureKind.SignIn,
                owner: pending.Manifest);

            // While signed out, or signed in as another account, the button opens sign-in again and
            // the card waits for the account the recording belongs to.
            while (decision == Decision.Primary
                && kind == UploadFailureKind.SignIn
                && (!_authService.IsSignedIn || BelongsToAnotherAccount(pending.Manifest)))
            {
                // Not awaited. The wait that follows is what notices the sign-in, through
                // AuthStateChanged.
                _authService.InitiateSignInAsync(_authService.IsSignedIn);
                decision = await WaitForDecisionAsync(
                    job.Card, waitForNetwork: false, waitForSignIn: true, owner: pending.Manifest);
            }

            // A retry the user asked for starts the automatic attempts over.
            automaticRetries = 0;

            if (decision == Decision.Delete)
            {
                await DiscardAsync(job, lifecycle, live);
                return;
            }
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  UI helpers
    // ──────────────────────────────────────────────────────────────────────

    private void ShowProblem(Job job, UploadCardPhase phase, string? reason, string announcement)
    {
        Ui(() =>
        {
            job.Card.IsConfirmingDelete = false;
            job.Card.Reason = reason;
            job.Card.Phase = phase;
            _surface.Reveal(job.Card);
            _surface.Announce(job.Card, announcement);
        });
    }

    /// <summary>
    /// Turns raw progress into what the card shows, and keeps the bytes/second estimate.
    /// </summary>
    private void ReportProgress(Job job, double value)
    {
        var card = job.Card;
        // Progress callbacks are posted asynchronously, so a late one can arrive after the card
        // has moved to Paused, Failed or Done. Ignoring it here keeps it from pulling the card
        // back to Uploading.
        if (card.Phase is not (UploadCardPhase.Saving or UploadCardPhase.Uploading))
        {
            return;
        }

        value = Math.Clamp(value, 0, 1);
        card.Phase = UploadCardPhase.Uploading;
        card.Progress = value;
        card.Detail = UploadCardText.RemainingText(value, _surface.UploadElapsed(card));

        // Each quarter is announced to screen readers.
        var quarter = (int)(value * 4);
        if (quarter > job.AnnouncedQuarter && quarter < 4)
        {
            job.AnnouncedQuarter = quarter;
            _surface.Announce(card, S.Upload_A11y_Percent(quarter * 25));
        }

        // With no countable bytes there is no rate to estimate, so the slow hint stays off.
        if (job.TotalBytes <= 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        var transferred = value * job.TotalBytes;
        // The first sample only sets the baseline.
        if (job.LastSample is not (var sampledAt, var sampledBytes))
        {
            job.LastSample = (now, transferred);
            return;
        }

        var seconds = (now - sampledAt).TotalSeconds;
        // Samples taken less than two seconds apart are skipped. The baseline is kept, so the rate
        // covers at least two seconds.
        if (seconds < 2)
        {
            return;
        }

        // Example: 1,000,000 bytes in 5 s is 200,000 B/s, just under the 204,800 limit, so it
        // counts as slow.
        var rate = (transferred - sampledBytes) / seconds;
        job.LastSample = (now, transferred);

        if (rate < SlowBytesPerSecond)
        {
            // SlowSince marks the start of a continuous slow stretch. The hint appears only after
            // more than 30 s below the limit, and any fast sample resets it.
            job.SlowSince ??= now;
            if (now - job.SlowSince.Value > SlowFor)
            {
                card.IsSlow = true;
            }
        }
        else
        {
            job.SlowSince = null;
            card.IsSlow = false;
        }
    }

    private static long UploadBytes(PendingRecording pending)
    {
        long total = 0;
        // A file name may be null or point to a missing file. Both add nothing to the total.
        foreach (var name in new[] { pending.Manifest.VideoFile, pending.Manifest.AiVideoFile, pending.Manifest.CameraVideoFile })
        {
            var path = pending.PathOf(name);
            try
            {
                if (path != null && File.Exists(path))
                {
                    total += new FileInfo(path).Length;
                }
            }
            catch (IOException)
            {
                // A file that can't be read is not counted.
            }
        }

        return total;
    }

    private static string? DestinationText(string? teamId)
    {
        var target = WorkspaceTargetStore.Instance.LastTarget;
        // A destination is shown only when the last chosen target is the team this recording was
        // made for. Example: "Design › Onboarding", or just "Design" when there is no project.
        if (target == null || string.IsNullOrWhiteSpace(target.TeamName) || target.TeamId != teamId)
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(target.ProjectName)
            ? target.TeamName
            : target.TeamName + " › " + target.ProjectName;
    }

    /// <summary>
    /// Whether the active session belongs to someone other than the account that made the recording.
    /// </summary>
    private bool BelongsToAnotherAccount(PendingRecordingManifest manifest)
    {
        var signedIn = _authService.UserId;
        // An unknown user on either side counts as the same account, so recordings without a
        // UserId are never blocked.
        return manifest.UserId != null && signedIn != null && manifest.UserId != signedIn;
    }

    // ──────────────────────────────────────────────────────────────────────
    //  One upload attempt
    // ──────────────────────────────────────────────────────────────────────

    private async Task<RecordingApiService.CompleteRecordingResponse> AttemptAsync(
        PendingRecording pending,
        LiveUploadHandles? live,
        Action<double> onProgress)
    {
        var manifest = pending.Manifest;

        // Checked before any network call, so an upload made under the wrong account never starts
        // and the loop goes to the sign-in path.
        if (BelongsToAnotherAccount(manifest))
        {
            throw new AuthenticationRequiredException("The recording belongs to another account");
        }

        var videoPath = pending.VideoPath;
        // An empty main video counts as missing. This throws FileNotFoundException, which Classify
        // treats as Permanent.
        if (videoPath == null || !File.Exists(videoPath) || new FileInfo(videoPath).Length == 0)
        {
            // Nothing to send.
            throw new FileNotFoundException(RecordingStrings.UploadFilesMissing, videoPath);
        }

        var aiPath = pending.PathOf(manifest.AiVideoFile);
        var cameraPath = pending.PathOf(manifest.CameraVideoFile);
        // The main video stands in as the AI source when the AI file is unplayable, missing, or
        // invalidated by a timing reset.
        var useAiVideo = !manifest.AiSourceInvalidatedByTimingReset && aiPath != null && Mp4Inspector.IsPlayable(aiPath);
        var aiUploadPath = useAiVideo ? aiPath! : videoPath;

        // The live AI channel was fed from a file that can't be used. The live uploads stop and
        // fresh targets are requested below, with the main video as the AI source.
        if (live?.Ai != null && !useAiVideo)
        {
            Logger.Warning("[UPLOAD] AI video of {RecordingId} can't be used; uploading the main video as its source", manifest.RecordingId);
            await live.Ai.DisposeAsync().ConfigureAwait(false);
            await live.Main.DisposeAsync().ConfigureAwait(false);
            if (live.Camera != null)
            {
                await live.Camera.DisposeAsync().ConfigureAwait(false);
            }

            live = null;
        }

        // Uploads that started while recording carry on; otherwise fresh targets are requested and
        // new uploaders opened for each file.
        LiveMultipartUploader? liveMain;
        LiveMultipartUploader? liveAi;
        LiveMultipartUploader? liveCamera;
        V2CompanionUploadUrls companion;

        if (live != null)
        {
            liveMain = live.Main;
            liveAi = live.Ai;
            liveCamera = live.Camera;
            companion = live.Companion;
        }
        else
        {
            var api = new RecordingApiService(_authService);
            // TeamId is assumed to be present for any pending recording that reaches this point.
            var refreshed = await api.RefreshUploadTargetsV2Async(manifest.TeamId!, manifest.RecordingId).ConfigureAwait(false);
            var issued = new RecordingSession
            {
                RecordingId = manifest.RecordingId,
                TeamId = manifest.TeamId
            };
            _recordingSessionService.ApplyRefreshedV2UploadTargets(issued, refreshed);

            if (issued.MainVideoMultipart == null || issued.V2CompanionUrls == null)
            {
                // Without targets there is nothing to upload to.
                throw new InvalidOperationException("The server returned no upload targets for this recording.");
            }

            liveMain = new LiveMultipartUploader(
                api, RecordingApiService.MultipartUploadKind.MainVideo,
                manifest.TeamId!, manifest.RecordingId, issued.MainVideoMultipart, videoPath, "MainVideoResume");

            // A target the server issued is still skipped when there is no non-empty local file to
            // send to it.
            liveAi = issued.AiInferenceVideoMultipart != null && IsNonEmptyFile(aiUploadPath)
                ? new LiveMultipartUploader(
                    api, RecordingApiService.MultipartUploadKind.AiInferenceVideo,
                    manifest.TeamId!, manifest.RecordingId, issued.AiInferenceVideoMultipart, aiUploadPath, "AiVideoResume")
                : null;

            liveCamera = issued.CameraVideoMultipart != null && IsNonEmptyFile(cameraPath)
                ? new LiveMultipartUploader(
                    api, RecordingApiService.MultipartUploadKind.CameraVideo,
                    manifest.TeamId!, manifest.RecordingId, issued.CameraVideoMultipart, cameraPath, "CameraVideoResume")
                : null;

            companion = issued.V2CompanionUrls;
        }

        // Progress<T> captures the context it was created on. Here that is the caller's context,
        // since ConfigureAwait(false) was used above.
        var progress = new Progress<(double Progress, string Status)>(p =>
        {
            onProgress(p.Progress);
            _notificationHub.PublishUploadProgress(p.Progress, p.Status);
        });

        var viewport = _recordingSessionService.SerializeViewportDimensions(manifest.Viewport ?? new ViewportDimensions());

        var operation = new RecordingCompletionV2(manifest.TeamId!, manifest.RecordingId, _authService, companion);

        return await operation.ExecuteAsync(
            videoPath,
            pending.PathOf(manifest.AudioFile),
            pending.PathOf(manifest.MicrophoneAudioFile),
            pending.PathOf(manifest.SystemAudioFile),
            cameraPath,
            aiUploadPath,
            pending.PathOf(manifest.ThumbnailFile),
            PendingRecordingStore.LoadRawEvents(pending),
            viewport,
            manifest.AiInferenceSourceStartOffsetMs,
            manifest.AiSourceInvalidatedByTimingReset,
            manifest.DurationMs,
            manifest.MicrophoneOffsetMs,
            liveMain,
            liveAi,
            liveCamera,
            progress,
            CancellationToken.None).ConfigureAwait(false);
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Outcomes
    // ──────────────────────────────────────────────────────────────────────

    private async Task SucceededAsync(
        Job job, RecordingLifecycle lifecycle, RecordingApiService.CompleteRecordingResponse? response)
    {
        var manifest = job.Pending.Manifest;

        // The server has the recording now, so the local copy can go.
        _store.Remove(manifest.RecordingId);
        lifecycle.TryTransition(RecordingPhase.Done);
        Logger.Success("[UPLOAD] Recording {RecordingId} uploaded", manifest.RecordingId);

        // Workspace notices from the recording and from the server.
        if (response != null)
        {
            _surface.ShowNotices(manifest.WorkspaceNoticeMessage, response.WorkspaceNotice?.Message);
        }

        // The edit link the server sent is used only when it points at the configured web app;
        // otherwise the watch address is built locally.
        var webApp = Gartetix.Utilities.Configuration.WebAppUrl;
        // The server's edit link is used only when it passes the web-app check, and then it takes
        // priority as the card's Open target.
        var editUrl = UploadCardText.TrustedWebAppUrl(response?.EditUrl, webApp);
        if (response?.EditUrl is { Length: > 0 } && editUrl == null)
        {
            Logger.Warning("[UPLOAD] Not opening the edit link the server sent (not https on {Host})", new Uri(webApp).Host);
        }

        var watchUrl = UploadCardText.WatchUrl(webApp, manifest.TeamId, manifest.RecordingId);
        job.OpenUrl = editUrl ?? watchUrl;

        await OnUiAsync(() =>
        {
            var card = job.Card;

            // Remembered whether or not the browser opens. Added on the UI dispatcher because that
            // is the one thread the store and the card share.
            if ((watchUrl ?? editUrl) is { } watchAddress)
            {
                RecentRecordingsStore.Shared.Add(
                    manifest.RecordingId,
                    UploadCardText.BaseTitle(manifest.CreatedAtUtc),
                    manifest.DurationMs is > 0 ? (int?)Math.Round(manifest.DurationMs.Value / 1000d) : null,
                    watchAddress.AbsoluteUri);
            }

            // The browser is not opened while another recording is live, so it does not jump in
            // front of the capture.
            var openNow = Gartetix.Utilities.Configuration.OpenRecordingWhenUploaded
                && job.OpenUrl != null
                && !RecordingSessionCenter.Shared.HasLiveRecording;
            if (openNow)
            {
                OpenInBrowser(job.OpenUrl);
            }

            card.IsConfirmingDelete = false;

            card.Progress = 1;
            card.OpenedInBrowser = openNow;
            card.Phase = UploadCardPhase.Done;
            _surface.Announce(card, S.Upload_Title_Uploaded);

            // The card closes sooner when the browser took over.
            _surface.CloseAfter(card, TimeSpan.FromSeconds(openNow ? 2 : 4));
            return true;
        });
    }

    /// <summary>
    /// Deletion from the card: the live uploads stop, the server is asked to cancel the recording,
    /// and the local copy goes too.
    /// </summary>
    private async Task DiscardAsync(Job job, RecordingLifecycle lifecycle, LiveUploadHandles? live)
    {
        var manifest = job.Pending.Manifest;
        Logger.Info("[UPLOAD] User deleted {RecordingId} from its upload card", manifest.RecordingId);

        Ui(() =>
        {
            // Spoken while the element still exists, before the stack forgets it.
            _surface.Announce(job.Card, S.Bar_A11y_Deleted);
            _surface.Remove(job.Card);
        });

        var api = new RecordingApiService(_authService);

        await DisposeLiveAsync(live);

        // A failed cancel is only logged; the local file is removed either way.
        try
        {
            await api.CancelRecordingV2Async(manifest.TeamId!, manifest.RecordingId);
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Server cancel after delete failed: {Message}", ex.Message);
        }

        _store.Remove(manifest.RecordingId);
        lifecycle.TryTransition(RecordingPhase.Done);
    }

    private static void OpenInBrowser(Uri? url)
    {
        if (url == null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to open the recording in the browser");
        }
    }

    private static void ShowFiles(Job job)
    {
        var video = job.Pending.VideoPath;
        try
        {
            // Select the video in its folder.
            if (video is { Length: > 0 } && File.Exists(video))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + video + "\"")
                {
                    UseShellExecute = true
                });
                return;
            }

            // Without the video, open the recording's folder.
            if (Directory.Exists(job.Pending.Directory))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + job.Pending.Directory + "\"")
                {
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Opening File Explorer failed: {Message}", ex.Message);
        }
    }

    private void CopyDetails(Job job)
    {
        var manifest = job.Pending.Manifest;
        var lines = new List<string>
        {
            "Recording: " + manifest.RecordingId,
            $"Gartetix {UpdateService.CurrentVersion} (Windows {Environment.OSVersion.Version})"
        };

        if (!string.IsNullOrEmpty(manifest.TeamId))
        {
            lines.Add("Workspace: " + manifest.TeamId);
        }

        // The in-memory exception from this session takes priority. The persisted Reason covers a
        // recording carried over from an earlier launch.
        if (job.LastError is { } error)
        {
            lines.Add("Error: " + error.GetType().Name + ": " + Logger.RedactSensitiveText(error.Message));
        }
        else if (!string.IsNullOrEmpty(manifest.Reason))
        {
            lines.Add("Last error: " + manifest.Reason);
        }

        try
        {
            // Clipboard access can fail while another process holds it. Copying is only a
            // convenience, so a failure is logged.
            _surface.CopyText(string.Join(Environment.NewLine, lines));
            _surface.Announce(job.Card, S.Upload_A11y_DetailsCopied);
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Copying details failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Reports a recording that failed to upload, exactly once. The manifest flag is what keeps a
    /// restart from reporting the same recording again.
    /// </summary>
    private void ReportFailureOnce(PendingRecording pending, Exception failure)
    {
        var manifest = pending.Manifest;
        if (manifest.FailureReported)
        {
            return;
        }

        // The in-memory flag stops a repeat within this run, and the store update stops one after
        // a restart.
        manifest.FailureReported = true;
        _store.Update(manifest.RecordingId, m => m.FailureReported = true);

        RecordingFailureReporter.Report(
            _authService,
            new RecordingSession { RecordingId = manifest.RecordingId, TeamId = manifest.TeamId },
            failure,
            "upload",
            usesV2: true);
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Waiting for an answer
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Waits for the user's answer on a card, or — while connectivity or a sign-in is
    /// outstanding — for those to change, or for the automatic delay to run out.
    /// </summary>
    private async Task<Decision> WaitForDecisionAsync(
        UploadCardModel card, bool waitForNetwork, bool waitForSignIn, TimeSpan? autoAfter = null, PendingRecordingManifest? owner = null)
    {
        // Continuations run asynchronously so that a card button or network event, raised on the
        // UI or system thread, does not run the rest of the upload loop inline on that thread.
        var decided = new TaskCompletionSource<Decision>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnPrimary(object? _, EventArgs __) => decided.TrySetResult(Decision.Primary);
        void OnDelete(object? _, EventArgs __) => decided.TrySetResult(Decision.Delete);
        void OnNetwork(object? _, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                decided.TrySetResult(Decision.Automatic);
            }
        }
        void OnAuth(object? _, EventArgs __)
        {
            if (SignedInIntoThisOwner())
            {
                decided.TrySetResult(Decision.Automatic);
            }
        }

        bool SignedInIntoThisOwner() =>
            _authService.IsSignedIn && (owner == null || !BelongsToAnotherAccount(owner));

        // Card events are hooked on the UI thread, where the card raises them. The first attempt
        // is awaited so that no click is missed before waiting begins.
        await OnUiAsync(() =>
            {
                card.PrimaryRequested += OnPrimary;
                card.DeleteConfirmed += OnDelete;
                return true;
            });

        if (waitForNetwork)
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetwork;
        }

        if (waitForSignIn)
        {
            _authService.AuthStateChanged += OnAuth;
        }

        // Signing in while this wait is being started is still a sign-in to act on.
        if (waitForSignIn && SignedInIntoThisOwner())
        {
            decided.TrySetResult(Decision.Automatic);
        }

        try
        {
            if (autoAfter is { } after)
            {
                var winner = await Task.WhenAny(decided.Task, Task.Delay(after));
                // When the delay wins, the wait resolves as Automatic. A button pressed at the
                // same moment still wins if it had already completed the task.
                return winner == decided.Task ? await decided.Task : Decision.Automatic;
            }

            return await decided.Task;
        }
        finally
        {
            // Both are unsubscribed unconditionally. Removing a handler that was never added is
            // harmless.
            NetworkChange.NetworkAvailabilityChanged -= OnNetwork;
            _authService.AuthStateChanged -= OnAuth;

            // Unhooked on the UI thread without waiting. A click that lands in between hits a task
            // that is already completed and does nothing.
            Ui(() =>
            {
                card.PrimaryRequested -= OnPrimary;
                card.DeleteConfirmed -= OnDelete;
            });
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Classification
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>Retry automatically, ask for attention, or stop and wait for a person.</summary>
    public static UploadFailureKind Classify(Exception ex)
    {
        // The outer exception and each inner one are checked in order, and the first rule that
        // matches decides. A wrapped AuthenticationRequiredException is always SignIn.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is AuthenticationRequiredException)
            {
                return UploadFailureKind.SignIn;
            }

            // The server already has this recording; there is nothing to retry.
            if (current.Message.Contains("already completed", StringComparison.OrdinalIgnoreCase))
            {
                return UploadFailureKind.AlreadyCompleted;
            }

            // ApiForbiddenException is checked before the status code: it is a refusal the user
            // can read, not a connection fault to retry.
            if (current is ApiForbiddenException or FileNotFoundException)
            {
                return UploadFailureKind.Permanent;
            }

            if (current is HttpRequestException http)
            {
                // Any 4xx except 408 and 429 is Permanent, and every other HttpRequestException is
                // Transient, including ones without a status code, such as a dropped connection.
                if (http.StatusCode is { } status && (int)status >= 400 && (int)status < 500
                    && status != HttpStatusCode.RequestTimeout
                    && status != HttpStatusCode.TooManyRequests)
                {
                    return UploadFailureKind.Permanent;
                }

                return UploadFailureKind.Transient;
            }

            // TaskCanceledException counts as Transient. The attempt is given
            // CancellationToken.None, so a cancellation here comes from a timeout, not from the
            // user.
            if (current is IOException or SocketException or TimeoutException or TaskCanceledException)
            {
                return UploadFailureKind.Transient;
            }
        }

        // Anything not recognised is Permanent, so an unknown fault asks the user instead of
        // retrying.
        return UploadFailureKind.Permanent;
    }

    /// <summary>
    /// A recording the workspace will not take, as opposed to one the connection lost.
    ///
    /// Unauthorized, Request Timeout, and Too Many Requests are 4xx but indicate a session or
    /// rate problem — they should stay in the retry path.
    /// Forbidden and other 4xx responses are a recording the workspace will not take.
    /// </summary>
    public static bool IsServerRefusal(Exception ex)
    {
        // ApiForbiddenException is searched for first, anywhere in the chain.
        if (ApiForbiddenException.Find(ex) != null)
        {
            return true;
        }

        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            // Unauthorized, Request Timeout and Too Many Requests are not a workspace refusal;
            // the search goes on through the inner exceptions.
            if (current is HttpRequestException
                {
                    StatusCode: { } status
                } && (int)status >= 400 && (int)status < 500
                && status != HttpStatusCode.Unauthorized
                && status != HttpStatusCode.RequestTimeout
                && status != HttpStatusCode.TooManyRequests)
            {
                return true;
            }
        }

        return false;
    }

    private static string FailureReason(Exception ex)
    {
        // The server's refusal is shown as the readable sentence it sent, when there is one.
        if (ApiForbiddenException.Find(ex) is { } refused)
        {
            // Falls back to a generic refusal when the server's message has no readable sentence
            // in it.
            return UploadCardText.ReadableServerReason(refused.Message) ?? S.Upload_Failed_WorkspaceRejected;
        }

        if (ex is FileNotFoundException)
        {
            return RecordingStrings.UploadFilesMissing;
        }

        return RecordingStrings.UploadFinishFailed;
    }

    private static bool IsNonEmptyFile(string? path) =>
        !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 0;

    private static async Task DisposeLiveAsync(LiveUploadHandles? live)
    {
        if (live == null)
        {
            return;
        }

        // Each uploader is disposed on its own, so one that fails to dispose does not keep the
        // others alive.
        foreach (var uploader in new[] { live.Main, live.Ai, live.Camera })
        {
            if (uploader == null)
            {
                continue;
            }

            try
            {
                await uploader.DisposeAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("[UPLOAD] Dispose uploader: {Message}", ex.Message);
            }
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  Threading
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Fire-and-forget UI dispatch. The upload loop keeps going even when nothing is on screen,
    /// so a missing dispatcher is not an error.
    /// </summary>
    private void Ui(Action action) => _surface.Post(action);

    /// <summary>
    /// Returns default(T) when there is no UI. For Job that is null, which UploadAsync treats as
    /// "leave for next launch".
    /// </summary>
    private Task<T?> OnUiAsync<T>(Func<T> func) => _surface.InvokeAsync(func);

    private sealed class Job
    {
        public Job(PendingRecording pending, UploadCardModel card)
        {
            Pending = pending;
            Card = card;
        }

        public PendingRecording Pending { get; }
        public UploadCardModel Card { get; }
        public string RecordingId => Pending.Manifest.RecordingId;

        public Exception? LastError { get; set; }
        public Uri? OpenUrl { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// Counted in quarters, 0 to 3, and reset at the start of each attempt.
        /// </summary>
        public int AnnouncedQuarter { get; set; }
        public DateTime? SlowSince { get; set; }
        /// <summary>
        /// The time and byte count of the last sample used for the rate.
        /// </summary>
        public (DateTime At, double Bytes)? LastSample { get; set; }
    }

    private enum Decision
    {
        Primary,
        Delete,
        Automatic
    }
}
