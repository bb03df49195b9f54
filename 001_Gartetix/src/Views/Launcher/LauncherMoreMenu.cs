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
        var menu = TrayMenu.BuildLauncherMoreMenu();
        // Development builds can point the app at another server (a self-hosted or test one).
        if (Utilities.Configuration.IsDevelopmentMode)
        {
            var domain = new System.Windows.Controls.MenuItem { Header = "Custom domain…" };
            domain.Click += (_, _) => CustomDomainPrompt.Show();
            menu.Items.Insert(0, domain);
        }
        // The minimum width is 240, and the menu's trailing edge is lined up with the button.
        LauncherMenus.Open(menu, anchor, 240, alignEnd: true);
    }
}
