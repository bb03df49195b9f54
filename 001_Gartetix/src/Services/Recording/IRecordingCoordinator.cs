using Gartetix.Core.Enums;

namespace Gartetix.Services.Recording;

/// <summary>
/// What the view models ask of the recording; <see cref="RecordingManager"/> is the one
/// implementation.
/// </summary>
public interface IRecordingCoordinator
{
    RecordingState State { get; }
    bool IsRecording { get; }

    Task PauseRecordingAsync();
    Task ResumeRecordingAsync();
    Task CompleteRecordingAsync();
    Task CancelRecordingAsync();
}
