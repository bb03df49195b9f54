namespace Gartetix.Services.Recording;

/// <summary>
/// Takes a finished recording from this PC to its workspace; <see cref="RecordingUploadManager"/>
/// is the one implementation.
/// </summary>
public interface IUploadManager
{
    Task UploadAsync(PendingRecording pending, RecordingLifecycle lifecycle, LiveUploadHandles? live, string? askReason);
}
