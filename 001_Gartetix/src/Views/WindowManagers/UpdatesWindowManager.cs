using Gartetix.Views.Updates;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Owns the update-status window - the surface the update flow shows its state in.
/// </summary>
public sealed class UpdatesWindowManager : LightWindowManagerBase<UpdateStatusWindow>
{
    public static UpdatesWindowManager Instance { get; } = new();

    /// <summary>
    /// The constructor is private, so there is one manager and at most one update-status window.
    /// </summary>
    private UpdatesWindowManager()
    {
    }

    protected override UpdateStatusWindow CreateWindow()
    {
        return new UpdateStatusWindow();
    }
}
