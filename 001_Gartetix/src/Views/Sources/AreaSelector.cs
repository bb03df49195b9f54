/*
 * Shows a full-screen overlay on every display, lets the user draw, move, resize or nudge one
 * rectangle on one of them, and hands that area to a recording start callback. Each overlay canvas
 * reports mouse positions in screen pixels to MouseDown, MouseMove and MouseUp, which drive the
 * drag state. Every change goes through SetSelection, which repaints the canvas on the matching
 * display and repositions the toolbar. Begin must run first: it resets any earlier session through
 * End, builds the overlays, restores a remembered area if it still fits its display, and shows a
 * hint. Escape or the toolbar's cancel ends the session through Cancel, while Enter or the
 * toolbar's start saves the area and runs the callback. The selection is kept in physical pixels
 * and converted with the display's DPI scale wherever sizes in device-independent units matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Features.Recording;
using Gartetix.Localization;
using Gartetix.Services.UI;
using Gartetix.Services.WindowManagement;
using Gartetix.Themes;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Loc = Gartetix.Localization.Loc;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Gartetix.Views.Sources;

/// <summary>
/// Lets the user drag a region on any display and record it. One overlay window
/// per display, with a toolbar and a hint card; the selection lives on a single display.
/// </summary>
public sealed class AreaSelector {
    /// <summary>
    /// Single instance for all callers; Begin and End reset its per-session state.
    /// </summary>
    public static AreaSelector Shared { get; } = new();

    /// <summary>
    /// Smallest selection in DIPs. MouseUp grows the rectangle to this size times the display
    /// scale, and StartAsync rejects anything smaller; at scale 1.5 the floor is 240×135 pixels.
    /// </summary>
    public static readonly System.Windows.Size MinimumSize = new(160, 90);

    internal static readonly Size[] Presets = AreaPresets.Sizes;

    /// <summary>
    /// One entry per display, created by Begin; a canvas draws the selection only when its display
    /// is the one held in _display.
    /// </summary>
    private readonly List<(SourceOverlayWindow Window, AreaCanvas Canvas, DisplayInfo Display)> _overlays = [];
    private Gartetix.UI.DesignSystem.HudWindow? _toolbar;
    private AreaToolbarView? _toolbarView;
    private Gartetix.UI.DesignSystem.HudWindow? _hint;
    private Action? _onCancel;
    private Func<RecordingTarget.Area, Task>? _onStart;
    /// <summary>
    /// Screen-pixel rectangle, paired with _display; both are set only in SetSelection and cleared
    /// in End.
    /// </summary>
    private Rectangle? _selection;
    private DisplayInfo? _display;
    private Drag _drag = Drag.None;
    /// <summary>
    /// While drawing, this is the fixed corner; while moving, it is the pointer's offset from the
    /// selection's top-left, so the rectangle keeps its grip point.
    /// </summary>
    private Point _dragOrigin;
    /// <summary>
    /// The selection as it was when a resize began; Resized always works from this, not from the
    /// live selection.
    /// </summary>
    private Rectangle _dragAnchor;
    /// <summary>
    /// Index into HandlePoints of the grabbed handle, read only while resizing.
    /// </summary>
    private int _handle = -1;
    public bool IsShowing { get; private set; }
    public Rectangle? Selection => _selection;

    private AreaSelector() { }

    /// <summary>
    /// Calling End first drops a previous session's overlays and callbacks without invoking them,
    /// so a repeated Begin starts clean.
    /// </summary>
    public void Begin(Action? onCancel = null, Func<RecordingTarget.Area, Task>? onStart = null) {
        End();
        IsShowing = true;
        _onCancel = onCancel;
        _onStart = onStart;
        var displays = Displays.All();
        var pointer = Displays.AtPointer(displays);
        foreach (var display in displays) {
            // Reference comparison, so the pointer's display must be one of the instances in this
            // list; only that overlay is activated and focused, so OnKey receives keys at once.
            var underPointer = ReferenceEquals(display, pointer);
            var window = new SourceOverlayWindow(display.Handle, display.Bounds, false, underPointer);
            var canvas = new AreaCanvas(this, window, display);
            window.Content = canvas;
            window.Cursor = Cursors.Cross;
            AutomationProperties.SetName(canvas, S.Area_A11y_Selector);
            window.PreviewKeyDown += OnKey;
            window.Show();
            _overlays.Add((window, canvas, display));
            if (underPointer) {
                window.Activate();
                canvas.Focus(); Keyboard.Focus(canvas);
            }
        }
        // A remembered area is restored only if its display still exists and the stored pixels lie
        // wholly inside it; otherwise Redraw leaves every canvas with a plain scrim.
        if (RecordingTargetPreference.Area is { } remembered) {
            var display = Displays.WithStableId(displays, remembered.DisplayId);
            if (display?.Bounds.Contains(remembered.Pixels) == true) SetSelection(remembered.Pixels, display);
            else Redraw();
        } else Redraw();
        ShowHint(pointer);
    }

    public void Cancel() {
        if (!IsShowing) return;
        // The handler is read first and invoked after End, so the callback runs with all overlay
        // windows already closed; outside a session Cancel does nothing.
        var handler = _onCancel;
        End();
        handler?.Invoke();
    }

    /// <summary>
    /// Closes every window and resets selection and drag state; the stored callbacks remain until
    /// the next Begin replaces them.
    /// </summary>
    public void End() {
        IsShowing = false;
        foreach (var entry in _overlays) entry.Window.Close();
        _overlays.Clear();
        _toolbar?.Close(); _toolbar = null; _toolbarView = null;
        _hint?.Close(); _hint = null;
        _selection = null; _display = null;
        _drag = Drag.None;
    }

    // MARK: Drag

    internal void MouseDown(Point p, DisplayInfo display, double scale) {
        // Handles and the interior are hit only on the display that holds the selection; a press
        // on any other display starts a fresh selection there.
        if (_selection is { } current && ReferenceEquals(_display, display)) {
            // Tolerance is 8 DIPs in pixels, e.g. 12 at scale 1.5. Handles are tested before the
            // interior, so a press near a corner resizes rather than moves.
            var tolerance = 8.0 * scale;
            var handles = HandlePoints(current);
            for (var i = 0; i < handles.Length; i++) {
                if (Distance(handles[i], p) <= tolerance) {
                    _drag = Drag.Resizing; _handle = i; _dragAnchor = current;
                    return;
                }
            }
            if (current.Contains(p)) {
                _drag = Drag.Moving; _dragOrigin = new Point(p.X - current.X, p.Y - current.Y);
                return;
            }
        }
        _drag = Drag.Drawing; _dragOrigin = p;
        // Starts as a zero-sized rectangle; Redraw keeps it hidden until both width and height
        // reach 1 pixel.
        SetSelection(new Rectangle(p, Size.Empty), display);
    }

    internal void MouseMove(Point point) {
        // Without a press in progress only the cursor changes, through CursorAt.
        if (_drag == Drag.None || _display is not { } display) return;
        var bounds = display.Bounds;
        // The pointer is clamped to the selection's display, so dragging onto another monitor pins
        // the edge at the border.
        var clamped = new Point(Math.Clamp(point.X, bounds.Left, bounds.Right),
            Math.Clamp(point.Y, bounds.Top, bounds.Bottom));
        Rectangle rect;
        switch (_drag) {
            case Drag.Drawing:
                // Normalised so dragging up or left still gives a positive size: origin (100,100)
                // and pointer (40,160) give left 40, top 100, right 100, bottom 160.
                rect = Rectangle.FromLTRB(Math.Min(_dragOrigin.X, clamped.X), Math.Min(_dragOrigin.Y, clamped.Y),
                    Math.Max(_dragOrigin.X, clamped.X), Math.Max(_dragOrigin.Y, clamped.Y));
                break;
            // Keeps the size, subtracts the grip offset, then clamps the whole rectangle inside
            // the display; with no selection the default branch returns.
            case Drag.Moving when _selection is { } selection:
                rect = new Rectangle(clamped.X - _dragOrigin.X, clamped.Y - _dragOrigin.Y, selection.Width, selection.Height);
                rect.X = Math.Clamp(rect.X, bounds.Left, bounds.Right - rect.Width);
                rect.Y = Math.Clamp(rect.Y, bounds.Top, bounds.Bottom - rect.Height);
                break;
            case Drag.Resizing:
                rect = Resized(_dragAnchor, _handle, clamped);
                break;
            default:
                return;
        }
        SetSelection(rect, display);
    }

    /// <summary>
    /// On release the minimum size is enforced, then the rectangle is shifted back inside the
    /// display if growing pushed it past the right or bottom; a 50×50 drag at scale 1 becomes
    /// 160×90.
    /// </summary>
    internal void MouseUp() {
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        if (_selection is not { } rect || _display is not { } display) return;
        // A non-positive DPI scale is treated as 1 here and in the other conversions.
        var scale = display.DpiScale <= 0 ? 1 : display.DpiScale;
        var bounds = display.Bounds;
        rect.Width = Math.Max(rect.Width, (int)Math.Ceiling(MinimumSize.Width * scale));
        rect.Height = Math.Max(rect.Height, (int)Math.Ceiling(MinimumSize.Height * scale));
        // Min then Max: if the rectangle is wider than the display, the left bound wins.
        rect.X = Math.Max(Math.Min(rect.X, bounds.Right - rect.Width), bounds.Left);
        rect.Y = Math.Max(Math.Min(rect.Y, bounds.Bottom - rect.Height), bounds.Top);
        SetSelection(rect, display);
    }

    /// <summary>
    /// Mirrors MouseDown's hit testing with the same handle order and tolerance, so the cursor
    /// shows what a press would do.
    /// </summary>
    internal Cursor CursorAt(Point p, DisplayInfo display, double scale) {
        if (_drag == Drag.Moving) return Cursors.SizeAll;
        if (_selection is not { } r || !ReferenceEquals(_display, display)) return Cursors.Cross;
        var handles = HandlePoints(r);
        for (var i = 0; i < handles.Length; i++)
            if (Distance(handles[i], p) <= 8.0 * scale)
                return i is 0 or 4 ? Cursors.SizeNWSE
                     : i is 2 or 6 ? Cursors.SizeNESW
                     : i is 1 or 5 ? Cursors.SizeNS
                     : Cursors.SizeWE;
        return r.Contains(p) ? Cursors.SizeAll : Cursors.Cross;
    }

    // Handles are gathered clockwise: NW, N, NE, E, SE, S, SW, W
    internal static Point[] HandlePoints(Rectangle r) {
        // Integer halving; for a width of 101 the midpoint is left plus 50.
        int midX = r.Left + r.Width / 2, midY = r.Top + r.Height / 2;
        return [new(r.Left, r.Top), new(midX, r.Top), new(r.Right, r.Top), new(r.Right, midY),
                new(r.Right, r.Bottom), new(midX, r.Bottom), new(r.Left, r.Bottom), new(r.Left, midY)];
    }

    /// <summary>
    /// Each handle replaces only its own edges with the pointer. The final Min/Max flips the
    /// rectangle when a handle crosses the opposite edge: anchor left 100, right 300, W handle
    /// dragged to 350 gives 300 to 350.
    /// </summary>
    private static Rectangle Resized(Rectangle a, int handle, Point p) {
        int left = a.Left, top = a.Top, right = a.Right, bottom = a.Bottom;
        switch (handle) {
            case 0: left = p.X; top = p.Y; break;
            case 1: top = p.Y; break;
            case 2: right = p.X; top = p.Y; break;
            case 3: right = p.X; break;
            case 4: right = p.X; bottom = p.Y; break;
            case 5: bottom = p.Y; break;
            case 6: left = p.X; bottom = p.Y; break;
            case 7: left = p.X; break;
        }
        return Rectangle.FromLTRB(Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom));
    }

    private static double Distance(Point a, Point b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    // MARK: Keyboard

    private void OnKey(object? sender, KeyEventArgs e) {
        // Arrow step in DIPs, 1 or 10 with Shift; Nudge converts it to pixels.
        var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        switch (e.Key) {
            case Key.Escape:
                Cancel();
                break;
            case Key.Enter:
                _ = StartAsync();  // explicit fire-and-forget; the recording starter owns its own errors
                break;
            case Key.Left:
                Nudge(-step, 0);
                break;
            case Key.Right:
                Nudge(step, 0);
                break;
            case Key.Up:
                Nudge(0, -step);
                break;
            case Key.Down:
                Nudge(0, step);
                break;
            // Ctrl+A selects a whole display: the one holding the selection, else the active
            // overlay's, else the first overlay's. FirstOrDefault on the tuple list yields a
            // default tuple whose Display is null, which lets the chain fall through.
            case Key.A when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
                var target = _display ?? _overlays.FirstOrDefault(o => o.Window.IsActive).Display ?? _overlays.FirstOrDefault().Display;
                if (target is not null) SetSelection(target.Bounds, target);
                break;
            default:
                // Unhandled keys return before e.Handled is set, so they keep routing.
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Moves without resizing, rounded to whole pixels and clamped inside the display. Shift+Right
    /// at scale 1.25 gives Math.Round(12.5), which rounds to even and moves 12 pixels.
    /// </summary>
    private void Nudge(int dxDip, int dyDip) {
        if (_selection is not { } s || _display is not { } display) return;
        var scale = display.DpiScale <= 0 ? 1 : display.DpiScale;
        var bounds = display.Bounds;
        s.X = Math.Clamp(s.X + (int)Math.Round(dxDip * scale), bounds.Left, bounds.Right - s.Width);
        s.Y = Math.Clamp(s.Y + (int)Math.Round(dyDip * scale), bounds.Top, bounds.Bottom - s.Height);
        SetSelection(s, display);
    }

    // MARK: Toolbar actions

    private void Apply(Size preset) {
        // With no selection, the preset goes on the display under the pointer; AreaPresets.Place
        // also receives the current selection, which may be null.
        var display = _display ?? Displays.AtPointer(_overlays.Select(o => o.Display).ToList());
        if (display is null) return;
        var rect = AreaPresets.Place(preset, display, _selection);
        SetSelection(rect, display);
        // Announces the preset's DIP size to screen readers through the toolbar view.
        Announcer.Say(_toolbarView, S.Area_A11y_Selected(preset.Width, preset.Height));
    }

    // MARK: Start

    private async Task StartAsync() {
        // Does nothing without a selection or below the minimum size; the 1-pixel slack absorbs
        // rounding from the scale conversion.
        if (_selection is not { } selection || _display is not { } display) return;
        var scale = display.DpiScale <= 0 ? 1 : display.DpiScale;
        if (selection.Width < MinimumSize.Width * scale - 1 || selection.Height < MinimumSize.Height * scale - 1) return;
        // H.264 video is 4:2:0: even dimensions only
        var evenRect = new Rectangle(selection.X, selection.Y, selection.Width & ~1, selection.Height & ~1);
        // Saved with the display's stable id, which Begin resolves through WithStableId to restore
        // the area next time.
        RecordingTargetPreference.Area = (evenRect, Displays.StableId(display));
        RecordingTargetPreference.Mode = Features.Recording.CaptureMode.Area;
        // Copied so the area is handed over after End has closed every overlay window.
        var onStart = _onStart;
        End();
        var area = new RecordingTarget.Area(display, evenRect);
        try {
            // Without a callback the area goes to RecordingStarter.StartAsync. Exceptions from
            // either are logged and not rethrown, because callers discard this task.
            await (onStart ?? (a => RecordingStarter.StartAsync(a))).Invoke(area);
        } catch (Exception e) {
            Logger.Error(e, "[AREA_SELECTOR] Start failed");
        }
    }

    // MARK: Toolbar placement & overlay rendering

    private void SetSelection(Rectangle rect, DisplayInfo display) {
        _selection = rect;
        _display = display;
        Redraw();
        PlaceToolbar();
    }

    private void Redraw() {
        foreach (var (_, canvas, display) in _overlays)
            canvas.Selection = _selection is { Width: >= 1, Height: >= 1 } s && ReferenceEquals(display, _display) ? s : null;
    }

    /// <summary>
    /// Pixel size in DIPs for the current display, rounded; 1920×1080 at scale 1.5 gives 1280×720.
    /// </summary>
    private (int W, int H) SizeDip(Rectangle r) {
        var scale = _display?.DpiScale is > 0 ? _display.DpiScale : 1.0;
        return ((int)Math.Round(r.Width / scale), (int)Math.Round(r.Height / scale));
    }

    internal string SizeLabel(Rectangle r) {
        var (width, height) = SizeDip(r);
        return SizeTexts.Of(width, height);
    }

    private void PlaceToolbar() {
        // The toolbar is hidden while there is no selection or while it is narrower than half the
        // minimum width in pixels.
        if (_selection is not { } r || _display is not { } display || r.Width < MinimumSize.Width / 2 * display.DpiScale) {
            _toolbar?.Hide();
            return;
        }
        // Built once per session, with its buttons wired to Apply, Cancel and StartAsync; later
        // calls only re-show it if hidden.
        if (_toolbar is null) {
            _toolbarView = new AreaToolbarView(Presets, Apply, Cancel, () => _ = StartAsync());
            _toolbar = new Gartetix.UI.DesignSystem.HudWindow { Title = "area-toolbar", HudContent = _toolbarView, IsMovableByBackground = false };
            AutomationProperties.SetName(_toolbar, S.Area_A11y_Selector);
            AutomationProperties.SetName(_toolbar, S.Area_SizePresets);
            _toolbar.Present();
        } else if (!_toolbar.IsVisible) _toolbar.Show();
        var (w, h) = SizeDip(r);
        var displayDip = SizeDip(display.Bounds);
        // Updated and laid out before reading the surface size, so the placement below uses the
        // new text widths.
        _toolbarView!.Update(w, h, displayDip.W, displayDip.H);
        _toolbar.UpdateLayout();
        var toolbarSurfacePixels = _toolbar.SurfaceBoundsPixels.Size;
        var scale = display.DpiScale <= 0 ? 1 : display.DpiScale;
        var working = display.WorkingArea;
        int px(double dip) => (int)Math.Round(dip * scale);
        // Below the selection, flipped above it when there is no room, left-aligned and kept on-screen
        var x = r.Left - px(1.5);
        var y = r.Bottom + px(14);
        if (y + toolbarSurfacePixels.Height > working.Bottom - px(8)) {
            y = r.Top - px(38) - toolbarSurfacePixels.Height;
            if (y < working.Top + px(8)) y = r.Bottom - px(14) - toolbarSurfacePixels.Height;
        }
        // Max keeps the clamp's upper limit from dropping below its lower one when the toolbar is
        // wider than the working area.
        x = Math.Clamp(x, working.Left + px(8), Math.Max(working.Left + px(8), working.Right - toolbarSurfacePixels.Width - px(8)));
        _toolbar.MoveSurfaceTo(x, y);
        // Raised after every move so the toolbar and the hint stay above the topmost overlays.
        SourceOverlayWindow.RaiseTopmost(_toolbar.Handle);
        if (_hint is not null) SourceOverlayWindow.RaiseTopmost(_hint.Handle);
    }

    /// <summary>
    /// The position is set in the callback passed to Present, once the surface size is known:
    /// top-right of the working area, 16 DIPs in from the right and 10 down.
    /// </summary>
    private void ShowHint(DisplayInfo? display) {
        if (display is null) return;
        var label = new TextBlock { Text = S.Area_Hint, FontSize = 12, Margin = new Thickness(10, 6, 10, 6) };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
        _hint = new Gartetix.UI.DesignSystem.HudWindow { Title = "area-hint", HudContent = label, IsMovableByBackground = false };
        _hint.Present(() => {
            var s = _hint.SurfaceBoundsPixels.Size;
            var scale = display.DpiScale <= 0 ? 1 : display.DpiScale;
            var working = display.WorkingArea;
            _hint.MoveSurfaceTo(working.Right - s.Width - (int)Math.Round(16 * scale), working.Top + (int)Math.Round(10 * scale));
        });
        _hint.IsHitTestVisible = false;
    }

    /// <summary>Full-screen per-display overlay that draws the scrim, the selection
    /// border, its handles and the size badge.</summary>
    private sealed class AreaCanvas : FrameworkElement {
        private readonly AreaSelector _owner;
        private readonly SourceOverlayWindow _window;
        private readonly DisplayInfo _display;
        private Rectangle? _selection;

        /// <summary>
        /// Focusable so keyboard focus and keys reach the canvas. Subscribing to theme changes on
        /// Loaded and removing the handler on Unloaded ties it to the overlay's lifetime.
        /// </summary>
        public AreaCanvas(AreaSelector owner, SourceOverlayWindow window, DisplayInfo display) {
            _owner = owner;
            _window = window;
            _display = display;
            Focusable = true;
            FocusVisualStyle = null;
            Loaded += (_, _) => ThemeManager.ThemeChanged += OnTheme;
            Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnTheme;
        }

        public Rectangle? Selection {
            get => _selection;
            set {
                // Redraw assigns every canvas on each change; the equality check skips repaints
                // where nothing changed.
                if (_selection == value) return;
                _selection = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Converts canvas-local positions to screen pixels, so the owner works in one coordinate
        /// space across all displays.
        /// </summary>
        private Point Screen(MouseEventArgs e) => _window.ToScreen(e.GetPosition(this));

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            // Capture keeps move and release events arriving while the pointer leaves the window.
            CaptureMouse(); Focus();
            _owner.MouseDown(Screen(e), _display, _window.Scale);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            var p = Screen(e);
            _owner.MouseMove(p);
            Cursor = _owner.CursorAt(p, _display, _window.Scale);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            ReleaseMouseCapture();
            _owner.MouseUp();
            e.Handled = true;
        }

        /// <summary>
        /// Reports no desired size; rendering relies on ActualWidth and ActualHeight from the
        /// window.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize) => default;

        private void OnTheme(GartetixTheme theme) {
            InvalidateVisual();
        }

        // Scrim & crisp border in token colours
        protected override void OnRender(DrawingContext dc) {
            var whole = new Rect(0, 0, ActualWidth, ActualHeight);

            // Brushes are looked up on each render, so a theme change takes effect once OnTheme
            // invalidates.
            var scrim = (Brush)FindResource("Gartetix.Brush.Hud.AreaScrim");
            if (_selection is not { } r) {
                dc.DrawRectangle(scrim, null, whole);
                return;
            }
            var accent = (Brush)FindResource("Gartetix.Brush.Hud.Primary");
            // Scrim around the selection, with the selection cut out
            var toLocal = _window.ToLocal(r);
            {
                // Exclude cuts the selection out of the full-canvas rectangle, leaving the
                // selected area undimmed.
                var scrimGeometry = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(whole), new RectangleGeometry(toLocal));
                dc.DrawGeometry(scrim, null, scrimGeometry);
                // Inflating by half the 1.5 pen width puts the whole stroke outside the selection,
                // so the border does not cover selected pixels.
                var border = toLocal; border.Inflate(0.75, 0.75);
                var borderPen = new Pen(accent, 1.5);
                dc.DrawRectangle(null, borderPen, border);
            }
            // Handles: small rounded squares
            var handleFill = Brushes.White;
            var handleRing = new Pen(accent, 1.5);
            foreach (var hp in HandlePoints(r)) {
                var local = _window.ToLocal(new Rectangle(hp, Size.Empty)).TopLeft;
                // Offset −4.5 + 0.75 = −3.75 with size 7.5 centres each handle square on its
                // handle point.
                dc.DrawRoundedRectangle(handleFill, handleRing, new Rect(local.X - 4.5 + 0.75, local.Y - 4.5 + 0.75, 7.5, 7.5), 2, 2);
            }
            // The size badge above the top-left selection corner
            var label = _owner.SizeLabel(r);
            if (label is not null) {
                var text = new FormattedText(label, Gartetix.Localization.Loc.Culture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                    12, Brushes.White,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The badge is 22 high, 8 above the selection's top-left corner, with 8 of padding
                // either side of the text; if it would leave the canvas top, it moves 8 below the
                // selection's top edge.
                var badge = new Rect(toLocal.Left - 1.5, toLocal.Top - 8 - 22, Math.Ceiling(text.Width) + 16, 22);
                if (badge.Top < 0) badge.Y = toLocal.Top + 8;
                dc.DrawRoundedRectangle(accent, null, badge, 6, 6);
                dc.DrawText(text, new System.Windows.Point(badge.Left + 8, badge.Top + (22 - text.Height) / 2));
            }
        }
    }

    /// <summary>
    /// None between presses; the other values choose MouseMove's branch and are set in MouseDown.
    /// </summary>
    private enum Drag {
        None,
        Drawing,
        Moving,
        Resizing
    }
}
