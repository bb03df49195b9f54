using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Gartetix.Localization;
using Gartetix.Utilities;
using Gartetix.Themes;
using Rectangle = System.Drawing.Rectangle;

namespace Gartetix.UI.DesignSystem
{
    /// <summary>
    /// One floating HUD surface: translucent panel, soft shadow, monitor-relative placement,
    /// a natural entrance, and capture exclusion.
    /// </summary>
    public class HudWindow : Window
    {
        // Transparency is kept around the panel for the shadow, so placement works on the
        // outer window rectangle minus this margin.
        public static readonly Thickness ShadowMargin = CaptureSafeHost.UseOpaqueWindows
            ? new Thickness(0) : new Thickness(28, 16, 28, 40);

        public static readonly DependencyProperty HudContentProperty = DependencyProperty.Register(
            nameof(HudContent), typeof(object), typeof(HudWindow),
            new PropertyMetadata(null, static (d, e) => ((HudWindow)d)._surface.Content = e.NewValue));

        public static readonly DependencyProperty SurfacePaddingProperty = DependencyProperty.Register(
            nameof(SurfacePadding), typeof(Thickness), typeof(HudWindow),
            new PropertyMetadata(new Thickness(0), static (d, e) => ((HudWindow)d)._surface.Padding = (Thickness)e.NewValue));

        private readonly HudSurface _surface = new();
        private readonly Border _shadow = new();
        private Action _placement;
        private bool _excludedFromCapture;
        private readonly DropShadowEffect _shadowEffect;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

