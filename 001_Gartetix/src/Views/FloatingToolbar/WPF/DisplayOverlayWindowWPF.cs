/*
 * Shows a borderless, transparent, topmost window sized to one display. The window is tinted blue
 * and holds a centered card with the display's name, a resolution label and a Start Recording
 * button. The constructor converts the display's pixel bounds to device-independent units, builds
 * the whole visual tree in code through CreateUI and wires the input handlers. SourceInitialized
 * and OnContentRendered then adjust the native window once its handle exists. Escape and
 * right-click hand off to OverlayUtilityHelper.Instance.CloseAllOverlaysAsync, while the card's
 * close button and Start Recording close only this window; Start Recording then runs the callback
 * given at construction.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Utilities;

namespace Gartetix.Views.FloatingToolbar.WPF
{
    /// <summary>
    /// WPF-based overlay that covers entire display for visual highlighting
    /// Provides seamless highlighting across multiple displays without DPI conflicts
    /// </summary>
    public class DisplayOverlayWindowWPF : Window
    {
        /// <summary>
        /// Source of the window's position and size and of the name and resolution text; it must be
        /// assigned before CreateUI runs.
        /// </summary>
        private readonly DisplayInfo _display;
        /// <summary>
        /// Runs after this window has been closed by the Start Recording button.
        /// </summary>
        private readonly Action _onStartRecording;
        /// <summary>
        /// The full-window tinted Border; its background brush is the one animated on hover.
        /// </summary>
        private readonly Border _overlayBackground;
        /// <summary>
        /// Only To is set, so the fade starts from whatever color the brush has at that moment and
        /// raises alpha to 77 of 255.
        /// </summary>
        private readonly ColorAnimation _hoverInAnimation;
        /// <summary>
        /// Returns the tint to the resting alpha of 64 used in CreateUI, so hovering in and out
        /// ends on the original color.
        /// </summary>
        private readonly ColorAnimation _hoverOutAnimation;
        /// <summary>
        /// Holds whatever FindCloseButton returns, which may be null.
        /// </summary>
        private readonly Button _closeButton;
        
        /// <summary>
        /// Win32 call used to change only the z-order of the native window, once to force topmost
        /// and once to drop it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        
        /// <summary>
        /// Reads the 32-bit extended style so a single bit can be added or cleared without losing
        /// the others.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        /// <summary>
        /// Writes back the extended style after a bit has been changed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        
        /// <summary>
        /// Changes the DPI awareness of the whole process, not only this window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(int dpiFlag);

        /// <summary>
        /// Pseudo-handle values passed as int to SetProcessDpiAwarenessContext; only the
        /// per-monitor V2 value is used here.
        /// </summary>
        private enum DPI_AWARENESS_CONTEXT
        {
            DPI_AWARENESS_CONTEXT_UNAWARE = -1,
            DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = -2,
            DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = -3,
            DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4,
            DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED = -5
        }

        /// <summary>
        /// Insert-after value for SetWindowPos that places the window above all non-topmost
        /// windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// Combined as SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE = 0x0013, so the zero position and
        /// size passed with it are ignored and only the z-order changes.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;

        public DisplayOverlayWindowWPF(DisplayInfo display, Action onStartRecording)
        {
            // Both arguments are checked before any window property is touched, so a null never
            // produces a half-built window.
            _display = display ?? throw new ArgumentNullException(nameof(display));
            _onStartRecording = onStartRecording ?? throw new ArgumentNullException(nameof(onStartRecording));
            
            try
            {
                Logger.Info($"[DISPLAY_OVERLAY_WPF] Initializing overlay for: {display.Name}");

                Title = "Display Recording Overlay";
                // WPF requires WindowStyle.None whenever AllowsTransparency is true; the
                // transparent background lets only the tinted Border show.
                WindowStyle = WindowStyle.None;
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ResizeMode = ResizeMode.NoResize;
                Topmost = true;
                ShowInTaskbar = false;
                // Manual placement makes WPF use the Left and Top set below instead of centering
                // the window.
                WindowStartupLocation = WindowStartupLocation.Manual;

                // CRITICAL: Set bounds based on DPI scaling
                // If DPI > 1.0, the system is scaling us up, so we need to use logical coordinates
                double dpiScale = display.DpiScale <= 0 ? 1.0 : display.DpiScale;
                // Bounds are in physical pixels and WPF positions in device-independent units, so
                // each value is divided by the scale; for example X = 3840 and Width = 2880 at
                // scale 1.5 give Left = 2560 and Width = 1920.
                Left = display.Bounds.X / dpiScale;
                Top = display.Bounds.Y / dpiScale;
                Width = display.Bounds.Width / dpiScale;
                Height = display.Bounds.Height / dpiScale;

                // CreateUI reads _display, so this call depends on the field having been assigned
                // above.
                UIElement mainContent = CreateUI();
                Content = mainContent;
                
                // Relies on CreateUI returning a Grid whose first child is the tint Border;
                // reordering the children there would make this cast throw.
                _overlayBackground = (Border)((Grid)mainContent).Children[0];

                // The preview handler runs first in tunneling order and marks Escape handled, so
                // the bubbling KeyDown handler below is normally skipped for that key.
                PreviewKeyDown += Window_PreviewKeyDown;
                
                KeyDown += Window_KeyDown;
                
                // Global right-click to close overlay
                MouseRightButtonDown += async (s, e) =>
                {
                    Logger.Info($"[DISPLAY_OVERLAY_WPF] Right-click - closing overlay");
                    await Services.UI.OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
                };

                _hoverInAnimation = new ColorAnimation
                {
                    To = Color.FromArgb(77, 33, 55, 255),
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                _hoverOutAnimation = new ColorAnimation
                {
                    To = Color.FromArgb(64, 33, 55, 255),
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // Walks the content that was just assigned, so it must come after the Content
                // assignment.
                _closeButton = FindCloseButton((Grid)mainContent);
                // SourceInitialized fires once the native handle exists but before the window is
                // first shown, so the handle-based setup can be applied from the start.
                SourceInitialized += OnSourceInitialized;

                Logger.Info($"[DISPLAY_OVERLAY_WPF] Overlay window created successfully");
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so the caller gets no instance when
                // construction fails.
                Logger.Error(ex, $"[DISPLAY_OVERLAY_WPF] CRITICAL: Failed to create overlay window");
                throw;
            }
        }

        /// <summary>
        /// Runs once per window, when the native handle is created.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                // Get window handle
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                
                // A zero handle means there is no native window yet, so the capture setting is
                // skipped rather than passed a null handle.
                if (hwnd != IntPtr.Zero)
                {
                    // Exclude from screen capture
                    Win32Interop.ExcludeWindowFromCapture(hwnd);
                    Logger.Debug($"[DISPLAY_OVERLAY_WPF] Window excluded from screen capture");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[DISPLAY_OVERLAY_WPF] Failed to configure window properties");
            }
        }

        /// <summary>
        /// Builds a Grid, then the tint Border, an inner Grid and the centered card, in that
        /// nesting; the constructor and FindCloseButton locate parts by child index in this tree.
        /// </summary>
        private UIElement CreateUI()
        {
            var mainGrid = new Grid
            {
                Background = Brushes.Transparent
            };

            // The fill uses alpha 64 of the same blue that the 4-pixel edge uses at full opacity,
            // so the display stays visible under a colored frame.
            var overlayBackground = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(64, 33, 55, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 33, 55, 255)),
                BorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(0)
            };
            
            // Hover events are attached to the Border, so the tint changes whenever the pointer
            // enters or leaves the display area.
            overlayBackground.MouseEnter += OverlayBackground_MouseEnter;
            overlayBackground.MouseLeave += OverlayBackground_MouseLeave;

            var innerGrid = new Grid();
            
            var centerPanel = CreateCenterPanel();
            centerPanel.HorizontalAlignment = HorizontalAlignment.Center;
            centerPanel.VerticalAlignment = VerticalAlignment.Center;
            innerGrid.Children.Add(centerPanel);
            
            overlayBackground.Child = innerGrid;
            mainGrid.Children.Add(overlayBackground);

            return mainGrid;
        }

        /// <summary>
        /// Produces a 24x24 button showing a grey X that turns white on hover and closes only this
        /// window.
        /// </summary>
        private Button CreateCloseButton()
        {
            var button = new Button
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Width = 24,
                Height = 24,
                Cursor = Cursors.Hand
            };

            // The replacement template drops the default button chrome and keeps only a
            // transparent Grid and a ContentPresenter; the transparent, not null, background keeps
            // the whole 24x24 area clickable.
            var template = new ControlTemplate(typeof(Button));
            var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            grid.SetValue(System.Windows.Controls.Panel.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            grid.AppendChild(content);
            template.VisualTree = grid;
            button.Template = template;

            // The icon and its lines ignore hit testing, so clicks fall through to the button
            // itself.
            var closeIconCanvas = new Canvas
            {
                Width = 16,
                Height = 16,
                IsHitTestVisible = false
            };

            // The two lines run corner to corner inside the 16x16 canvas, from (2,2) to (14,14)
            // and from (14,2) to (2,14), forming an X with 2-pixel margins.
            var closeLine1 = new System.Windows.Shapes.Line
            {
                X1 = 2, Y1 = 2,
                X2 = 14, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };

            var closeLine2 = new System.Windows.Shapes.Line
            {
                X1 = 14, Y1 = 2,
                X2 = 2, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };

            closeIconCanvas.Children.Add(closeLine1);
            closeIconCanvas.Children.Add(closeLine2);

            button.Content = closeIconCanvas;

            // Finds the lines through the button's content instead of captured variables, so every
            // Line child of the canvas is recolored.
            button.MouseEnter += (s, e) =>
            {
                if (s is System.Windows.Controls.Button btn && btn.Content is Canvas canvas)
                {
                    foreach (var child in canvas.Children)
                    {
                        if (child is System.Windows.Shapes.Line line)
                        {
                            line.Stroke = System.Windows.Media.Brushes.White;
                        }
                    }
                }
            };

            // Restores the same grey, as a new brush, that the lines were created with.
            button.MouseLeave += (s, e) =>
            {
                if (s is System.Windows.Controls.Button btn && btn.Content is Canvas canvas)
                {
                    foreach (var child in canvas.Children)
                    {
                        if (child is System.Windows.Shapes.Line line)
                        {
                            line.Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137));
                        }
                    }
                }
            };

            button.Click += CloseButton_Click;

            return button;
        }
        

        /// <summary>
        /// Returns a Grid so the close button can sit in the same cell as the card and overlap its
        /// top-right corner.
        /// </summary>
        private Grid CreateCenterPanel()
        {
            var grid = new Grid();

            // The card is clamped to 500 to 800 units wide; the close button takes the top 39
            // units (15 margin + 24 height), which lies within the 50-unit top padding.
            var panelBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(255, 16, 16, 18)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 38, 39, 42)),
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(32, 50, 32, 32),
                MinWidth = 500,
                MaxWidth = 800
            };

            var stackPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Direction 315 puts the shadow down and to the right, and a depth of 2.83 gives about
            // 2 units on each axis, since 2.83 is close to 2 times the square root of 2.
            var nameTextBlock = new TextBlock
            {
                Text = _display.Name,
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 25, 0, 10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Direction = 315,
                    ShadowDepth = 2.83,
                    Opacity = 0.40,
                    BlurRadius = 0
                }
            };

            // The label is worked out separately from the window size; here the raw DpiScale is
            // used, without the fallback the constructor applies.
            double dpiScale = _display.DpiScale;
            int logicalWidth;
            int logicalHeight;

            // At scale 2.0 or above the pixel size is halved with integer division whatever the
            // exact scale, so 3840x2160 at 2.5 shows 1920 x 1080 rather than 1536 x 864.
            if (dpiScale >= 2.0)
            {
                logicalWidth = _display.Bounds.Width / 2;
                logicalHeight = _display.Bounds.Height / 2;
                Logger.Info($"[DISPLAY_OVERLAY_WPF] High DPI display ({dpiScale}x) - showing actual size: {logicalWidth}x{logicalHeight}");
            }
            else
            {
                // Below 2.0 the size is divided by the real scale and truncated; 2880x1800 at 1.5
                // shows 1920 x 1200.
                logicalWidth = (int)(_display.Bounds.Width / dpiScale);
                logicalHeight = (int)(_display.Bounds.Height / dpiScale);
                Logger.Debug($"[DISPLAY_OVERLAY_WPF] Normal DPI display ({dpiScale}x) - showing logical size: {logicalWidth}x{logicalHeight}");
            }

            var resolutionTextBlock = new TextBlock
            {
                Text = $"{logicalWidth} x {logicalHeight}",
                FontSize = 13,
                FontWeight = FontWeights.Light,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 25, 0, 25)
            };

            // The 50-unit bottom margin, together with the card's 32-unit padding, sets the space
            // below the button.
            var button = CreateStartRecordingButton();
            button.Margin = new Thickness(0, 0, 0, 50);

            stackPanel.Children.Add(nameTextBlock);
            stackPanel.Children.Add(resolutionTextBlock);
            stackPanel.Children.Add(button);

            panelBorder.Child = stackPanel;
            grid.Children.Add(panelBorder);

            // Added after the card, so it is drawn on top of it and receives clicks in that
            // corner.
            var innerCloseButton = CreateInnerCloseButton();
            innerCloseButton.HorizontalAlignment = HorizontalAlignment.Right;
            innerCloseButton.VerticalAlignment = VerticalAlignment.Top;
            innerCloseButton.Margin = new Thickness(0, 15, 15, 0);
            grid.Children.Add(innerCloseButton);

            return grid;
        }

        /// <summary>
        /// Builds the same X button as CreateCloseButton, with the same template, colors and click
        /// handler.
        /// </summary>
        private Button CreateInnerCloseButton()
        {
            var button = new Button
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Width = 24,
                Height = 24,
                Cursor = Cursors.Hand
            };

            var template = new ControlTemplate(typeof(Button));
            var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            grid.SetValue(System.Windows.Controls.Panel.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            grid.AppendChild(content);
            template.VisualTree = grid;
            button.Template = template;

            var closeIconCanvas = new Canvas
            {
                Width = 16,
                Height = 16,
                IsHitTestVisible = false
            };

            var closeLine1 = new System.Windows.Shapes.Line
            {
                X1 = 2, Y1 = 2,
                X2 = 14, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };

            var closeLine2 = new System.Windows.Shapes.Line
            {
                X1 = 14, Y1 = 2,
                X2 = 2, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };

            closeIconCanvas.Children.Add(closeLine1);
            closeIconCanvas.Children.Add(closeLine2);

            button.Content = closeIconCanvas;

            button.MouseEnter += (s, e) =>
            {
                if (s is System.Windows.Controls.Button btn && btn.Content is Canvas canvas)
                {
                    foreach (var child in canvas.Children)
                    {
                        if (child is System.Windows.Shapes.Line line)
                        {
                            line.Stroke = System.Windows.Media.Brushes.White;
                        }
                    }
                }
            };

            button.MouseLeave += (s, e) =>
            {
                if (s is System.Windows.Controls.Button btn && btn.Content is Canvas canvas)
                {
                    foreach (var child in canvas.Children)
                    {
                        if (child is System.Windows.Shapes.Line line)
                        {
                            line.Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137));
                        }
                    }
                }
            };

            button.Click += CloseButton_Click;

            return button;
        }
        
        /// <summary>
        /// Produces the blue call-to-action button; its template is what lets the hover color
        /// change show.
        /// </summary>
        private Button CreateStartRecordingButton()
        {
            var button = new Button
            {
                Content = "Start Recording",
                Padding = new Thickness(32, 14, 32, 14),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(255, 33, 55, 255)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            // TemplateBindings tie the Border's background and padding to the button's own
            // properties, so setting button.Background in the hover handlers repaints the rounded
            // Border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            
            border.AppendChild(contentPresenter);
            template.VisualTree = border;
            button.Template = template;

            // Hover swaps to a darker blue, 26,44,204, and leaving restores the exact fill the
            // button was created with.
            button.MouseEnter += (s, e) =>
            {
                button.Background = new SolidColorBrush(Color.FromArgb(255, 26, 44, 204));
            };

            button.MouseLeave += (s, e) =>
            {
                button.Background = new SolidColorBrush(Color.FromArgb(255, 33, 55, 255));
            };

            // Clicking closes this window and then starts the callback.
            button.Click += StartRecordingButton_Click;

            return button;
        }
        
        

        /// <summary>
        /// Follows the first child at each level: the tint Border, then its inner Grid, then that
        /// Grid's first child, returned through an as-cast; any break in that shape gives null.
        /// </summary>
        private Button? FindCloseButton(Grid mainGrid)
        {
            if (mainGrid.Children.Count > 0 && mainGrid.Children[0] is Border border)
            {
                if (border.Child is Grid innerGrid && innerGrid.Children.Count > 0)
                {
                    return innerGrid.Children[0] as Button;
                }
            }
            return null;
        }

        /// <summary>
        /// Animates the brush's Color property in place; because the animation has no From value,
        /// leaving mid-fade reverses smoothly from the current color.
        /// </summary>
        private void OverlayBackground_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_overlayBackground.Background is SolidColorBrush brush)
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty, _hoverInAnimation);
            }
        }

        private void OverlayBackground_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_overlayBackground.Background is SolidColorBrush brush)
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty, _hoverOutAnimation);
            }
        }

        /// <summary>
        /// Closes only this window, not the other overlays; errors from Close are logged and not
        /// rethrown to the input system.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info($"[DISPLAY_OVERLAY_WPF] Close button clicked");
                Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[DISPLAY_OVERLAY_WPF] Error closing overlay");
            }
        }
        
        /// <summary>
        /// Handles Escape while it tunnels down, before any child can consume it, and sets Handled
        /// before the await so routing stops at once.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Logger.Info($"[DISPLAY_OVERLAY_WPF] ESC key pressed (PreviewKeyDown) - closing overlay");
                e.Handled = true;
                await Services.UI.OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
            }
        }
        
        /// <summary>
        /// Second route for Escape through the bubbling event; it runs the same close call if the
        /// key arrives without the preview handler having handled it.
        /// </summary>
        private async void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Logger.Info($"[DISPLAY_OVERLAY_WPF] ESC key pressed (KeyDown) - closing overlay");
                e.Handled = true;
                await Services.UI.OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
            }
        }
        
        /// <summary>
        /// Close runs before the callback, so by the time recording starts OnClosing has already
        /// hidden the window and dropped its topmost state. An exception from the callback is
        /// logged, not rethrown.
        /// </summary>
        private void StartRecordingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info($"[DISPLAY_OVERLAY_WPF] Starting recording for: {_display.Name}");
                Close();
                _onStartRecording?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[DISPLAY_OVERLAY_WPF] Error starting recording");
            }
        }
        
        /// <summary>
        /// Runs after the first render, when the native handle is certain to exist, so the style,
        /// z-order and focus changes apply to a visible window.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                
                // Hide window from all taskbar thumbnails using WS_EX_TOOLWINDOW
                // This prevents the overlay from appearing in thumbnail previews
                HideWindowFromTaskbar(hwnd);
                
                // Set per-monitor DPI awareness for crisp rendering
                SetProcessDpiAwarenessContext((int)DPI_AWARENESS_CONTEXT.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                
                // Re-asserts topmost at the native level without moving, resizing or activating;
                // activation is then done explicitly below.
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, 
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

                // Activation and keyboard focus are needed for the Escape handlers to receive key
                // presses.
                Activate();
                Focus();
                
                if (Content is UIElement content)
                {
                    content.Focus();
                }
                
                Logger.Info($"[DISPLAY_OVERLAY_WPF] Window rendering completed and focused");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[DISPLAY_OVERLAY_WPF] Error in OnContentRendered");
            }
        }
        
        
        /// <summary>
        /// Hides window from taskbar and all thumbnail previews using WS_EX_TOOLWINDOW
        /// </summary>
        private static void HideWindowFromTaskbar(IntPtr hwnd)
        {
            // Get current extended window styles
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            
            // Add WS_EX_TOOLWINDOW to hide from taskbar and thumbnails
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);
        }
        
        /// <summary>
        /// base.OnClosing runs first; the cleanup below then runs whatever its handlers did.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            
            try
            {
                // Turning off hit testing on both the window and its content stops further clicks
                // and hover animations while closing.
                IsHitTestVisible = false;
                
                if (Content is UIElement content)
                {
                    content.IsHitTestVisible = false;
                }
                
                // Hide the window immediately to prevent it from being captured
                Hide();
                
                // Force remove from Z-order to ensure it's immediately excluded from screenshots
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // Without a native handle there is nothing to reorder or restyle, so only hiding
                // and logging happen.
                if (hwnd != IntPtr.Zero)
                {
                    // Remove topmost z-order status
                    Topmost = false;
                    
                    // Place behind every topmost window to be safe
                    IntPtr HWND_NOTOPMOST = new IntPtr(-2);
                    // This changes only the z-order, to behind the topmost windows, so the window
                    // is neither activated nor moved.
                    SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0, 
                        SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                    
                    // Remove the noactivate flag so the window can be properly closed
                    int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                    // AND with the complement clears only bit 0x08000000 and leaves every other
                    // extended style bit as it was.
                    exStyle &= ~0x08000000; // WS_EX_NOACTIVATE
                    SetWindowLong(hwnd, GWL_EXSTYLE, exStyle);
                    
                    Logger.Debug($"[DISPLAY_OVERLAY_WPF] Removed topmost and noactivate flags");
                }
                
                Logger.Debug($"[DISPLAY_OVERLAY_WPF] Display overlay closing...");
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and swallowed, so closing always continues.
                Logger.Warning($"[DISPLAY_OVERLAY_WPF] Error during window closing: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Disables hit testing on the content once more after close, then lets the base class
        /// raise Closed last.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (Content is UIElement content)
            {
                content.IsHitTestVisible = false;
            }
            
            Logger.Info($"[DISPLAY_OVERLAY_WPF] Display overlay closed and cleaned up");
            base.OnClosed(e);
        }
    }
}
