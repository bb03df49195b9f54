/*
 * Builds the floating recording bar in WPF code and keeps it in step with a RecordingBarModel. The
 * constructor assembles every element once, subscribes to the model's Changed, TimeChanged and
 * LevelChanged events, and then runs Update so the first layout already matches the model. Update
 * recomputes visibility, enabled state, labels and the Stop content, rebuilds the stacked note
 * rows and ends with UpdateTime. UpdateTime touches only the clock texts and accessible names, so
 * it is cheap enough to run on every tick. Button clicks call straight back into model methods,
 * and the private BarStack panel sizes the whole bar from the button row outward.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Gartetix.Core.Models.Shortcuts;
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Grid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using StackPanel = System.Windows.Controls.StackPanel;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace Gartetix.Views.Recording;

/// The recording bar: a REC readout with level bars, Pause/Restart, a wide red Stop, Delete,
/// then speaker notes, the camera preview toggle (only while the camera is on) and a drag grip.
/// A lost microphone shows "No microphone" instead of the level bars; while paused the readout
/// shows "Paused" with the time. Issue and limit rows stack above the controls, and an
/// interruption swaps the controls for a frozen paused row. Timer ticks only update the texts.
internal sealed class RecordingBarView : System.Windows.Controls.ContentControl
{
    /// <summary>
    /// Marker that InterruptionRow puts on a note box's Tag; BarStack.MinWidthOf looks for exactly
    /// this string to find cards that must not be squeezed.
    /// </summary>
    const string FixedWidthTag = "fixed-width";

    readonly RecordingBarModel _model;
    /// <summary>
    /// Root content: its first child is the rows panel and its last the button row, and BarStack's
    /// measuring depends on that order.
    /// </summary>
    readonly BarStack _stack = new();
    readonly StackPanel _rows = new();
    /// <summary>
    /// Shares its height and margins with _interrupted, so swapping one for the other in the same
    /// cell does not shift the bar.
    /// </summary>
    readonly Grid _controls = new() { Height = 50, Margin = new Thickness(16, 0, 6, 0) };
    /// <summary>
    /// _live and _pausedStatus share this grid's single cell; Update switches them with Hidden
    /// rather than Collapsed, so the cell keeps the size of the larger one and the bar does not
    /// jump when pausing.
    /// </summary>
    readonly Grid _status = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _live = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    readonly FrameworkElement _liveDot = HudParts.LiveDot();
    readonly TextBlock _time = HudParts.Text("0:00", "Gartetix.Hud.Text.Timer");
    readonly TextBlock _noMic = HudParts.Text(S.Bar_NoMic, "Gartetix.Hud.Text.Caption");
    /// <summary>
    /// Four fixed bar heights that LevelBars draws; the live level itself arrives later through the
    /// LevelChanged handler.
    /// </summary>
    readonly LevelBars _level = new() { BarHeights = [5, 10, 7, 4], Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _pausedStatus;
    readonly TextBlock _pausedText;
    readonly ButtonBase _pause, _restart, _stop, _delete, _notes, _camera;
    readonly Grid _interrupted = new() { Height = 50, Margin = new Thickness(16, 0, 6, 0) };
    readonly TextBlock _interruptedText;
    readonly Button _interruptedStop;
    /// <summary>
    /// Points at the kept-time text inside the current interruption card so UpdateTime can refresh
    /// it; it is null whenever no card is shown.
    /// </summary>
    TextBlock? _interruptionBody;

    public RecordingBarView(RecordingBarModel model)
    {
        _model = model;
        AutomationProperties.SetName(this, S.Bar_A11y_Group);
        // The bar is mouse only: the sticky widget keeps focus on the captured app.
        Focusable = false;
        _liveDot.Margin = new Thickness(0, 0, 8, 0);
        _time.MinWidth = 44;
        _noMic.Margin = new Thickness(4, 0, 8, 0);
        _noMic.VerticalAlignment = VerticalAlignment.Center;
        _noMic.TextWrapping = TextWrapping.Wrap;
        _level.SetResourceReference(LevelBars.ActiveBrushProperty, "Gartetix.Brush.Hud.Ok");
        _level.SetResourceReference(LevelBars.InactiveBrushProperty, "Gartetix.Brush.Hud.Hair");
        _live.Children.Add(_liveDot);
        _live.Children.Add(_time);
        _live.Children.Add(_noMic);
        _live.Children.Add(_level);
        (_pausedStatus, _pausedText) = PausedStatus();
        _status.Children.Add(_live);
        _status.Children.Add(_pausedStatus);
        // Live announcements are switched off because UpdateTime rewrites this name on every tick
        // and would otherwise flood screen readers.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Off);

        // Each button only forwards to the model; state changes return through Changed and Update,
        // not through the handlers here.
        _pause = HudParts.IconButton(DsIcon.Pause, S.Bar_Pause, () => _model.OnPauseResume());
        _restart = HudParts.IconButton(DsIcon.Restart, S.Bar_Restart, () => _model.OnAskRestart());
        _stop = StopButton(() => _model.OnStop());
        // Created with toggle: true so that Update can cast it to ToggleButton; the cast in Update
        // throws if the flag is removed.
        _delete = HudParts.IconButton(DsIcon.Trash, S.Bar_Delete, () => _model.OnAskDelete(), toggle: true);
        // Also a toggle for the same reason; the shortcut-aware tooltip is built once here, unlike
        // the pause tooltip that Update rebuilds.
        _notes = HudParts.IconButton(DsIcon.Notes, S.Common_Notes, () => _model.OnNotes(), toggle: true,
            tooltip: HudParts.WithShortcut(S.Common_Notes, ShortcutAction.ToggleSpeakerNotes));
        // Starts with the hide label; Update replaces name and tooltip at once from
        // IsCameraPreviewVisible.
        _camera = HudParts.IconButton(DsIcon.Camera, S.Bar_CameraHide, () => _model.OnToggleCameraPreview(), toggle: true);

        // The grip has no handler here; its transparent background makes its whole 20 by 50 area
        // hit-testable rather than just the glyph's pixels.
        var grip = new Border
        {
            Width = 20,
            Height = 50,
            Background = Brushes.Transparent,
            ToolTip = S.Bar_DragHandle,
            Child = HudParts.Glyph(DsIcon.Grip, 18, "Gartetix.Brush.Hud.Faint", 0),
        };
        AutomationProperties.SetName(grip, S.Bar_DragHandle);

        var leading = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        leading.Children.Add(_status);
        leading.Children.Add(HudParts.VDivider());
        // Spacing sits on the icon buttons only; the dividers, Stop and the grip keep their own.
        leading.Children.Add(Spaced(_pause));
        leading.Children.Add(Spaced(_restart));
        leading.Children.Add(_stop);
        leading.Children.Add(HudParts.VDivider());
        leading.Children.Add(Spaced(_delete));
        leading.Children.Add(HudParts.VDivider());
        leading.Children.Add(Spaced(_notes));
        leading.Children.Add(Spaced(_camera));
        leading.Children.Add(grip);
        _controls.Children.Add(leading);

        (var pausedControls, _interruptedText) = PausedStatus();
        // The frozen row's Stop does nothing and stays disabled; it only keeps the layout looking
        // like the live bar.
        _interruptedStop = StopButton(() => { });
        _interruptedStop.IsEnabled = false;
        _interrupted.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column pushes the disabled Stop to the right edge, and its 16 minimum keeps a
        // gap between the paused text and Stop when space is tight.
        _interrupted.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 16 });
        _interrupted.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pausedControls.VerticalAlignment = VerticalAlignment.Center;
        _interrupted.Children.Add(pausedControls);
        Grid.SetColumn(_interruptedStop, 2);
        _interrupted.Children.Add(_interruptedStop);

        _stack.Children.Add(_rows);
        // _controls and _interrupted overlap in this grid's one cell; Update collapses whichever
        // is not in use, so only one is ever laid out.
        var buttonRow = new Grid();
        buttonRow.Children.Add(_controls);
        buttonRow.Children.Add(_interrupted);
        _stack.Children.Add(buttonRow);
        Content = _stack;

        // Subscriptions are made after every field is assigned, because Update and UpdateTime read
        // all of them.
        _model.Changed += Update;
        _model.TimeChanged += UpdateTime;
        // Level changes skip Update entirely and only set the bar level, which keeps frequent
        // meter updates cheap.
        _model.LevelChanged += () => _level.Level = _model.MicLevel;
        // Runs once now so the initial visibility, labels and rows reflect the model before the
        // first event arrives.
        Update();
    }

    /// <summary>
    /// Overwrites any margin the element had and returns the same element so it can be added
    /// inline.
    /// </summary>
    static FrameworkElement Spaced(FrameworkElement e)
    {
        e.Margin = new Thickness(1, 0, 1, 0);
        return e;
    }

    /// <summary>
    /// Returns the panel and its text separately so the caller can place the panel and keep the
    /// text to update; the "0:00" text is replaced by the first UpdateTime.
    /// </summary>
    static (StackPanel Panel, TextBlock Text) PausedStatus()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        var icon = HudParts.PauseGlyph("Gartetix.Brush.Hud.Warn", 12);
        icon.Margin = new Thickness(0, 0, 8, 0);
        var text = HudParts.Text(S.Bar_Paused("0:00"), "Gartetix.Hud.Text.Timer", "Gartetix.Brush.Hud.Warn");
        panel.Children.Add(icon);
        panel.Children.Add(text);
        return (panel, text);
    }

    /// The wide red Stop: a white square + 'Stop', swapped for a spinner + 'Saving…' while saving.
    Button StopButton(Action onClick)
    {
        // The numbers are sizing values passed straight to HudParts.Button; RowButton uses a
        // smaller set for the row actions.
        var button = HudParts.Button("Gartetix.Hud.Button.Primary", StopContent(false), onClick, 34, 14, 8, 13);
        button.Margin = new Thickness(4, 0, 4, 0);
        AutomationProperties.SetName(button, S.Bar_Stop);
        // Stop completes the recording, so its tooltip names that shortcut.
        button.ToolTip = HudParts.WithShortcut(S.Bar_StopAndUpload, ShortcutAction.CompleteRecording);
        return button;
    }

    /// <summary>
    /// Builds fresh content on each call; Update assigns a new instance on every Changed event, so
    /// none is shared between buttons.
    /// </summary>
    static FrameworkElement StopContent(bool saving)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (saving)
        {
            var spinner = new Spinner
            {
                Size = 14,
                Thickness = 2,
                TrackOpacity = 0.35,
                StopsWhenMotionReduced = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            spinner.SetResourceReference(Spinner.ForegroundProperty, "Gartetix.Brush.Hud.OnPrimary");
            panel.Children.Add(spinner);
            panel.Children.Add(new TextBlock { Text = S.Bar_Saving, VerticalAlignment = VerticalAlignment.Center });
        }
        else
        {
            var square = new Rectangle
            {
                Width = 10,
                Height = 10,
                RadiusX = 2,
                RadiusY = 2,
                Margin = new Thickness(1, 1, 7, 1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            square.SetResourceReference(Shape.FillProperty, "Gartetix.Brush.Hud.OnPrimary");
            panel.Children.Add(square);
            panel.Children.Add(new TextBlock { Text = S.Bar_Stop, VerticalAlignment = VerticalAlignment.Center });
        }
        return panel;
    }

    void Update()
    {
        var model = _model;
        var interrupted = model.IsInterrupted;
        // An interruption hides the whole live control row, not just single buttons; the frozen
        // row takes its place in the same cell.
        _controls.Visibility = interrupted ? Visibility.Collapsed : Visibility.Visible;
        _interrupted.Visibility = interrupted ? Visibility.Visible : Visibility.Collapsed;
        _live.Visibility = model.IsPaused ? Visibility.Hidden : Visibility.Visible;
        _pausedStatus.Visibility = model.IsPaused ? Visibility.Visible : Visibility.Hidden;
        // The live dot disappears while saving, while the time text stays and UpdateTime turns it
        // muted.
        _liveDot.Visibility = model.IsSaving ? Visibility.Collapsed : Visibility.Visible;
        _noMic.Visibility = model.MicrophoneLost ? Visibility.Visible : Visibility.Collapsed;
        // The level bars go inactive while paused or saving.
        _level.Visibility = !model.MicrophoneLost && model.IsMicrophoneOn ? Visibility.Visible : Visibility.Collapsed;
        _level.IsActive = !model.IsPaused && !model.IsSaving;

        var pauseLabel = model.IsPaused ? S.Bar_Resume : S.Bar_Pause;
        // Paused swaps to the prominent style and a Play icon, so the same button reads as Resume.
        _pause.Style = HudParts.Style(model.IsPaused ? "Gartetix.Hud.IconButton.Prominent" : "Gartetix.Hud.IconButton");
        // Re-applied after the style swap so the button stays a 34 by 34 square in both styles.
        _pause.Width = _pause.Height = 34;
        Ds.SetIcon(_pause, model.IsPaused ? DsIcon.Play : DsIcon.Pause);
        AutomationProperties.SetName(_pause, pauseLabel);
        _pause.ToolTip = HudParts.WithShortcut(pauseLabel, ShortcutAction.PauseResumeRecording);
        _restart.ToolTip = HudParts.WithShortcut(S.Bar_Restart, ShortcutAction.RestartRecording);
        // Pause, Restart and Delete share one rule: disabled while saving or while the model is
        // busy.
        _pause.IsEnabled = !model.IsSaving && !model.IsBusy;
        _restart.IsEnabled = !model.IsSaving && !model.IsBusy;
        _delete.IsEnabled = !model.IsSaving && !model.IsBusy;
        ((ToggleButton)_delete).IsChecked = model.Confirmation == BarConfirmation.Delete; // Danger wash while confirming.
        _delete.ToolTip = S.Bar_Delete;
        _stop.Content = StopContent(model.IsSaving);
        _stop.IsEnabled = !model.IsBusy && !model.IsSaving;
        // While saving Stop is disabled, so a local opacity of 1 overrides what the style would
        // give it; otherwise ClearValue hands opacity back to the style.
        if (model.IsSaving) _stop.Opacity = 1;
        else _stop.ClearValue(OpacityProperty);
        AutomationProperties.SetName(_stop, model.IsSaving ? S.Bar_Saving : S.Bar_Stop);
        _notes.IsEnabled = !model.IsSaving;
        // The notes panel is a separate window: the bar only shows whether it's open.
        ((ToggleButton)_notes).IsChecked = model.IsNotesVisible;
        // The camera toggle is collapsed, not just disabled, when the camera is off or lost.
        _camera.Visibility = model.IsCameraOn && !model.CameraLost ? Visibility.Visible : Visibility.Collapsed;
        _camera.IsEnabled = !model.IsSaving;
        ((ToggleButton)_camera).IsChecked = model.IsCameraPreviewVisible;
        var cameraLabel = model.IsCameraPreviewVisible ? S.Bar_CameraHide : S.Bar_CameraShow;
        AutomationProperties.SetName(_camera, cameraLabel);
        _camera.ToolTip = cameraLabel;
        // Rows are rebuilt on every Changed event; UpdateTime runs after so the clock texts,
        // including a new card's body, match the current time.
        RebuildRows();
        UpdateTime();
    }

    /// Timer ticks report here instead of triggering a full rebuild.
    void UpdateTime()
    {
        var model = _model;
        // Example: with Seconds 125 and SecondsUntilLimit 35 the readout shows the time-left text
        // for Clock(35) in the Warn brush, while the paused texts still show Clock(125).
        var clock = HudParts.Clock(model.Seconds);
        var limited = model.SecondsUntilLimit;
        _time.Text = limited is int left ? S.Bar_TimeLeft(HudParts.Clock(left)) : clock;
        // Brush priority: saving gives Muted even near the limit, then an active limit gives Warn,
        // otherwise the normal foreground.
        _time.SetResourceReference(TextBlock.ForegroundProperty, model.IsSaving ? "Gartetix.Brush.Hud.Muted"
            : limited is not null ? "Gartetix.Brush.Hud.Warn" : "Gartetix.Brush.Hud.Fg");
        _pausedText.Text = S.Bar_Paused(clock);
        _interruptedText.Text = S.Bar_Paused(clock);
        // Only refreshed when an interruption card exists; RebuildRows resets the reference so a
        // detached text is never written.
        if (_interruptionBody is not null) _interruptionBody.Text = S.Bar_Interruption_Kept(clock);
        // Announcement priority: a pending limit wins, then paused, then the plain running time.
        var announced = limited is int remaining
            ? S.Bar_A11y_StopsIn(HudParts.Clock(remaining))
            : model.IsPaused ? S.Bar_A11y_PausedTime(clock) : S.Bar_A11y_Time(clock);
        // The same text is set on the group, the time and the paused text so a screen reader gets
        // the same reading from any of them.
        AutomationProperties.SetName(_status, announced);
        AutomationProperties.SetName(_time, announced);
        AutomationProperties.SetName(_pausedText, announced);
    }

    void RebuildRows()
    {
        // Rows are discarded and recreated from the model each time; no row state survives between
        // updates.
        _rows.Children.Clear();
        _interruptionBody = null;
        foreach (var issue in _model.Issues)
            _rows.Children.Add(issue.Id == "capture" ? InterruptionRow(issue) : IssueRow(issue));
        // The limit notice, if present, always sits below every issue row.
        if (_model.LimitNotice is { } notice) _rows.Children.Add(LimitRow(notice));
    }

    /// <summary>
    /// No bottom margin, so the last row touches the button row beneath it.
    /// </summary>
    static Thickness RowMargin => new(6, 6, 6, 0);

    /// A stacked note row: icon on the left, title and detail, outline text actions on the right.
    FrameworkElement IssueRow(BarIssue issue)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Info issues get the AlertCircle icon, while all other kinds get Alert.
        var icon = HudParts.Glyph(issue.Kind == BarIssueKind.Info ? DsIcon.AlertCircle : DsIcon.Alert, 15,
            HudParts.ToneBrush(issue.Kind == BarIssueKind.Error ? BarIssueKind.Error : BarIssueKind.Warning), 2);
        icon.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(icon);
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(HudParts.Text(issue.Title, "Gartetix.Text.Caption", "Gartetix.Brush.Hud.Fg",
            weight: issue.Detail is null ? FontWeights.Normal : FontWeights.SemiBold));
        if (issue.Detail is not null)
            copy.Children.Add(HudParts.Text(issue.Detail, "Gartetix.Text.Caption", "Gartetix.Brush.Hud.Fg2"));
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0) };
        if (issue.Primary is not null)
            actions.Children.Add(RowButton("Gartetix.Hud.Button.Outline", issue.Primary, () => _model.OnIssueAction(issue.Id, BarIssueButton.Primary)));
        if (issue.Secondary is not null)
            actions.Children.Add(RowButton("Gartetix.Hud.Button.Outline", issue.Secondary, () => _model.OnIssueAction(issue.Id, BarIssueButton.Secondary)));
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        // Errors get the Danger tone, everything else the Warn tone.
        var box = HudParts.NoteBox(issue.Kind == BarIssueKind.Error ? BarIssueKind.Error : BarIssueKind.Warning, row, new Thickness(12, 8, 8, 8), 9);
        box.Margin = RowMargin;
        // The accessible name joins title and detail with a space, skipping a missing or empty
        // detail.
        AutomationProperties.SetName(box, string.Join(" ", new[] { issue.Title, issue.Detail }.Where(s => !string.IsNullOrEmpty(s))));
        // Assertive so a new issue is announced at once, unlike the timer, whose live setting is
        // off.
        AutomationProperties.SetLiveSetting(box, AutomationLiveSetting.Assertive);
        return box;
    }

    /// The time limit notice: a Warn-toned row with an OK that dismisses it.
    FrameworkElement LimitRow(string notice)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = HudParts.Glyph(DsIcon.Clock, 15, "Gartetix.Brush.Hud.Warn", 2);
        icon.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(icon);
        var copy = HudParts.Text(notice, "Gartetix.Text.Caption", "Gartetix.Brush.Hud.Fg");
        copy.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        // OK only tells the model to dismiss; the row disappears when the next Update rebuilds the
        // rows.
        var ok = RowButton("Gartetix.Hud.Button.Outline", S.Common_OK, () => _model.OnDismissLimitNotice());
        ok.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(ok, 2);
        row.Children.Add(ok);
        var box = HudParts.NoteBox(BarIssueKind.Warning, row, new Thickness(12, 8, 8, 8), 9);
        box.Margin = RowMargin;
        AutomationProperties.SetName(box, notice);
        return box;
    }

    /// The interruption card: a Danger-toned, fixed-width card with icon, title, the kept time
    /// and one button per action.
    FrameworkElement InterruptionRow(BarIssue issue)
    {
        // The fixed 418 width makes the card refuse to shrink; the tag set below lets BarStack
        // widen the whole bar to fit it.
        var card = new StackPanel { Width = 418 };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = HudParts.Glyph(DsIcon.AlertCircle, 15, "Gartetix.Brush.Hud.Danger", 2);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 8, 0);
        head.Children.Add(icon);
        var copy = new StackPanel();
        copy.Children.Add(HudParts.Text(issue.Title, "Gartetix.Text.Caption", "Gartetix.Brush.Hud.Fg", weight: FontWeights.SemiBold));
        // The kept time is filled in now and then kept current by UpdateTime through
        // _interruptionBody.
        _interruptionBody = HudParts.Text(S.Bar_Interruption_Kept(HudParts.Clock(_model.Seconds)), "Gartetix.Text.Caption", "Gartetix.Brush.Hud.Fg2");
        copy.Children.Add(_interruptionBody);
        Grid.SetColumn(copy, 1);
        head.Children.Add(copy);
        card.Children.Add(head);
        // The left margin of 23 equals the 15 glyph size plus the icon's 8 right margin, so the
        // buttons start under the title text.
        var actionRow = new WrapPanel { Margin = new Thickness(23, 8, 0, 0) };
        if (issue.Primary is not null) actionRow.Children.Add(RowButton("Gartetix.Hud.Button.Primary", issue.Primary, () => _model.OnIssueAction(issue.Id, BarIssueButton.Primary)));
        if (issue.Secondary is not null) actionRow.Children.Add(RowButton("Gartetix.Hud.Button.Outline", issue.Secondary, () => _model.OnIssueAction(issue.Id, BarIssueButton.Secondary)));
        if (issue.Tertiary is not null) actionRow.Children.Add(RowButton("Gartetix.Hud.Button.DangerText", issue.Tertiary, () => _model.OnIssueAction(issue.Id, BarIssueButton.Tertiary)));
        // Spacing is applied after all optional buttons are added, giving each present button the
        // same 6 gap to the right.
        foreach (FrameworkElement child in actionRow.Children) child.Margin = new Thickness(0, 0, 6, 0);
        card.Children.Add(actionRow);

        var box = HudParts.NoteBox(BarIssueKind.Error, card, new Thickness(12, 10, 10, 10), 9);
        box.Margin = RowMargin;
        // The tag is set on the outer box, because MinWidthOf inspects the direct children of the
        // rows panel.
        box.Tag = FixedWidthTag;
        AutomationProperties.SetName(box, issue.Title);
        AutomationProperties.SetLiveSetting(box, AutomationLiveSetting.Assertive);
        return box;
    }

    static Button RowButton(string style, string title, Action onClick)
    {
        var button = HudParts.Button(style, title, onClick, 28, 10, 7, 12);
        // Enabled explicitly, so row actions stay clickable even though the bar's own buttons may
        // be disabled while busy or saving.
        button.IsEnabled = true;
        return button;
    }

    /// Stacks the issue rows above the button row. The button row is measured at its natural
    /// width; the rows above take that width, widened by any fixed-width card they hold.
    sealed class BarStack : Panel
    {
        /// <summary>
        /// The available size is ignored: the bar always takes the size its content asks for.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            // With no children the panel asks for zero size.
            if (InternalChildren.Count == 0) return default;
            var last = InternalChildren[^1]; // the button row
            // Measured with no limits so its desired width is the natural width of the live or
            // frozen controls.
            last.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = last.DesiredSize.Width, height = last.DesiredSize.Height;
            for (int i = 0; i < InternalChildren.Count - 1; i++)
            {
                var child = InternalChildren[i];
                // Width only grows: the rows take the button row's width unless a fixed-width card
                // needs more. Example: a 380 button row and a card needing 460 give 460 for both.
                width = Math.Max(width, MinWidthOf(child));
                // The rows are re-measured at the final width so their text wraps to it, and their
                // heights add up below.
                child.Measure(new Size(width, double.PositiveInfinity));
                height += child.DesiredSize.Height;
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double y = 0;
            for (int i = 0; i < InternalChildren.Count - 1; i++)
            {
                var child = InternalChildren[i];
                // Every row is stretched to the full final width and stacked from the top in child
                // order.
                child.Arrange(new Rect(0, y, final.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height;
            }
            if (InternalChildren.Count > 0)
            {
                var last = InternalChildren[^1];
                // The button row goes below all the rows, so the notes grow upward above the
                // controls.
                last.Arrange(new Rect(0, y, final.Width, last.DesiredSize.Height));
            }
            return final;
        }

        /// The natural width of the widest fixed-width card in a stack of rows.
        static double MinWidthOf(UIElement child)
        {
            // Zero when the child is not a StackPanel or holds no tagged card, which leaves the
            // button row's width in charge.
            double width = 0;
            if (child is StackPanel card)
                foreach (UIElement row in card.Children)
                    if (row is FrameworkElement fe && fe.Tag is string tag && tag == FixedWidthTag)
                    {
                        // Each tagged card is measured unconstrained to read its natural width;
                        // the parent's later Measure gives it the real width.
                        row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        width = Math.Max(width, row.DesiredSize.Width);
                    }
            return width;
        }
    }
}