        public HudWindow()
        {
            WindowStyle = WindowStyle.None;
            if (CaptureSafeHost.UseOpaqueWindows)
            {
                // Opaque windows take the panel brush as their own background and are clipped to
                // the rounded surface; the transparent-window shadow is hidden there.
                SetResourceReference(BackgroundProperty, "Gartetix.Brush.Hud.Panel");
                // The clip region follows the window's size in pixels, so it must be rebuilt
                // whenever the size or DPI changes.
                SizeChanged += (_, _) => ApplyRegion();
                DpiChanged += (_, _) => ApplyRegion();
            }
            else
            {
                AllowsTransparency = true;
                Background = Brushes.Transparent;
            }
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            FlowDirection = Loc.FlowDirection;
            SetResourceReference(FontFamilyProperty, "Gartetix.Font.Family.Text");
            SetResourceReference(TextElement.ForegroundProperty, "Gartetix.Brush.Hud.Fg");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            _shadow.CornerRadius = new CornerRadius(12);
            _shadow.SetResourceReference(Border.BackgroundProperty, "Gartetix.Brush.Hud.Panel");
            _shadowEffect = new DropShadowEffect { Direction = 270, Color = Colors.Black };
            _shadow.Effect = _shadowEffect;
            _shadow.IsHitTestVisible = false;

            var layout = new Grid { Margin = ShadowMargin };
            layout.Children.Add(_shadow);
            layout.Children.Add(_surface);
            Content = layout;

            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseDown), true);
            // Any size change, growth as well as shrinkage, re-applies placement or the kept edge.
            SizeChanged += (_, e) => OnSurfaceSizeChanged(e);
            // After a DPI change the placement delegate is re-run to keep the panel where it was put.
            DpiChanged += (_, _) => Dispatcher.BeginInvoke((Action)(() => _placement?.Invoke()));
            ThemeManager.ThemeChanged += OnThemeChanged;
            Closed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
            Loaded += (_, _) => UpdateShadow();
        }

        public object HudContent
        {
            get => GetValue(HudContentProperty);
            set => SetValue(HudContentProperty, value);
        }

        public Thickness SurfacePadding
        {
            get => (Thickness)GetValue(SurfacePaddingProperty);
            set => SetValue(SurfacePaddingProperty, value);
        }

        /// <summary>The panel. Apps draw into it and read <see cref="HudSurface.Region"/>.</summary>
        public HudSurface Surface => _surface;

        /// <summary>Activation is opt-in. Without it the window never takes keyboard focus.</summary>
        public bool CanActivate { get; set; }

        public bool IsMovableByBackground { get; set; } = true;

        /// <summary>Excludes the window from screen capture; on by default.</summary>
        public bool ExcludeFromCapture { get; set; } = true;

        public double SurfaceCornerRadius
        {
            get => _surface.OuterRadius.TopLeft;
            set
            {
                _surface.SetRadius(value);
                _shadow.CornerRadius = new CornerRadius(value);
                ApplyRegion();
            }
        }

        /// <summary>When the HUD resizes to its content, keep this edge anchored so the panel does
        /// not grow away from the button it appears under.</summary>
        public HudEdge KeepEdge { get; set; }

        public event EventHandler UserMoved;

        public nint Handle => new System.Windows.Interop.WindowInteropHelper(this).Handle;

        /// <summary>
        /// The visible panel rectangle in physical pixels, excluding the shadow margin.
        /// </summary>
        public Rectangle SurfaceBoundsPixels
        {
            get
            {
                var handle = Handle;
                if (handle == nint.Zero || !GetWindowRect(handle, out var window))
                    return Rectangle.Empty;

                // The window's current monitor supplies the scale, so the margin is converted in
                // the same pixels that GetWindowRect reports.
                var scale = HudScreens.Scale(HudScreens.MonitorFromWindowHandle(handle));
                return Rectangle.FromLTRB(
                    window.Left + Px(ShadowMargin.Left, scale),
                    window.Top + Px(ShadowMargin.Top, scale),
                    window.Right - Px(ShadowMargin.Right, scale),
                    window.Bottom - Px(ShadowMargin.Bottom, scale));
            }
        }

        /// <summary>
        /// Anchors the panel in a monitor work area. The anchor point is the surface, not the shadow,
        /// so a panel meant to sit 12px from the top left of a display actually sits 12px from it.
        /// </summary>
        public void PlaceOnMonitor(nint monitor, HudAnchor anchor, double marginDip = 12)
        {
            // Placement is stored as a delegate so size and DPI changes can re-run it against the
            // new measured size. A user drag clears it, and the panel then only keeps its edge.
            _placement = () =>
            {
                var area = HudScreens.WorkArea(monitor);
                var scale = HudScreens.Scale(monitor);
                var (width, height) = SurfaceSizePixels(scale);
                var margin = Px(marginDip, scale);

                // Any anchor that is not a left or right variant centres horizontally, and any
                // anchor that is not top or Center sits against the bottom.
                int x = anchor is HudAnchor.TopLeft or HudAnchor.BottomLeft ? area.Left + margin
                      : anchor is HudAnchor.TopRight or HudAnchor.BottomRight ? area.Right - margin - width
                      : area.Left + (area.Width - width) / 2;
                int y = anchor is HudAnchor.TopLeft or HudAnchor.TopCenter or HudAnchor.TopRight ? area.Top + margin
                      : anchor == HudAnchor.Center ? area.Top + (area.Height - height) / 2
                      : area.Bottom - margin - height;
                SetSurfacePosition(x, y, scale);
            };
            _placement();
        }

        /// <summary>For content overlays: horizontally centered, lifted off the taskbar.</summary>
        public void PlaceAboveWorkAreaBottom(nint monitor, double offsetXDip, double bottomDip)
        {
            _placement = () =>
            {
                var area = HudScreens.WorkArea(monitor);
                var scale = HudScreens.Scale(monitor);
                var (width, height) = SurfaceSizePixels(scale);
                int x = area.Left + area.Width / 2 + Px(offsetXDip, scale) - width / 2;
                int y = area.Bottom - Px(bottomDip, scale) - height;
                // The same clamp order applies here: a surface larger than the work area ends up
                // aligned with its right and bottom edges rather than its left and top.
                x = Math.Max(area.Left, Math.Min(x, area.Right - width));
                y = Math.Max(area.Top, Math.Min(y, area.Bottom - height));
                SetSurfacePosition(x, y, scale);
            };
            _placement();
        }

        /// <summary>Centers the surface over a physical-pixel rectangle, clamped back into the
        /// work area of its monitor.</summary>
        public void CenterOn(Rectangle targetPixels)
        {
            // The monitor is picked from the target's centre, so a target spanning two displays
            // places and clamps the panel on the one holding its midpoint.
            _placement = () =>
            {
                var monitor = HudScreens.MonitorFromPixel(
                    targetPixels.Left + targetPixels.Width / 2,
                    targetPixels.Top + targetPixels.Height / 2);
                var scale = HudScreens.Scale(monitor);
                var (width, height) = SurfaceSizePixels(scale);
                var work = HudScreens.WorkArea(monitor);
                int x = targetPixels.Left + (targetPixels.Width - width) / 2;
                int y = targetPixels.Top + (targetPixels.Height - height) / 2;
                x = Math.Max(work.Left, Math.Min(x, work.Right - width));
                y = Math.Max(work.Top, Math.Min(y, work.Bottom - height));
                SetSurfacePosition(x, y, scale);
            };
            _placement();
        }

        /// <summary>Positions the surface's top-left corner, accounting for the shadow margin.</summary>
        public void MoveSurfaceTo(int xPixels, int yPixels)
        {
            // The scale comes from the monitor under the requested top-left corner. A point that
            // falls on a different monitor than the window uses that monitor's scale for the
            // shadow offset.
            _placement = () => SetSurfacePosition(
                xPixels, yPixels, HudScreens.Scale(HudScreens.MonitorFromPixel(xPixels, yPixels)));
            _placement();
        }

        /// <summary>Keeps a user-dragged HUD inside its current monitor after its natural size changes.</summary>
        public void ClampToWorkArea(double marginDip = 8)
        {
            var bounds = SurfaceBoundsPixels;
            if (bounds.IsEmpty)
                return;

            var monitor = HudScreens.MonitorFromPixel(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            var work = HudScreens.WorkArea(monitor);
            var scale = HudScreens.Scale(monitor);
            var margin = Px(marginDip, scale);
            // Max is applied before Min, so when the panel is wider than the work area minus both
            // margins, the right-hand limit wins and the panel can start left of the work area.
            int x = Math.Min(Math.Max(bounds.Left, work.Left + margin), work.Right - bounds.Width - margin);
            int y = Math.Min(Math.Max(bounds.Top, work.Top + margin), work.Bottom - bounds.Height - margin);
            if (x != bounds.Left || y != bounds.Top)
                SetSurfacePosition(x, y, scale);
        }

        /// <summary>
        /// Makes a surface visible: place, then a short fade + (optional) slide,
        /// skipped entirely under reduce-motion.
        /// </summary>
        public void Present(Action place = null, double slideDownDip = 0)
        {
            // Pre-init: don't flash a fully-opaque surface for a frame before the animation.
            Opacity = 0;
            // Placement needs the measured size and a window handle. Both exist only after Show
            // and UpdateLayout, so this order must be kept.
            if (!IsVisible)
                Show(); // surface is sized + positioned only after Show
            UpdateLayout();

            // Place after show + measure, against the measured size.
            place?.Invoke();

            if (ThemeManager.ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            var dur = TimeSpan.FromMilliseconds(200);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // FillBehavior.Stop releases the animated value when it ends. Setting the local
            // Opacity to 1 next makes the window stay visible after that, instead of falling back
            // to the 0 set above.
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop,
            });
            Opacity = 1;

            // The slide runs as a transform on the content, so placement is not recomputed per frame.
            if (slideDownDip > 0 && Content is FrameworkElement fe)
            {
                // The content starts raised by slideDownDip and settles to 0. The window position
                // itself is never animated.
                var tt = new TranslateTransform(0, -slideDownDip);
                fe.RenderTransform = tt;
                tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-slideDownDip, 0, dur)
                {
                    EasingFunction = ease,
                });
            }
        }

        /// <summary>Dismiss mirroring Present: fade out, then close/hide.
        /// Reduce-motion / hidden window → instant.</summary>
        public void Dismiss(bool close = true)
        {
            // A hidden window has nothing to fade, so it closes or hides at once. Opacity is reset
            // so the next Present starts from a known value.
            if (ThemeManager.ReduceMotion || !IsVisible)
            {
                if (close) Close(); else Hide();
                Opacity = 1;
                return;
            }
            // The fade starts from the current Opacity, so dismissing during a Present fade
            // continues from where it is instead of jumping.
            var anim = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            anim.Completed += (_, _) =>
            {
                // The running animation holds Opacity at 0. It must be removed before setting the
                // local value, or the reset to 1 would have no visible effect.
                BeginAnimation(OpacityProperty, null);
                if (close) Close(); else Hide();
                Opacity = 1;
            };
            BeginAnimation(OpacityProperty, anim);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var handle = Handle;
            // The extended styles are read, combined and written back, so styles already on the
            // window are kept. Tool-window style keeps the panel out of Alt+Tab.
            int ex = GetWindowLong(handle, GWL_EXSTYLE);
            ex |= WS_EX_TOOLWINDOW;
            // HUD never steals keyboard focus by default.
            if (!CanActivate)
                ex |= WS_EX_NOACTIVATE;
            SetWindowLong(handle, GWL_EXSTYLE, ex);
            // Capture exclusion is applied once, when the handle is created. Later changes to
            // ExcludeFromCapture take effect only if ApplyCaptureExclusion runs again.
            ApplyCaptureExclusion();
            ApplyRegion();
        }

        /// <summary>
        /// Clips an opaque window to the rounded surface. Re-applied on resize/DPI because the
        /// shape follows the layout.
        /// </summary>
        private void ApplyRegion()
        {
            var handle = Handle;
            // Transparent windows keep their square frame and show the shadow in the margin. Only
            // opaque windows need clipping, and clipping is not possible before a handle and a
            // size exist.
            if (!CaptureSafeHost.UseOpaqueWindows || handle == nint.Zero || ActualWidth <= 0)
                return;
            CaptureSafeHost.ClipToRoundRect(this, new Rect(0, 0, ActualWidth, ActualHeight), SurfaceCornerRadius);
        }

        /// <summary>
        /// Excludes the window from screen capture, or includes it again when exclusion is turned off.
        /// </summary>
        private void ApplyCaptureExclusion()
        {
            var handle = Handle;
            if (handle == nint.Zero)
                return;

            if (!ExcludeFromCapture)
            {
                // The window is included in capture again only if it was excluded earlier, so a
                // window that was never excluded makes no call.
                if (_excludedFromCapture)
                    Win32Interop.IncludeWindowInCapture(handle);
                _excludedFromCapture = false;
                return;
            }

            if (!Win32Interop.ExcludeWindowFromCapture(handle))
                Logger.Warning(
                    "[HUD] Could not exclude {Title} from capture (error {Error})",
                    Title, Win32Interop.GetLastCaptureExclusionError());
            // The flag is set even when exclusion failed, so a later opt-out still makes the
            // include call.
            _excludedFromCapture = true;
        }

        private void OnThemeChanged(GartetixTheme theme) => UpdateShadow();

        private void UpdateShadow()
        {
            // A theme may leave out any of these resources or give a non-double value. In that
            // case the fixed fallbacks are used.
            double D(string key, double d) =>
                TryFindResource(key) is double v ? v : d;
            _shadowEffect.Opacity = D("Gartetix.Hud.Shadow.Opacity", 0.2);
            _shadowEffect.BlurRadius = D("Gartetix.Hud.Shadow.Blur", 30);
            _shadowEffect.ShadowDepth = D("Gartetix.Hud.Shadow.Depth", 10);
            // In opaque mode the window has no transparent margin to draw into, so the shadow
            // border is collapsed whatever the theme says.
            _shadow.Visibility = _shadowEffect.Opacity > 0 && !CaptureSafeHost.UseOpaqueWindows
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks and presses on interactive controls pass through, so buttons, text
            // boxes and lists keep their own mouse handling.
            if (!IsMovableByBackground || e.ClickCount > 1 || IsOverControl(e.OriginalSource as DependencyObject))
                return;

            HudScreens.RECT before = default;
            GetWindowRect(Handle, out before);
            try
            {
                // DragMove blocks until the button is released. The rectangles before and after
                // tell a real move apart from a plain click.
                DragMove();
            }
            catch (InvalidOperationException)
            {
                return; // no primary button is down, nothing to drag
            }
            GetWindowRect(Handle, out var after);
            if (before.Left != after.Left || before.Top != after.Top)
            {
                // The placement is dropped only when the window actually moved, so a click without
                // a drag keeps its anchoring.
                _placement = null; // the user chose the position; content changes keep it
                UserMoved?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>True when the source sits on an interactive control or a drag-excluded element.</summary>
        internal static bool IsOverControl(DependencyObject source)
        {
            for (var node = source; node != null; node = ParentOf(node))
            {
                // The walk stops at the window itself, so the window's background never counts as
                // a control.
                if (node is HudWindow)
                    return false; // hit the surface itself
                if (node is ButtonBase or TextBoxBase or PasswordBox or Thumb or ScrollBar or Slider
                    or ComboBox or ListBoxItem or Selector or System.Windows.Documents.Hyperlink or MenuItem)
                    return true;
                if (Ds.GetIsDragExcluded(node))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Content elements such as Hyperlink are not visuals, so they are walked through the
        /// logical tree. Visuals fall back to their logical parent at popup or template roots.
        /// </summary>
        private static DependencyObject ParentOf(DependencyObject d) =>
            d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);

        private void OnSurfaceSizeChanged(SizeChangedEventArgs e)
        {
            // A zero previous size means this is the first layout. There is no old rectangle to
            // keep an edge of yet, and shifting by the full new size would throw the window off
            // its spot.
            if (!IsLoaded || Handle == nint.Zero || e.PreviousSize.Width == 0 || e.PreviousSize.Height == 0)
                return;

            // An explicit placement owns the position: pinning the old corner would fight it
            // with a second SetWindowPos.
            if (_placement is { } place)
            {
                place();
                return;
            }

            if (!GetWindowRect(Handle, out var current))
                return;

            var scale = HudScreens.Scale(HudScreens.MonitorFromWindowHandle(Handle));
            // Size deltas arrive in DIPs and are converted with the monitor's scale. Growing by 20
            // DIP at 1.5 scale moves the window by 30 px for a Bottom edge, or 15 px for Center.
            int dw = Px(e.NewSize.Width - e.PreviousSize.Width, scale);
            int dh = Px(e.NewSize.Height - e.PreviousSize.Height, scale);
            // Top and Left keep the current corner, since only Center shifts x. With Center, half
            // the width change goes to each side. Right is not handled here, so it behaves like
            // Left.
            int x = current.Left - (KeepEdge == HudEdge.Center ? dw / 2 : 0);
            int y = current.Top - (KeepEdge == HudEdge.Bottom ? dh : KeepEdge == HudEdge.Center ? dh / 2 : 0);
            SetWindowPos(Handle, nint.Zero, x, y, 0, 0, SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOSIZE);
            // Shifting to keep an edge can push the panel past the work area, for example when a
            // Bottom-kept panel grows taller than the space above it.
            ClampToWorkArea();
        }

        /// <summary>The panel's own size in physical pixels: measured width/height when the window
        /// has already laid out, otherwise the desired size (still pre-show).</summary>
        private (int Width, int Height) SurfaceSizePixels(double scale)
        {
            // Before the first layout, ActualWidth is 0, so the desired size stands in. Both
            // include the shadow margin, which is subtracted here.
            var outerWidth = ActualWidth > 0 ? ActualWidth : DesiredSize.Width;
            var outerHeight = ActualHeight > 0 ? ActualHeight : DesiredSize.Height;
            int width = Px(outerWidth - ShadowMargin.Left - ShadowMargin.Right, scale);
            int height = Px(outerHeight - ShadowMargin.Top - ShadowMargin.Bottom, scale);
            return (width, height);
        }

        /// <summary>Positions the visible surface's top-left corner, accounting for the shadow margin.</summary>
        private void SetSurfacePosition(int surfaceX, int surfaceY, double scale)
        {
            var handle = Handle;
            if (handle == nint.Zero)
                return;
            // The window is placed so that the surface, not the outer transparent frame, lands on
            // the requested pixel. For a left margin of 28 DIP at 1.25 scale, the window is placed
            // 35 px further left.
            SetWindowPos(handle, nint.Zero,
                         surfaceX - Px(ShadowMargin.Left, scale), surfaceY - Px(ShadowMargin.Top, scale),
                         0, 0, SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOSIZE);
        }

        /// <summary>
        /// Rounding, rather than truncation, keeps a 0.5 px error from always pulling the same way.
        /// For example, 12 DIP at 1.25 scale is 15 px.
        /// </summary>
        private static int Px(double dip, double scale) => (int)Math.Round(dip * scale);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hwnd, out HudScreens.RECT rect);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(nint hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong(nint hwnd, int index, int value);
    }
}
