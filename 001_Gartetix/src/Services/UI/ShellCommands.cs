using Gartetix.Infrastructure;
using Gartetix.ViewModels;
using Gartetix.Views.Permissions;
using Gartetix.Windows.AppShell;

namespace Gartetix.Services.UI;

/// <summary>
/// The app-level verbs the tray, the taskbar button and the jump list share, so each entry point
/// lands on the same surface.
/// </summary>
public static class ShellCommands
{
    public const string HelpUrl = "https://help.gartetix.example";

    /// <summary>Signed out, or the current account has not agreed yet: recording waits for Setup.</summary>
    public static bool NeedsSetup => !Shell.IsSetupComplete;

    /// <summary>Through App's quit path, which asks first when a recording or an upload would be cut off.</summary>
    public static void Quit() => AppServices.GetRequiredService<MainViewModel>().Quit();

    public static void OpenLauncher()
    {
        if (NeedsSetup) Shell.ShowSetup();
        else Shell.OpenLauncher();
    }

    public static void OpenSettings() => Shell.ShowSettings();

    public static void OpenHelp() => PrivacyAccess.OpenUri(HelpUrl);
}
