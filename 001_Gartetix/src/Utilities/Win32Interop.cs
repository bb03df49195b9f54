using System.Runtime.InteropServices;

namespace Gartetix.Utilities;

/// <summary>The user32 calls several windows and services share.</summary>
public static class Win32Interop
{
    private const uint WDA_NONE = 0x0;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;

    [ThreadStatic] private static int _lastCaptureExclusionError;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
    private static extern bool NativeRegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
    private static extern bool NativeUnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Per-monitor v2, before the first window: capture rectangles, overlays and the picker all work
    /// in physical pixels and must not be scaled by Windows behind the app's back.
    /// </summary>
    public static void InitializeDpiAwareness()
    {
        try
        {
            if (!SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
                Logger.Debug("[DPI] Awareness already set (error {Error})", Marshal.GetLastWin32Error());
        }
        catch (EntryPointNotFoundException)
        {
            Logger.Warning("[DPI] Per-monitor v2 awareness is not available on this Windows");
        }
    }

    public static bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey) =>
        NativeRegisterHotKey(hWnd, id, modifiers, virtualKey);

    public static bool UnregisterHotKey(IntPtr hWnd, int id) => NativeUnregisterHotKey(hWnd, id);

    /// <summary>Keeps the app's own overlays and controls out of the recording.</summary>
    public static bool ExcludeWindowFromCapture(IntPtr hWnd)
    {
        var ok = SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE);
        _lastCaptureExclusionError = ok ? 0 : Marshal.GetLastWin32Error();
        return ok;
    }

    public static bool IncludeWindowInCapture(IntPtr hWnd) => SetWindowDisplayAffinity(hWnd, WDA_NONE);

    /// <summary>The Win32 error of this thread's last failed <see cref="ExcludeWindowFromCapture"/>, 0 after a success.</summary>
    public static int GetLastCaptureExclusionError() => _lastCaptureExclusionError;

    /// <summary>Above other top-most windows without taking focus from the app being recorded.</summary>
    public static bool BringWindowToTopMostNoActivate(IntPtr hWnd) =>
        SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
}
