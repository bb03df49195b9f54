namespace Gartetix.Services.Recording;

/// <summary>
/// What an upload failure asks of the upload manager: retry later, wait for sign-in, treat the
/// recording as already on the server, or stop.
/// </summary>
public enum UploadFailureKind
{
    Transient,
    SignIn,
    AlreadyCompleted,
    Permanent
}
