using Gartetix.Views.Settings;
using Gartetix.Windows.AppShell;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Opens Settings on Shortcuts - in the settings window, not in its own.
/// </summary>
public sealed class ShortcutsWindowManager
{
    public static ShortcutsWindowManager Instance { get; } = new();

    public void Show()
    {
        Shell.ShowSettings(SettingsSection.Shortcuts);
    }

    /// <summary>
    /// Does nothing; the settings window is closed through SettingsWindowManager.
    /// </summary>
    public void Close()
    {
    }
}
