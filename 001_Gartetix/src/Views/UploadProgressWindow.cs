using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Gartetix.Views;

/// <summary>
/// Window that displays upload progress for recordings.
/// Shows a progress bar, status text, and retry/cancel buttons on failure.
/// </summary>
public class UploadProgressWindow : Window
{
    private Grid _mainGrid = null!;
    private TextBlock _titleText = null!;
    private TextBlock _statusText = null!;
    private ProgressBar _progressBar = null!;
    private Border _progressContainer = null!;
    private Button _retryButton = null!;
    private Button _cancelButton = null!;
    private TextBlock _errorMessageText = null!;
    private Border _errorContainer = null!;

    // Gartetix accent color
    private static readonly Color AccentColor = Color.FromRgb(36, 56, 245); // #2438F5

    /// <summary>
    /// Event raised when user clicks Retry button.
    /// </summary>
    public event EventHandler? RetryClicked;

    /// <summary>
    /// Event raised when user clicks Cancel button.
    /// </summary>
    public event EventHandler? CancelClicked;

    /// <summary>
    /// Creates a new upload progress window.
    /// </summary>
    public UploadProgressWindow()
    {
        InitializeWindow();
        BuildUI();
    }

    /// <summary>
    /// Initializes the window properties.
    /// </summary>
    private void InitializeWindow()
    {
        Title = "Uploading Recording";
        // The 10-pixel margin on the outer border is inside this size, which leaves room for the
        // drop shadow to render without being clipped.
        Width = 400;
        Height = 330;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStyle = WindowStyle.None;
        // WPF only allows AllowsTransparency with WindowStyle.None, and it must be set before the
        // window is shown. Together with the transparent background, this lets the rounded border
        // and its drop shadow float without a system frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // Allow dragging the window
        MouseDown += (s, e) =>
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // DragMove throws if the left button is no longer pressed when it runs, for
                // example after a very quick click, so that exception is swallowed and the click
                // is ignored.
                try { DragMove(); } catch { }
            }
        };
    }

    /// <summary>
    /// Builds the complete UI layout.
    /// </summary>
    private void BuildUI()
    {
        // Main container with dark rounded background
        _mainGrid = new Grid { Background = Brushes.Transparent };

        // Outer border with shadow and rounded corners
        var outerBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(16, 16, 18)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24),
            Margin = new Thickness(10),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Direction = 270,
                ShadowDepth = 8,
                Opacity = 0.4,
                BlurRadius = 20
            }
        };

        // Content stack panel
        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Title text
        _titleText = new TextBlock
        {
            Text = "Uploading Recording...",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };
        contentPanel.Children.Add(_titleText);

        // Status text
        _statusText = new TextBlock
        {
            Text = "Preparing upload...",
            FontSize = 13,
            FontWeight = FontWeights.Regular,
            Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
        contentPanel.Children.Add(_statusText);

        // Progress bar container with rounded corners for outer track
        _progressContainer = new Border
        {
            Height = 6,
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 44)),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 0, 20),
            Visibility = Visibility.Visible
        };

        // Progress bar with rounded fill
        _progressBar = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(AccentColor),
            BorderThickness = new Thickness(0)
        };

        // Set the progress bar template to have rounded corners on the fill
        ApplyProgressBarTemplate(_progressBar);

        // The bar sits inside the rounded track Border with matching height 6 and radius 3, so the
        // fill corners line up with the track.
        _progressContainer.Child = _progressBar;
        contentPanel.Children.Add(_progressContainer);

        // Error container (hidden by default)
        _errorContainer = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(26, 255, 0, 0)), // Semi-transparent red
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 16),
            Visibility = Visibility.Collapsed
        };

        _errorMessageText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.Regular,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 153, 153)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        _errorContainer.Child = _errorMessageText;
        contentPanel.Children.Add(_errorContainer);

        // Buttons panel
        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // Retry button (hidden by default)
        _retryButton = CreateButton("Try Recording Again", AccentColor);
        // The window only raises these events and never closes or retries by itself. The
        // subscriber decides what Retry and Cancel do. Handlers run on the UI thread.
        _retryButton.Click += (s, e) => RetryClicked?.Invoke(this, EventArgs.Empty);
        _retryButton.Visibility = Visibility.Collapsed;
        _retryButton.Margin = new Thickness(0, 0, 8, 0);
        buttonsPanel.Children.Add(_retryButton);

        // Cancel button
        _cancelButton = CreateButton("Cancel", Color.FromRgb(58, 58, 60));
        _cancelButton.Click += (s, e) => CancelClicked?.Invoke(this, EventArgs.Empty);
        buttonsPanel.Children.Add(_cancelButton);

        contentPanel.Children.Add(buttonsPanel);

        outerBorder.Child = contentPanel;
        _mainGrid.Children.Add(outerBorder);

        Content = _mainGrid;
    }

    /// <summary>
    /// Creates a styled button.
    /// </summary>
    private Button CreateButton(string text, Color bgColor)
    {
        var button = new Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };

        var innerBorder = new Border
        {
            Background = new SolidColorBrush(bgColor),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(24, 8, 24, 8)
        };

        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        innerBorder.Child = textBlock;
        button.Content = innerBorder;

        // Simple flat style template
        var template = new ControlTemplate(typeof(Button));
        var grid = new FrameworkElementFactory(typeof(Grid));
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(contentPresenter);
        template.VisualTree = grid;
        button.Template = template;

        return button;
    }

    /// <summary>
    /// Applies a custom template to the progress bar for rounded fill corners.
    /// </summary>
    private void ApplyProgressBarTemplate(ProgressBar progressBar)
    {
        var template = new ControlTemplate(typeof(ProgressBar));

        // Create grid for the progress bar
        var grid = new FrameworkElementFactory(typeof(Grid));
        // Clipping keeps the rounded fill inside the 6-pixel track even if the computed width
        // briefly exceeds it during layout.
        grid.SetValue(Grid.ClipToBoundsProperty, true);

        // Track (background)
        var track = new FrameworkElementFactory(typeof(Border));
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // The template's Background is Transparent, so the visible track colour comes from
        // _progressContainer behind it.
        track.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        grid.AppendChild(track);

        // Indicator (filled portion) with proper width calculation
        var indicator = new FrameworkElementFactory(typeof(Border));
        indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        indicator.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ForegroundProperty));
        indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        // The indicator's width comes only from the MultiBinding below, not from the ProgressBar's
        // own length logic.
        indicator.SetValue(FrameworkElement.NameProperty, "PART_Indicator");

        // Bind width to Value percentage of ActualWidth
        var widthBinding = new System.Windows.Data.MultiBinding
        {
            Converter = new ProgressBarWidthMultiConverter()
        };
        // Value, Maximum and ActualWidth are all bound, so the fill width is recomputed when
        // progress changes and when layout changes the bar's width.
        widthBinding.Bindings.Add(new System.Windows.Data.Binding("Value")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        widthBinding.Bindings.Add(new System.Windows.Data.Binding("Maximum")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        widthBinding.Bindings.Add(new System.Windows.Data.Binding("ActualWidth")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        indicator.SetBinding(FrameworkElement.WidthProperty, widthBinding);

        grid.AppendChild(indicator);
        template.VisualTree = grid;

        progressBar.Template = template;
    }

    /// <summary>
    /// Updates the progress bar and status text.
    /// </summary>
    public void UpdateProgress(double fraction, string status)
    {
        // Invoke runs synchronously on the UI thread, so an upload worker can call this from any
        // thread, but it blocks until the UI has applied the update.
        Dispatcher.Invoke(() =>
        {
            // Null checks for when called during window construction
            if (_progressBar != null)
            {
                // The bar's range is 0 to 1. For example, 0.25 fills a quarter of the track, and 25
                // is clamped to a full bar.
                _progressBar.Value = fraction;
            }

            if (_statusText != null)
            {
                _statusText.Text = status;
            }

            // Hide error container if visible
            if (_errorContainer != null)
            {
                // Any progress update clears the error state, so calling UpdateProgress after
                // ShowError switches back to the uploading view.
                _errorContainer.Visibility = Visibility.Collapsed;
            }

            // Show progress container
            if (_progressContainer != null)
            {
                _progressContainer.Visibility = Visibility.Visible;
            }

            // Hide retry button during progress
            if (_retryButton != null)
            {
                _retryButton.Visibility = Visibility.Collapsed;
            }

            // Show cancel button again
            if (_cancelButton != null)
            {
                // Update cancel button text to "Cancel" during upload
                if (_cancelButton.Content is Border border && border.Child is TextBlock tb)
                {
                    tb.Text = "Cancel";
                }
                _cancelButton.Visibility = Visibility.Visible;
            }
        });
    }

    /// <summary>
    /// Shows an error state with message and retry button.
    /// </summary>
    public void ShowError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            if (_errorMessageText != null)
            {
                _errorMessageText.Text = message;
            }

            // Show error container
            if (_errorContainer != null)
            {
                // The error view collapses the progress container, which hides the bar but keeps
                // its last Value for when UpdateProgress shows it again.
                _errorContainer.Visibility = Visibility.Visible;
            }

            // Hide progress container
            if (_progressContainer != null)
            {
                _progressContainer.Visibility = Visibility.Collapsed;
            }

            // Update status text
            if (_statusText != null)
            {
                _statusText.Text = "Upload Failed";
            }

            // Show retry button
            if (_retryButton != null)
            {
                _retryButton.Visibility = Visibility.Visible;
            }

            // Change cancel button to "Close"
            if (_cancelButton != null)
            {
                // This uses the same Border and TextBlock lookup as in UpdateProgress. After a
                // failure the button reads Close, but it still raises CancelClicked.
                if (_cancelButton.Content is Border border && border.Child is TextBlock tb)
                {
                    tb.Text = "Close";
                }
                _cancelButton.Visibility = Visibility.Visible;
            }
        });
    }

    /// <summary>
    /// Shows success state (auto-closes after delay).
    /// </summary>
    public void ShowSuccess()
    {
        Dispatcher.Invoke(() =>
        {
            if (_statusText != null)
            {
                _statusText.Text = "Upload Complete!";
            }

            if (_progressBar != null)
            {
                // Setting Value to Maximum forces a full bar even if the last progress update was
                // below 1.
                _progressBar.Value = 1.0;
            }

            // Hide cancel button
            if (_cancelButton != null)
            {
                // The retry button is not touched here, so it stays collapsed only if
                // UpdateProgress ran after the last ShowError.
                _cancelButton.Visibility = Visibility.Collapsed;
            }

            // Auto-close after 1.5 seconds
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // Stopping the timer first keeps Tick from firing again after Close. Each call to
            // ShowSuccess starts its own timer.
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Close();
            };
            timer.Start();
        });
    }
}

/// <summary>
/// Converter for progress bar width calculation.
/// Calculates width as (Value/Maximum) * ActualWidth.
/// </summary>
public class ProgressBarWidthMultiConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Before layout or templating, the bound values may not be doubles, such as unset values.
        // In that case the indicator gets zero width until the bindings resolve.
        if (values.Length == 3 &&
            values[0] is double value &&
            values[1] is double maximum &&
            values[2] is double actualWidth)
        {
            // A zero or negative Maximum would divide by zero or invert the ratio, so it yields an
            // empty bar.
            if (maximum <= 0)
                return 0.0;

            // For example, with Value 0.5, Maximum 1 and ActualWidth 352, the percentage is 0.5
            // and the width is 176.
            var percentage = value / maximum;
            var width = actualWidth * percentage;
            // The result is clamped to the range from 0 to actualWidth, so a negative value gives
            // an empty bar and a value above Maximum gives a full bar.
            return Math.Max(0, Math.Min(width, actualWidth));
        }
        return 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        // The binding is one-way from the ProgressBar to the indicator width, so converting back
        // is never needed.
        throw new NotSupportedException();
    }
}
