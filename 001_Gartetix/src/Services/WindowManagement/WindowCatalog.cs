using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Localization;

namespace Gartetix.Services.WindowManagement;

/// <summary>One row in the picker: an actual window, not an "instance".</summary>
public sealed record PickerWindow(
    nint Handle,
    int ProcessId,

    /// <summary>Reliable on elevated apps too (via NT volume mapping). "" when unresolvable.</summary>
    string ExecutablePath,

    /// <summary>Display name of the owning app.</summary>
    string AppName,

    /// <summary>Window title; may be blank.</summary>
    string Title,

    /// <summary>Physical pixels, +1 inset.</summary>
    Rectangle FramePixels,

    /// <summary>Client area in physical pixels.</summary>
    Rectangle ClientPixels,

    /// <summary>The window's saved Scale at list time; the request's content rect is this ÷ it.</summary>
    double Scale,

    WindowPlacement Placement)
{
    /// <summary>Stable app identity: exe path, lowercased; pid fallback when unresolvable.</summary>
    public string AppKey => ExecutablePath.Length > 0 ? ExecutablePath.ToLowerInvariant() : $"pid:{ProcessId}";

    /// <summary>Name: title, else the app name.</summary>
    public string Name => Title.Length > 0 ? Title : AppName;

    /// <summary>Client dimensions in logical px.</summary>
    public int Width => (int)Math.Round(ClientPixels.Width / Scale);

    /// <summary>
    /// Scale is not guarded here; a zero Scale would make these divide by zero into an overflowing
    /// cast.
    /// </summary>
    public int Height => (int)Math.Round(ClientPixels.Height / Scale);
    public string SizeText => SizeTexts.Of(Width, Height);
    public string SpokenSize => S.A11y_SizeBy(Width, Height);

    /// <summary>Minimised / other-desktop tags.</summary>
    public string? PlacementTag => Placement switch
    {
        WindowPlacement.Minimised => S.Picker_Tag_Minimised,
        WindowPlacement.OtherDesktop => S.Picker_Tag_OtherDesktop,
        _ => null
    };

    /// <summary>Bridge to the existing window chrome models (ReferenceGuide, Toolbar, RecordingWindow).</summary>
    public WindowInfo ToWindowInfo() => new()
    {
        Handle = Handle,
        Title = Title,
        ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath),
        ExecutablePath = ExecutablePath,
        Bounds = FramePixels,
        ProcessId = ProcessId,
        IsMinimized = Placement == WindowPlacement.Minimised,
        IsVisible = Placement != WindowPlacement.OtherDesktop
    };
}

/// <summary>Window language shared by the picker, hotkey path, and shutter.</summary>
public static class SizeTexts
{
    /// <summary>"1280 × 720" with LRMs so RTL neighbours can't reorder the separator (never bi-di).</summary>
    public static string Of(int width, int height) => $"\u200E{width} × {height}\u200E";
}

/// <summary>
/// The windows a recording can capture: top-level, visible, with a title bar's worth of size, not tool
/// windows or this app's own, in z-order (topmost first). Minimised and other-desktop windows are
/// listed with their tag.
/// </summary>
public static class WindowCatalog
{
    /// <summary>Smaller windows are tooltips, popups and other chrome no one means to record.</summary>
    private const int MinimumSide = 50;

    public static Task<List<PickerWindow>> ListAsync() => Task.Run(() =>
    {
        var own = Environment.ProcessId;
        var handles = new List<nint>();
        EnumWindows((hwnd, _) => { handles.Add(hwnd); return true; }, IntPtr.Zero);
        var result = new List<PickerWindow>();
        foreach (var hwnd in handles)
        {
            if (Read(hwnd) is { } window && window.ProcessId != own && IsCandidate(hwnd, window)) result.Add(window);
        }
        return result;
    });

    /// <summary>The same app's window most likely meant: a normal one before a minimised or hidden one, topmost first.</summary>
    public static PickerWindow? BestWindow(IEnumerable<PickerWindow> windows) =>
        windows.OrderBy(w => w.Placement).FirstOrDefault();

    /// <summary>The window as it is now, or null once it has closed.</summary>
    public static PickerWindow? Current(nint handle) => IsWindow(handle) ? Read(handle) : null;

    /// <summary>Frames of the visible windows above this one that overlap it, topmost first.</summary>
    public static List<Rectangle> Occluders(nint handle)
    {
        var target = Current(handle);
        var result = new List<Rectangle>();
        if (target is null) return result;
        for (var above = GetWindow(handle, GW_HWNDPREV); above != IntPtr.Zero; above = GetWindow(above, GW_HWNDPREV))
        {
            if (!IsWindowVisible(above) || IsIconic(above) || IsCloaked(above) != 0) continue;
            var frame = FrameOf(above);
            if (frame.Width > 0 && frame.Height > 0 && frame.IntersectsWith(target.FramePixels)) result.Add(frame);
        }
        return result;
    }

