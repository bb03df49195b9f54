using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Gartetix.Utilities;

namespace Gartetix.Views.Sources;

/// <summary>
/// A borderless, transparent, topmost window anchored to one monitor, for the
/// source pickers: no WPF chrome, no taskbar entry, click-through where asked,
/// and excluded from capture from the first handle.
/// </summary>
public class SourceOverlayWindow : Window
{
    public SourceOverlayWindow(
        IntPtr monitor,
        System.Drawing.Rectangle monitorPixels,
        bool clickThrough,
        bool canActivate = false)
    {
        // The monitor bounds are fixed for this overlay's lifetime; Place always sizes the window
        // to them.
        Monitor = monitor;
        MonitorPixels = monitorPixels;
        _clickThrough = clickThrough;
        _canActivate = canActivate;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = canActivate;
        FlowDirection = FlowDirection.LeftToRight;
        Title = "gartetix-source-overlay";

        // Offscreen until SourceInitialized has set the styles and the capture
        // exclusion.
        Left = -32000;
        Top = -32000;
        Width = 10;
        Height = 10;

        // Placing is deferred until WPF finishes its own DPI resize, otherwise WPF's size would
        // win over the monitor's pixel bounds.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(Place);
    }

    /// <summary>Monitor handle (HMONITOR).</summary>
    public IntPtr Monitor { get; }

    /// <summary>The monitor's bounds in screen pixels (physical, Y down).</summary>
    public System.Drawing.Rectangle MonitorPixels { get; }

    /// <summary>Native handle once realized.</summary>
    public IntPtr Handle => new WindowInteropHelper(this).Handle;

    /// <summary>Device pixels per WPF unit on this monitor.</summary>
    public double Scale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Monitor-pixel rectangle converted to overlay-local DIPs.</summary>
    public Rect ToLocal(System.Drawing.Rectangle pixels)
    {
        // Dividing by this overlay's DPI scale turns monitor pixels into DIPs; at 150% scale, 300
        // pixels from the monitor's left edge gives 200 DIPs.
        double scale = Scale;
        return new Rect(
            (pixels.X - MonitorPixels.X) / scale,
            (pixels.Y - MonitorPixels.Y) / scale,
            pixels.Width / scale,
            pixels.Height / scale);
    }

    /// <summary>Overlay-local DIP point converted back to a screen pixel.</summary>
    public System.Drawing.Point ToScreen(Point local)
    {
        double scale = Scale;
        return new System.Drawing.Point(
            (int)Math.Round(MonitorPixels.X + (local.X * scale)),
            (int)Math.Round(MonitorPixels.Y + (local.Y * scale)));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // WS_EX_TOOLWINDOW keeps the overlay off the taskbar list; NOACTIVATE
        // keeps it from taking activation.
        int style = GetWindowLong(Handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW;
        if (!_canActivate)
        {
            style |= WS_EX_NOACTIVATE;
        }
        if (_clickThrough)
        {
            // WS_EX_TRANSPARENT only lets the mouse through when WS_EX_LAYERED is set as well, so
            // both go on together.
            style |= WS_EX_TRANSPARENT | WS_EX_LAYERED;
        }
        _ = SetWindowLong(Handle, GWL_EXSTYLE, style);
        // Exclusion is set before Place moves the window onscreen, so no frame shows the overlay
        // to a capture; failure is logged and the overlay still shows.
        if (!Win32Interop.ExcludeWindowFromCapture(Handle))
        {
            Logger.Warning(
                "[SOURCES] Could not exclude an overlay from capture (error {Error})",
                Win32Interop.GetLastCaptureExclusionError());
        }
        Place();
    }

    /// <summary>Covers the monitor exactly, topmost.</summary>
    public void Place()
    {
        // Before SourceInitialized there is no handle to place; OnSourceInitialized calls Place
        // again.
        if (Handle == nint.Zero)
        {
            return;
        }
        System.Drawing.Rectangle r = MonitorPixels;
        // SetWindowPos works in physical pixels, so the monitor rectangle is used as is, with no
        // DIP conversion.
        _ = SetWindowPos(Handle, HWND_TOPMOST, r.X, r.Y, r.Width, r.Height, SWP_NOACTIVATE);
    }

    /// <summary>Re-raises an already shown overlay to the top of the topmost band.</summary>
    public void BringToTop() =>
        _ = SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>Raises another top-level window to the top of the topmost band.</summary>
    public static void RaiseTopmost(nint hwnd)
    {
        if (hwnd != 0)
        {
            _ = SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }

    /// <summary>Every monitor's handle and pixel bounds.</summary>
    public static List<(nint Handle, System.Drawing.Rectangle Bounds)> Monitors()
    {
        List<(nint, System.Drawing.Rectangle)> list = [];
        // The callback returns true so enumeration goes on through every monitor; the list follows
        // the order the system reports.
        _ = EnumDisplayMonitors(nint.Zero, nint.Zero, (nint m, nint _, ref RECT r, nint _) =>
        {
            list.Add((m, System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom)));
            return true;
        }, nint.Zero);
        return list;
    }

    #region interop

    private readonly bool _clickThrough;
    private readonly bool _canActivate;
    private static readonly nint HWND_TOPMOST = new(-1);
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x00080000;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    #endregion
}
