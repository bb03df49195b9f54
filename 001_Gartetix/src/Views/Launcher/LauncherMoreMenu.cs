using Gartetix.Services.UI;

namespace Gartetix.Views.Launcher;

/// <summary>
/// The launcher's top-right menu.
/// </summary>
public static class LauncherMoreMenu
{
    /// <summary>
    /// Opens the launcher's More menu anchored to the header's own button. The items come from
    /// <see cref="TrayMenu.BuildLauncherMoreMenu"/>, the one definition of them.
    /// </summary>
    public static void Open(System.Windows.FrameworkElement anchor)
    {
        // The minimum width is 240, and the menu's trailing edge is lined up with the button.
        LauncherMenus.Open(TrayMenu.BuildLauncherMoreMenu(), anchor, 240, alignEnd: true);
    }
}
