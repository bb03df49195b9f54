namespace Gartetix.Views.Upload;

/// <summary>
/// What an upload card shows. Saving comes first, as a new card starts there.
/// </summary>
public enum UploadCardPhase
{
    Saving,
    Uploading,
    Waiting,
    Paused,
    Failed,
    SignedOut,

    /// <summary>The server refused the recording (e.g. the workspace no longer takes it).</summary>
    Rejected,

    Kept,
    Done
}
