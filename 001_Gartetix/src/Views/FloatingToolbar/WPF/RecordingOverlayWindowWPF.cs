using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Utilities;

namespace Gartetix.Views.FloatingToolbar.WPF
{
    /// <summary>
    /// A click-through overlay that dims the parts of a single display outside a
    /// capture hole, using four translucent rectangles framing the hole. The
    /// window ignores input, never activates, stays out of the taskbar, and is
    /// excluded from screen capture.
    /// </summary>
    public class RecordingOverlayWindowWPF : Window
    {
        /// <summary>
        /// Win32 extended-style index and flags, added to the window at SourceInitialized.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;

        private readonly Canvas _canvas;
        private readonly DisplayInfo _display;
        private readonly double _dpiScale;

        // Current view size in device-independent units (canvas coordinate space).
        private double _viewW;
        private double _viewH;

        // Capture-source hole in device-independent units, same space.
        private double _holeX;
        private double _holeY;
        private double _holeW;
        private double _holeH;

        private readonly Rectangle _dimTop = NewDim();
        private readonly Rectangle _dimBottom = NewDim();
        private readonly Rectangle _dimLeft = NewDim();
        private readonly Rectangle _dimRight = NewDim();

        public RecordingOverlayWindowWPF(DisplayInfo display, System.Drawing.Rectangle holePhysicalRect)
        {
            _display = display ?? throw new ArgumentNullException(nameof(display));
            // A zero or negative scale falls back to 1 so the divisions below stay finite.
            _dpiScale = display.DpiScale <= 0 ? 1.0 : display.DpiScale;

            Title = "Recording Overlay";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            IsHitTestVisible = false;

            // Cover exactly the display's physical bounds, converted to DIU.
            Left = display.Bounds.X / _dpiScale;
            Top = display.Bounds.Y / _dpiScale;
            Width = display.Bounds.Width / _dpiScale;
            Height = display.Bounds.Height / _dpiScale;
            _viewW = Width;
            _viewH = Height;

            // The hole comes in screen pixels and is shifted to be relative to this display's
            // origin; a hole at x=2020 on a display starting at x=1920 at scale 1 lands at x=100.
            _holeX = (holePhysicalRect.X - display.Bounds.X) / _dpiScale;
            _holeY = (holePhysicalRect.Y - display.Bounds.Y) / _dpiScale;
            _holeW = holePhysicalRect.Width / _dpiScale;
            _holeH = holePhysicalRect.Height / _dpiScale;

            _canvas = new Canvas
            {
                Background = Brushes.Transparent,
                IsHitTestVisible = false
            };

            foreach (var dim in new[] { _dimTop, _dimBottom, _dimLeft, _dimRight })
            {
                dim.IsHitTestVisible = false;
                _canvas.Children.Add(dim);
            }

            Content = _canvas;

            SourceInitialized += OnSourceInitialized;
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Extended styles need a native handle, which exists only from SourceInitialized on;
        /// IsHitTestVisible alone does not let mouse input through to windows underneath.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                var hWnd = new WindowInteropHelper(this).Handle;
                if (hWnd == IntPtr.Zero) return;

                int exStyle = GetWindowLong(hWnd, GwlExStyle);
                // Transparent passes clicks through, ToolWindow keeps it out of Alt+Tab, and
                // NoActivate stops it taking focus; existing bits are kept by OR-ing.
                exStyle |= WsExTransparent | WsExToolWindow | WsExNoActivate;
                SetWindowLong(hWnd, GwlExStyle, exStyle);

                LayoutDimRegions();
                ApplyExcludeFromCapture();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[RECORDING_OVERLAY] Failed to configure click-through overlay window");
            }
        }

        /// <summary>
        /// Keeps the overlay window itself out of screen capture.
        /// </summary>
        private void ApplyExcludeFromCapture()
        {
            try
            {
                var hWnd = new WindowInteropHelper(this).Handle;
                if (hWnd != IntPtr.Zero) Win32Interop.ExcludeWindowFromCapture(hWnd);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[RECORDING_OVERLAY] Failed to exclude overlay from capture");
            }
        }

        /// <summary>
        /// The four bands tile the display without overlap: top and bottom span the full width,
        /// left and right only the hole's height.
        /// </summary>
        private void LayoutDimRegions()
        {
            // Top band: full width, above the hole.
            Place(_dimTop, 0, 0, _viewW, _holeY);
            // Bottom band: full width, below the hole.
            Place(_dimBottom, 0, _holeY + _holeH, _viewW, Math.Max(0, _viewH - (_holeY + _holeH)));
            // Left/right bands: only the hole's vertical span, so together with
            // the top/bottom bands they form a frame around the (uncovered) hole.
            Place(_dimLeft, 0, _holeY, _holeX, _holeH);
            Place(_dimRight, _holeX + _holeW, _holeY, Math.Max(0, _viewW - (_holeX + _holeW)), _holeH);
        }

        /// <summary>
        /// Sizes are clamped at zero because a hole partly off the display yields negative widths
        /// or heights.
        /// </summary>
        private static void Place(FrameworkElement el, double x, double y, double w, double h)
        {
            Canvas.SetLeft(el, x);
            Canvas.SetTop(el, y);
            el.Width = Math.Max(0, w);
            el.Height = Math.Max(0, h);
        }

        /// <summary>
        /// Each band has its own black brush with alpha 0xB3, about 70% opacity.
        /// </summary>
        private static Rectangle NewDim() => new()
        {
            Fill = new SolidColorBrush(Color.FromArgb(0xB3, 0x00, 0x00, 0x00))
        };
    }
}
