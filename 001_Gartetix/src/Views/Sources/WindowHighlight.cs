/*
 * Highlights one picked window across every monitor. A shared instance builds one scrim overlay
 * per monitor, and its canvas shades everything except the target's frame and any windows lying
 * over it. A floating card shows the app, title and size, and has a resize menu. Select records
 * the target and calls Show, which creates the overlays and card when none exist, places them and
 * starts a 200 ms timer. On each tick Follow re-reads the window and redraws only when its frame,
 * client area, title or occluders changed; when the window is gone it clears everything. Clear
 * stops the timer and closes every overlay, after which Show builds them anew.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Gartetix.Localization;
using Gartetix.Themes;
using Gartetix.UI.DesignSystem;
using Gartetix.Services.WindowManagement;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Gartetix.Views.Sources;

/// <summary>
/// يبرز النافذة المختارة: يظلل الباقي على كل الشاشات ويرسم إطار حولها، وفوقها كرت فيه اسمها
/// وعنوانها ومقاسها وقائمة لتغيير المقاس.
/// </summary>
public sealed class WindowHighlight
{
    /// <summary>
    /// The constructor is private, so every caller shares the same overlays, timer and target
    /// through this instance.
    /// </summary>
    public static WindowHighlight Shared { get; } = new();

    /// <summary>
    /// The floating card window; it is null until Show first creates it and null again after Clear.
    /// </summary>
    private HudWindow? _label;
    private WindowLabelView? _labelView;
    /// <summary>
    /// One overlay window and its canvas per monitor; IsShowing is true exactly while this list is
    /// non-empty.
    /// </summary>
    private readonly List<(SourceOverlayWindow Window, HighlightCanvas Canvas)> _scrims = [];
    // النوافذ اللي فوق الهدف، ما بنظللها وما بنحط الوسم عليها.
    private List<System.Drawing.Rectangle> _occluders = [];
    /// <summary>
    /// The follow timer, created by StartFollowing and dropped by Clear.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// The size the target had when its handle was first selected. Reselecting the same handle
    /// keeps it, so the Original menu entry can restore it.
    /// </summary>
    private System.Drawing.Size? _originalSize;
    /// <summary>
    /// Handle of an extra window raised above the overlays on each Show; it is zero when Select got
    /// no keepAbove.
    /// </summary>
    private nint _keepAbove;

    private WindowHighlight()
    {
    }

    public PickerWindow? Target { get; private set; }
    public bool IsShowing => _scrims.Count > 0;

    /// <summary>النافذة انسدت أو اتسكرت و اتبقينا بدون هدف، فالطبقة مالها لزومها ولازم نمسحها.</summary>
    public event Action? TargetGone;
    /// <summary>النافذة نفسها بس تغير مقاسها أو عنوانها.</summary>
    public event Action<PickerWindow>? TargetChanged;

    public void Select(PickerWindow window, bool raise, Window? keepAbove = null)
    {
        // Only a different handle resets the remembered size. After Clear the target is null, so
        // the next Select always records a fresh one.
        if (Target?.Handle != window.Handle) _originalSize = new(window.Width, window.Height);
        Target = window;
        _keepAbove = keepAbove is null ? nint.Zero : new WindowInteropHelper(keepAbove).Handle;
        if (raise) WindowCatalog.BringForward(window.Handle);
        Show();
        if (raise)
        {
            // الرفع ما بيصير فورياً، فبنستنى شوي قبل ما نقيس النافذة من جديد.
            var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // The one-shot timer stops itself on its first tick. The forced Follow therefore runs
            // once, about 150 ms after raising, even if nothing seems to have changed.
            settle.Tick += (_, _) => { settle.Stop(); Follow(force: true); };
            settle.Start();
        }
    }

    public void Clear()
    {
        // Target is cleared first, so a pending settle tick or resize that calls Follow finds no
        // target and returns.
        Target = null;
        _timer?.Stop(); _timer = null;
        foreach (var (window, _) in _scrims) window.Close();
        _scrims.Clear();
        _label?.Close(); _label = null; _labelView = null;
    }

    /// <summary>النافذة دي إلنا، يعني ما لازم تغطّينا ولا تعتبر فجوة.</summary>
    public bool Owns(Window window) => window == _label || _scrims.Any(s => s.Window == window);

    private void Show()
    {
        if (Target is not { } w) return;
        // Overlays are built only when none exist, so repeated Select calls reuse them and only
        // refresh the geometry and stacking.
        if (_scrims.Count == 0)
        {
            // كل شاشة إلها طبقة تظليل خاصة فيها.
            foreach (var (mon, bounds) in SourceOverlayWindow.Monitors())
            {
                var scrim = new SourceOverlayWindow(mon, bounds, true, false);
                var canvas = new HighlightCanvas(scrim);
                scrim.Content = canvas;
                scrim.Show();
                _scrims.Add((scrim, canvas));
            }
        }
        if (_label is null)
        {
            // The card gets OpenResizeMenu as its button callback, so the menu opens anchored to
            // that button.
            _labelView = new(OpenResizeMenu);
            _label = new HudWindow { Title = "window-target-label", HudContent = _labelView, IsMovableByBackground = false };
            AutomationProperties.SetName(_label, S.Picker_Title);
            _label.Present();
        }
        // Occluders are read before Place, so the canvas holes and the card placement use the same
        // current set.
        _occluders = WindowCatalog.Occluders(w.Handle);
        Place(w);
        // The card and the keepAbove window are raised after the overlays, so the scrim does not
        // end up covering them.
        foreach (var (scrim, _) in _scrims) scrim.BringToTop();
        SourceOverlayWindow.RaiseTopmost(_label.Handle);
        SourceOverlayWindow.RaiseTopmost(_keepAbove);
        // StartFollowing does nothing while a timer exists, so repeated Show calls do not stack
        // timers.
        StartFollowing();
    }

    private void Place(PickerWindow target)
    {
        // Every monitor's canvas gets the same frame in screen pixels and converts it to its own
        // coordinates when rendering.
        foreach (var (_, canvas) in _scrims) canvas.Update(target.FramePixels, _occluders);
        if (_label is null || _labelView is null) return;
        // بنحدّث الكرت ونخلص الـlayout قبل ما نحطه، وإلا قياسه صفر.
        _labelView.Update(target);
        _label.UpdateLayout();
        PlaceLabel(target.FramePixels);
    }

    /// <summary>فوق الإطار عادة، وإلا تحته، وإلا جوّاه من فوق.</summary>
    private void PlaceLabel(Rectangle frame)
    {
        if (_label is null) return;
        // The monitor is taken at the frame's horizontal middle, at most 40 px below its top. For
        // example, a frame at (100,200) sized 800×600 samples the point (500,240).
        var monitor = HudScreens.MonitorFromPixel(frame.Left + frame.Width / 2,
            frame.Top + Math.Min(frame.Height / 2, 40));
        var area = HudScreens.WorkArea(monitor);
        var dpi = HudScreens.Scale(monitor);
        // Px turns device-independent units into pixels for that monitor; at scale 1.5, Px(8) is
        // 12.
        int Px(double dip) => (int)Math.Round(dip * dpi);

        var size = _label.SurfaceBoundsPixels.Size;
        // An empty size means the card has not been measured yet, so it is left where it is.
        if (size.IsEmpty) return;

        var x = frame.Left - Px(3);
        // Candidates are tried in order: above the frame with an 8-unit gap, below it, then inside
        // its top edge 38 units down. The first two start 3 units left of the frame.
        var options = new[]
        {
            new Point(x, frame.Top - Px(8) - size.Height),
            new Point(x, frame.Bottom + Px(8)),
            new Point(frame.Left + Px(8), frame.Top + Px(38))
        };
        foreach (var o in options)
        {
            // A candidate is skipped if clamping moved it vertically, meaning it does not fit on
            // that side, or if it overlaps a window above the target. Horizontal shifts from
            // clamping are accepted. Example at scale 1: frame top 20, work area top 0, card 50
            // high; "above" gives Y = 20-8-50 = -38, clamped to 4, so "below" is tried next.
            var r = Clamp(new Rectangle(o, size), area, Px(4));
            if (r.Y != o.Y || _occluders.Any(occluder => occluder.IntersectsWith(r))) continue;
            _label.MoveSurfaceTo(r.X, r.Y);
            return;
        }
        // When all three fail, the inside spot is used anyway, clamped, even if it overlaps an
        // occluder.
        var last = Clamp(new Rectangle(options[2], size), area, Px(4));
        _label.MoveSurfaceTo(last.X, last.Y);
    }

    /// <summary>
    /// Max is applied before Min. A rectangle larger than the area therefore ends flush with the
    /// right or bottom margin and extends past the left or top.
    /// </summary>
    private static Rectangle Clamp(Rectangle r, Rectangle area, int margin) => new(
        Math.Min(Math.Max(r.X, area.Left + margin), area.Right - margin - r.Width),
        Math.Min(Math.Max(r.Y, area.Top + margin), area.Bottom - margin - r.Height),
        r.Width, r.Height);

    private void StartFollowing()
    {
        if (_timer is not null) return;
        // The timer polls every 200 ms for as long as a target is set.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) => Follow();
        _timer.Start();
    }

    private void Follow(bool force = false)
    {
        if (Target is not { } before) return;
        var current = WindowCatalog.Current(before.Handle);
        // Clear runs before TargetGone, so handlers already see IsShowing as false.
        if (current is null) { Clear(); TargetGone?.Invoke(); return; }
        var occluders = WindowCatalog.Occluders(before.Handle);
        // Frame, client rectangle and title are compared. A change in the occluders alone also
        // leads to a redraw through the check below.
        var moved = current.FramePixels != before.FramePixels || current.ClientPixels != before.ClientPixels || current.Title != before.Title;
        // إذا ما تغير شي ما بنعيد الرسم.
        if (!force && !moved && occluders.SequenceEqual(_occluders)) return;
        // معلومات العملية بنحتفظ فيها من الهدف القديم، وبس القياسات بتتحدث.
        current = current with { AppName = before.AppName, ExecutablePath = before.ExecutablePath, ProcessId = before.ProcessId };
        Target = current;
        _occluders = occluders;
        // A pure move is redrawn here but does not raise TargetChanged, because only Width, Height
        // and Title are compared for that.
        Place(current);
        // تغير المقاس أو العنوان: نخبر اللي مشترك.
        if (current.Width != before.Width || current.Height != before.Height || current.Title != before.Title)
            TargetChanged?.Invoke(current);
    }

    private void OpenResizeMenu(FrameworkElement anchor)
    {
        if (Target is not { } window) return;
        // A new menu is built on each open, so the checked and enabled states reflect the target's
        // size at that moment.
        var menu = new ContextMenu
        {
            Style = (Style)Application.Current.FindResource("Gartetix.ContextMenu"),
            MinWidth = 236,
            FlowDirection = Loc.FlowDirection
        };

        menu.Items.Add(new MenuItem
        {
            Header = S.Picker_Resize_MenuHeader,
            Style = (Style)Application.Current.FindResource("Gartetix.MenuItem.Header")
        });

        // Unlike PlaceLabel, this picks the monitor from the frame's exact center.
        var monitor = HudScreens.MonitorFromPixel(window.FramePixels.Left + window.FramePixels.Width / 2,
            window.FramePixels.Top + window.FramePixels.Height / 2);
        var dpi = HudScreens.Scale(monitor);
        var area = HudScreens.WorkArea(monitor);
        // The work area converted to device-independent units, against which every choice is
        // checked. For example, 2560×1400 pixels at scale 2 gives 1280×700, which disables even
        // 1280×720.
        var visible = new Size(area.Width / dpi, area.Height / dpi);

        AddChoice(new System.Drawing.Size(1280, 720), S.Picker_Resize_720p);
        AddChoice(new System.Drawing.Size(1920, 1080), S.Picker_Resize_1080p);
        AddChoice(new System.Drawing.Size(1440, 900), S.Picker_Resize_Ratio16x10);

        menu.Items.Add(new Separator());
        // The fit choices are derived from the same visible area, so they stay within it.
        AddChoice(Fit(16.0 / 9.0, visible), S.Picker_Resize_Fit16x9);
        AddChoice(Fit(4.0 / 3.0, visible), S.Picker_Resize_Fit4x3);

        // The Original entry appears only once a size has been recorded; Clear does not reset it.
        if (_originalSize is { } original)
        {
            menu.Items.Add(new Separator());
            AddChoice(original, S.Picker_Resize_Original);
        }

        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.Bottom;
        menu.VerticalOffset = 4;
        menu.IsOpen = true;

        void AddChoice(System.Drawing.Size size, string hint)
        {
            // A choice is checked only when it matches the window's current size exactly.
            var item = new MenuItem
            {
                Header = SizeTexts.Of(size.Width, size.Height),
                InputGestureText = hint,
                IsChecked = size.Width == window.Width && size.Height == window.Height,
                // الخيار اللي بيطلع برا الشاشة معطّل.
                IsEnabled = size.Width <= visible.Width && size.Height <= visible.Height
            };
            // The click resizes the window captured when the menu opened, not whatever Target is
            // at click time.
            item.Click += (_, _) => Resize(window, size);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Example: for a 1280×720 area, 16:9 gives width 1152 and height 648, which fits. 4:3 first
    /// gives height 864, which is above 648, so the height becomes 648 and the width 864. The
    /// bitwise mask rounds each side down to an even number.
    /// </summary>
    public static System.Drawing.Size Fit(double ratio, Size area)
    {
        // 90% من الشاشة بالنسبة المطلوبة، وأبعاد زوجية.
        var width = Math.Floor(area.Width * 0.9);
        var height = Math.Floor(width / ratio);
        if (height > area.Height * 0.9) { height = Math.Floor(area.Height * 0.9); width = Math.Floor(height * ratio); }
        return new System.Drawing.Size((int)width & ~1, (int)height & ~1);
    }

    private async void Resize(PickerWindow window, System.Drawing.Size size)
    {
        // The resize is awaited without blocking the UI. A failure is announced through the card,
        // and Follow is forced whatever the outcome.
        if (!await WindowResizer.ResizeClientAsync(window.Handle, size.Width, size.Height))
            Announcer.Say(_labelView, S.Picker_Resize_Failed);
        Follow(force: true); // نخلي الهايلايت يتبع النافذة بحجمها الجديد على طول.
    }

    /// <summary>
    /// التظليل على شاشة وحدة: كل شي مظلل إلا الهدف والنوافذ اللي فوقه، وحوالين الهدف إطار بلون الثيم.
    /// </summary>
    private sealed class HighlightCanvas : FrameworkElement
    {
        private readonly SourceOverlayWindow _window;
        private Rectangle _target;
        private List<Rectangle> _occluders = [];

        public HighlightCanvas(SourceOverlayWindow window)
        {
            _window = window;
            // The canvas is not hit-testable, so it takes no mouse input itself.
            IsHitTestVisible = false;
            // The theme subscription lives only while the canvas is loaded, so an unloaded overlay
            // stops receiving theme events.
            Loaded += (_, _) => ThemeManager.ThemeChanged += OnTheme;
            Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnTheme;
        }

        /// <summary>
        /// Brushes are looked up inside OnRender, so a re-render is enough to pick up the new theme
        /// colors.
        /// </summary>
        private void OnTheme(GartetixTheme _) => InvalidateVisual();

        /// <summary>
        /// Only stores the rectangles and invalidates; all drawing happens in OnRender.
        /// </summary>
        public void Update(Rectangle target, List<Rectangle> occluders)
        {
            _target = target;
            _occluders = occluders;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var full = new Rect(0, 0, ActualWidth, ActualHeight);
            var scrim = (Brush)FindResource("Gartetix.Brush.Hud.Scrim");
            var glow = (Brush)FindResource("Gartetix.Brush.Hud.Primary");
            var frame = _window.ToLocal(_target);
            // The hole has 8-unit corners. The ring is inflated by 1.5 and drawn with a 3-wide
            // pen, so its inner edge meets the hole, and its 9.5 radius follows the corner.
            var hole = new RectangleGeometry(frame, 8, 8);
            var whole = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), hole);

            // لو في شبابيك تطلع فوق الهدف نطرحها من كمان، والا التظليل بيلبسها وبيخفي
            // الشباك اللي اختارها المستخدم.
            var holes = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var other in _occluders)
                holes.Children.Add(new RectangleGeometry(_window.ToLocal(other)));
            if (holes.Children.Count > 0)
            {
                // The clip leaves the occluding windows out of both the scrim and the frame, so
                // they stay unshaded above the target. This is why clip and Pop must stay paired
                // on the same count check.
                dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(full), holes));
            }
            dc.DrawGeometry(scrim, null, whole);

            var ring = frame;
            ring.Inflate(1.5, 1.5);
            dc.DrawRoundedRectangle(null, new Pen(glow, 3), ring, 9.5, 9.5);
            if (holes.Children.Count > 0) dc.Pop();
        }
    }
}

/// <summary>
/// كرت الوسم فوق الهايلايت: أيقونة التطبيق واسمه وعنوان النافذة ومقاسها وزر تغيير المقاس.
/// </summary>
internal sealed class WindowLabelView : Border
{
    private readonly HudAppIcon _icon = new() { Width = 20, Height = 20 };
    private readonly TextBlock _app = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Long titles are cut with an ellipsis at 260 units so the card keeps a bounded width.
    /// </summary>
    private readonly TextBlock _title = new() { FontSize = 13, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _size = new() { FontSize = 13, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };

    public WindowLabelView(Action<FrameworkElement> openResize)
    {
        _icon.SetValue(Ds.CornerRadiusProperty, new CornerRadius(5));
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
        Typography.SetNumeralAlignment(_size, FontNumeralAlignment.Tabular);
        // The size text is always laid out left to right with tabular digits. It reads the same in
        // a right-to-left interface, and its width stays steady as the numbers change.
        _size.FlowDirection = FlowDirection.LeftToRight;

        var divider = new Border
        {
            Style = (Style)Application.Current.FindResource("Gartetix.Hud.VDivider"),
            Height = 18,
            Margin = new Thickness(2, 0, 2, 0)
        };

        var resize = new Button { Style = (Style)Application.Current.FindResource("Gartetix.Hud.Button.Ghost"), Height = 26, Padding = new Thickness(8, 0, 6, 0) };
        var resizeContent = new StackPanel { Orientation = Orientation.Horizontal };
        resizeContent.Children.Add(new TextBlock { Text = S.Picker_Resize_Label, VerticalAlignment = VerticalAlignment.Center });
        resizeContent.Children.Add(new Glyph
        {
            Icon = DsIcon.ChevronDown,
            Size = 14,
            StrokeWidth = 2,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        resize.Content = resizeContent;
        AutomationProperties.SetName(resize, S.Picker_Resize_A11y);
        // The button passes itself to the callback so the menu can be anchored below it.
        resize.Click += (_, _) => openResize(resize);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Height = 34 };
        foreach (var (element, left) in new (FrameworkElement Element, double Left)[]
                 { (_icon, 0), (_app, 8), (_title, 8), (divider, 8), (_size, 8), (resize, 8) })
        {
            // Each element keeps its own left margin plus the listed gap, so the divider's 2-unit
            // margin becomes 10 on the left.
            element.Margin = new Thickness(element.Margin.Left + left, element.Margin.Top, element.Margin.Right, element.Margin.Bottom);
            element.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(element);
        }
        Child = row;
        Padding = new Thickness(8, 0, 4, 0);
    }

    /// <summary>يغيّر النص اللي جاه فقط، والشكل اللي إلو.</summary>
    public void Update(PickerWindow window)
    {
        // The icon is read once per app: a move or a rename keeps it, a window of another app
        // picked under the same card reads its own.
        if (_icon.Source is null || _icon.AppName != window.AppName) _icon.Source = WindowCatalog.Icon(window, 40);
        // AppName is set after the check, so the next Update compares against this window's app.
        _icon.AppName = window.AppName;
        _app.Text = window.AppName;
        _title.Text = window.Title;
        // An empty title is collapsed, which removes the element and its margin from the row.
        _title.Visibility = window.Title.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _size.Text = window.SizeText;
        // The accessible name is rebuilt on every update so screen readers get the current app,
        // title and size.
        AutomationProperties.SetName(this, S.Picker_A11y_WindowRow(window.AppName, window.Title, window.SizeText));
    }
}
