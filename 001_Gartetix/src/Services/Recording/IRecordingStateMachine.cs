using Gartetix.Core.Enums;

namespace Gartetix.Services.Recording;

/// <summary>
/// The legacy recording state the view models, the shortcuts and the hub report;
/// <see cref="RecordingStateMachine"/> is the one implementation.
/// </summary>
public interface IRecordingStateMachine
{
    event EventHandler<RecordingStateChangedEventArgs>? StateChanged;

    RecordingState State { get; }
    bool IsRecording { get; }

    bool TryTransition(RecordingState targetState, RecordingState[] allowedFrom, string? statusMessage = null);
    void ResetToIdle(string? statusMessage = null);
}
