namespace Gartetix.Core.Enums;

/// <summary>
/// The recording states the state machine and the notification hub report; Idle comes first so a
/// fresh state holder starts idle.
/// </summary>
public enum RecordingState
{
    Idle,
    Preparing,
    CountingDown,
    Recording,
    Paused,
    Completing,
    Uploading
}
