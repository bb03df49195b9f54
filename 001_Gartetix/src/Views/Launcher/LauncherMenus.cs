using System;
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Microsoft.Win32;

namespace Gartetix.Views.Launcher;

/// <summary>Menus for the launcher, placed in screen coordinates under their anchor.</summary>
internal static class LauncherMenus
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out UI.DesignSystem.HudScreens.RECT rect);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>A menu in the app's menu style, flowing with the current language.</summary>
    public static System.Windows.Controls.ContextMenu New()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        menu.FlowDirection = Loc.FlowDirection;
        menu.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Gartetix.ContextMenu");
        return menu;
    }

    /// <summary>Opens a launcher-style menu anchored under an element, leading edge aligned,
    /// or trailing edge aligned when <paramref name="alignEnd"/> is set.</summary>
    public static void Open(System.Windows.Controls.ContextMenu menu, System.Windows.FrameworkElement anchor, double minWidth = 260, bool alignEnd = false)
    {
        menu.MinWidth = minWidth;

        // Clearing the target makes the offsets absolute screen positions in place of positions
        // relative to the anchor.
        menu.PlacementTarget = null;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;

        var rtl = anchor.FlowDirection == System.Windows.FlowDirection.RightToLeft;
        var leading = anchor.PointToScreen(new System.Windows.Point(0, anchor.ActualHeight));
        var trailing = anchor.PointToScreen(new System.Windows.Point(anchor.ActualWidth, anchor.ActualHeight));

        // The anchor's screen points are in device pixels; the offsets are converted with
        // the system scale.
        var scale = GetDpiForSystem() / 96.0;

        double ToDip(double px) => px / scale;

        void PositionPopup()
        {
            // The popup opens left-edge at its HorizontalOffset, so to align the menu's TRAILING
            // edge the offset is anchor-minus-width.
            var offsetX = alignEnd != rtl
                ? ToDip(Math.Max(leading.X, trailing.X)) - menu.ActualWidth + 8
                : ToDip(Math.Min(leading.X, trailing.X)) - 8;

            menu.HorizontalOffset = offsetX;
            menu.VerticalOffset = ToDip(leading.Y) + 4;
        }

        // This is only a first placement; the menu's width is still zero here, so trailing
        // alignment waits for Opened.
        menu.HorizontalOffset = ToDip(Math.Min(leading.X, trailing.X)) - 8;
        menu.VerticalOffset = ToDip(leading.Y) + 4;

        // The menu's width is only known once it has opened, so it is placed again then; the
        // raise waits until the popup has a window of its own.
        menu.Opened += (_, _) => PositionPopup();

        // The launcher window is told about the menu before it opens.
        RecordingLauncherWindow.MenuOpened(menu);
        menu.Opened += (_, _) =>
            menu.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
            {
                if (System.Windows.PresentationSource.FromVisual(menu) is not System.Windows.Interop.HwndSource source) return;

                // Topmost, without moving, sizing or activating it.
                SetWindowPos(source.Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0010);

                GetWindowRect(source.Handle, out var placed);
                Logger.Debug("[LAUNCHER] Menu at {L},{T}-{R},{B} px, {W}x{H} DIP, system scale {S}",
                    placed.Left, placed.Top, placed.Right, placed.Bottom, menu.ActualWidth, menu.ActualHeight, scale);
            }));

        var view = System.Windows.Window.GetWindow(anchor);
        if (view != null)
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(view);
            // The owning window is brought to the foreground first so the popup takes input and
            // closes normally on an outside click.
            SetForegroundWindow(helper.Handle);
        }

        menu.IsOpen = true;
    }
}
