using System.Runtime.InteropServices;
using Gartetix.Services.SystemIntegration;
using Gartetix.Utilities;

namespace Gartetix.Services.SystemServices;

/// <summary>
/// What a recording turns on to keep the screen clean — hidden desktop icons, hidden taskbar (each
/// only when its setting is on) — and puts back when it ends, however it ends.
/// </summary>
public sealed class SystemProtectionManager
{
    public static SystemProtectionManager Instance { get; } = new();

    private const int SW_HIDE = 0, SW_SHOWNA = 8;
    private readonly List<IntPtr> _hiddenTaskbars = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int command);

    private SystemProtectionManager() { }

    public void EnableProtections()
    {
        try
        {
            DesktopIconsHider.Hide();
            if (!Configuration.HideMenuBarInRecording) return;
            lock (_hiddenTaskbars)
            {
                // The main taskbar and one per extra display.
                foreach (var cls in new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
                    for (var hwnd = FindWindowEx(IntPtr.Zero, IntPtr.Zero, cls, null); hwnd != IntPtr.Zero;
                         hwnd = FindWindowEx(IntPtr.Zero, hwnd, cls, null))
                    {
                        ShowWindow(hwnd, SW_HIDE);
                        _hiddenTaskbars.Add(hwnd);
                    }
            }
            Logger.Info("[PROTECTION] Taskbar hidden for the recording");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[PROTECTION] Could not apply the recording protections");
        }
    }

    /// <summary>Undoes everything <see cref="EnableProtections"/> did; safe to call at any time.</summary>
    public void ForceDisableProtections()
    {
        try
        {
            lock (_hiddenTaskbars)
            {
                foreach (var hwnd in _hiddenTaskbars) ShowWindow(hwnd, SW_SHOWNA);
                _hiddenTaskbars.Clear();
            }
            DesktopIconsHider.Restore();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[PROTECTION] Could not undo the recording protections");
        }
    }
}
