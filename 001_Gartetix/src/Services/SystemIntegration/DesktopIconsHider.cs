using System.Runtime.InteropServices;
using Gartetix.Utilities;

namespace Gartetix.Services.SystemIntegration;

/// <summary>
/// Hides the desktop icons while a recording runs (Settings → Recording). A marker file records that
/// they are hidden, so a launch after a crash shows them again.
/// </summary>
public static class DesktopIconsHider
{
    private const int SW_HIDE = 0, SW_SHOW = 5;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int command);

    private static string MarkerPath => Path.Combine(Configuration.GetAppDataFolderPath(), "desktop-icons-hidden");

    public static void Hide()
    {
        if (!Configuration.HideDesktopIcons) return;
        var view = FindIconView();
        if (view == IntPtr.Zero) return;
        File.WriteAllText(MarkerPath, string.Empty);
        ShowWindow(view, SW_HIDE);
        Logger.Info("[DESKTOP] Icons hidden for the recording");
    }

    public static void Restore()
    {
        if (!File.Exists(MarkerPath)) return;
        var view = FindIconView();
        if (view != IntPtr.Zero) ShowWindow(view, SW_SHOW);
        File.Delete(MarkerPath);
        Logger.Info("[DESKTOP] Icons shown again");
    }

    public static void RestoreAfterCrashIfNeeded()
    {
        try
        {
            if (File.Exists(MarkerPath)) Logger.Warning("[DESKTOP] The last session ended with the icons hidden");
            Restore();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[DESKTOP] Could not restore the desktop icons");
        }
    }

    /// <summary>
    /// The icons' list view sits under Progman, or under a WorkerW once a wallpaper slideshow or
    /// Win+Tab has moved it.
    /// </summary>
    private static IntPtr FindIconView()
    {
        var defView = FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null);
        for (var worker = IntPtr.Zero; defView == IntPtr.Zero;)
        {
            worker = FindWindowEx(IntPtr.Zero, worker, "WorkerW", null);
            if (worker == IntPtr.Zero) return IntPtr.Zero;
            defView = FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
        }
        return FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
    }
}
