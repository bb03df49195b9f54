using Gartetix.Views.Settings;
using Gartetix.Windows.AppShell;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Opens Settings on the bug report, under Advanced - where a report belongs next to
/// diagnostics, and no longer in its own window.
/// </summary>
public sealed class SubmitLogsWindowManager
{
    public static SubmitLogsWindowManager Instance { get; } = new();

    public void Show()
    {
        // Bug reports live in Settings under the Advanced section.
        Shell.ShowSettings(SettingsSection.Advanced);
    }

    /// <summary>
    /// Does nothing; the settings window is closed through SettingsWindowManager.
    /// </summary>
    public void Close()
    {
    }
}
