/*
 * Runs a recording countdown HUD through three phases (counting, preparing and failed) and draws
 * the draining ring that goes with it. Each Show method sets Phase, sizes the shared _root panel,
 * clears it and refills it with controls that were built once in the constructor, so no phase
 * rebuilds its controls. Buttons and keys don't act on their own: they raise events for the
 * caller, and OnKey picks the event according to Phase. The caller lays out with ShowCounting,
 * starts the drain with StartRing and pushes new counts through SetRemaining. CountdownRing
 * repaints from its Progress property, which StartRing animates from 1 to 0.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Gartetix.Themes;
using Gartetix.UI.DesignSystem;
using Gartetix.Localization;

namespace Gartetix.Views.Recording;

/// <summary>
/// The recording countdown HUD. It shows a ring that drains clockwise from
/// 12 o'clock with the remaining seconds over a caption, and Cancel beside
/// "Record now". It also has a preparing phase with a spinner and a failed
/// phase with "Copy details" and "Try again".
/// </summary>
public sealed class CountdownWindow : HudWindow
{
    /// <summary>
    /// The 112 size matches _ringHost and CountdownRing.MeasureOverride, so the ring fills its host
    /// exactly.
    /// </summary>
    private readonly CountdownRing _ring = new() { Width = 112, Height = 112 };
    /// <summary>
    /// The initial "3" is overwritten by SetRemaining as soon as ShowCounting runs.
    /// </summary>
    private readonly TextBlock _digit = HudParts.Text("3", "Gartetix.Hud.Text.Timer");
    private readonly Spinner _spinner = new() { Size = 40, Thickness = 3.5, TrackOpacity = 0.2, StopsWhenMotionReduced = true, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// _title and _caption are shared by the counting and preparing phases through AddTitle.
    /// </summary>
    private readonly TextBlock _title = HudParts.Text(null, "Gartetix.Hud.Text.Title", null, 14);
    private readonly TextBlock _caption = HudParts.Text(null, "Gartetix.Hud.Text.Caption");
    private readonly Grid _ringHost = new() { Width = 112, Height = 112, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Grid _countingButtons = new();
    /// <summary>
    /// The preparing phase needs its own Cancel button because _cancel already has _countingButtons
    /// as its parent, and a WPF element can have only one parent.
    /// </summary>
    private readonly Button _cancelWide;
    private readonly Button _cancel;
    private readonly Button _startNow;
    /// <summary>
    /// The whole failed layout is assembled once in the constructor and added to _root as a single
    /// child by ShowFailed.
    /// </summary>
    private readonly StackPanel _failed = new();
    private readonly TextBlock _failedBody = HudParts.Text(null, "Gartetix.Hud.Text.Caption", "Gartetix.Brush.Hud.Fg2");
    private readonly Grid _failedButtons = new();
    private readonly Button _tryAgain;
    /// <summary>
    /// _root becomes HudContent, and each phase swaps out all of its children.
    /// </summary>
    private readonly StackPanel _root = new();

    public CountdownWindow()
    {
        Title = "Recording Countdown";
        AutomationProperties.SetName(this, S.Settings_Recording_Countdown);
        SurfaceCornerRadius = 16;
        KeepEdge = HudEdge.Center;
        CanActivate = true;
        IsMovableByBackground = false;
        _digit.FontSize = 52;
        _digit.LineHeight = 62;
        _digit.HorizontalAlignment = HorizontalAlignment.Center;
        _digit.VerticalAlignment = VerticalAlignment.Center;
        _digit.Margin = new Thickness(0, 0, 0, 2);
        // The ring is added before the digit so that the digit, sharing the same grid cell,
        // renders on top of it.
        _ringHost.Children.Add(_ring);
        _ringHost.Children.Add(_digit);
        _title.TextAlignment = TextAlignment.Center;
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        _caption.TextAlignment = TextAlignment.Center;
        _caption.HorizontalAlignment = HorizontalAlignment.Center;
        _caption.Margin = new Thickness(0, 2, 0, 0);
        // The preparing spinner uses the HUD's foreground brush.
        _spinner.SetResourceReference(Spinner.ForegroundProperty, "Gartetix.Brush.Hud.Fg");

        // The click only raises CancelRequested, and closing the window is left to whoever handles
        // that event.
        _cancel = HudParts.Button("Gartetix.Hud.Button.Outline",
            HudParts.WithKey(S.Common_Cancel, "Esc", false),
            () => CancelRequested?.Invoke(), 32, 6, 8, 13);
        AutomationProperties.SetName(_cancel, S.Common_Cancel);
        _startNow = HudParts.Button("Gartetix.Hud.Button.Primary",
            HudParts.WithKey(S.Countdown_StartNow, "Enter", true),
            () => StartNowRequested?.Invoke(), 32, 6, 8, 13);
        AutomationProperties.SetName(_startNow, S.Countdown_StartNow);
        // Two star columns around a fixed 8-pixel gap give the buttons equal widths, and FitWidth
        // relies on that same 8-pixel gap.
        _countingButtons.ColumnDefinitions.Add(new ColumnDefinition());
        _countingButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _countingButtons.ColumnDefinitions.Add(new ColumnDefinition());
        _countingButtons.Children.Add(_cancel);
        Grid.SetColumn(_startNow, 2);
        _countingButtons.Children.Add(_startNow);

        _cancelWide = HudParts.Button("Gartetix.Hud.Button.Outline",
            HudParts.WithKey(S.Common_Cancel, "Esc", false),
            () => CancelRequested?.Invoke(), 32, 12, 8, 13);
        AutomationProperties.SetName(_cancelWide, S.Common_Cancel);

        var failedContent = new Grid();
        failedContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        failedContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var failedIcon = HudParts.Glyph(DsIcon.AlertCircle, 18,
            "Gartetix.Brush.Hud.Danger", 2);
        failedIcon.VerticalAlignment = VerticalAlignment.Top;
        failedIcon.Margin = new Thickness(0, 1, 10, 0);
        failedContent.Children.Add(failedIcon);
        var failedText = new StackPanel();
        failedText.Children.Add(HudParts.Text(S.Countdown_Failed_Title, "Gartetix.Hud.Text.Title"));
        _failedBody.Margin = new Thickness(0, 2, 0, 0);
        failedText.Children.Add(_failedBody);
        Grid.SetColumn(failedText, 1);
        failedContent.Children.Add(failedText);
        Border failedNote = HudParts.NoteBox(BarIssueKind.Error, failedContent,
            new Thickness(12), 10);
        // Assertive lets a screen reader announce the failure as soon as the note appears.
        AutomationProperties.SetLiveSetting(failedNote, AutomationLiveSetting.Assertive);
        _failed.Children.Add(failedNote);
        // Copy details has no key binding, because OnKey maps Enter only to Try again in this
        // phase.
        var copy = HudParts.Button("Gartetix.Hud.Button.Outline", S.Common_CopyDetails,
            () => CopyDetailsRequested?.Invoke(), 32, 12, 8, 13);
        _tryAgain = HudParts.Button("Gartetix.Hud.Button.Primary",
            HudParts.WithKey(S.Common_TryAgain, "Enter", true),
            () => TryAgainRequested?.Invoke(), 32, 12, 8, 13);
        AutomationProperties.SetName(_tryAgain, S.Common_TryAgain);
        _failedButtons.Margin = new Thickness(0, 12, 0, 0);
        _failedButtons.ColumnDefinitions.Add(new ColumnDefinition());
        _failedButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _failedButtons.ColumnDefinitions.Add(new ColumnDefinition());
        _failedButtons.Children.Add(copy);
        Grid.SetColumn(_tryAgain, 2);
        _failedButtons.Children.Add(_tryAgain);
        _failed.Children.Add(_failedButtons);

        _root.Margin = new Thickness(20, 22, 20, 18);
        HudContent = _root;
        // PreviewKeyDown tunnels, so the window sees Esc and Enter before the focused button does.
        PreviewKeyDown += OnKey;
    }

    public event Action? CancelRequested;
    public event Action? StartNowRequested;
    public event Action? TryAgainRequested;
    public event Action? CopyDetailsRequested;
    /// <summary>Escape in the failed phase.</summary>
    public event Action? BackRequested;

    /// <summary>
    /// Only the Show methods set this, and OnKey and TakeKeyboard branch on it.
    /// </summary>
    public CountdownPhase Phase { get; private set; }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Escape cancels (or backs out of the failed phase); Enter records
        // now while counting and tries again after a failure.
        if (e.Key == Key.Escape)
        {
            // Marking the key handled stops the focused button from also reacting to it, so Enter
            // while Cancel has focus still records now.
            e.Handled = true;
            // In both the counting and preparing phases, Escape raises CancelRequested.
            if (Phase == CountdownPhase.Failed) BackRequested?.Invoke(); else CancelRequested?.Invoke();
        }
        else if (e.Key == Key.Enter)
        {
            // Enter is swallowed even while preparing, where it raises nothing, so it can't press
            // the focused wide Cancel button.
            e.Handled = true;
            if (Phase == CountdownPhase.Counting) StartNowRequested?.Invoke();
            else if (Phase == CountdownPhase.Failed) TryAgainRequested?.Invoke();
        }
    }

    public void ShowCounting(int remaining, int total, string? caption)
    {
        Phase = CountdownPhase.Counting;
        // The width is computed before the clear. With the 220 minimum and a widest button of
        // 110.3, the width becomes ceil(228.6) = 229.
        _root.Width = FitWidth(220, _countingButtons);
        // Clearing first is required: re-adding an element that is still a child of _root would
        // throw.
        _root.Children.Clear();
        _ringHost.Margin = new Thickness(0, 0, 0, 12);
        // With reduced motion the ring is collapsed and only the digit shows.
        _ring.Visibility = ThemeManager.ReduceMotion ? Visibility.Collapsed : Visibility.Visible;
        _root.Children.Add(_ringHost);
        AddTitle(caption);
        _countingButtons.Margin = new Thickness(0, 12, 0, 0);
        _root.Children.Add(_countingButtons);
        SetRemaining(remaining);
        // Both arguments are the total, and SetRemaining doesn't update this name later.
        AutomationProperties.SetName(this, S.Countdown_SpokenSeconds(total, total));
    }

    /// <summary>Drains the ring over the given number of seconds.</summary>
    public void StartRing(int seconds)
    {
        // Passing null removes any running animation, so Progress falls back to its base value.
        // With seconds = 3, Progress goes from 1 to 0 over three seconds.
        _ring.BeginAnimation(CountdownRing.ProgressProperty,
            ThemeManager.ReduceMotion || seconds <= 0 ? null
                : new DoubleAnimation(1, 0, TimeSpan.FromSeconds(seconds)));
        // Under reduced motion the ring is held full, although ShowCounting collapses it in that
        // case anyway.
        if (ThemeManager.ReduceMotion) _ring.Progress = 1;
    }

    public void SetRemaining(int remaining)
    {
        // The digit is formatted with the localization culture, not with the thread culture.
        _digit.Text = remaining.ToString(Loc.Culture);
        _title.Text = S.Countdown_Title(remaining);
        // The fade restarts from 0.2 on every call, but only while the window is shown and motion
        // is allowed.
        if (!ThemeManager.ReduceMotion && IsVisible)
            _digit.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.2, 1,
                    TimeSpan.FromMilliseconds(150)));
    }

    public void ShowPreparing(string? caption, bool slow)
    {
        Phase = CountdownPhase.Preparing;
        // This stops the drain so the ring doesn't keep animating while it is out of the tree.
        _ring.BeginAnimation(CountdownRing.ProgressProperty, null);
        // The width is fixed here with no FitWidth, because this phase has a single button rather
        // than a pair.
        _root.Width = 220;
        _root.Children.Clear();
        _spinner.Margin = new Thickness(0, 0, 0, 12);
        _root.Children.Add(_spinner);
        // AddTitle doesn't set the title text, so it must be set before the call. When slow is
        // true, the slow message replaces the caller's caption.
        _title.Text = S.Countdown_Starting;
        AddTitle(slow ? S.Countdown_Slow : caption);
        _cancelWide.Margin = new Thickness(0, 12, 0, 0);
        _root.Children.Add(_cancelWide);
        AutomationProperties.SetName(this, S.Countdown_Starting);
    }

    public void ShowFailed(string message)
    {
        Phase = CountdownPhase.Failed;
        // This works like the counting phase but with a 260 minimum, measured against Copy details
        // and Try again.
        _root.Width = FitWidth(260, _failedButtons);
        _root.Children.Clear();
        _failedBody.Text = S.Countdown_Failed_Message(message);
        _root.Children.Add(_failed);
        AutomationProperties.SetName(this, S.Countdown_Failed_Title);
    }

    /// <summary>
    /// Returns the given width, or more if two equal-width buttons with the
    /// gap between them need more room.
    /// </summary>
    private static double FitWidth(double width, Grid twoButtons)
    {
        // The flow direction is set before measuring so that the buttons are measured and ordered
        // in the locale's direction.
        twoButtons.FlowDirection = Loc.FlowDirection;
        double widest = 0;
        foreach (UIElement button in twoButtons.Children)
        {
            // An infinite size makes DesiredSize report each button's natural width.
            button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            widest = Math.Max(widest, button.DesiredSize.Width);
        }
        // The widest button is doubled because both columns get equal width. Buttons of 90 and 120
        // give ceil(248) = 248, above a 220 minimum.
        return Math.Max(width, Math.Ceiling(widest * 2 + 8));
    }

    /// <summary>
    /// Adds the title line, then the caption, which is hidden when empty.
    /// </summary>
    private void AddTitle(string? caption)
    {
        _root.Children.Add(_title);
        // A null caption becomes empty, yet it is still added, so the children always end with the
        // title followed by the caption.
        _caption.Text = caption ?? string.Empty;
        _caption.Visibility = string.IsNullOrEmpty(caption) ? Visibility.Collapsed : Visibility.Visible;
        _root.Children.Add(_caption);
    }

    public void TakeKeyboard()
    {
        // The window is activated first so that keyboard focus can move into it. In any phase
        // other than counting or failed, focus goes to the wide Cancel button.
        Activate();
        (Phase == CountdownPhase.Counting ? _startNow :
         Phase == CountdownPhase.Failed ? _tryAgain : _cancelWide).Focus();
    }

    public Task FadeOutAsync()
    {
        // There is no fade: the window closes at once and the returned task is already complete.
        CloseImmediately();
        return Task.CompletedTask;
    }

    public void CloseImmediately()
    {
        // Calls from other threads are marshalled to the UI thread and wait for the close there.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(CloseImmediately); return; }
        // Any InvalidOperationException raised by Close is swallowed, so callers don't need to
        // check the window's state first.
        try { Close(); }
        catch (InvalidOperationException) { }
    }
}

/// <summary>
/// A hairline track circle with an arc over it that shows the remaining
/// share, drawn clockwise from 12 o'clock.
/// </summary>
internal sealed class CountdownRing : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes each animated value trigger OnRender, and the default of 1.0 draws a
    /// full ring.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(CountdownRing),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The Gray and Red defaults are replaced by resource references in the constructor.
    /// </summary>
    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(CountdownRing),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ArcBrushProperty =
        DependencyProperty.Register(nameof(ArcBrush), typeof(Brush), typeof(CountdownRing),
            new FrameworkPropertyMetadata(Brushes.Red, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Remaining share (1 = full), drawn from 12 o'clock clockwise.</summary>
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public Brush ArcBrush { get => (Brush)GetValue(ArcBrushProperty); set => SetValue(ArcBrushProperty, value); }

    public CountdownRing()
    {
        SetResourceReference(TrackBrushProperty, "Gartetix.Brush.Hud.Hair");
        SetResourceReference(ArcBrushProperty, "Gartetix.Brush.Hud.Rec");
        // The arc runs clockwise from 12 o'clock regardless of the UI's
        // flow direction.
        FlowDirection = FlowDirection.LeftToRight;
    }

    /// <summary>
    /// The ring always asks for 112 by 112, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(112, 112);

    protected override void OnRender(DrawingContext dc)
    {
        // Six pixels are taken from each side for the 6-pixel stroke. At 112 the radius is (112 -
        // 12) / 2 = 50, so the stroke reaches 53 from the centre, inside the 56 half-width.
        double radius = (Math.Min(ActualWidth, ActualHeight) - 6 - 6) / 2;
        Point center = new(ActualWidth / 2, ActualHeight / 2);
        Brush track = TrackBrush, arc = ArcBrush;
        dc.DrawEllipse(null, new Pen(track, 6), center, radius, radius);
        double p = Math.Clamp(Progress, 0, 1);
        // A near-empty share draws only the track, which avoids a degenerate zero-length arc.
        if (p <= 1e-4) return;
        var pen = new Pen(arc, 6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A near-full share is drawn as an ellipse, because an ArcTo whose end equals its start
        // draws nothing.
        if (p >= 1 - 1e-4) { dc.DrawEllipse(null, pen, center, radius, radius); return; }
        double angle = p * 2 * Math.PI;
        // Sine gives x and negative cosine gives y because screen y grows downward, so angle 0 is
        // at 12 o'clock. For p = 0.25 the angle is π/2, which puts the end at (center.X + r,
        // center.Y), or 3 o'clock.
        var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        var geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            // The figure is neither filled nor closed, so only the open arc is stroked.
            ctx.BeginFigure(new Point(center.X, center.Y - radius), false, false);
            // isLargeArc is set past the halfway point: p = 0.75 must sweep 270 degrees rather
            // than the short 90-degree way round.
            ctx.ArcTo(end, new Size(radius, radius), 0, p > 0.5, SweepDirection.Clockwise, true, false);
        }
        dc.DrawGeometry(null, pen, geometry);
    }
}
