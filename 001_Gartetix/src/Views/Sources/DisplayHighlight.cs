using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Services.WindowManagement;
using Gartetix.Themes;
using Gartetix.UI.DesignSystem;

namespace Gartetix.Views.Sources;

/// <summary>
/// Preview of a display while the picker is open: a click-through outline
/// around it and a name/size label, plus a timed highlight when one is chosen.
/// </summary>
public sealed class DisplayHighlight
{
    /// <summary>
    /// One shared instance means a single outline and label at a time; showing another display
    /// replaces them.
    /// </summary>
    public static DisplayHighlight Shared { get; } = new();

    private SourceOverlayWindow? _outline;
    private HudWindow? _label;
    private DisplayInfo? _display;
    private DispatcherTimer? _flash;

    private DisplayHighlight()
    {
    }

    public bool IsShowing => _outline is not null;

    /// <summary>Outline + label on <paramref name="display"/>; no-op if already showing it.</summary>
    public void Show(DisplayInfo display)
    {
        // Hovering or focusing the same monitor again would otherwise close and reopen both
        // windows and flicker.
        if (_display is not null &&
            Displays.StableId(_display) == Displays.StableId(display) &&
            _outline is not null)
        {
            return;
        }
        Clear();
        _display = display;

        // The outline is click-through, so the pointer still reaches the menu and windows below
        // it.
        _outline = new SourceOverlayWindow(display.Handle, display.Bounds, true)
        {
            Content = new OutlineCanvas()
        };
        _outline.Show();

        TextBlock text = new()
        {
            FontSize = 13,
            Margin = new Thickness(12, 8, 12, 8)
        };
        text.Inlines.Add(new System.Windows.Documents.Run(Displays.Name(display)) { FontWeight = FontWeights.SemiBold });
        System.Windows.Documents.Run nums = new("  " + SizeTexts.Of(display.Bounds.Width, display.Bounds.Height));
        nums.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
        text.Inlines.Add(nums);

        _label = new HudWindow
        {
            Title = "display-label",
            HudContent = text,
            IsMovableByBackground = false
        };
        // The label sits at the top centre of the same monitor, 24 units below the edge.
        _label.Present(() => _label.PlaceOnMonitor(display.Handle, HudAnchor.TopCenter, 24), 0);
    }

    /// <summary>Shows the highlight and clears it after a short delay, for a point-and-shoot pick.</summary>
    public void Flash(DisplayInfo display)
    {
        Show(display);
        // A new flash restarts the 1200 ms countdown, so two quick picks never let an earlier
        // timer clear the later highlight.
        _flash?.Stop();
        _flash = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _flash.Tick += (_, _) =>
        {
            _flash?.Stop();
            _flash = null;
            // This Clear runs only after _flash is set to null, so ClearUnlessFlashing behaves
            // normally afterwards.
            Clear();
        };
        _flash.Start();
    }

    /// <summary>Leaves a pending flash alone: it closes itself (so the pick gets
    /// its feedback).</summary>
    internal void ClearUnlessFlashing()
    {
        // While a flash is pending, closing the menu must not remove the highlight, so the timer
        // clears it instead.
        if (_flash is null)
        {
            Clear();
        }
    }

    public void Clear()
    {
        _outline?.Close();
        _outline = null;
        _label?.Close();
        _label = null;
        _display = null;
    }

    /// <summary>3px Primary rectangle drawn inside the monitor's bounds.</summary>
    private sealed class OutlineCanvas : FrameworkElement
    {
        public OutlineCanvas()
        {
            IsHitTestVisible = false;
            // Subscribing only while loaded keeps the static ThemeChanged event from holding the
            // canvas after its window closes.
            Loaded += (_, _) => ThemeManager.ThemeChanged += OnTheme;
            Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnTheme;
        }

        private void OnTheme(GartetixTheme _) => InvalidateVisual();

        protected override void OnRender(DrawingContext dc)
        {
            // The 3-unit pen is centred on the rectangle, so a 1.5 inset keeps the whole stroke
            // inside; for example 1920 wide gives a rectangle of 1917 from 1.5.
            Rect r = new(1.5, 1.5, Math.Max(0, ActualWidth - 3), Math.Max(0, ActualHeight - 3));
            dc.DrawRectangle(null, new Pen((Brush)FindResource("Gartetix.Brush.Hud.Primary"), 3), r);
        }
    }
}
