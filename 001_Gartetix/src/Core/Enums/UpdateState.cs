namespace Gartetix.Core.Enums;

/// <summary>
/// Where the updater stands; Idle comes first so a service that has not checked yet reads as idle.
/// </summary>
public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    Installing,
    Failed
}
