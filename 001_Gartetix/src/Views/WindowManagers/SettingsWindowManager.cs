using Gartetix.Windows.AppShell;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Settings is always the same window: Settings, Shortcuts and Submit logs are sections of
/// one window with a switcher, and these managers are the names every caller uses to reach it.
/// </summary>
public sealed class SettingsWindowManager
{
    public static SettingsWindowManager Instance { get; } = new();

    public void Show()
    {
        Shell.ShowSettings();
    }

    public void Close()
    {
        // Closes the shared settings window, whichever section is showing.
        Shell.CloseSettings();
    }
}
