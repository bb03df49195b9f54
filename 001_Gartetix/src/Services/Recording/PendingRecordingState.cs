namespace Gartetix.Services.Recording;

/// <summary>
/// Where a recording in the Pending folder stands; saved in its manifest by name.
/// </summary>
public enum PendingRecordingState
{
    /// <summary>Still being recorded; found at launch, it means the app stopped mid-recording.</summary>
    Recording,

    /// <summary>Finished and waiting to be uploaded.</summary>
    Kept,

    /// <summary>An upload is running.</summary>
    Uploading,

    /// <summary>An upload gave up; waiting to be tried again.</summary>
    Failed,

    /// <summary>Interrupted and its video can't be read.</summary>
    Unrecoverable
}
