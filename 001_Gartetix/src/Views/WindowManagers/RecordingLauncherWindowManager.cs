using Gartetix.Views.Launcher;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Owns the recording launcher - a popup-class window that opens, dismisses, and relaunches
/// on every trigger.
/// </summary>
public sealed class RecordingLauncherWindowManager : LightWindowManagerBase<RecordingLauncherWindow>
{
    /// <summary>
    /// The constructor is private, so Instance is the only manager and there is at most one
    /// launcher window.
    /// </summary>
    public static RecordingLauncherWindowManager Instance { get; } = new();

    private RecordingLauncherWindowManager()
    {
    }

    protected override RecordingLauncherWindow CreateWindow()
    {
        return new RecordingLauncherWindow();
    }
}
