using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Services.Recording;
using Gartetix.Services.WindowManagement;
using Gartetix.Utilities;

namespace Gartetix.Views.FloatingToolbar.WPF;

/// <summary>
/// Recording control bar using Windows Presentation Foundation framework
/// Features individual icon buttons with tooltips and smooth animations
/// </summary>
public class RecordingControlBarWPF : Window
{
    // Timer and state variables
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// This counts timer ticks, not wall-clock time. It only advances while not paused, completing
    /// or canceling, and only restart resets it.
    /// </summary>
    private int _elapsedSeconds = 0;
    private bool _isPaused = false;
    /// <summary>
    /// _isCompleting and _isCanceling block each other: once one is set, the other handler and the
    /// timer both stop acting. They are cleared only when the manager call throws.
    /// </summary>
    private bool _isCompleting = false;
    private bool _isCanceling = false;

    // UI Elements
    private TextBlock _timerText = null!;
    private Border _completeButtonBorder = null!;
    private Border _playPauseButtonBorder = null!;
    private Border _restartButtonBorder = null!;
    private Border _cancelButtonBorder = null!;
    private Button _completeButton = null!;
    private Button _playPauseButton = null!;
    private Button _restartButton = null!;
    private Button _cancelButton = null!;
    private Border _mainContainer = null!;
    private Grid _confirmationLayer = null!;
    /// <summary>
    /// At most one tooltip is tracked. Each new one closes the previous, and HideAllTooltips sets
    /// this back to null.
    /// </summary>
    private ToolTip? _currentTooltip;

    // Icon assets path
    private readonly string _iconsPath;
    /// <summary>
    /// This is the first child of the play/pause button's icon grid. Only its Source is swapped
    /// when the pause state changes, so that grid must keep the image as child 0.
    /// </summary>
    private Image? _playPauseIcon;

    // Win32 API declarations needed for window manipulation
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_SHOWWINDOW = 0x0040;
    
    /// <summary>
    /// This may be null. Positioning then falls back to the primary display.
    /// </summary>
    private readonly DisplayInfo _targetDisplay;
    
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
    
    /// <summary>
    /// Position is computed before content is built. That relies on Width and Height being set
    /// first, since the bottom-right offset subtracts them.
    /// </summary>
    public RecordingControlBarWPF(DisplayInfo targetDisplay = null)
    {
        try
        {
            Logger.Info("[REC_CONTROL_WPF] Initializing recording control bar");

            _targetDisplay = targetDisplay;
            
            // Set up icons path
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _iconsPath = Path.Combine(baseDir, "Resources", "Icons");
            
            // Window setup
            this.Title = "Recording Controls";
            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = Brushes.Transparent;
            this.ShowInTaskbar = false;
            this.Topmost = true;
            this.ResizeMode = ResizeMode.NoResize;
            this.Width = 380;
            // The bar sits at the bottom of this 180px window. Confirmation dialogs are drawn in
            // the space above it with negative offsets from their anchor button.
            this.Height = 180; // Extra height leaves room for the confirmation dialog above the bar
            
            // Position at bottom right (proper WPF coordinates)
            PositionAtBottomRight();
            
            // Create UI content
            this.Content = CreateUI();
            
            // Wire up window events
            SourceInitialized += OnSourceInitialized;
            // The handler runs for any left press that reaches the window, so pressing on empty
            // bar area starts a drag.
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            
            // Initialize timer
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;
            // The timer runs from construction. Pausing freezes the counter but leaves the timer
            // ticking; only complete, cancel and close stop it.
            _timer.Start();
            
            Logger.Success("[REC_CONTROL_WPF] Recording control bar created successfully");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[REC_CONTROL_WPF] Failed to initialize recording control bar");
            throw;
        }
    }
    
