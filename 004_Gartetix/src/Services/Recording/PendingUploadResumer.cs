using Gartetix.Core.Models.Recording;
using Gartetix.Core.Storage;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// Startup wiring for the pending folders: recovery at launch, and resuming the uploads left
/// waiting at the last run. <c>Task.Run</c> gives the resume supervision of its own (an
/// unobserved task would vanish without a log line).
/// </summary>
public static class PendingUploadResumer
{
    /// <summary>
    /// Stays 0 until the first ResumeAtLaunch call, then 1 for the rest of the process; it is never
    /// reset.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Recovery at launch, split from resuming the uploads. Tells the store whether another
    /// process shares the data folder, so it can skip the purge.
    /// Run this first, then start the uploads (<see cref="ResumeAtLaunch"/>).
    /// </summary>
    public static IReadOnlyList<PendingRecording> RecoverAtLaunch(PendingRecordingStore store, string dataFolder)
    {
        var otherInstance = ProcessPresence.AnotherProcessIsRunning(dataFolder);
        return store.RecoverAfterLaunch(DateTime.UtcNow, otherInstance);
    }

    /// <summary>
    /// Reports unrecoverable recordings, waits for sign-in when needed, and resumes every waiting
    /// upload that belongs to the current server and account. Runs once per process.
    /// </summary>
    public static void ResumeAtLaunch(IUploadManager uploads, AuthService auth,
        PendingRecordingStore store, RecordingSessionCenter sessions, string dataFolder,
        IReadOnlyList<PendingRecording>? unrecoverable = null,
        Func<string, string?>? describeReason = null)
    {
        // Exchange checks and claims in one step, so concurrent callers still start only one
        // resume.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Reported even with nothing to push; signed out, the report waits for sign-in,
                // as the folder is no longer recovered at a later launch.
                foreach (var lost in unrecoverable ?? RecoverAtLaunch(store, dataFolder))
                {
                    if (!lost.Manifest.FailureReported && !auth.IsSignedIn) await WaitForSignInAsync(auth);
                    ReportUnrecoverable(auth, store, lost);
                }

                // When nothing is waiting, there is no wait for sign-in at all.
                if (store.Waiting().Count == 0) return;

                if (!auth.IsSignedIn)
                {
                    Logger.Info("[PENDING] Recordings wait to upload; resuming after sign-in");
                    // Completes only on sign-in; until then the resume stays parked.
                    await WaitForSignInAsync(auth);
                }

                // Every pending folder carries the origin it was recorded against. The ones
                // that don't belong to this run's server are not abandoned — they are waiting
                // for the run that owns them, and that run sweeps them at its own launch.
                var server = auth.Context.Server.Origin;
                foreach (var entry in store.Waiting())
                {
                    var manifest = entry.Manifest;
                    if (PendingRecordingStore.ServerOf(manifest) != server)
                    {
                        Logger.Info("[PENDING] {RecordingId} belongs to {Server}; it waits for a run against that server",
                            manifest.RecordingId, PendingRecordingStore.ServerOf(manifest));
                        continue;
                    }
                    // The manifest says which account the recording belongs to. A recording
                    // finished under another account waits for a sign-in that owns it. Folders
                    // with no recorded owner resume under whoever is signed in.
                    if (manifest.UserId != null && auth.UserId != null && manifest.UserId != auth.UserId)
                    {
                        Logger.Info("[PENDING] {RecordingId} belongs to another account; leaving it", manifest.RecordingId);
                        continue;
                    }
                    // A kept recording resumes with the reason it was kept; one recovered after
                    // a crash says so.
                    var lastAttemptFailure = entry.Manifest.State != PendingRecordingState.Kept
                        ? null
                        : entry.Manifest.RecoveredAfterCrash
                            ? RecordingStrings.KeptRecovered
                            : (describeReason ?? (reason => reason))(entry.Manifest.Reason) ?? RecordingStrings.KeptRecovered;
                    Logger.Info("[PENDING] Resuming {RecordingId} ({State})", manifest.RecordingId, manifest.State);
                    uploads.UploadAsync(entry, sessions.TrackUpload(), null, lastAttemptFailure);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "[PENDING] Resuming pending uploads failed");
            }
        });
    }

    /// <summary>Completes once the user is signed in.</summary>
    private static Task WaitForSignInAsync(AuthService auth)
    {
        // Continuations run asynchronously, so the resume loop never runs inline on the thread
        // raising AuthStateChanged.
        var signedIn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler? handler = null;
        // Both this handler and the check below may fire. TrySetResult turns the second into a
        // no-op, and removing the handler twice is harmless.
        handler = (_, _) =>
        {
            if (auth.IsSignedIn)
            {
                auth.AuthStateChanged -= handler;
                signedIn.TrySetResult();
            }
        };
        auth.AuthStateChanged += handler;
        // Closes the window between this method's checks and the subscription above.
        if (auth.IsSignedIn)
        {
            auth.AuthStateChanged -= handler;
            signedIn.TrySetResult();
        }
        return signedIn.Task;
    }

    /// <summary>
    /// Reports a folder whose video died with an unexpected exit to the server, once, while signed in.
    /// </summary>
    private static void ReportUnrecoverable(AuthService auth, PendingRecordingStore store, PendingRecording lost)
    {
        var manifest = lost.Manifest;
        // The caller waits for sign-in first; signed out, the report is skipped.
        if (manifest.FailureReported || !auth.IsSignedIn) return;
        // Marked before the POST: a network hiccup must not repeat the report at the next launch.
        store.Update(manifest.RecordingId, m => m.FailureReported = true);
        RecordingFailureReporter.Report(auth, new RecordingSession
        {
            RecordingId = manifest.RecordingId,
            TeamId = manifest.TeamId,
        }, new InvalidOperationException("The app exited during the recording and the video could not be recovered."),
            "app_exit", usesV2: true);
    }
}
