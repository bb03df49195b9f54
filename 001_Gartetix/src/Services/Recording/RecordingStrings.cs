/*
 * Maps each recording and upload message to a localized resource through read-only static
 * properties. Most read a member of S; FreeUpSpaceToRecord, KeptBody and CapturePausedBody instead
 * look up Loc.Get string keys, and MicrophoneLost joins two resources. Some properties share one
 * resource, and some take text from a different UI area than their own name suggests, so changing
 * one resource can change several prompts.
 */
using Gartetix.Localization;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// User-visible strings of the recording + upload UX. Every caller reads its
    /// value at notification/popup-build time (never at class-init), so an
    /// in-process language switch lands before the next prompt.
    /// </summary>
    public static class RecordingStrings
    {
        // --- Recording time / size limits ---

        public static string TooShort => S.Bar_TooShort;

        /// <summary>
        /// The warning reads a bar resource, but the limit-reached message below reads an upload
        /// "kept" resource.
        /// </summary>
        public static string TimeLimitWarning => S.Bar_TimeLimit;

        public static string TimeLimitReached => S.Upload_Kept_TimeLimit;

        public static string DiskLowTitle => S.Bar_InterruptionDisk_Title;

        public static string DiskLowBody => S.Bar_InterruptionDisk_Message;

        /// <summary>
        /// Reuses the upload "kept, disk full" text, not the bar's disk interruption text.
        /// </summary>
        public static string DiskStopped => S.Upload_Kept_DiskFull;

        // --- Free-up-space flow ---

        public static string FreeUpSpaceToRecord => Loc.Get("Recording.FreeUpSpace");

        // --- Finish-no-upload reasons ---

        public static string ReasonEncoder => S.Recording_Reason_Encoder;

        public static string ReasonGeneric => S.Recording_Reason_Generic;

        public static string ReasonTrackIncomplete => S.Recording_Reason_TrackIncomplete;

        /// <summary>
        /// Looked up by string key, not through S. A misspelled key is not caught at compile time.
        /// </summary>
        public static string KeptBody => Loc.Get("Upload.Kept.WithReason");

        public static string KeptRecovered => S.Upload_Kept_Closed;

        // --- Upload popup ---

        public static string KeptTitle => S.Upload_Title_Kept;

        public static string UploadFailedTitle => S.Upload_Title_Failed;

        /// <summary>
        /// Same resource as SignInToUploadBody below, so editing Upload_Paused_Body changes both
        /// prompts.
        /// </summary>
        public static string UploadSafeOnThisPc => S.Upload_Paused_Body;

        public static string UploadOffline => S.Upload_Paused_Offline;

        public static string UploadUnreachable => S.Upload_Paused_Unreachable;

        public static string UploadPaused => S.Upload_Title_Paused;

        public static string UploadFinishFailed => S.Upload_Failed_Generic;

        public static string UploadFilesMissing => S.Upload_Failed_FilesMissing;

        public static string UploadWaiting => S.Upload_StackHeader;

        public static string SignInToUploadTitle => S.Upload_Title_SignIn;

        /// <summary>
        /// Shares Upload_Paused_Body with UploadSafeOnThisPc.
        /// </summary>
        public static string SignInToUploadBody => S.Upload_Paused_Body;

        public static string KeptAfterClose => S.Upload_KeptAfterClose;

        public static string ButtonTryAgain => S.Common_TryAgain;

        public static string ButtonUpload => S.Upload_Upload;

        public static string ButtonSignIn => S.Common_SignIn;

        /// <summary>
        /// The first delete button uses the bar's Delete text, while the confirm button uses the
        /// common Delete text.
        /// </summary>
        public static string ButtonDelete => S.Bar_Delete;

        public static string ButtonDeleteConfirm => S.Common_Delete;

        public static string ButtonHide => S.Upload_Hide;

        public static string ButtonClose => S.Common_Close;

        // --- Recording interaction prompts ---

        public static string DeleteConfirmTitle => S.Common_ConfirmDelete_Title;

        public static string DeleteConfirmBody => S.Bar_ConfirmDelete_Message;

        public static string RestartConfirmTitle => S.Bar_ConfirmRestart_Title;

        public static string RestartConfirmBody => S.Bar_ConfirmRestart_Message;

        public static string ButtonRestart => S.Bar_ConfirmRestart_Action;

        // --- Quit while recording / uploading ---

        public static string QuitWhileRecordingTitle => S.Quit_Recording_Title;

        public static string QuitWhileRecordingBody => S.Quit_Recording_Message;

        public static string ButtonKeepRecording => S.Bar_KeepRecording;

        public static string ButtonStopAndQuit => S.Quit_Recording_Confirm;

        public static string QuitWhileUploadingTitle => S.Quit_Uploading_Title;

        public static string QuitWhileUploadingBody => S.Quit_Uploading_Message;

        public static string ButtonKeepUploading => S.Quit_Uploading_Keep;

        /// <summary>
        /// Reads the uploading-quit confirm resource, while ButtonStopAndQuit reads the
        /// recording-quit confirm resource.
        /// </summary>
        public static string ButtonQuit => S.Quit_Uploading_Confirm;

        public static string ButtonCancel => S.Common_Cancel;

        // --- Shutdown interception ---

        public static string ShutdownBlockReason => S.Tray_A11y_Saving;

        /// <summary>
        /// Built by joining the microphone interruption title and message with ". ", so it gives
        /// one sentence-like line with no separate title.
        /// </summary>
        public static string MicrophoneLost => S.Bar_InterruptionMic_Title + ". " + S.Bar_InterruptionMic_Message;

        // --- Live capture interruption ---

        public static string CapturePausedDisplay => S.Bar_InterruptionDisplayGone_Title;

        public static string CapturePausedWindow => S.Bar_InterruptionWindow_Title;

        public static string CapturePausedSleep => S.Bar_InterruptionSleep_Title;

        public static string CapturePausedGeneric => S.Bar_Interruption_CaptureStopped;

        /// <summary>
        /// Looked up by key, unlike the S-backed capture-paused titles above it.
        /// </summary>
        public static string CapturePausedBody => Loc.Get("Bar.Interruption.Kept");

        // --- Resume failure ---

        public static string CaptureResumeFailed => S.Bar_ResumeFailed;
    }
}
