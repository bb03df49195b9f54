/*
 * Shows a bundled video in a single tour window, keeping the video area at a fixed aspect ratio
 * above a footer of playback controls, a subtitles switch and a close button. The static Show
 * method is the entry point: it creates or reuses the one instance held in _current, records the
 * tour as seen, and queues callbacks that Finish runs once the window closes or cannot be shown.
 * Three flags drive the view. _hasStarted switches the big play button over to the transport
 * controls. _isPlaying sets the play/pause icon and keeps a 100 ms timer running. _isOpened
 * governs the poster seek. While playing, each timer tick calls Update to sync the slider, the
 * elapsed clock and the caption. When app activity reports a live state, playback is paused and
 * Play refuses to start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Gartetix.Localization;
using Gartetix.Services.UI;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Settings;
using Gartetix.Views.Upload;
using Gartetix.Windows.AppShell;

namespace Gartetix.Views.Tour;

/// <summary>
/// Plays the onboarding tour in a fixed-ratio window with its controls in a footer below the video.
/// </summary>
public sealed class TourWindow : DsWindow
{
    /// <summary>
    /// Preferred video area in device-independent units, a 16:9 ratio. It also serves as
    /// AspectPanel's fallback for unbounded space and as the base width for scaling captions.
    /// </summary>
    public static readonly Size VideoSize = new(1120, 630);

    /// <summary>
    /// Smallest video area, also 16:9. With the footer added it gives the window's minimum size.
    /// </summary>
    private static readonly Size MinVideoSize = new(720, 405);

    /// <summary>
    /// IsDue compares the stored seen version with this value, so raising it makes the tour due
    /// again for anyone who saw an older one.
    /// </summary>
    public const int CurrentVersion = 2;

    private const string SeenVersionKey = "tourSeenVersion";

    private const string SubtitlesKey = "tourShowsSubtitles";

    public const double FooterHeight = 60;

    /// <summary>
    /// Frame shown before playback starts. It is applied by OnOpened or ShowPoster only while
    /// _hasStarted is false.
    /// </summary>
    private static readonly TimeSpan PosterTime = TimeSpan.FromSeconds(7.5);

    /// <summary>
    /// The one live tour window. It is cleared in the Closed handler, and IsOpen reads it.
    /// </summary>
    private static TourWindow _current;

    /// <summary>
    /// Callbacks waiting for the tour to close. Show chains them and Finish runs and clears them.
    /// </summary>
    private static System.Action _onClose;

    private readonly MediaElement _media;

    private readonly Grid _picture;

    private readonly Border _captionBox;

    private readonly TextBlock _captionText;

    private readonly Button _bigPlay;

    private readonly Button _playPause;

    private readonly Slider _seek;

    private readonly TextBlock _elapsed;

    private readonly TextBlock _duration;

    private readonly FrameworkElement[] _transport;

    private readonly DispatcherTimer _tick;

    private readonly IReadOnlyList<TourCue> _cues;

    /// <summary>
    /// Set only by PlayFromStart and never reset. It gates seeking, captions and which controls are
    /// visible.
    /// </summary>
    private bool _hasStarted;

    private bool _isPlaying;

    /// <summary>
    /// Set when the media has opened, so ShowPoster can seek right away. Before that, OnOpened does
    /// the poster seek itself.
    /// </summary>
    private bool _isOpened;

    /// <summary>
    /// Raised while code writes slider properties, so the ValueChanged handler does not send that
    /// value back to Seek.
    /// </summary>
    private bool _settingSeek;

    /// <summary>
    /// While the thumb is dragged, Update leaves the slider value alone so the timer does not pull
    /// the thumb away from the pointer.
    /// </summary>
    private bool _dragging;

    private bool _showsSubtitles;

    /// <summary>
    /// A missing stored value counts as 0, so with CurrentVersion 2 a fresh install finds the tour
    /// due.
    /// </summary>
    public static bool IsDue => Configuration.GetInt(SeenVersionKey).GetValueOrDefault() < CurrentVersion;

    public static bool IsOpen => _current != null;

    /// <summary>Creates or foregrounds the tour. The callback runs once the tour is closed, or at once when it cannot be shown.</summary>
    public static void Show(bool autoplay, System.Action onClose = null, bool userRequested = false)
    {
        // A new callback never replaces a pending one. For example, Show(a) and then Show(b)
        // before closing runs a and then b.
        if (onClose != null)
        {
            var pending = _onClose;

            _onClose = pending == null ? onClose : delegate
            {
                pending();
                onClose();
            };
        }

        // Only the first call builds a window. Later calls just bring the existing one forward and
        // apply autoplay.
        if (_current == null)
        {
            var path = VideoPath;

            // When the video is missing, the seen version is not written, so IsDue stays true.
            // Finish still runs the callbacks, and a toast appears only for a user request.
            if (!File.Exists(path))
            {
                Logger.Error("[TOUR] {Path} is missing", path);

                if (userRequested)
                {
                    DsToasts.Show(S.Common_SomethingWrong, null, BannerKind.Error);
                }

                Finish();

                return;
            }

            // The tour is marked seen before it plays, so closing it early still counts as seen.
            Configuration.SetInt(SeenVersionKey, CurrentVersion);

            _current = new TourWindow(path);

            // _current is cleared before Finish, so a callback that calls Show again gets a new
            // window.
            _current.Closed += (_, _) =>
            {
                _current = null;

                Finish();
            };
        }

        var tour = _current;

        Shell.Activate(tour);

        // Autoplay rewinds and plays even if the window was already open. The poster path does
        // nothing once playback has begun.
        if (autoplay)
        {
            tour.PlayFromStart();
        }
        else
        {
            tour.ShowPoster();
        }
    }

    public static string VideoPath => System.IO.Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "Resources",
        "OnboardingTour.mp4");

    public static void CloseIfOpen() => _current?.Close();

    private static void Finish()
    {
        // The callbacks are taken and cleared before they run, so each runs once and a callback
        // that calls Show queues a fresh one. Any exception it throws is logged and not passed on.
        var onClose = _onClose;

        _onClose = null;

        try
        {
            onClose?.Invoke();
        }
        catch (Exception error)
        {
            Logger.Error(error, "[TOUR] After-close action failed");
        }
    }

    /// <summary>The window size for a requested client area (the content, not its frame).</summary>
    private static Size WithFrame(Size content)
    {
        // Adds the non-client frame on each side to the requested content size, turning a client
        // area into a window size.
        var frame = SystemParameters.WindowNonClientFrameThickness;

        return new Size(content.Width + frame.Left + frame.Right, content.Height + frame.Top + frame.Bottom);
    }

    private TourWindow(string path)
    {
        _media = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            ScrubbingEnabled = true,
            Stretch = Stretch.Uniform,
            IsMuted = false
        };

        _picture = new Grid
        {
            ClipToBounds = true
        };

        _captionBox = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false
        };

        _captionText = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Medium
        };

        _seek = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };

        _elapsed = Ui.HudCaption("0:00", "Gartetix.Brush.Hud.Muted");

        _duration = Ui.HudCaption("0:00", "Gartetix.Brush.Hud.Muted");

        _tick = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };

        _cues = TourCaptions.All;

        Title = S.Tour_Title;

        Surface = DsWindowSurface.Hud;

        // Opening size is 1120 x 690 of content (630 video plus a 60 footer) plus the frame. The
        // minimum is 720 x 465 plus the frame.
        var open = WithFrame(new Size(VideoSize.Width, VideoSize.Height + FooterHeight));

        var lowest = WithFrame(new Size(MinVideoSize.Width, MinVideoSize.Height + FooterHeight));

        MinWidth = lowest.Width;

        MinHeight = lowest.Height;

        Width = open.Width;

        Height = open.Height;

        CenteredOpenSize = open;

        // A stored choice wins. Without one, subtitles are on for every language tag except "en".
        _showsSubtitles = Configuration.GetBool(SubtitlesKey) ?? Loc.LanguageTag != "en";

        _media.Source = new Uri(path, UriKind.Absolute);

        _media.MediaOpened += (_, _) => OnOpened();

        _media.MediaEnded += (_, _) => OnEnded();

        // A playback failure is only logged. The window stays open with its controls.
        _media.MediaFailed += (_, e) => Logger.Error(e.ErrorException, "[TOUR] The video could not be played");

        _picture.SetResourceReference(Panel.BackgroundProperty, "Gartetix.Brush.Hud.Video");

        _picture.Children.Add(_media);

        _captionText.SetResourceReference(TextBlock.ForegroundProperty, "Gartetix.Brush.Hud.CaptionFg");

        _captionText.SetResourceReference(TextBlock.FontFamilyProperty, "Gartetix.Font.Family.Text");

        _captionBox.SetResourceReference(Border.BackgroundProperty, "Gartetix.Brush.Hud.Caption");

        _captionBox.Child = _captionText;

        _captionBox.Visibility = Visibility.Collapsed;

        // Marks the caption as not a live region, so changing its text raises no announcement.
        AutomationProperties.SetLiveSetting(_captionText, AutomationLiveSetting.Off);

        _picture.Children.Add(_captionBox);

        _bigPlay = BigPlayButton();
        _picture.Children.Add(_bigPlay);
        // Recomputes the big play button's position and the caption scale on every resize of the
        // video area.
        _picture.SizeChanged += (_, _) => LayoutPicture();

        var frame = new AspectPanel { Ratio = VideoSize.Width / VideoSize.Height };

        frame.SetResourceReference(Panel.BackgroundProperty, "Gartetix.Brush.Hud.Video");

        frame.Children.Add(_picture);

        _playPause = new Button
        {
            Style = Ui.Find("Gartetix.Hud.IconButton"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        _playPause.Click += (_, _) => TogglePlay();

        _seek.Style = Ui.Find("Gartetix.Hud.Slider");

        AutomationProperties.SetName(_seek, S.Tour_Position);

        // Slider values set by code are filtered out by _settingSeek. User changes, including
        // those during a drag, seek at once.
        _seek.ValueChanged += (_, e) =>
        {
            if (!_settingSeek)
            {
                Seek(e.NewValue);
            }
        };

        _seek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));

        // On release, seeks once more to the final value and lets Update resume moving the thumb.
        _seek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            _dragging = false;

            Seek(_seek.Value);
        }));

        foreach (var caption in new[]
        {
            _elapsed,
            _duration
        })
        {
            // Left-to-right flow keeps the clocks readable in right-to-left languages. Tabular
            // numerals give every digit the same width.
            caption.VerticalAlignment = VerticalAlignment.Center;

            caption.FlowDirection = FlowDirection.LeftToRight;

            Typography.SetNumeralAlignment(caption, FontNumeralAlignment.Tabular);
        }

        _elapsed.Margin = new Thickness(6, 0, 0, 0);

        // These controls are Hidden, not Collapsed, until playback starts, so the footer keeps its
        // layout around them.
        _transport = new FrameworkElement[]
        {
            _playPause,
            _elapsed,
            _seek,
            _duration
        };

        // A single switch: checked means subtitles are on. Clicking the label toggles it too.
        var subtitles = new CheckBox
        {
            Style = Ui.Find("Gartetix.Hud.Switch"),
            IsChecked = _showsSubtitles,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Reads the switch, stores the choice and refreshes the caption at once, so the change
        // shows even while paused.
        void ApplyCaptions()
        {
            _showsSubtitles = subtitles.IsChecked.GetValueOrDefault();

            Configuration.SetBool(SubtitlesKey, _showsSubtitles);

            UpdateCaption();
        }

        AutomationProperties.SetName(subtitles, S.Tour_Subtitles);

        subtitles.Click += (_, _) => ApplyCaptions();

        var subtitlesLabel = Ui.HudText(S.Tour_Subtitles, "Gartetix.Text.Control", "Gartetix.Brush.Hud.Fg2");

        subtitlesLabel.VerticalAlignment = VerticalAlignment.Center;

        subtitlesLabel.Margin = new Thickness(8, 0, 0, 0);

        subtitlesLabel.MouseLeftButtonUp += (_, _) =>
        {
            // Setting IsChecked from code raises no Click, so ApplyCaptions must be called here as
            // well.
            subtitles.IsChecked = !subtitles.IsChecked.GetValueOrDefault();

            ApplyCaptions();
        };

        var close = Ui.HudButton(S.Common_Close, Close, "Gartetix.Hud.Button.Outline");

        // Pressing Escape triggers this button and closes the window.
        close.IsCancel = true;

        close.VerticalAlignment = VerticalAlignment.Center;

        close.Margin = new Thickness(20, 0, 0, 0);

        var bar = new Grid
        {
            Height = FooterHeight,
            Margin = new Thickness(14, 0, 20, 0)
        };

        // Seven columns: play/pause, elapsed, seek, duration, switch, label, close. Only the seek
        // column stretches to take the spare width.
        foreach (var width in new[]
        {
            GridLength.Auto,
            GridLength.Auto,
            new GridLength(1, GridUnitType.Star),
            GridLength.Auto,
            GridLength.Auto,
            GridLength.Auto,
            GridLength.Auto
        })
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }

        // Shared by both loops, so the columns run from 0 to 6 in order.
        var col = 0;

        foreach (var element in new UIElement[] { _playPause, _elapsed, _seek, _duration })
        {
            Grid.SetColumn(element, col++);

            bar.Children.Add(element);
        }

        subtitles.Margin = new Thickness(20, 0, 0, 0);

        foreach (var element in new UIElement[] { subtitles, subtitlesLabel, close })
        {
            Grid.SetColumn(element, col++);

            bar.Children.Add(element);
        }

        var footer = new StackPanel();

        footer.Children.Add(new Border { Style = Ui.Find("Gartetix.Hud.HDivider") });

        footer.Children.Add(bar);

        var root = new Grid();

        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        root.Children.Add(frame);

        Grid.SetRow(footer, 1);

        root.Children.Add(footer);

        Content = root;

        _tick.Tick += (_, _) => Update();

        // Unsubscribed in the Closed handler.
        AppActivity.Shared.Changed += OnActivity;

        Loaded += (_, _) =>
        {
            // If playback was not requested before loading, the media is put in the paused state,
            // and OnOpened later seeks it to the poster frame.
            if (!_hasStarted)
            {
                _media.Pause();
            }

            // Shortfall between the intended content size (video plus footer) and what the root
            // actually got.
            var overshoot = new Size(
                VideoSize.Width - root.ActualWidth,
                VideoSize.Height + FooterHeight - root.ActualHeight);

            // The window is corrected only while it still has its opening size and the shortfall
            // is small and positive: under 40 wide and under the footer height tall. Otherwise it
            // is left alone.
            if (Math.Abs(Width - open.Width) >= 1
                || Math.Abs(Height - open.Height) >= 1
                || overshoot.Width <= 0
                || overshoot.Width >= 40
                || overshoot.Height <= 0
                || overshoot.Height >= FooterHeight)
            {
                return;
            }

            // For example, a root of 1112 x 682 gives an 8 x 8 shortfall. The window grows by 8
            // each way and moves left and up by 4 to stay centred.
            Width += overshoot.Width;

            Height += overshoot.Height;

            Left -= overshoot.Width / 2;

            Top -= overshoot.Height / 2;
        };

        Closed += (_, _) =>
        {
            // Releases the activity subscription, the timer and the media when the window closes.
            AppActivity.Shared.Changed -= OnActivity;

            _tick.Stop();

            _media.Stop();

            _media.Close();
        };

        UpdateTransport();
    }

    /// <summary>
    /// Gives every child the largest rectangle of ratio Ratio that fits, centred, and fills the
    /// rest with the panel background.
    /// </summary>
    private sealed class AspectPanel : Panel
    {
        public double Ratio { get; init; } = 16.0 / 9;

        protected override Size MeasureOverride(Size available)
        {
            var size = Fit(available);

            foreach (UIElement child in InternalChildren)
            {
                child.Measure(size);
            }

            // Reports the full available size when it is finite, so the panel fills its row, and
            // falls back to the fitted size only for unbounded space.
            return new Size(
                double.IsInfinity(available.Width) ? size.Width : available.Width,
                double.IsInfinity(available.Height) ? size.Height : available.Height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var size = Fit(final);

            // Centres the fitted rectangle, leaving equal bars on both sides or above and below.
            var rect = new Rect(
                (final.Width - size.Width) / 2,
                (final.Height - size.Height) / 2,
                size.Width,
                size.Height);

            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(rect);
            }

            return final;
        }

        private Size Fit(Size available)
        {
            var maxWidth = double.IsInfinity(available.Width) ? VideoSize.Width : available.Width;

            var maxHeight = double.IsInfinity(available.Height) ? VideoSize.Height : available.Height;

            // Wider than the ratio means height-bound. For example, 1400 x 630 gives 1120 x 630.
            // Otherwise it is width-bound: 1000 x 700 gives 1000 x 562.5.
            return maxWidth / maxHeight > Ratio ? new Size(maxHeight * Ratio, maxHeight) : new Size(maxWidth, maxWidth / Ratio);
        }
    }

    private Button BigPlayButton()
    {
        var fill = new Ellipse();

        fill.SetResourceReference(Shape.FillProperty, "Gartetix.Brush.Hud.Primary");

        fill.SetResourceReference(Shape.StrokeProperty, "Gartetix.Brush.Hud.ContrastEdge");

        var glyph = new Glyph
        {
            Icon = DsIcon.Play,
            Size = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };

        glyph.SetResourceReference(Glyph.ForegroundProperty, "Gartetix.Brush.Hud.OnPrimary");

        var content = new Grid();

        content.Children.Add(fill);

        content.Children.Add(glyph);

        // With FocusVisualStyle null and a template that only presents content, this ring drawn 4
        // units outside is the only focus cue. It shows only while the button has keyboard focus.
        var focus = new Ellipse { Margin = new Thickness(-4), StrokeThickness = 2, Visibility = Visibility.Collapsed };

        focus.SetResourceReference(Shape.StrokeProperty, "Gartetix.Brush.Hud.FocusRing");

        content.Children.Add(focus);

        // Top/left alignment lets LayoutPicture place the button through its margin. IsDefault
        // makes Enter press it.
        var button = new Button
        {
            Width = 76,
            Height = 76,
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
            },
            Content = content,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            FocusVisualStyle = null,
            IsDefault = true
        };

        button.GotKeyboardFocus += (_, _) => focus.Visibility = Visibility.Visible;

        button.LostKeyboardFocus += (_, _) => focus.Visibility = Visibility.Collapsed;

        AutomationProperties.SetName(button, S.Tour_PlayTheTour);

        button.Click += (_, _) => PlayFromStart();

        return button;
    }

    private void LayoutPicture()
    {
        var width = _picture.ActualWidth;

        var height = _picture.ActualHeight;

        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Centres the button horizontally and puts its centre at 80 percent of the picture height.
        _bigPlay.Margin = new Thickness(
            (width - _bigPlay.Width) / 2,
            height * 0.8 - _bigPlay.Height / 2,
            0,
            0);

        // Caption sizes follow the picture width. At 720 wide the scale is about 0.643, so the
        // font is about 14.1 and the bottom margin about 15.4.
        var scale = width / VideoSize.Width;

        _captionText.FontSize = 22 * scale;

        _captionText.LineHeight = 28 * scale;

        _captionBox.Padding = new Thickness(14 * scale, 6 * scale, 14 * scale, 7 * scale);

        _captionBox.CornerRadius = new CornerRadius(7 * scale);

        _captionBox.MaxWidth = width * 0.8;

        _captionBox.Margin = new Thickness(0, 0, 0, 24 * scale);
    }

    /// <summary>
    /// Marks the tour started before Play. If Play refuses because the app is live, the transport
    /// still appears, showing the play icon.
    /// </summary>
    private void PlayFromStart()
    {
        _hasStarted = true;

        _media.Position = TimeSpan.Zero;

        Play();

        UpdateTransport();
    }

    /// <summary>
    /// Does nothing once playback has begun, so the poster never interrupts the video.
    /// </summary>
    private void ShowPoster()
    {
        if (_hasStarted)
        {
            return;
        }

        _media.Pause();

        if (_isOpened)
        {
            _media.Position = PosterTime;
        }

        UpdateTransport();
    }

    /// <summary>
    /// Refuses to start while the app's activity is live. OnActivity pauses any playback already
    /// running.
    /// </summary>
    private void Play()
    {
        if (AppActivity.Shared.Current.IsLive)
        {
            return;
        }

        _media.Play();

        _isPlaying = true;

        _tick.Start();

        UpdateTransport();
    }

    /// <summary>
    /// Does nothing when not playing. Otherwise it runs one last Update so the slider, clock and
    /// caption match where playback stopped.
    /// </summary>
    private void Pause()
    {
        if (!_isPlaying)
        {
            return;
        }

        _media.Pause();

        _isPlaying = false;

        _tick.Stop();

        Update();

        UpdateTransport();
    }

    private void TogglePlay()
    {
        if (_isPlaying)
        {
            Pause();

            return;
        }

        // Replays from the start once the video has run out.
        if (_media.NaturalDuration.HasTimeSpan
            && _media.Position >= _media.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(200))
        {
            _media.Position = TimeSpan.Zero;
        }

        Play();
    }

    private void Seek(double seconds)
    {
        // Ignored until playback starts, so the poster position cannot be moved.
        if (!_hasStarted)
        {
            return;
        }

        _media.Position = TimeSpan.FromSeconds(seconds);

        Update();
    }

    private void OnOpened()
    {
        _isOpened = true;

        if (_media.NaturalDuration.HasTimeSpan)
        {
            var length = _media.NaturalDuration.TimeSpan.TotalSeconds;

            // The guard keeps any value change caused by setting Maximum from reaching Seek.
            _settingSeek = true;

            _seek.Maximum = length;

            _seek.SmallChange = 5;

            _seek.LargeChange = 10;

            _settingSeek = false;

            // Duration is rounded while elapsed time is floored. A length of 89.6 s shows as 90
            // seconds.
            _duration.Text = UploadCardText.Clock((int)Math.Round(length));
        }

        if (!_hasStarted)
        {
            _media.Position = PosterTime;
        }
    }

    /// <summary>
    /// Clears the playing state and stops the timer. A later TogglePlay sees the position at the
    /// end and rewinds.
    /// </summary>
    private void OnEnded()
    {
        _isPlaying = false;

        _media.Pause();

        _tick.Stop();

        Update();

        UpdateTransport();
    }

    /// <summary>
    /// Reacts only when activity turns live. BeginInvoke queues Pause on the window's dispatcher,
    /// whichever thread raised the event.
    /// </summary>
    private void OnActivity(ActivitySnapshot activity)
    {
        if (!activity.IsLive)
        {
            return;
        }

        Dispatcher.BeginInvoke(new System.Action(Pause));
    }

    private void Update()
    {
        var position = _media.Position.TotalSeconds;

        if (!_dragging)
        {
            _settingSeek = true;

            // Clamped to Maximum, which stays 1 until OnOpened sets the real length.
            _seek.Value = Math.Min(position, _seek.Maximum);

            _settingSeek = false;
        }

        _elapsed.Text = UploadCardText.Clock((int)Math.Floor(position));

        UpdateCaption();
    }

    private void UpdateCaption()
    {
        var position = _media.Position.TotalSeconds;

        // Picks the first cue whose half-open range [Start, End) holds the position. Nothing is
        // shown before playback starts or with subtitles off.
        var text = _hasStarted && _showsSubtitles
            ? _cues.FirstOrDefault(cue => position >= cue.Start && position < cue.End)?.Text
            : null;

        // The text is written only when it changes, although each timer tick calls this.
        if (_captionText.Text != (text ?? string.Empty))
        {
            _captionText.Text = text ?? string.Empty;
        }

        _captionBox.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateTransport()
    {
        // Before the first play, only the big button shows. Afterwards, only the transport shows.
        _bigPlay.Visibility = _hasStarted ? Visibility.Collapsed : Visibility.Visible;

        foreach (var element in _transport)
        {
            element.Visibility = _hasStarted ? Visibility.Visible : Visibility.Hidden;
        }

        Ds.SetIcon(_playPause, _isPlaying ? DsIcon.Pause : DsIcon.Play);

        AutomationProperties.SetName(_playPause, _isPlaying ? S.Bar_Pause : S.Tour_Play);

        _playPause.ToolTip = _isPlaying ? S.Bar_Pause : S.Tour_Play;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // Space toggles playback unless a button has focus, in which case it presses that button
        // instead.
        if (e.Key == Key.Space
            && _hasStarted
            && Keyboard.FocusedElement is not ButtonBase)
        {
            e.Handled = true;

            TogglePlay();
        }
    }
}
