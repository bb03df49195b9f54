using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// Win32 monitor interop shared by the HUD windows that follow the cursor
/// (arrow/mouse sweeps, key display) and DsWindow (Settings, key/paste controls).
/// </summary>
/// <remarks>
/// Returns primitives only (no <see cref="System.Windows.Forms.Screen"/>/<see
/// cref="System.Windows.Point"/>) so callers do their own conversions.
/// </remarks>
public static class HudScreens
{
  // Monitor flags for MonitorFromPoint / MonitorFromWindow.
  private const uint MONITOR_DEFAULTTOPRIMARY = 1;
  private const uint MONITOR_DEFAULTTONEAREST = 2;

  [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
  [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
  [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
  [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
  [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

  /// <summary>The monitor the cursor is on (nearest-neighbour; never null).</summary>
  public static IntPtr MonitorFromCursor()
  {
    // The result is not checked; on failure the point stays 0,0 and the nearest-monitor flag still
    // returns a monitor.
    GetCursorPos(out var p);
    return MonitorFromPoint(p, MONITOR_DEFAULTTONEAREST);
  }

  /// <summary>The monitor nearest the given physical-pixel point (e.g. the active caret).</summary>
  public static IntPtr MonitorFromPixel(int x, int y) =>
    MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);

  /// <summary>The monitor nearest the given window (e.g. the window being opened).</summary>
  public static IntPtr MonitorFromWindowHandle(IntPtr hwnd) =>
    MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

  /// <summary>The Windows primary monitor.</summary>
  public static IntPtr PrimaryMonitor() =>
    MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);

  /// <summary>The monitor's work area, in physical pixels (System.Drawing Y-down).</summary>
  public static Rectangle WorkArea(IntPtr monitor) => Info(monitor).Work;

  /// <summary>The monitor's full bounds, in physical pixels (System.Drawing Y-down).</summary>
  public static Rectangle Bounds(IntPtr monitor) => Info(monitor).Bounds;

  /// <summary>The monitor's DPI scale (1.0 at 96 DPI). Per-monitor DPI with a 1.0 fallback.</summary>
  public static double Scale(IntPtr monitor)
  {
    try
    {
      // Only the X DPI is read, since effective DPI is the same on both axes. At 144 DPI the scale
      // is 1.5.
      if (GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out uint dx, out uint _) == 0 && dx > 0)
        return dx / 96.0;
    }
    catch (DllNotFoundException) { }      // no shcore (very old Windows) — fall through to 1.0
    catch (EntryPointNotFoundException) { }
    // A failed call or a zero DPI also ends here, so callers can always divide by the result.
    return 1.0;
  }

  private static (Rectangle Bounds, Rectangle Work) Info(IntPtr monitor)
  {
    // GetMonitorInfo needs cbSize set to the struct size before the call, or it fails.
    var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
    // On failure both rects are empty; callers guard against empty rects.
    return GetMonitorInfo(monitor, ref mi) ? (mi.rcMonitor.ToRectangle(), mi.rcWork.ToRectangle()) : default;
  }

  /// <summary>Same Win32 RECT shape WinForms wraps as System.Drawing.Rectangle.</summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct RECT
  {
    public int Left, Top, Right, Bottom;
    /// <summary>
    /// Win32 RECT is edges and not a size, so FromLTRB derives the width and height.
    /// </summary>
    public Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
  }

  /// <summary>MONITORINFO as GetMonitorInfo fills it.</summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct MONITORINFO
  {
    /// <summary>
    /// The field order and types must match the native layout exactly, because the struct is filled
    /// by reference.
    /// </summary>
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
  }

  /// <summary>Minimal POINT for the MonitorFromPoint interop.</summary>
  internal struct POINT
  {
    public int X, Y;
  }

  /// <summary>
  /// The cursor in physical pixels — the same current-position read these monitor helpers use
  /// (<c>GetCursorPos</c>), so a caller sharing them cannot disagree on where the cursor is.
  /// </summary>
  internal static System.Drawing.Point CursorPixel()
  {
    GetCursorPos(out var p);
    return new System.Drawing.Point(p.X, p.Y);
  }
}
