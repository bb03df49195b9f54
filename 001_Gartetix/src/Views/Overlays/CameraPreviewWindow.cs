/*
 * Shows a topmost window that never activates and holds a circular, mirrored live camera preview,
 * with a size chip that appears on hover and a matching context menu. The constructor builds the
 * layered visual stack. Frames from a CameraPreviewSession arrive through FrameAvailable, are
 * moved onto the UI thread, and replace a placeholder figure. Chip and menu clicks only raise
 * SizeRequested or HideRequested, and the host resizes the bubble by calling ApplySize. A drag
 * uses DragMove, then SnapToEdges in physical pixels, then Moved; with
 * CaptureSafeHost.UseOpaqueWindows the window is clipped to the disc plus the visible chip through
 * ApplyRegion.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Gartetix.Localization;
using Gartetix.Services.Permissions;
using Gartetix.Services.Recording.Camera;
using Gartetix.Themes;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Drawing.Rectangle;

namespace Gartetix.Views.Overlays;

/// <summary>
/// The floating, draggable camera-recording bubble: a circular live camera
/// preview with a quiet size chip. It never takes focus and is excluded from
/// the desktop capture so the camera does not appear twice in the video.
/// </summary>
public sealed class CameraPreviewWindow : Window
{
    /// <summary>
    /// These are Win32 values for the extended-style and SetWindowPos calls. The tool-window bit
    /// keeps the window out of Alt+Tab, and the no-activate bit stops clicks from giving it
    /// activation.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Returns the whole window rectangle in physical screen pixels, including the transparent
    /// shadow room around the disc.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out HudScreens.RECT rect);

    /// <summary>
    /// Called only with SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE, so it changes the position and
    /// nothing else.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    /// <summary>
    /// Added on each side of the video diameter in ApplySize, so the bubble is diameter + 8 DIPs
    /// across.
    /// </summary>
    public const double RingWidth = 4.0; // the composition ring
    /// <summary>
    /// This is the margin around _bubble in DIPs. Px converts it to pixels wherever a window
    /// rectangle must be mapped to the disc or back.
    /// </summary>
    private const double ShadowRoom = 16.0; // transparent room the shadow draws in

    /// <summary>Raised when the chip asks the host to change the size.</summary>
    public event Action<CameraBubbleSize>? SizeRequested;

    /// <summary>Raised when the user hides the bubble from the chip or menu.</summary>
    public event Action? HideRequested;

    /// <summary>Raised when the bubble settles somewhere new after a drag.</summary>
    public event Action? Moved;

    /// <summary>
    /// Owns the camera stream. It is stopped and disposed in the Closed handler.
    /// </summary>
    private readonly CameraPreviewSession _session = new();
    private readonly Grid _bubble = new();
    private readonly Ellipse _edge = new();
    private readonly Ellipse _surface = new();
    /// <summary>
    /// ClipToBounds cuts to the square. The ellipse clip set in ApplySize then makes the video
    /// round.
    /// </summary>
    private readonly Grid _video = new() { ClipToBounds = true };
    private readonly Image _image = new() { Stretch = Stretch.UniformToFill };
    private readonly Canvas _placeholder = new();
    private readonly Border _chip = new()
    {
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(3),
        BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Bottom,
        HorizontalAlignment = HorizontalAlignment.Center
    };
    private readonly StackPanel _chipRow = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Sits at the bottom and only carries the drop shadow. It is not hit-testable, so presses go
    /// to the layers above it.
    /// </summary>
    private readonly Ellipse _plate = new() { IsHitTestVisible = false };
    private readonly DropShadowEffect _shadow = new()
    {
        BlurRadius = 18, ShadowDepth = 4, Direction = 270, Color = Colors.Black
    };
    private CameraBubbleSize _size;
    private bool _hasFrame;
    /// <summary>
    /// Set from ForceControls. While true, SetControlsVisible keeps the chip shown even after the
    /// mouse leaves.
    /// </summary>
    private bool _forceControls;
    /// <summary>
    /// Records the chip visibility last applied. ApplyRegion reads it to decide whether the chip's
    /// rectangle joins the window region.
    /// </summary>
    private bool _chipShown;

    public CameraPreviewWindow(CameraBubbleSize size)
    {
        Title = "Camera Preview";
        WindowStyle = WindowStyle.None;
        // In opaque mode the region is in pixels and depends on layout. It must therefore be
        // rebuilt whenever the size or the DPI changes.
        if (CaptureSafeHost.UseOpaqueWindows)
        {
            // Capture-safe: an opaque window clipped to the bubble's shape.
            SetResourceReference(BackgroundProperty, "Gartetix.Brush.Hud.Panel");
            SizeChanged += (_, _) => ApplyRegion();
            DpiChanged += (_, _) => ApplyRegion();
        }
        else
        {
            // In transparent mode ApplyRegion returns early, because the transparent background
            // already shows only the drawn shapes.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
        }
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        // The window is sized to the bubble plus ShadowRoom on every side. For a 132 DIP diameter
        // that gives 132 + 8 + 32 = 172 DIPs.
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        FlowDirection = Loc.FlowDirection;
        SetResourceReference(FontFamilyProperty, "Gartetix.Font.Family.Text");
        AutomationProperties.SetName(this, S.Camera_A11y_PreviewPrivate);

        // Composition border: the edge ring under the panel surface.
        _edge.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Gartetix.Brush.Hud.BubbleEdge");
        _surface.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Gartetix.Brush.Hud.Panel");
        _surface.Margin = new Thickness(1);

        _video.SetResourceReference(Panel.BackgroundProperty, "Gartetix.Brush.Hud.BubbleFill");
        // Mirror the preview horizontally, like a looking glass.
        _image.RenderTransformOrigin = new Point(0.5, 0.5);
        // A horizontal flip about the centre gives the mirrored view. Forcing LeftToRight on the
        // image stops a right-to-left layout from flipping it a second time.
        _image.RenderTransform = new ScaleTransform(-1, 1);
        _image.FlowDirection = FlowDirection.LeftToRight;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        // The placeholder is added before the image, so once frames arrive the image draws over
        // it.
        _video.Children.Add(_placeholder);
        _video.Children.Add(_image);

        _plate.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Gartetix.Brush.Hud.Panel");
        _plate.Effect = _shadow;
        // Children of the grid stack in the order they are added: shadow plate, edge ring, surface
        // inset by 1 px so a hairline of the edge shows, video disc, chip.
        _bubble.Children.Add(_plate);
        _bubble.Children.Add(_edge);
        _bubble.Children.Add(_surface);
        _bubble.Children.Add(_video);
        BuildChip();
        _bubble.Children.Add(_chip);
        _bubble.Margin = new Thickness(ShadowRoom);
        Content = _bubble;

        // Hover shows the chip. Leaving hides it unless the editor card has forced it open.
        _bubble.MouseEnter += (_, _) => SetControlsVisible(true);
        _bubble.MouseLeave += (_, _) => SetControlsVisible(_forceControls);
        // A tunnelling press handler lets a drag start anywhere on the bubble. OnPressed still
        // lets presses on the chip's buttons through as clicks.
        _bubble.PreviewMouseLeftButtonDown += OnPressed;
        _bubble.ContextMenu = BuildMenu();

        // Frames may be raised off the UI thread, so OnFrame marshals them itself.
        _session.FrameAvailable += OnFrame;
        SourceInitialized += (_, _) => OnSourceInitialized();
        // The handler unsubscribes first, so no frame or theme callback reaches a closed window,
        // and it detaches the static ThemeChanged event so that event does not keep this window
        // alive. A failed stop is only logged, and Dispose still runs.
        Closed += async (_, _) =>
        {
            _session.FrameAvailable -= OnFrame;
            ThemeManager.ThemeChanged -= OnTheme;
            try { await _session.StopAsync(); }
            catch (Exception ex) { Logger.Debug("[CAMERA_PREVIEW] Stop failed: {Message}", ex.Message); }
            _session.Dispose();
        };

        ThemeManager.ThemeChanged += OnTheme;
        // At this point no handle exists yet, so the ApplyRegion calls inside these two methods
        // return early. OnSourceInitialized applies the region later.
        ApplySize(size);
        SetControlsVisible(false);
    }

    /// <summary>
    /// Returns IntPtr.Zero until SourceInitialized, which is why several members check for zero
    /// first.
    /// </summary>
    public IntPtr Handle => new WindowInteropHelper(this).Handle;
    public CameraBubbleSize BubbleSize => _size;

    /// <summary>Editor card open: hold the size chip visible.</summary>
    public bool ForceControls
    {
        get => _forceControls;
        set
        {
            // Setting false hides the chip at once, even with the mouse over it, until the next
            // MouseEnter.
            _forceControls = value;
            SetControlsVisible(value);
        }
    }

    /// <summary>The bubble's own disc in physical pixels, without the shadow room.</summary>
    public Rectangle BubbleBoundsPixels
    {
        get
        {
            // Returns Empty before a handle exists or when the call fails. SnapToEdges checks for
            // this.
            if (Handle == IntPtr.Zero || !GetWindowRect(Handle, out var rect))
                return Rectangle.Empty;
            var scale = HudScreens.Scale(HudScreens.MonitorFromWindowHandle(Handle));
            // The shadow margin is trimmed in pixels on each side. At 150% scaling, 16 DIPs
            // becomes 24 px.
            var room = Px(ShadowRoom, scale);
            return Rectangle.FromLTRB(rect.Left + room, rect.Top + room,
                rect.Right - room, rect.Bottom - room);
        }
    }

    /// <summary>
    /// This is the only place _size changes. It resizes every layer, redraws the placeholder, and
    /// re-syncs the chip toggles and menu checks.
    /// </summary>
    public void ApplySize(CameraBubbleSize size)
    {
        _size = size;
        var diameter = CameraBubbleSizes.Diameter(size);
        var outer = diameter + RingWidth * 2;
        _bubble.Width = _bubble.Height = outer;
        _video.Width = _video.Height = diameter;
        _video.Clip = new EllipseGeometry(new Point(diameter / 2, diameter / 2),
            diameter / 2, diameter / 2);
        _image.Width = _image.Height = diameter;
        // Smaller bubbles lift the chip less off the bottom edge: 12 DIPs below a 150 DIP
        // diameter, otherwise 20.
        _chip.Margin = new Thickness(0, 0, 0, diameter < 150 ? 12 : 20);
        DrawPlaceholder(diameter);
        // Each toggle's Tag holds its size, so exactly the matching button ends up checked. This
        // also resets any toggle flipped by its own click.
        foreach (var button in _chipRow.Children.OfType<ToggleButton>())
            button.IsChecked = button.Tag is CameraBubbleSize s && s == size;
        UpdateMenuChecks();
    }

    /// <summary>No first frame yet: a head-and-shoulders figure on the bubble's own ground.</summary>
    private void DrawPlaceholder(double d)
    {
        _placeholder.Children.Clear();
        _placeholder.Width = _placeholder.Height = d;
        // All figure sizes scale by k. For d = 264, k = 2, so the head is 88 DIPs wide and the
        // shoulders 184 by 168.
        var k = d / 132; // the geometry is authored at a 132 px diameter
        var head = new Ellipse { Width = 44 * k, Height = 44 * k };
        var shoulders = new Ellipse { Width = 92 * k, Height = 84 * k };
        head.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Gartetix.Brush.Hud.BubbleFigure");
        shoulders.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Gartetix.Brush.Hud.BubbleFigure");
        Canvas.SetLeft(head, (d - head.Width) / 2);
        // The head is centred 12k above the disc centre and the shoulders 56k below it. The
        // shoulders' lower half runs past the disc and is cut off by the video clip.
        Canvas.SetTop(head, d / 2 - 12 * k - head.Height / 2);
        Canvas.SetLeft(shoulders, (d - shoulders.Width) / 2);
        Canvas.SetTop(shoulders, d / 2 + 56 * k - shoulders.Height / 2);
        _placeholder.Children.Add(head);
        _placeholder.Children.Add(shoulders);
        // A redraw after a resize keeps the placeholder hidden once any frame has arrived.
        _placeholder.Visibility = _hasFrame ? Visibility.Collapsed : Visibility.Visible;
    }

    // --- The size chip ---

    private void BuildChip()
    {
        _chip.SetResourceReference(Border.BackgroundProperty, "Gartetix.Brush.Hud.VideoChip");
        _chip.SetResourceReference(Border.BorderBrushProperty, "Gartetix.Brush.Hud.VideoChipRing");
        // The array order sets the left-to-right order of the chip's buttons, which follows the
        // window's FlowDirection.
        CameraBubbleSize[] sizes = [CameraBubbleSize.Small, CameraBubbleSize.Medium, CameraBubbleSize.Large];
        foreach (var size in sizes)
        {
            var button = new ToggleButton
            {
                Tag = size,
                Content = CameraBubbleSizes.Short(size),
                MinWidth = 26, Height = 24,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(1, 0, 1, 0),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Template = ChipTemplate(),
                FocusVisualStyle = (Style)Application.Current.FindResource("Gartetix.Hud.FocusVisual.R8"),
                Focusable = false,
                ToolTip = CameraBubbleSizes.Spoken(size)
            };
            AutomationProperties.SetName(button, CameraBubbleSizes.Spoken(size));
            button.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.VideoChipFg");
            // A click only raises the request. The checked state is corrected when the host calls
            // ApplySize.
            button.Click += (_, _) => SizeRequested?.Invoke(size);
            _chipRow.Children.Add(button);
        }
        // A thin vertical divider between the size toggles and the hide button.
        var hair = new Border { Width = 1, Height = 16, Margin = new Thickness(2, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center };
        hair.SetResourceReference(Border.BackgroundProperty, "Gartetix.Brush.Hud.VideoChipHair");
        _chipRow.Children.Add(hair);
        var hide = new Button { Width = 26, Height = 24, Template = ChipTemplate(),
            Content = new Glyph { Icon = DsIcon.EyeOff, Size = 14, StrokeWidth = 2 },
            Focusable = false, ToolTip = S.Camera_HideTooltip };
        AutomationProperties.SetName(hide, S.Camera_HideTooltip);
        hide.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.VideoChipFg");
        hide.Click += (_, _) => HideRequested?.Invoke();
        _chipRow.Children.Add(hide);
        _chipRow.SetResourceReference(TextElement.ForegroundProperty, "Gartetix.Brush.Hud.VideoChipFg");
        _chip.Child = _chipRow;
    }

    /// <summary>
    /// The chip items' template: a rounded border that takes the "on" colours
    /// when the item is selected or hovered.
    /// </summary>
    private static ControlTemplate ChipTemplate()
    {
        // Typed for ButtonBase so that the toggles and the hide button share one look. Each call
        // builds a new template instance.
        var template = new ControlTemplate(typeof(ButtonBase));
        var bd = new FrameworkElementFactory(typeof(Border), "Bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "Cp");
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        template.VisualTree = bd;

        // The setters target the named template parts "Bd" and "Cp". Selected and hover apply the
        // same brushes, so their order makes no difference.
        var selected = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BackgroundProperty,
            new DynamicResourceExtension("Gartetix.Brush.Hud.VideoChipOn"), "Bd"));
        selected.Setters.Add(new Setter(TextElement.ForegroundProperty,
            new DynamicResourceExtension("Gartetix.Brush.Hud.VideoChipOnFg"), "Cp"));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new DynamicResourceExtension("Gartetix.Brush.Hud.VideoChipOn"), "Bd"));
        hover.Setters.Add(new Setter(TextElement.ForegroundProperty,
            new DynamicResourceExtension("Gartetix.Brush.Hud.VideoChipOnFg"), "Cp"));
        template.Triggers.Add(selected);
        template.Triggers.Add(hover);
        return template;
    }

    // --- The preview context menu ---

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu
        {
            Style = (Style)Application.Current.FindResource("Gartetix.ContextMenu")
        };
        CameraBubbleSize[] sizes = [CameraBubbleSize.Small, CameraBubbleSize.Medium, CameraBubbleSize.Large];
        foreach (var size in sizes)
        {
            // Clicking a checkable item flips its check by itself. The Opened handler resets every
            // check from _size before the menu is seen again.
            var item = new MenuItem { Header = CameraBubbleSizes.Spoken(size), Tag = size, IsCheckable = true };
            item.Click += (_, _) => SizeRequested?.Invoke(size);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var hide = new MenuItem { Header = S.Camera_HideTooltip };
        hide.Click += (_, _) => HideRequested?.Invoke();
        menu.Items.Add(hide);
        // Keeps the checks correct even if a size change went through the chip while the menu was
        // closed.
        menu.Opened += (_, _) => UpdateMenuChecks();
        return menu;
    }

    private void UpdateMenuChecks()
    {
        // The menu is attached in the constructor. Without it there is nothing to sync.
        if (_bubble.ContextMenu == null)
            return;
        foreach (var item in _bubble.ContextMenu.Items.OfType<MenuItem>())
            if (item.Tag is CameraBubbleSize size)
                item.IsChecked = size == _size;
    }

    private void SetControlsVisible(bool visible)
    {
        visible |= _forceControls;    // the editor card holds the chip open
        _chip.IsHitTestVisible = visible; // hidden, the chip takes no input
        _chipShown = visible;
        // The region updates before the fade. In opaque mode, hiding cuts the chip area out
        // immediately rather than after the 150 ms fade.
        ApplyRegion();
        if (ThemeManager.ReduceMotion)
        {
            // Removing the running animation is needed, because an active animation would override
            // the local Opacity set on the next line.
            _chip.BeginAnimation(OpacityProperty, null);
            _chip.Opacity = visible ? 1 : 0;
            return;
        }
        // The animation has no From value, so it starts at the current opacity. A reversal partway
        // through continues smoothly.
        _chip.BeginAnimation(OpacityProperty, new DoubleAnimation(
            visible ? 1 : 0, TimeSpan.FromMilliseconds(150)));
    }

    private void ApplyRegion()
    {
        // Runs only in opaque mode, after a handle exists and layout has measured the bubble.
        if (!CaptureSafeHost.UseOpaqueWindows || Handle == IntPtr.Zero
            || _bubble.ActualWidth <= 0)
            return;
        // The disc sits ShadowRoom in from the window's top-left, because _bubble's margin puts it
        // there.
        var disc = new Rect(ShadowRoom, ShadowRoom,
            _bubble.ActualWidth, _bubble.ActualHeight);
        Rect? chip = null;
        if (_chipShown && _chip.ActualWidth > 0)
        {
            // The chip's origin is taken in window coordinates, so its rectangle shares a
            // coordinate space with the disc.
            var o = _chip.TranslatePoint(new Point(0, 0), this);
            chip = new Rect(o, new Size(_chip.ActualWidth, _chip.ActualHeight));
        }
        CaptureSafeHost.ClipToEllipse(this, disc, chip);
    }

    private void OnTheme(GartetixTheme theme) => UpdateShadow();

    /// <summary>The theme's shadow opacity (0.35 when unset), capped at .45.
    /// Opaque hosting cannot cast a backdrop shadow, so the plate stays off
    /// there.</summary>
    private void UpdateShadow()
    {
        // A non-double resource falls back to 0.35. For example, 0.6 is capped to 0.45, and 0
        // collapses the plate entirely.
        var opacity = TryFindResource("Gartetix.Hud.Shadow.Opacity") is double v ? v : 0.35;
        _shadow.Opacity = Math.Min(opacity, 0.45);
        _plate.Visibility = opacity > 0 && !CaptureSafeHost.UseOpaqueWindows
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnSourceInitialized()
    {
        // The first point where the native handle exists. The style bits are ORed in, so existing
        // extended styles are kept.
        var handle = Handle;
        var exStyle = GetWindowLong(handle, GWL_EXSTYLE);
        SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        EnsureExcludedFromCapture();
        UpdateShadow();
        ApplyRegion();
    }

    /// <summary>
    /// Keeps the bubble out of the desktop recording. Safe to call again
    /// whenever a recording starts.
    /// </summary>
    public void EnsureExcludedFromCapture()
    {
        if (Handle == IntPtr.Zero)
            return;
        // A failed exclusion is only logged with its error code, and the bubble stays on screen.
        if (!Win32Interop.ExcludeWindowFromCapture(Handle))
            Logger.Warning("[CAMERA_PREVIEW] Could not exclude the bubble from capture (error {Error})",
                Win32Interop.GetLastCaptureExclusionError());
    }

    /// <summary>
    /// Puts the bubble above the recording overlay without activating it.
    /// </summary>
    public void BringToFrontAboveRecordingOverlay()
        => Win32Interop.BringWindowToTopMostNoActivate(Handle);

    /// <summary>Places the bubble's disc at a physical-pixel top-left.</summary>
    public void MoveBubbleTo(int x, int y)
    {
        // The scale comes from the monitor under the target pixel. Subtracting the shadow room
        // puts the disc's top-left at (x, y); at 125%, 16 DIPs is 20 px.
        var scale = HudScreens.Scale(HudScreens.MonitorFromPixel(x, y));
        SetWindowPos(Handle, IntPtr.Zero, x - Px(ShadowRoom, scale), y - Px(ShadowRoom, scale),
            0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    private void OnPressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicks and presses on chip buttons are not treated as drag grabs.
        if (e.ClickCount > 1 || IsOnChipButton(e.OriginalSource as DependencyObject))
            return;
        // DragMove runs until the button is released. Comparing the rectangles before and after
        // shows whether the window actually moved.
        GetWindowRect(Handle, out var before);
        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // DragMove throws this exception when the left button is no longer down.
            return; // the button was already released
        }
        GetWindowRect(Handle, out var after);
        // A plain click with no movement neither snaps nor raises Moved.
        if (before.Left != after.Left || before.Top != after.Top)
        {
            SnapToEdges();
            Moved?.Invoke();
        }
    }

    /// <summary>Press on the chip or its menu is a button press, not a drag-grab.</summary>
    private bool IsOnChipButton(DependencyObject? d)
    {
        // The walk goes up from the pressed element until it reaches a button or the bubble. Text
        // elements that are not Visuals are climbed through their logical parent.
        while (d != null)
        {
            if (d is ButtonBase)
                return true;
            if (d == _bubble)
                return false;
            d = d is Visual
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>Magnetic snap: near an edge the 16 px screen margin; always
    /// held to the visible work area.</summary>
    public void SnapToEdges()
    {
        var bounds = BubbleBoundsPixels;
        if (bounds.IsEmpty)
            return;
        // The monitor is picked from the disc's centre, so a bubble straddling two screens snaps
        // to the one holding most of it.
        var monitor = HudScreens.MonitorFromPixel(
            bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        var work = HudScreens.WorkArea(monitor);
        var scale = HudScreens.Scale(monitor);
        var margin = Px(16.0, scale);
        var snap = Px(40.0, scale);
        var x = bounds.Left;
        var y = bounds.Top;
        // Example at scale 1 with a work area from 0 to 1920: a disc left edge at 30 is under the
        // 40 px threshold, so x becomes 16. A 140 px disc at x = 1760 leaves 20 px on the right,
        // so x becomes 1764.
        if (x - work.Left < snap)
            x = work.Left + margin;
        if (work.Right - (x + bounds.Width) < snap)
            x = work.Right - bounds.Width - margin;
        if (y - work.Top < snap)
            y = work.Top + margin;
        if (work.Bottom - (y + bounds.Height) < snap)
            y = work.Bottom - bounds.Height - margin;
        // After the snaps, the clamp keeps the disc inside the work area's margins. If the disc is
        // wider than that space, Max wins and the left margin is held.
        x = Math.Max(work.Left + margin, Math.Min(x, work.Right - bounds.Width - margin));
        y = Math.Max(work.Top + margin, Math.Min(y, work.Bottom - bounds.Height - margin));
        // Moves only on a change, so snapping an already placed bubble costs no window move.
        if (x != bounds.Left || y != bounds.Top)
            MoveBubbleTo(x, y);
    }

    /// <summary>
    /// Starts the live preview on the selected camera, provided camera
    /// permission is granted and a device is chosen.
    /// </summary>
    public async Task RestartPreviewAsync()
    {
        // Returns without starting when permission is missing (logged) or no camera is selected
        // (silent).
        if (!PermissionManager.Instance.IsCameraPermissionGranted)
        {
            Logger.Warning("[CAMERA_PREVIEW] Camera permission not granted");
            return;
        }
        var deviceId = RecordingCapturePreferences.SelectedCameraDeviceId;
        if (string.IsNullOrEmpty(deviceId))
            return;
        try
        {
            await _session.StartAsync(deviceId);
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.Warning("[CAMERA_PREVIEW] Failed to start preview: {Message}", ex.Message);
        }
    }

    private void OnFrame(BitmapSource frame)
    {
        if (!Dispatcher.CheckAccess())
        {
            // InvokeAsync is not awaited, so the thread producing frames never blocks on the UI
            // thread.
            Dispatcher.InvokeAsync(() => OnFrame(frame));
            return;
        }
        _image.Source = frame;
        if (!_hasFrame)
        {
            // The placeholder is collapsed only on the first frame. Later frames just replace the
            // image source.
            _hasFrame = true;
            _placeholder.Visibility = Visibility.Collapsed;
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new BubblePeer(this);
    /// <summary>
    /// Rounds DIPs to whole pixels, for example 16 × 1.25 = 20. Math.Round's default sends exact
    /// halves to the nearest even number.
    /// </summary>
    private static int Px(double dip, double scale)
        => (int)Math.Round(dip * scale);

    /// <summary>The localized accessible name and help text — the window
    /// itself holds no content for UIA to name it.</summary>
    private sealed class BubblePeer : WindowAutomationPeer
    {
        public BubblePeer(CameraPreviewWindow owner) : base(owner) { }
        protected override string GetNameCore() => S.Camera_A11y_PreviewPrivate;
        /// <summary>
        /// The help text lists the three spoken size names and the hide label, separated by commas,
        /// matching the chip's and menu's actions.
        /// </summary>
        protected override string GetHelpTextCore()
            => string.Join(", ",
                new[] { CameraBubbleSize.Small, CameraBubbleSize.Medium, CameraBubbleSize.Large }
                    .Select(CameraBubbleSizes.Spoken)
                    .Append(S.Camera_HideTooltip));
    }
}