    /// <summary>Restores a minimised window and brings it to the front, so what is recorded is what was picked.</summary>
    public static void BringForward(nint handle)
    {
        if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
        SetForegroundWindow(handle);
    }

    /// <summary>The window's own icon, else its class icon, else its exe's.</summary>
    public static ImageSource Icon(PickerWindow window, int size)
    {
        var icon = SendMessageTimeout(window.Handle, WM_GETICON, ICON_BIG, 0, SMTO_ABORTIFHUNG, 100, out var big) != 0 && big != 0
            ? big
            : GetClassLongPtr(window.Handle, GCLP_HICON);
        if (icon != 0)
            return Imaging.CreateBitmapSourceFromHIcon(icon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(size, size));
        try
        {
            using var associated = window.ExecutablePath.Length > 0 ? System.Drawing.Icon.ExtractAssociatedIcon(window.ExecutablePath) : null;
            if (associated is not null)
                return Imaging.CreateBitmapSourceFromHIcon(associated.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(size, size));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        return new DrawingImage();
    }

    private static bool IsCandidate(nint hwnd, PickerWindow window)
    {
        if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GW_OWNER) != IntPtr.Zero) return false;
        var exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        if ((exStyle & WS_EX_TOOLWINDOW) != 0 || (exStyle & WS_EX_NOACTIVATE) != 0) return false;
        // Cloaked by its own app (a suspended store app's frame, for one) is not on screen anywhere.
        if (IsCloaked(hwnd) is DWM_CLOAKED_APP or DWM_CLOAKED_INHERITED) return false;
        return window.Placement == WindowPlacement.Minimised
            || window.FramePixels.Width >= MinimumSide && window.FramePixels.Height >= MinimumSide;
    }

    private static PickerWindow? Read(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0) return null;
        var path = ExecutableOf((int)pid);
        var title = new StringBuilder(512);
        GetWindowText(hwnd, title, title.Capacity);

        var client = new RECT();
        GetClientRect(hwnd, ref client);
        var origin = new POINT();
        ClientToScreen(hwnd, ref origin);
        var dpi = GetDpiForWindow(hwnd);

        var placement = IsIconic(hwnd) ? WindowPlacement.Minimised
            : IsCloaked(hwnd) == DWM_CLOAKED_SHELL ? WindowPlacement.OtherDesktop
            : WindowPlacement.Normal;
        return new PickerWindow(hwnd, (int)pid, path, AppNameOf(path, (int)pid), title.ToString(),
            FrameOf(hwnd),
            new Rectangle(origin.X, origin.Y, client.Right - client.Left, client.Bottom - client.Top),
            dpi > 0 ? dpi / 96.0 : 1.0,
            placement);
    }

    /// <summary>The visible frame (without the invisible resize borders), one pixel in from its edge.</summary>
    private static Rectangle FrameOf(nint hwnd)
    {
        var r = new RECT();
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf<RECT>()) != 0) GetWindowRect(hwnd, ref r);
        var frame = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        frame.Inflate(-1, -1);
        return frame;
    }

    private static int IsCloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 ? cloaked : 0;

    private static string ExecutableOf(int pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return "";
        try
        {
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString() : "";
        }
        finally { CloseHandle(process); }
    }

    private static string AppNameOf(string path, int pid)
    {
        if (path.Length == 0)
        {
            try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
            catch (ArgumentException) { return ""; }
        }
        try
        {
            var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
            return string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(path) : description.Trim();
        }
        catch (FileNotFoundException) { return Path.GetFileNameWithoutExtension(path); }
    }

    private const uint GW_OWNER = 4, GW_HWNDPREV = 3;
    private const int GWL_EXSTYLE = -20, GCLP_HICON = -14, SW_RESTORE = 9;
    private const long WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    private const int DWMWA_CLOAKED = 14, DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWM_CLOAKED_APP = 1, DWM_CLOAKED_SHELL = 2, DWM_CLOAKED_INHERITED = 4;
    private const uint WM_GETICON = 0x007F, SMTO_ABORTIFHUNG = 0x2;
    private const nint ICON_BIG = 1;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    private delegate bool EnumWindowsProc(nint hwnd, nint data);

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")] private static extern long GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern nint GetClassLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, ref RECT rect);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, ref RECT rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref POINT point);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);
}
