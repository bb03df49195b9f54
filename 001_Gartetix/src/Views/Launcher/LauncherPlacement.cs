using System.Drawing;
using System.Text;
using Gartetix.UI.DesignSystem;
using static Gartetix.UI.DesignSystem.HudScreens;

namespace Gartetix.Views.Launcher;

/// <summary>
/// Decides which monitor the launcher occupies and which of its four corners it is anchored to.
/// The taskbar under the cursor is used, otherwise the primary taskbar. For a horizontal taskbar,
/// its vertical position picks top or bottom, and the notification area's side picks left or right.
/// For a vertical taskbar, its horizontal position picks left or right, and the notification area
/// picks top or bottom. When no taskbar can be read, it uses the cursor's monitor at the bottom right.
/// </summary>
internal static class LauncherPlacement
{
    /// <summary>
    /// IsTop relies on the two top anchors being declared before the bottom ones in HudAnchor.
    /// </summary>
    public readonly record struct Target(nint Monitor, HudAnchor Anchor) { public bool IsTop => Anchor <= HudAnchor.TopRight; }

    public static Target Resolve()
    {
        try
        {
            // The taskbar under the cursor wins so the launcher follows the monitor being used.
            // Otherwise it falls back to the primary taskbar.
            var taskbar = TaskbarUnderCursor();
            if (taskbar == nint.Zero) taskbar = FindWindow("Shell_TrayWnd", null);
            // With no readable taskbar rectangle, the cursor's monitor with a bottom-right anchor
            // is used.
            if (taskbar == nint.Zero || !GetWindowRect(taskbar, out var r))
                return new Target(HudScreens.MonitorFromCursor(), HudAnchor.BottomRight);

            var monitor = HudScreens.MonitorFromWindowHandle(taskbar);
            var work = HudScreens.Bounds(monitor);
            var bar = r.ToRectangle();
            // A square bar counts as horizontal.
            var horizontal = bar.Width >= bar.Height; // the bar runs across the work area's top or bottom
            return new Target(monitor, AnchorFor(work, bar, NotificationArea(taskbar, bar, horizontal)));
        }
        catch { return new Target(HudScreens.MonitorFromCursor(), HudAnchor.BottomRight); }
    }

    /// <summary>
    /// The corner for a taskbar <paramref name="bar"/> on a monitor of bounds <paramref name="work"/>
    /// whose notification area is <paramref name="area"/> (all in pixels).
    /// </summary>
    internal static HudAnchor AnchorFor(Rectangle work, Rectangle bar, Rectangle area)
    {
        var areaCentreX = area.Left + area.Width / 2;
        var areaCentreY = area.Top + area.Height / 2;
        var workCentreX = work.Left + work.Width / 2;

        var horizontal = bar.Width >= bar.Height;
        HudAnchor anchor;
        if (horizontal)
        {
            // Centres are compared with integer halves. For example, a bar at top 1040 and
            // height 40 has a centre of 1060, which is below a 0..1080 work area's centre of
            // 540, so it is on the bottom.
            var barAbove = bar.Top + bar.Height / 2 < work.Top + work.Height / 2; // taskbar on the top edge
            var areaRight = areaCentreX >= workCentreX; // notification area on the taskbar's right
            anchor = barAbove
                ? areaRight ? HudAnchor.TopRight : HudAnchor.TopLeft
                : areaRight ? HudAnchor.BottomRight : HudAnchor.BottomLeft;
        }
        else
        {
            // For a vertical bar, the bar's own side picks left or right and the notification
            // area picks top or bottom, which is the opposite of the horizontal case.
            var taskbarRight = bar.Left + bar.Width / 2 >= workCentreX;
            var areaTop = areaCentreY < work.Top + work.Height / 2;
            anchor = taskbarRight
                ? areaTop ? HudAnchor.TopRight : HudAnchor.BottomRight
                : areaTop ? HudAnchor.TopLeft : HudAnchor.BottomLeft;
        }
        return anchor;
    }

    /// <summary>
    /// The notification area's rectangle: TrayNotifyWnd's bounds when it is found. Otherwise it is
    /// a one-pixel strip at the taskbar's end: the bottom edge for a vertical taskbar, and the right
    /// edge (left for right-to-left layouts) for a horizontal one.
    /// </summary>
    private static Rectangle NotificationArea(nint taskbar, Rectangle bar, bool horizontal)
    {
        var tray = FindWindowEx(taskbar, nint.Zero, "TrayNotifyWnd", null);
        // A zero-width tray rectangle is treated as not found, so it cannot skew the centre
        // comparison.
        if (tray != nint.Zero && GetWindowRect(tray, out var r) && r.Right > r.Left) return r.ToRectangle();
        var rtl = (GetWindowLong(taskbar, GWL_EXSTYLE) & WS_EX_LAYOUTRTL) != 0;
        // A vertical taskbar's fallback strip is always its bottom row. Right-to-left layout only
        // matters horizontally.
        if (!horizontal) return new(bar.Left, bar.Bottom - 1, bar.Width, 1);
        return new(rtl ? bar.Left : bar.Right - 1, bar.Top, 1, bar.Height);
    }

    private static nint TaskbarUnderCursor()
    {
        var p = HudScreens.CursorPixel();
        var hwnd = WindowFromPoint(new POINT { X = p.X, Y = p.Y });
        // Child windows such as tray buttons are walked up to their top-level window so the class
        // check sees the taskbar itself.
        var root = hwnd == nint.Zero ? nint.Zero : GetAncestor(hwnd, GA_ROOT);
        if (root == nint.Zero) return nint.Zero;
        var sb = new StringBuilder(64);
        // 64 characters is enough for both taskbar class names. Longer names are truncated and
        // then simply fail the match.
        GetClassName(root, sb, sb.Capacity);
        // Secondary monitors' taskbars use a different class, so both names are accepted.
        return sb.ToString() is "Shell_TrayWnd"
                   or "Shell_SecondaryTrayWnd"
            ? root
            : nint.Zero;
    }

    private const int GWL_EXSTYLE = -20, WS_EX_LAYOUTRTL = 0x00400000;
    private const uint GA_ROOT = 2;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint FindWindow(string cls, string? name);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string cls, string? name);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT p);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);
}