    private void PositionAtBottomRight()
    {
        try
        {
            // Get DPI-aware screen bounds for the target display
            var targetDisplay = _targetDisplay ?? DisplayManager.Instance.GetPrimaryDisplay();
            
            if (targetDisplay != null)
            {
                // Get DPI scale factor for the target display
                var dpiScale = targetDisplay.DpiScale <= 0 ? 1.0 : targetDisplay.DpiScale;
                
                // Convert Windows Forms logical coordinates to WPF logical coordinates
                var screenLeft = targetDisplay.WorkingArea.X / dpiScale;
                var screenTop = targetDisplay.WorkingArea.Y / dpiScale;
                var screenWidth = targetDisplay.WorkingArea.Width / dpiScale;
                var screenHeight = targetDisplay.WorkingArea.Height / dpiScale;
                
                // Position at bottom right with 20px margin (in logical coordinates)
                this.Left = screenLeft + screenWidth - this.Width - 20;
                this.Top = screenTop + screenHeight - this.Height - 20;
                
                Logger.Debug($"[REC_CONTROL_WPF] Positioned on {targetDisplay.Name} at ({Left}, {Top}) with DPI scale {dpiScale:F2}x");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[REC_CONTROL_WPF] Failed to position control bar");
        }
    }
    
    private void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Check if we're dragging the window (not clicking on a button)
        if (e.ClickCount == 1)
        {
            _dragStartPoint = e.GetPosition(null);
            
            // Use DragMove for smooth dragging
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down, which a very short click can cause.
                DragMove();
            }
            catch
            {
                // Ignore drag errors (can happen if mouse released quickly)
            }
        }
    }
    
    private System.Windows.Point _dragStartPoint;
    
    private UIElement CreateUI()
    {
        var mainGrid = new Grid
        {
            Background = Brushes.Transparent
        };

        // Add click handler to detect clicks outside confirmation layer
        mainGrid.MouseDown += (s, e) =>
        {
            // While a confirmation is open, a press anywhere in the window closes it. Marking the
            // press handled stops it from also being processed as a drag or another action.
            if (_confirmationLayer.Visibility == Visibility.Visible)
            {
                HideConfirmation();
                e.Handled = true;
            }
        };

        // Create confirmation layer (overlay that covers entire window)
        _confirmationLayer = new Grid
        {
            Background = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        // Create main container with dark theme
        _mainContainer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(16, 16, 18)), // Match HistoryWindowWPF
            BorderBrush = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)), // 0.3 opacity white (match HistoryWindowWPF)
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), // 6px rounded corners
            Padding = new Thickness(13, 7, 13, 7),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, // Keep left alignment for proper positioning
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom, // Move to bottom to match Window alignment
            Margin = new Thickness(0, 0, 0, 0) // Left alignment positioning handled by Window positioning
        };

        // Create StackPanel for horizontal button layout
        var stackPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        // Create timer text
        _timerText = new TextBlock
        {
            Text = "0:00",
            FontSize = 14, // Match WinForms Font size 14
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(Color.FromArgb(230, 255, 0, 0)), // Red while recording
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MinWidth = 40, // Match WinForms MinimumSize = new Size(40, 0)
            Margin = new Thickness(5, 0, 10, 0) // Match WinForms timer margin
        };

        // Create buttons (matching WinForms layout)
        // Order: 1.Complete, divider, 2.Play, 3.Restart, 4.Cancel (timer at left already displayed)
        var completeResult = CreateRecordingButton(Path.Combine(_iconsPath, "Complete.png"), "Complete Recording", async () => await OnCompleteAsync(), new SolidColorBrush(Color.FromArgb(26, 255, 255, 255))); // 0.1 opacity white background
        // Item1 is the button, which gets clicks and IsEnabled. Item2 is the border, which holds
        // the background, hover color and opacity and is what goes into the layout.
        _completeButton = completeResult.Item1;
        _completeButtonBorder = completeResult.Item2;

        // Add divider after Complete button (before Play) - matching WinForms exactly
        var divider = new System.Windows.Shapes.Rectangle
        {
            Width = 1,
            Height = 30,
            Fill = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)), // 0.1 opacity white
            Margin = new Thickness(10, 0, 10, 0), // Match WinForms Margin = new Padding(10, 0, 10, 0)
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var playPauseResult = CreateRecordingButton(Path.Combine(_iconsPath, "Pause.png"), "Pause Recording", async () => await OnTogglePauseAsync(), Brushes.Transparent); // No background (match WinForms Color.Transparent)
        _playPauseButton = playPauseResult.Item1;
        _playPauseButtonBorder = playPauseResult.Item2;
        
        // Get reference to play/pause icon (access Content Grid first)
        if (_playPauseButton.Content is Grid playPauseGrid && playPauseGrid.Children.Count > 0)
        {
            // This relies on CreateRecordingButton putting the image, or its fallback rectangle,
            // first in the grid. With the fallback the cast gives null and icon swaps are skipped.
            _playPauseIcon = playPauseGrid.Children[0] as Image;
        }
        // Restart and delete only open a confirmation; the real action runs from its confirm
        // button.
        var restartResult = CreateRecordingButton(Path.Combine(_iconsPath, "Restart.png"), "Restart Recording", () => { ShowRestartConfirmation(); return Task.CompletedTask; }, Brushes.Transparent); // No background (match WinForms Color.Transparent)
        _restartButton = restartResult.Item1;
        _restartButtonBorder = restartResult.Item2;
        
        var cancelResult = CreateRecordingButton(Path.Combine(_iconsPath, "Delete.png"), "Cancel Recording", () => { ShowCancelConfirmation(); return Task.CompletedTask; }, new SolidColorBrush(Color.FromArgb(26, 255, 255, 255))); // 0.1 opacity white background
        _cancelButton = cancelResult.Item1;
        _cancelButtonBorder = cancelResult.Item2;

        // Add controls to stack panel in exact order: 1.Complete, divider, 2.Play, 3.Restart, 4.Cancel
        stackPanel.Children.Add(_timerText);
        stackPanel.Children.Add(_completeButtonBorder); // 1. Complete
        stackPanel.Children.Add(divider); // Divider
        stackPanel.Children.Add(_playPauseButtonBorder); // 2. Play
        stackPanel.Children.Add(_restartButtonBorder); // 3. Restart
        stackPanel.Children.Add(_cancelButtonBorder); // 4. Cancel

        // Assemble UI
        _mainContainer.Child = stackPanel;
        mainGrid.Children.Add(_mainContainer);
        // Added after the bar so the confirmation layer draws on top of it in the same grid cell.
        mainGrid.Children.Add(_confirmationLayer);

        return mainGrid;
    }

    /// <summary>
    /// Builds a 40x40 icon button. The visible background and hover color live on the outer border
    /// because the button's template draws no chrome of its own.
    /// </summary>
    private Tuple<Button, Border> CreateRecordingButton(string iconPath, string tooltip, Func<Task> onClick, Brush background)
    {
        // Create outer border for rounded corners and background
        var outerBorder = new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(6), // Recording buttons: 6px rounded corners
            Width = 40, // Match WinForms Size = new Size(40, 40)
            Height = 40,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        // Create Grid container for icon
        var iconGrid = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        // Create icon image
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
            // OnLoad decodes the file during EndInit and releases it afterwards. A missing or
            // unreadable file therefore throws inside this try and falls back to the white square.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();

            var icon = new Image
            {
                Source = bitmap,
                Width = 24,
                Height = 24,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            iconGrid.Children.Add(icon);
            Logger.Debug($"[REC_CONTROL_WPF] Loaded icon: {iconPath}");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[REC_CONTROL_WPF] Failed to load icon {iconPath}: {ex.Message}");
            
            // Fallback: create simple colored square
            var fallbackIcon = new System.Windows.Shapes.Rectangle
            {
                Width = 24,
                Height = 24,
                Fill = Brushes.White
            };
            iconGrid.Children.Add(fallbackIcon);
        }

        // Create inner button for interaction
        var button = new Button
        {
            Content = iconGrid,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8), // Match WinForms Padding = new Padding(8)
            Margin = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // Apply a bare template that only centers the content
        var template = new ControlTemplate(typeof(Button));
        // This replaces the default button chrome with just a centered presenter. Without it the
        // system hover and pressed visuals would cover the rounded border.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        template.VisualTree = presenter;
        
        button.Template = template;

        // Put button inside the outer border
        outerBorder.Child = button;

        // Add click handler
        button.Click += async (s, e) => await onClick();

        // Add hover effects
        var hoverBackground = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)); // 0.2 opacity white (match WinForms HOVER_BACKGROUND)
        
        // Each hover closes any open tooltip before opening this button's, so two tooltips never
        // show at once.
        button.MouseEnter += (s, e) => 
        {
            outerBorder.Background = hoverBackground;
            // Hide all tooltips first, then show this one
            HideAllTooltips();
            ShowTooltip(tooltip, button);
        };
        
        button.MouseLeave += (s, e) => 
        { 
            // This restores the exact brush passed in, so the transparent and tinted buttons each
            // keep their own resting color.
            outerBorder.Background = background;
            HideAllTooltips();
        };
        
        return Tuple.Create(button, outerBorder);
    }

    /// <summary>
    /// Builds a new tooltip on every call and opens it above the target. The previous one is closed
    /// first.
    /// </summary>
    private void ShowTooltip(string text, FrameworkElement relativeTo)
    {
        // Close existing tooltip
        if (_currentTooltip != null)
        {
            _currentTooltip.IsOpen = false;
        }
        
        var tooltipContent = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)), // Slightly more opaque for better visibility
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = Brushes.White,
                Padding = new Thickness(8, 4, 8, 4)
            },
            CornerRadius = new CornerRadius(4) // Match HistoryWindowWPF tooltip rounding
        };
        
        _currentTooltip = new ToolTip
        {
            Content = tooltipContent,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            PlacementTarget = relativeTo,
            VerticalOffset = -10,
            HorizontalOffset = 0, // Start at 0, will be adjusted in Opened event
            HasDropShadow = false
        };
        
        // Use the Opened event to adjust position after tooltip content is measured
        _currentTooltip.Opened += (s, e) =>
        {
            // The content is measured with unbounded space to get its natural width, since the
            // popup has not laid it out yet. Example: for a 40-wide button and a 110-wide tooltip,
            // the offset is (40 - 110) / 2 = -35, which centers it.
            if (_currentTooltip.Content is Border border)
            {
                // Force measure to get actual tooltip size
                border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var tooltipWidth = border.DesiredSize.Width;
                
                // Center relative to the button
                var centeredOffset = (relativeTo.ActualWidth - tooltipWidth) / 2;
                _currentTooltip.HorizontalOffset = centeredOffset;
            }
            
            // Exclude tooltip from screenshots
            try
            {
                // A tooltip opens in its own popup window, so the capture exclusion set on the bar
                // does not cover it. It is applied again on every open.
                if (s is System.Windows.Media.Visual visual &&
                    PresentationSource.FromVisual(visual) is System.Windows.Interop.HwndSource hwndSource)
                {
                    Win32Interop.ExcludeWindowFromCapture(hwndSource.Handle);
                    Logger.Debug("[REC_CONTROL_WPF] Tooltip excluded from screen capture");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[REC_CONTROL_WPF] Failed to exclude tooltip from capture: {ex.Message}");
            }
        };
        
        _currentTooltip.IsOpen = true;
    }
    
    /// <summary>
    /// Does nothing when no tooltip is open. The field is cleared even if closing throws, so a
    /// broken tooltip is not kept.
    /// </summary>
    private void HideAllTooltips()
    {
        if (_currentTooltip != null)
        {
            try
            {
                _currentTooltip.IsOpen = false;
                // Detaching the content lets the Border be released with the closed tooltip.
                _currentTooltip.Content = null;
                _currentTooltip = null;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[REC_CONTROL_WPF] Failed to hide tooltip: {ex.Message}");
                _currentTooltip = null;
            }
        }
    }

    /// <summary>
    /// The dialog is rebuilt on every call and replaces any dialog already in the layer, so opening
    /// restart and then delete shows only the delete prompt.
    /// </summary>
    private void ShowRestartConfirmation()
    {
        Logger.Debug("[REC_CONTROL_WPF] Showing restart confirmation");

        // Hide any existing tooltips
        HideAllTooltips();

        // Create confirmation dialog anchored to restart button
        var confirmationDialog = CreateConfirmationDialog(
            "Restart Recording?",
            async () => await OnRestartAsync(),
            () => HideConfirmation(),
            Color.FromArgb(179, 255, 165, 0), // Orange for restart
            _restartButtonBorder
        );

        // Clear and add the dialog to confirmation layer
        _confirmationLayer.Children.Clear();
        _confirmationLayer.Children.Add(confirmationDialog);

        // Show the confirmation layer
        _confirmationLayer.IsHitTestVisible = true;
        _confirmationLayer.Visibility = Visibility.Visible;
    }

    private void ShowCancelConfirmation()
    {
        Logger.Debug("[REC_CONTROL_WPF] Showing cancel confirmation");

        // Hide any existing tooltips
        HideAllTooltips();

        // Create confirmation dialog anchored to cancel button
        var confirmationDialog = CreateConfirmationDialog(
            "Delete Recording?",
            async () => await OnCancelAsync(),
            () => HideConfirmation(),
            Color.FromArgb(179, 255, 0, 0), // Red for cancel
            _cancelButtonBorder
        );

        // Clear and add the dialog to confirmation layer
        _confirmationLayer.Children.Clear();
        _confirmationLayer.Children.Add(confirmationDialog);

        // Show the confirmation layer
        _confirmationLayer.IsHitTestVisible = true;
        _confirmationLayer.Visibility = Visibility.Visible;
    }
    
    /// <summary>
    /// The anchor must already be in this window's visual tree. TransformToAncestor throws
    /// InvalidOperationException otherwise, so this is only valid after CreateUI has attached the
    /// bar.
    /// </summary>
    private Border CreateConfirmationDialog(string title, Func<Task> onConfirm, Action onCancel, Color confirmButtonColor, FrameworkElement anchorElement)
    {
        // Create main stack panel for the dialog content
        var mainStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        
        // Add title text
        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        
        // Add buttons stack panel
        var buttonsStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        
        // Create cancel confirmation button (X)
        var cancelButton = CreateConfirmationButton(
            Path.Combine(_iconsPath, "Cancel.png"),
            new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            onCancel
        );
        // Together with the confirm button's left margin, this leaves 16px between the two
        // buttons.
        cancelButton.Margin = new Thickness(0, 0, 8, 0);
        
        // Create confirm button (✓)
        var confirmButton = CreateConfirmationButton(
            Path.Combine(_iconsPath, "check-mark.png"),
            new SolidColorBrush(confirmButtonColor),
            async () => { HideConfirmation(); await onConfirm(); }
        );
        confirmButton.Margin = new Thickness(8, 0, 0, 0);
        
        // Add buttons to stack panel
        buttonsStack.Children.Add(cancelButton);
        buttonsStack.Children.Add(confirmButton);
        
        // Add title and buttons to main stack
        mainStack.Children.Add(titleText);
        mainStack.Children.Add(buttonsStack);
        
        // Create the outer border container ("background shape") following HistoryWindowWPF patterns
        var dialogBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(16, 16, 18)), // EXACTLY match HistoryWindowWPF (#101012)
            BorderBrush = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)), // 0.3 opacity white (match HistoryWindowWPF)
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), // 6px rounded corners
            Padding = new Thickness(16, 12, 16, 12), // Match HistoryWindowWPF padding
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Child = mainStack
        };
        
        // Force layout to get actual size
        mainStack.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desiredSize = mainStack.DesiredSize;
        
        // Set dialog width: Use actual content width + padding (like HistoryWindowWPF)
        dialogBorder.Width = desiredSize.Width + 32; // 32px padding total (16px each side)
        
        // Position relative to the anchor button (left aligned to anchor)
        var anchorPosition = anchorElement.TransformToAncestor(this).Transform(new Point(0, 0));
        // Move dialog 55px left and 85px higher than anchor position
        dialogBorder.Margin = new Thickness(
            anchorPosition.X - 55, // Shift 55px left from left edge of anchor button
            anchorPosition.Y - 85, // Position higher above anchor button
            0,
            0
        );
        
        return dialogBorder;
    }
    
    /// <summary>
    /// This overload is for synchronous actions such as dismissing the dialog. The Func&lt;Task&gt;
    /// overload below awaits the action instead.
    /// </summary>
    private Button CreateConfirmationButton(string iconPath, Brush background, Action onClick)
    {
        var button = new Button
        {
            Width = 24,
            Height = 24,
            Background = background,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            
            var icon = new Image
            {
                Source = bitmap,
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform
            };
            
            button.Content = icon;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[REC_CONTROL_WPF] Failed to load confirmation icon {iconPath}: {ex.Message}");
            // If the icon file fails to load, both confirm and dismiss buttons fall back to a
            // check mark.
            button.Content = new TextBlock { Text = "✓", Foreground = Brushes.White };
        }
        
        
        // This replaces the template so the background bound below shows through with rounded
        // corners.
        ApplyRoundedCorners(button, 4);
        button.Click += (s, e) => onClick();
        
        return button;
    }
    
    private Button CreateConfirmationButton(string iconPath, Brush background, Func<Task> onClick)
    {
        var button = new Button
        {
            Width = 24,
            Height = 24,
            Background = background,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            
            var icon = new Image
            {
                Source = bitmap,
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform
            };
            
            button.Content = icon;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[REC_CONTROL_WPF] Failed to load confirmation icon {iconPath}: {ex.Message}");
            button.Content = new TextBlock { Text = "✓", Foreground = Brushes.White };
        }
        
        
        ApplyRoundedCorners(button, 4);
        // Exceptions from onClick surface in an async void event handler here. The actions passed
        // in catch and log their own errors.
        button.Click += async (s, e) => await onClick();
        
        return button;
    }
    
    /// <summary>
    /// Safe to call when no dialog is open. It is also called from closing, complete and cancel
    /// paths.
    /// </summary>
    private void HideConfirmation()
    {
        // Hide the confirmation layer immediately
        _confirmationLayer.Visibility = Visibility.Collapsed;
        _confirmationLayer.IsHitTestVisible = false;
        _confirmationLayer.Children.Clear();
        
        // Force immediate UI update to remove the shape
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        
        Logger.Debug("[REC_CONTROL_WPF] Confirmation layer hidden and UI updated");
    }
    
    private void ApplyRoundedCorners(Button button, double radius)
    {
        // Create a custom ControlTemplate that preserves rounded corners through all states
        var template = new ControlTemplate(typeof(Button));
        
        // Create the visual tree with rounded corner support
        var factory = new FrameworkElementFactory(typeof(Border));
        // Binding to the templated parent keeps the Background set on the button visible inside
        // the rounded border.
        factory.SetValue(Border.BackgroundProperty, new System.Windows.Data.Binding
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
            Path = new PropertyPath("Background")
        });
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        factory.SetValue(Border.PaddingProperty, new Thickness(0));
        
        // Create content presenter
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        
        factory.AppendChild(contentPresenter);
        template.VisualTree = factory;
        
        button.Template = template;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        try
        {
            // Access HWND only after window is shown
            IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            
            if (hWnd != IntPtr.Zero)
            {
                // Set tool window style to hide from taskbar and enable nonactivating behavior
                int extendedStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
                // A tool window stays off the taskbar and out of Alt+Tab. With the no-activate
                // style, clicking the bar does not take focus from the application being recorded.
                extendedStyle |= WS_EX_TOOLWINDOW;
                extendedStyle |= WS_EX_NOACTIVATE;
                SetWindowLong(hWnd, GWL_EXSTYLE, extendedStyle);
                
                // Set topmost directly via SetWindowPos and show the window
                SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);

                // Exclude from screenshots/recordings
                Win32Interop.ExcludeWindowFromCapture(hWnd);
                Logger.Debug($"[REC_CONTROL_WPF] Window excluded from screen capture");
                
                Logger.Debug("[REC_CONTROL_WPF] Window configured and hidden from taskbar");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[REC_CONTROL_WPF] Failed to configure window properties");
        }
    }
    
    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Ticks that arrive while paused, completing or canceling are dropped rather than saved
        // up.
        if (!_isPaused && !_isCompleting && !_isCanceling)
        {
            _elapsedSeconds++;
            UpdateTimerDisplay();
        }
    }
    
    private void UpdateTimerDisplay()
    {
        // Minutes never roll over into hours. Example: 125 shows as "2:05" and 3725 as "62:05".
        var minutes = _elapsedSeconds / 60;
        var seconds = _elapsedSeconds % 60;
        _timerText.Text = $"{minutes}:{seconds:D2}";
    }
    
    /// <summary>
    /// Only changes the display and the _isPaused flag. The recording itself is paused or resumed
    /// by the caller.
    /// </summary>
    private void UpdatePauseState(bool paused)
    {
        _isPaused = paused;
        
        // Update timer color: Yellow when paused, Red when recording (match WinForms)
        _timerText.Foreground = paused ? 
            new SolidColorBrush(Color.FromArgb(230, 255, 255, 0)) : // Yellow when paused
            new SolidColorBrush(Color.FromArgb(230, 255, 0, 0));    // Red when recording
            
        // Update visual appearance in pause mode: lighter border and thicker border
        if (paused)
        {
            _mainContainer.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)); // 0.4 opacity white (lighter border when paused - match WinForms)
            _mainContainer.BorderThickness = new Thickness(1.5); // Thicker border when paused (match WinForms)
        }
        else
        {
            _mainContainer.BorderBrush = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)); // 0.3 opacity white (normal - match HistoryWindowWPF)
            _mainContainer.BorderThickness = new Thickness(1); // Normal thickness (match WinForms)
        }
        
        // Update play/pause icon to match state (matching WinForms behavior)
        if (_playPauseIcon != null)
        {
            try
            {
                // The icon shows the action the button will perform next: Play while paused, Pause
                // while recording.
                var iconFileName = paused ? "Play.png" : "Pause.png";
                var iconPath = Path.Combine(_iconsPath, iconFileName);
                
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                
                _playPauseIcon.Source = bitmap;
                Logger.Debug($"[REC_CONTROL_WPF] Updated play/pause icon to: {(paused ? "Play" : "Pause")}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[REC_CONTROL_WPF] Failed to update play/pause icon");
            }
        }
    }
    
    private async Task OnCompleteAsync()
    {
        // Ignores repeat clicks, and also clicks while a cancel is running, so the manager
        // receives at most one finishing call.
        if (_isCompleting || _isCanceling) return;

        Logger.Info("[REC_CONTROL_WPF] Completing recording");
        _isCompleting = true;

        // Show loading indicator on the complete button
        ShowLoadingIndicator(_completeButton, _completeButtonBorder);

        // Disable cancel button during completion (gray out cancel)
        _cancelButton.IsEnabled = false;
        _cancelButtonBorder.Opacity = 0.5;

        try
        {
            // Stop timer first
            _timer.Stop();

            // Hide all tooltips and confirmation dialogs
            HideAllTooltips();
            HideConfirmation();

            // Disable all hit testing on window and content to prevent white screen
            IsHitTestVisible = false;

            // Disable hit testing on the main content grid
            if (Content is UIElement mainGrid)
            {
                mainGrid.IsHitTestVisible = false;
            }

            // Disable hit testing on confirmation layer
            if (_confirmationLayer != null)
            {
                _confirmationLayer.IsHitTestVisible = false;
                _confirmationLayer.Visibility = Visibility.Collapsed;
                _confirmationLayer.Children.Clear();
            }

            // Disable hit testing on main container
            if (_mainContainer != null)
            {
                _mainContainer.IsHitTestVisible = false;
            }

            Logger.Debug("[REC_CONTROL_WPF] Disabled all hit testing - cleanup completed");

            // Hide window immediately
            Hide();
            
            Logger.Debug("[REC_CONTROL_WPF] Window hidden, calling RecordingManager to complete");
            
            // RecordingManager will close the control bar, so don't call Close/Hide again
            await RecordingManager.Instance.CompleteRecordingAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[REC_CONTROL_WPF] Failed to complete recording");
            // Flags and buttons are restored only when the manager call throws, so the user can
            // try complete or cancel again.
            _isCompleting = false;
            
            // Restore loading state on error
            HideLoadingIndicator(_completeButton, Path.Combine(_iconsPath, "Complete.png"));
            _cancelButton.IsEnabled = true;
            _cancelButtonBorder.Opacity = 1.0;

            RestoreAfterFailedFinish();
        }
    }
    
    /// <summary>
    /// Shows the bar again, clickable and ticking, after complete or cancel hid it and the
    /// manager's call threw, so the user can try again.
    /// </summary>
    private void RestoreAfterFailedFinish()
    {
        IsHitTestVisible = true;
        if (Content is UIElement restoredGrid)
        {
            restoredGrid.IsHitTestVisible = true;
        }
        _mainContainer.IsHitTestVisible = true;
        Show();
        _timer.Start();
    }
    
    private async Task OnTogglePauseAsync()
    {
        try
        {
            // The UI state changes only after the manager call succeeds. If it throws, the bar
            // stays in its previous pause state.
            if (_isPaused)
            {
                Logger.Info("[REC_CONTROL_WPF] Resuming recording");
                await RecordingManager.Instance.ResumeRecordingAsync();
                UpdatePauseState(false);
            }
            else
            {
                Logger.Info("[REC_CONTROL_WPF] Pausing recording");
                await RecordingManager.Instance.PauseRecordingAsync();
                UpdatePauseState(true);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[REC_CONTROL_WPF] Failed to toggle pause");
        }
    }
    
    private async Task OnRestartAsync()
    {
        Logger.Info("[REC_CONTROL_WPF] Restarting recording");

        try
        {
            // Reset UI state immediately
            _elapsedSeconds = 0;
            UpdateTimerDisplay(); // Reset timer immediately
            UpdatePauseState(false); // Set to recording state

            // Use centralized restart method
            await RecordingManager.Instance.RestartRecordingAsync();

            Logger.Success("[REC_CONTROL_WPF] Recording restarted successfully");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[REC_CONTROL_WPF] Failed to restart recording");
        }
    }
    
    private async Task OnCancelAsync()
    {
        // Same guard as complete: a cancel during completion, or a second cancel, is ignored.
        if (_isCompleting || _isCanceling) return;

        Logger.Info("[REC_CONTROL_WPF] Canceling recording");
        _isCanceling = true;

        // Show loading indicator on the cancel button
        ShowLoadingIndicator(_cancelButton, _cancelButtonBorder);

        // Disable complete button during cancellation (gray out complete)
        _completeButton.IsEnabled = false;
        _completeButtonBorder.Opacity = 0.5;

        try
        {
            // Stop timer first
            _timer.Stop();

            // Hide all tooltips and confirmation dialogs
            HideAllTooltips();
            HideConfirmation();

            // Disable all hit testing on window and content to prevent white screen
            IsHitTestVisible = false;

            // Disable hit testing on the main content grid
            if (Content is UIElement mainGrid)
            {
                mainGrid.IsHitTestVisible = false;
            }

            // Disable hit testing on confirmation layer
            if (_confirmationLayer != null)
            {
                _confirmationLayer.IsHitTestVisible = false;
                _confirmationLayer.Visibility = Visibility.Collapsed;
                _confirmationLayer.Children.Clear();
            }

            // Disable hit testing on main container
            if (_mainContainer != null)
            {
                _mainContainer.IsHitTestVisible = false;
            }

            Logger.Debug("[REC_CONTROL_WPF] Disabled all hit testing - cleanup completed");

            // Hide window immediately
            Hide();
            
            Logger.Debug("[REC_CONTROL_WPF] Window hidden, calling RecordingManager to cancel");
            
            // RecordingManager will close the control bar, so don't call Close/Hide again
            await RecordingManager.Instance.CancelRecordingAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[REC_CONTROL_WPF] Failed to cancel recording");
            _isCanceling = false;
            
            // Restore loading state on error
            HideLoadingIndicator(_cancelButton, Path.Combine(_iconsPath, "Delete.png"));
            _completeButton.IsEnabled = true;
            _completeButtonBorder.Opacity = 1.0;

            RestoreAfterFailedFinish();
        }
    }
    
    /// <summary>
    /// Only acts when the button's content is a Grid, which is the case for recording buttons.
    /// Either way the button is disabled.
    /// </summary>
    private void ShowLoadingIndicator(Button button, Border border)
    {
        // Replace button content with loading spinner
        if (button.Content is Grid iconGrid)
        {
            // The icon is discarded here. HideLoadingIndicator reloads it from disk instead of
            // restoring this instance.
            iconGrid.Children.Clear();
            
            // Create spinning circle animation
            var spinner = new System.Windows.Shapes.Ellipse
            {
                Width = 20,
                Height = 20,
                Stroke = Brushes.White,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 3, 1 },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            
            // Add rotation animation
            var rotation = new RotateTransform();
            spinner.RenderTransform = rotation;
            spinner.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            
            // The spin repeats forever and only ends when the spinner is removed from the grid.
            rotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);
            iconGrid.Children.Add(spinner);
        }
        
        // Disable button interaction
        button.IsEnabled = false;
    }

    /// <summary>
    /// Reloads the icon from the given path. The image size is set to 24 to match
    /// CreateRecordingButton.
    /// </summary>
    private void HideLoadingIndicator(Button button, string iconPath)
    {
        // Restore original icon
        if (button.Content is Grid iconGrid)
        {
            iconGrid.Children.Clear();
            
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                
                var icon = new Image
                {
                    Source = bitmap,
                    Width = 24,
                    Height = 24,
                    Stretch = Stretch.Uniform
                };
                
                iconGrid.Children.Add(icon);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[REC_CONTROL_WPF] Failed to restore icon: {iconPath}");
            }
        }
        
        // Re-enable button interaction
        button.IsEnabled = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Stops the ticks so Timer_Tick no longer touches the text after the window is gone.
        _timer.Stop();
        HideAllTooltips();
        HideConfirmation();

        // Ensure confirmation layer cannot intercept clicks
        if (_confirmationLayer != null)
        {
            _confirmationLayer.IsHitTestVisible = false;
            _confirmationLayer.Visibility = Visibility.Collapsed;
            _confirmationLayer.Children.Clear();
        }

        Logger.Info("[REC_CONTROL_WPF] Recording control bar closed and cleaned up");
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The cleanup below always runs after base.OnClosing.
        base.OnClosing(e);
        try
        {
            // Immediately disable all hit testing to prevent white screen blocking other windows
            IsHitTestVisible = false;

            // Disable hit testing on main content
            if (Content is UIElement mainContent)
            {
                mainContent.IsHitTestVisible = false;
            }

            // Hide all tooltips immediately
            HideAllTooltips();

            // Hide confirmation dialogs immediately
            HideConfirmation();

            // Disable hit testing on main container
            if (_mainContainer != null)
            {
                _mainContainer.IsHitTestVisible = false;
            }

            // Disable hit testing on confirmation layer
            if (_confirmationLayer != null)
            {
                _confirmationLayer.IsHitTestVisible = false;
                _confirmationLayer.Visibility = Visibility.Collapsed;
            }

            // Hide window completely
            Hide();

            // Remove from topmost first, then clear the noactivate style
            IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hWnd != IntPtr.Zero)
            {
                // Immediately remove from topmost list
                Topmost = false;
                SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE);
                
                // Clear noactivate style to restore normal window behavior
                int currentStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
                // Only the no-activate bit is removed. The tool window style stays set.
                currentStyle &= ~WS_EX_NOACTIVATE;
                SetWindowLong(hWnd, GWL_EXSTYLE, currentStyle);
                
                Logger.Debug("[REC_CONTROL_WPF] Removed topmost and noactivate flags");
            }

            Logger.Debug("[REC_CONTROL_WPF] Recording control bar closing...");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[REC_CONTROL_WPF] Error during window closing: {ex.Message}");
        }
    }
} // End of class
