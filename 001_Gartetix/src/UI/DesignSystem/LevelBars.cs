using System.Windows;
using System.Windows.Media;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// A small input-level meter: a row of thin bars of the given heights, each drawn in the inactive
/// brush and, while active, filled in the active brush to the share <see cref="Level"/> gives.
/// </summary>
public class LevelBars : FrameworkElement
{
    private const double BarWidth = 3, Gap = 2;
    private IReadOnlyList<double> _barHeights = [];

    /// <summary>The full height of each bar, left to right.</summary>
    public IReadOnlyList<double> BarHeights
    {
        get => _barHeights;
        set { _barHeights = value; InvalidateMeasure(); InvalidateVisual(); }
    }

    /// <summary>From 0 (silent) to 1 (full).</summary>
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(double), typeof(LevelBars),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Level
    {
        get => (double)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    /// <summary>When false (paused or saving) only the inactive bars are drawn.</summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(LevelBars),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public static readonly DependencyProperty ActiveBrushProperty =
        DependencyProperty.Register(nameof(ActiveBrush), typeof(Brush), typeof(LevelBars),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? ActiveBrush
    {
        get => (Brush?)GetValue(ActiveBrushProperty);
        set => SetValue(ActiveBrushProperty, value);
    }

    public static readonly DependencyProperty InactiveBrushProperty =
        DependencyProperty.Register(nameof(InactiveBrush), typeof(Brush), typeof(LevelBars),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? InactiveBrush
    {
        get => (Brush?)GetValue(InactiveBrushProperty);
        set => SetValue(InactiveBrushProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var n = _barHeights.Count;
        return n == 0 ? new Size() : new Size(n * BarWidth + (n - 1) * Gap, _barHeights.Max());
    }

    protected override void OnRender(DrawingContext dc)
    {
        var level = Math.Clamp(Level, 0, 1);
        for (int i = 0; i < _barHeights.Count; i++)
        {
            var h = _barHeights[i];
            var x = i * (BarWidth + Gap);
            var y = (ActualHeight - h) / 2;
            dc.DrawRoundedRectangle(InactiveBrush, null, new Rect(x, y, BarWidth, h), BarWidth / 2, BarWidth / 2);
            if (!IsActive || level <= 0) continue;
            // The lit part grows from the bar's middle, so the row keeps its shape as it fills.
            var lit = Math.Max(BarWidth, h * level);
            dc.DrawRoundedRectangle(ActiveBrush, null, new Rect(x, (ActualHeight - lit) / 2, BarWidth, lit), BarWidth / 2, BarWidth / 2);
        }
    }
}
