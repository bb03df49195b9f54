using System;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording
{
   public static class PendingUploadResumer
   {
      /// <summary>
      /// 0 until the first call; set to 1 once so resuming runs only once per process.
      /// </summary>
      private static int _started;

      /// <summary>
      /// Runs once when the app starts: recordings that were still waiting when the app went away are
      /// uploaded again, and a recording whose video can't be recovered is reported as failed so the
      /// meeting shows it.
      /// </summary>
      public static void ResumeAtLaunch(IUploadManager uploads, AuthService auth)
      {
         // A second call returns at once, so recordings are never uploaded twice.
         if (Interlocked.Exchange(ref _started, 1) == 1)
         {
            return;
         }

         // Runs in the background so launch is not held up by disk checks or waiting for sign-in.
         _ = Task.Run(async () =>
         {
            try
            {
               PendingRecordingStore store = PendingRecordingStore.Shared;
               // Recovery must finish before Waiting is read, because it turns crashed recordings
               // into Kept.
               foreach (PendingRecording lost in store.RecoverAfterLaunch(DateTime.UtcNow))
               {
                  if (!lost.Manifest.FailureReported && !auth.IsSignedIn)
                  {
                     Logger.Info("[PENDING] Unrecoverable recording waits to be reported; resuming after sign-in");
                     await WaitForSignInAsync(auth);
                  }

                  ReportUnrecoverable(auth, store, lost);
               }

               // Without waiting recordings, there is nothing to upload.
               if (store.Waiting().Count == 0)
               {
                  return;
               }

               if (!auth.IsSignedIn)
               {
                  Logger.Info("[PENDING] Recordings wait to upload; resuming after sign-in");
                  await WaitForSignInAsync(auth);
               }

               // Read again after sign-in, since the list may have changed while waiting.
               foreach (PendingRecording entry in store.Waiting())
               {
                  PendingRecordingManifest manifest = entry.Manifest;

                  // A finished recording belongs to the account that recorded it.
                  if (manifest.UserId != null && auth.UserId != null && manifest.UserId != auth.UserId)
                  {
                     Logger.Info("[PENDING] {RecordingId} belongs to another account; leaving it", manifest.RecordingId);
                     continue;
                  }

                  // Kept recordings carry a reason for the upload; a recovered one always uses the
                  // recovered text.
                  string? issue = manifest.State == PendingRecordingState.Kept
                     ? (manifest.RecoveredAfterCrash ? RecordingStrings.KeptRecovered : (manifest.Reason ?? RecordingStrings.KeptRecovered))
                     : null;
                  Logger.Info("[PENDING] Resuming {RecordingId} ({State})", manifest.RecordingId, manifest.State);
                  // Not awaited; uploads run side by side.
                  uploads.UploadAsync(entry, RecordingSessionCenter.Shared.TrackUpload(), null, issue);
               }
            }
            catch (Exception ex)
            {
               Logger.Error(ex, "[PENDING] Resuming pending uploads failed");
            }
         });
      }

      private static Task WaitForSignInAsync(AuthService auth)
      {
         // Continuations run off the thread that raises the auth event.
         TaskCompletionSource signedIn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
         EventHandler? handler = null;
         handler = (_, _) =>
         {
            if (auth.IsSignedIn)
            {
               auth.AuthStateChanged -= handler;
               signedIn.TrySetResult();
            }
         };
         auth.AuthStateChanged += handler;
         // Checked after subscribing, so a sign-in between the caller's check and the subscription
         // is not missed.
         if (auth.IsSignedIn)
         {
            auth.AuthStateChanged -= handler;
            signedIn.TrySetResult();
         }

         return signedIn.Task;
      }

      /// <summary>
      /// Reports the recording as failed to the workspace so its meeting shows the recording was
      /// interrupted — it must not sit as pending forever.
      /// </summary>
      private static void ReportUnrecoverable(AuthService auth, PendingRecordingStore store, PendingRecording lost)
      {
         PendingRecordingManifest manifest = lost.Manifest;
         // Skipped when not signed in; the caller waits for sign-in first, since the manifest is no
         // longer in Recording state and would not be found again.
         if (manifest.FailureReported || !auth.IsSignedIn)
         {
            return;
         }

         // Marked reported before sending, so a later launch never sends it twice.
         store.Update(manifest.RecordingId, m => m.FailureReported = true);
         RecordingFailureReporter.Report(auth,
            new Core.Models.Recording.RecordingSession { RecordingId = manifest.RecordingId, TeamId = manifest.TeamId },
            new InvalidOperationException("The app exited during the recording and the video could not be recovered."),
            "app_exit", usesV2: true);
      }
   }
}
