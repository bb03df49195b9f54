/*
 * Keeps the latest recording status and fans out state, progress, fault and upload notifications
 * to subscribers. Each Publish method builds a new event-args object and raises its event
 * synchronously on the caller's thread. Only PublishStateChanged also replaces the Current
 * snapshot, under the same lock that Current reads with. The snapshot starts as Idle, with no id
 * and no message.
 */
using Gartetix.Core.Enums;

namespace Gartetix.Services.Recording;

public sealed class RecordingNotificationHub : IRecordingNotificationHub
{
    private readonly object _sync = new();
    private RecordingStatusSnapshot _current = new(RecordingState.Idle, false, null, null);

    public RecordingStatusSnapshot Current
    {
        get
        {
            lock (_sync)
            {
                return _current;
            }
        }
    }

    public event EventHandler<RecordingStateChangedEventArgs>? StateChanged;
    public event EventHandler<RecordingProgressChangedEventArgs>? RecordingProgressChanged;
    public event EventHandler<RecordingFaultedEventArgs>? Faulted;
    public event EventHandler<UploadProgressChangedEventArgs>? UploadProgressChanged;

    public void PublishStateChanged(
        RecordingState previousState,
        RecordingState currentState,
        string? recordingId,
        string? statusMessage = null)
    {
        lock (_sync)
        {
            _current = new RecordingStatusSnapshot(
                currentState,
                currentState == RecordingState.Recording,
                recordingId,
                statusMessage);
        }

        // The event is raised after the lock is released, so a handler that reads Current already
        // sees the new snapshot.
        StateChanged?.Invoke(this, new RecordingStateChangedEventArgs(previousState, currentState, statusMessage));
    }

    /// <summary>
    /// This method is not on the interface, so callers must hold the concrete hub to report
    /// recording progress.
    /// </summary>
    public void PublishRecordingProgress(double progress, string status)
    {
        RecordingProgressChanged?.Invoke(
            this,
            new RecordingProgressChangedEventArgs(progress, status));
    }

    public void PublishFault(Exception exception, string operation)
    {
        Faulted?.Invoke(this, new RecordingFaultedEventArgs(exception, operation));
    }

    public void PublishUploadProgress(double progress, string status)
    {
        UploadProgressChanged?.Invoke(this, new UploadProgressChangedEventArgs(progress, status));
    }
}
