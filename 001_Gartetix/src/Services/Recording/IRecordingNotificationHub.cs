/*
 * Declares the contract for publishing recording state, faults and upload progress, plus the
 * snapshot and event-argument types that carry them to listeners. Publishers call the Publish
 * methods. Only state changes are exposed as an event on the interface itself; faults, recording
 * progress and upload progress surface as events on RecordingNotificationHub alone.
 * RecordingStatusSnapshot is the latest-state record that the hub keeps.
 */
using Gartetix.Core.Enums;

namespace Gartetix.Services.Recording;

/// <summary>
/// Where recording state, faults and upload progress are published for listeners;
/// <see cref="RecordingNotificationHub"/> is the one implementation.
/// </summary>
public interface IRecordingNotificationHub
{
    event EventHandler<RecordingStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// recordingId is not carried in RecordingStateChangedEventArgs; in RecordingNotificationHub it
    /// is stored only in the Current snapshot, so a listener that needs it must read that snapshot.
    /// </summary>
    void PublishStateChanged(RecordingState previousState, RecordingState currentState, string? recordingId, string? statusMessage = null);
    void PublishFault(Exception exception, string operation);
    void PublishUploadProgress(double progress, string status);
}

/// <summary>
/// The hub derives IsRecording as State == Recording; callers never pass it in.
/// </summary>
public sealed record RecordingStatusSnapshot(
    RecordingState State,
    bool IsRecording,
    string? RecordingId,
    string? StatusMessage);

public sealed class RecordingStateChangedEventArgs : EventArgs
{
    public RecordingStateChangedEventArgs(RecordingState previousState, RecordingState currentState, string? statusMessage)
    {
        PreviousState = previousState;
        CurrentState = currentState;
        StatusMessage = statusMessage;
    }

    public RecordingState PreviousState { get; }
    public RecordingState CurrentState { get; }
    public string? StatusMessage { get; }
}

public sealed class RecordingProgressChangedEventArgs : EventArgs
{
    public RecordingProgressChangedEventArgs(double progress, string status)
    {
        Progress = progress;
        Status = status;
    }

    public double Progress { get; }
    public string Status { get; }
}

public sealed class RecordingFaultedEventArgs : EventArgs
{
    public RecordingFaultedEventArgs(Exception exception, string operation)
    {
        Exception = exception;
        Operation = operation;
    }

    public Exception Exception { get; }
    public string Operation { get; }
}

public sealed class UploadProgressChangedEventArgs : EventArgs
{
    public UploadProgressChangedEventArgs(double progress, string status)
    {
        Progress = progress;
        Status = status;
    }

    public double Progress { get; }
    public string Status { get; }
}
