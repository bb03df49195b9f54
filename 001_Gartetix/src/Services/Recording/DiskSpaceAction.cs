namespace Gartetix.Services.Recording;

/// <summary>
/// What the free disk space asks of a running recording (RecordingLimits.Evaluate).
/// </summary>
public enum DiskSpaceAction
{
    Ok,
    Warn,
    StopAndKeep
}
