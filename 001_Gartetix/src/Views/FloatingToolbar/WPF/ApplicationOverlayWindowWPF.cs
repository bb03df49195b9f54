/*
 * Shows a borderless, transparent, topmost WPF window laid exactly over another application's
 * window. The overlay is tinted blue and holds a central card with the application's name, its
 * current size, a resize menu and a Start Recording button. The constructor measures the target
 * with Win32 calls, converts its physical rectangle to WPF logical units using the target's DPI,
 * builds the visual tree, then creates a WindowDimensionManager from the display's working area;
 * further Win32 setup waits for SourceInitialized and OnContentRendered, when a window handle
 * exists. Choosing a size stores it in Configuration, resizes the target through WindowResizer,
 * then re-measures the target and moves the overlay to match. Escape, a right-click or the close
 * button closes all overlays through OverlayUtilityHelper, while Start Recording closes only this
 * window and then invokes the supplied callback.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Diagnostics;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Services.UI;
using Gartetix.Services.WindowManagement;
using Gartetix.Utilities;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Gartetix.Views.FloatingToolbar.WPF
{
    /// <summary>
    /// One overlay per target window: the position is read from the target only at construction and
    /// after a resize chosen from the menu, so the overlay does not follow the target when it is
    /// moved or resized by other means.
    /// </summary>
    public class ApplicationOverlayWindowWPF : Window
    {
        /// <summary>
        /// Supplies the target handle for every Win32 query here, plus Title, Bounds and
        /// ProcessName for logging, display lookup and name fallbacks; the constructor rejects
        /// null.
        /// </summary>
        private readonly WindowInfo _window;
        /// <summary>
        /// Invoked only from StartRecordingButton_Click, after Close() has returned.
        /// </summary>
        private readonly Action _onStartRecording;
        /// <summary>
        /// First child of the root Grid; the Color of its background brush is what the hover
        /// animations change.
        /// </summary>
        private readonly Border _overlayBackground;
        /// <summary>
        /// Kept in fields so the same two animation objects are reused on every enter and leave.
        /// </summary>
        private readonly ColorAnimation _hoverInAnimation;
        private readonly ColorAnimation _hoverOutAnimation;

        // Resize functionality fields
        private WindowDimensionManager _dimensionManager;
        /// <summary>
        /// Starts from Configuration.PreferredWindowSize and is replaced by the key of each size
        /// picked from the menu.
        /// </summary>
        private string _currentSizeKey;
        /// <summary>
        /// Created in CreateCenterPanel, which runs from the constructor before
        /// InitializeDimensionManager; UpdateSizeDisplay skips its update while this is still null.
        /// </summary>
        private TextBlock _sizeText;
        /// <summary>
        /// Used as the placement target of the resize context menu.
        /// </summary>
        private Button _resizeButton;

        // Win32 API imports
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// SetLastError lets a caller read the Win32 error after a failed call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Returns 0 on failure; each caller in this class replaces 0 with 96, so the DPI divisor
        /// is never zero.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Reads the extended style as a 32-bit int; callers read it, change bits and write it
        /// back, so the other style bits survive.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Yields the owning process id through the out parameter; the return value is not used
        /// here.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Returns a zero handle on failure, which GetExecutablePathFromPID checks before using it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        /// <summary>
        /// lpdwSize carries the buffer capacity in characters on input and the written length on
        /// output.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, System.Text.StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Receives a DPI_AWARENESS_CONTEXT value from the enum below, cast to int.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(int dpiFlag);

        /// <summary>
        /// Passing -1 as the insert-after handle puts a window in the topmost band; OnClosing uses
        /// -2 to take it out.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Index of the extended window style for GetWindowLong and SetWindowLong.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// The SWP flags are combined with bitwise OR so one SetWindowPos call can change only the
        /// Z-order.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// Limited query rights are all QueryFullProcessImageName needs.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// Only PER_MONITOR_AWARE_V2 is passed anywhere in this class, from OnContentRendered.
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
        /// Field order must match the Win32 RECT layout (left, top, right, bottom) for the
        /// marshalled out parameter; Right and Bottom are edges, so width is Right - Left.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Order matters: CreateUI must run before _overlayBackground is read from Children[0] and
        /// before InitializeDimensionManager, which writes into _sizeText created by CreateUI. Any
        /// exception is logged and rethrown, so the caller never receives a half-built overlay.
        /// </summary>
        public ApplicationOverlayWindowWPF(WindowInfo window, Action onStartRecording)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));
            _onStartRecording = onStartRecording ?? throw new ArgumentNullException(nameof(onStartRecording));

            // Initialize with configured preferred size
            _currentSizeKey = Configuration.PreferredWindowSize;

            try
            {
                Logger.Info($"[APP_OVERLAY_WPF] Initializing overlay for: {window.Title}");

                // Basic window configuration
                Title = "Application Recording Overlay";
                WindowStyle = WindowStyle.None;
                // AllowsTransparency requires WindowStyle.None and can only be set before the
                // window is shown, so it sits in the constructor; with the transparent Background
                // it lets the rounded, semi-transparent Border define every visible pixel.
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ResizeMode = ResizeMode.NoResize;
                Topmost = true;
                ShowInTaskbar = false;
                // Manual startup location keeps the Left and Top that PositionOverWindow sets
                // next, instead of letting WPF place the window itself.
                WindowStartupLocation = WindowStartupLocation.Manual;

                // Position over the target window
                PositionOverWindow();

                // Create UI
                var mainGrid = CreateUI();
                Content = mainGrid;

                // Store reference to overlay background for animations
                var grid = (Grid)mainGrid;
                // Relies on CreateUI adding the Border as the Grid's first child; reordering the
                // children there would make this cast throw and the constructor rethrow.
                _overlayBackground = (Border)grid.Children[0];

                // Set up keyboard handling
                PreviewKeyDown += Window_PreviewKeyDown;
                KeyDown += Window_KeyDown;

                // Set up right-click handling to close overlay
                MouseRightButtonDown += async (s, e) =>
                {
                    // Any right-click that reaches the window closes every overlay, not only this
                    // one.
                    Logger.Info("[APP_OVERLAY_WPF] Right-click - closing all overlays");
                    await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
                };

                // Create animations
                _hoverInAnimation = new ColorAnimation
                {
                    To = Color.FromArgb(77, 33, 55, 255),
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // Both animations give only a To colour, so each starts from the brush's current
                // colour; they differ only in alpha, 77 on hover against the resting 64 set in
                // CreateUI.
                _hoverOutAnimation = new ColorAnimation
                {
                    To = Color.FromArgb(64, 33, 55, 255),
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // Initialize dimension manager for resize functionality
                InitializeDimensionManager();

                // Set up source initialized handler for proper window configuration
                SourceInitialized += OnSourceInitialized;

                Logger.Info("[APP_OVERLAY_WPF] Overlay window created successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] CRITICAL: Failed to create overlay window");
                throw;
            }
        }

        /// <summary>
        /// SourceInitialized is the first point where the HWND exists, so capture exclusion is
        /// applied here and not in the constructor; a failure is only logged and the overlay stays
        /// usable.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

                if (windowHandle != IntPtr.Zero)
                {
                    // Exclude this overlay window from screen capture/recording
                    Win32Interop.ExcludeWindowFromCapture(windowHandle);
                    Logger.Debug("[APP_OVERLAY_WPF] Window excluded from screen capture");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] Failed to configure window properties");
            }
        }
        /// <summary>
        /// Converts the target's physical rectangle into WPF logical units by dividing by dpi/96.
        /// Example: dpi 144 gives divisor 1.5, so a rect (300,150)-(2220,1230) becomes Left 200,
        /// Top 100, Width 1280, Height 720. If GetWindowRect fails, the method returns before
        /// touching Left, Top, Width and Height, so the overlay keeps whatever geometry it had.
        /// </summary>
        private void PositionOverWindow()
        {
            try
            {
                // Get window rect in PHYSICAL pixels
                if (!GetWindowRect(_window.Handle, out RECT rect))
                {
                    Logger.Warning("[APP_OVERLAY_WPF] Failed to get window rect");
                    return;
                }

                // Get DPI for the window (96 = 100%, 120 = 125%, 144 = 150%)
                uint dpi = GetDpiForWindow(_window.Handle);
                if (dpi == 0) dpi = 96; // Default to 100% if GetDpiForWindow fails

                // Uses the target window's DPI rather than the overlay's own, so the overlay
                // matches the target on the target's monitor.
                double divisor = dpi / 96.0;

                Logger.Debug($"[APP_OVERLAY_WPF] Window DPI: {dpi} ({divisor:F2}x scale)");

                // Convert physical pixels to logical pixels
                Left = rect.Left / divisor;
                Top = rect.Top / divisor;
                Width = (rect.Right - rect.Left) / divisor;
                Height = (rect.Bottom - rect.Top) / divisor;

                Logger.Debug($"[APP_OVERLAY_WPF] Physical: {rect.Right - rect.Left}x{rect.Bottom - rect.Top} at ({rect.Left}, {rect.Top})");
                Logger.Debug($"[APP_OVERLAY_WPF] Logical (DPI {divisor:F2}x): {Width}x{Height} at ({Left}, {Top})");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] Failed to position window");
            }
        }

        /// <summary>
        /// Tests the centre of the window rectangle against half-open display bounds, so a point on
        /// the right or bottom edge belongs to the neighbouring display. Integer division
        /// truncates: Left 0 and Right 1919 give centreX 959.
        /// </summary>
        private bool IsWindowOnDisplay(IntPtr hwnd, DisplayInfo display)
        {
            if (!GetWindowRect(hwnd, out RECT windowRect))
                return false;

            // Check if the window's center point is within the display bounds
            var centerX = (windowRect.Left + windowRect.Right) / 2;
            var centerY = (windowRect.Top + windowRect.Bottom) / 2;

            return centerX >= display.Bounds.X &&
                   centerX < display.Bounds.X + display.Bounds.Width &&
                   centerY >= display.Bounds.Y &&
                   centerY < display.Bounds.Y + display.Bounds.Height;
        }

        /// <summary>
        /// Picks a display by handle, then by the stored Bounds, then the primary display, taking
        /// the first non-null result. The working area is divided by the target's DPI divisor and
        /// truncated, so the manager's sizes are in the same logical units later given to
        /// WindowResizer. If every lookup returns null, _dimensionManager stays null and the resize
        /// menu does not open.
        /// </summary>
        private void InitializeDimensionManager()
        {
            try
            {
                // Get display info for the window
                var displayManager = DisplayManager.Instance;
                var display = displayManager.GetDisplayForWindow(_window.Handle)
                           ?? displayManager.GetDisplayFromRectangle(_window.Bounds)
                           ?? displayManager.GetPrimaryDisplay();

                if (display != null)
                {
                    // Initialize dimension manager with display working area
                    // Convert physical display bounds to logical pixels for DPI-aware window sizing
                    uint dpi = GetDpiForWindow(_window.Handle);
                    if (dpi == 0) dpi = 96;
                    double divisor = dpi / 96.0;
                    // Example: a 2560x1400 working area at dpi 120 (divisor 1.25) gives 2048x1120;
                    // the int cast drops any fraction.
                    int logicalWidth = (int)(display.WorkingArea.Width / divisor);
                    int logicalHeight = (int)(display.WorkingArea.Height / divisor);

                    Logger.Debug($"[APP_OVERLAY_WPF] Display DPI: {dpi} ({divisor:F2}x scale), Logical: {logicalWidth}x{logicalHeight}");
                    _dimensionManager = new WindowDimensionManager(logicalWidth, logicalHeight);

                    // Update UI with current window size
                    if (GetWindowRect(_window.Handle, out RECT rect))
                    {
                        int width = rect.Right - rect.Left;
                        int height = rect.Bottom - rect.Top;
                        UpdateSizeDisplay(width, height);
                    }
                }

                Logger.Debug("[APP_OVERLAY_WPF] Dimension manager initialized");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] Failed to initialize dimension manager");
            }
        }

        /// <summary>
        /// Takes physical pixels and shows logical ones using the target's current DPI, truncating:
        /// 1920x1080 at dpi 120 shows "1536 x 864". Does nothing until CreateCenterPanel has
        /// created _sizeText.
        /// </summary>
        private void UpdateSizeDisplay(int width, int height)
        {
            if (_sizeText != null)
            {
                // Convert physical pixels to logical pixels for display
                uint dpi = GetDpiForWindow(_window.Handle);
                if (dpi == 0) dpi = 96;
                double divisor = dpi / 96.0;
                int logicalWidth = (int)(width / divisor);
                int logicalHeight = (int)(height / divisor);

                _sizeText.Text = $"{logicalWidth} x {logicalHeight}";
            }
        }

        /// <summary>
        /// Builds root Grid, then the tinted Border (4 px blue outline, radius 10), then a
        /// container Grid, then the centred card. The Border's background is a freshly created,
        /// unfrozen SolidColorBrush, which is what allows the hover animations to animate its
        /// Color.
        /// </summary>
        private UIElement CreateUI()
        {
            var mainGrid = new Grid
            {
                Background = Brushes.Transparent
            };

            var overlayBackground = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(64, 33, 55, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 33, 55, 255)),
                BorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(10)
            };
            // The handlers sit on the Border, so moving the mouse onto the card, a descendant of
            // the Border, keeps the raised tint instead of firing MouseLeave.
            overlayBackground.MouseEnter += OverlayBackground_MouseEnter;
            overlayBackground.MouseLeave += OverlayBackground_MouseLeave;

            var containerGrid = new Grid();

            // Center panel
            var centerPanel = CreateCenterPanel();
            centerPanel.HorizontalAlignment = HorizontalAlignment.Center;
            centerPanel.VerticalAlignment = VerticalAlignment.Center;
            containerGrid.Children.Add(centerPanel);

            overlayBackground.Child = containerGrid;
            mainGrid.Children.Add(overlayBackground);

            return mainGrid;
        }

        /// <summary>
        /// Produces a 24x24 button showing a grey X that turns white while hovered; clicking it
        /// runs CloseButton_Click.
        /// </summary>
        private Button CreateCloseButton()
        {
            var closeButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Width = 24,
                Height = 24,
                Cursor = Cursors.Hand
            };
            
            // Replacing the template drops the default button chrome; the Grid's Transparent (not
            // null) background keeps the whole 24x24 area hit-testable, since the canvas and lines
            // ignore hit tests and clicks fall through them to the Grid.
            var closeButtonTemplate = new ControlTemplate(typeof(Button));
            var closeButtonFactory = new FrameworkElementFactory(typeof(Grid));
            closeButtonFactory.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            closeButtonFactory.AppendChild(contentFactory);
            closeButtonTemplate.VisualTree = closeButtonFactory;
            closeButton.Template = closeButtonTemplate;
            
            var iconCanvas = new Canvas { Width = 16, Height = 16, IsHitTestVisible = false };
            // Two lines on a 16x16 canvas, (2,2) to (14,14) and (14,2) to (2,14), form the X with
            // a 2 px margin on each side; round caps soften their ends.
            var line1 = new Line
            {
                X1 = 2, Y1 = 2, X2 = 14, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            var line2 = new Line
            {
                X1 = 14, Y1 = 2, X2 = 2, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            iconCanvas.Children.Add(line1);
            iconCanvas.Children.Add(line2);
            
            closeButton.Content = iconCanvas;
            
            // Hover recolours every Line on the button's canvas; leave assigns a new brush in the
            // resting grey rather than reusing one.
            closeButton.MouseEnter += (s, e) => {
                if ((s as Button)?.Content is Canvas c) {
                    foreach (var child in c.Children) {
                        if (child is Line l) l.Stroke = Brushes.White;
                    }
                }
            };
            closeButton.MouseLeave += (s, e) => {
                if ((s as Button)?.Content is Canvas c) {
                    foreach (var child in c.Children) {
                        if (child is Line l) l.Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137));
                    }
                }
            };
            closeButton.Click += CloseButton_Click;

            return closeButton;
        }

        /// <summary>
        /// Layers the card and the close button in one Grid cell; the button is added second so it
        /// draws on top of the card's top-right corner.
        /// </summary>
        private Grid CreateCenterPanel()
        {
            var container = new Grid();

            // Dark background container with border and tip arrow
            var backgroundContainer = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(255, 16, 16, 18)),  // #101012
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 38, 39, 42)),  // #26272A
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(32, 50, 32, 32),
                MinWidth = 500,
                MaxWidth = 800
            };

            var contentStack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Application name (main focus)
            var appNameText = new TextBlock
            {
                Text = GetAppName(_window),
                FontSize = 28,
                FontWeight = FontWeights.Medium,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 20),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Direction = 315,
                    ShadowDepth = 2.83,
                    Opacity = 0.4,
                    BlurRadius = 0
                }
            };
            contentStack.Children.Add(appNameText);

            // Resize section
            var resizePanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 25)
            };

            // Size text
            _sizeText = new TextBlock
            {
                Text = "1920 x 1080",
                FontSize = 14,
                FontWeight = FontWeights.Regular,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            // This initial text stays visible until InitializeDimensionManager reports the real
            // size, and remains if that report cannot be made.
            resizePanel.Children.Add(_sizeText);

            // Resize button
            _resizeButton = CreateResizeButton();
            _resizeButton.Margin = new Thickness(12, 0, 0, 0);
            resizePanel.Children.Add(_resizeButton);

            contentStack.Children.Add(resizePanel);

            // Start Recording button
            var startButton = CreateStartRecordingButton();
            startButton.Margin = new Thickness(0, 5, 0, 50); // Bottom margin for tip arrow
            contentStack.Children.Add(startButton);

            backgroundContainer.Child = contentStack;
            container.Children.Add(backgroundContainer);

            // Add X button in top-right corner of background container
            var innerCloseButton = CreateInnerCloseButton();
            innerCloseButton.HorizontalAlignment = HorizontalAlignment.Right;
            innerCloseButton.VerticalAlignment = VerticalAlignment.Top;
            // Margins of 15 place the 24 px button between 15 and 39 px below the card's top edge,
            // inside the card's 50 px top padding, so it stays clear of the application name.
            innerCloseButton.Margin = new Thickness(0, 15, 15, 0);
            container.Children.Add(innerCloseButton);

            return container;
        }

        /// <summary>
        /// Builds the close button that CreateCenterPanel places on the card; its template, X icon
        /// and hover behaviour match CreateCloseButton, and it uses the same click handler.
        /// </summary>
        private Button CreateInnerCloseButton()
        {
            var closeButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Width = 24,
                Height = 24,
                Cursor = Cursors.Hand
            };

            // Simplified template without corner radius
            var closeButtonTemplate = new ControlTemplate(typeof(Button));
            var closeButtonFactory = new FrameworkElementFactory(typeof(Grid));
            closeButtonFactory.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            closeButtonFactory.AppendChild(contentFactory);
            closeButtonTemplate.VisualTree = closeButtonFactory;
            closeButton.Template = closeButtonTemplate;

            // X icon in #828189
            var iconCanvas = new Canvas { Width = 16, Height = 16, IsHitTestVisible = false };
            var line1 = new Line
            {
                X1 = 2, Y1 = 2, X2 = 14, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            var line2 = new Line
            {
                X1 = 14, Y1 = 2, X2 = 2, Y2 = 14,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            iconCanvas.Children.Add(line1);
            iconCanvas.Children.Add(line2);

            closeButton.Content = iconCanvas;

            // Add hover effect for close button
            closeButton.MouseEnter += (s, e) => {
                if ((s as Button)?.Content is Canvas c) {
                    foreach (var child in c.Children) {
                        if (child is Line l) l.Stroke = Brushes.White;
                    }
                }
            };
            closeButton.MouseLeave += (s, e) => {
                if ((s as Button)?.Content is Canvas c) {
                    foreach (var child in c.Children) {
                        if (child is Line l) l.Stroke = new SolidColorBrush(Color.FromArgb(255, 130, 129, 137));
                    }
                }
            };
            closeButton.Click += CloseButton_Click;

            return closeButton;
        }

        /// <summary>
        /// White fill at alpha 77 at rest and 128 while hovered; a new brush is assigned on each
        /// change.
        /// </summary>
        private Button CreateResizeButton()
        {
            var resizeButton = new Button
            {
                Content = "Resize",
                Padding = new Thickness(12, 5, 12, 5),
                FontSize = 12,
                FontWeight = FontWeights.Regular,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };

            // Custom template for rounded corners
            var buttonTemplate = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            // The TemplateBinding ties the Border's Background and Padding to the button's own
            // properties, so the Background set by the hover handlers shows; a custom template
            // without it would ignore those properties.
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            buttonTemplate.VisualTree = borderFactory;
            resizeButton.Template = buttonTemplate;

            // Hover effect
            resizeButton.MouseEnter += (s, e) => {
                resizeButton.Background = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            };

            resizeButton.MouseLeave += (s, e) => {
                resizeButton.Background = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255));
            };

            resizeButton.Click += ResizeButton_Click;

            return resizeButton;
        }

        /// <summary>
        /// Same template approach with corner radius 8; hover swaps the blue fill for a darker
        /// blue, and leave restores the fill that also colours the overlay's outline.
        /// </summary>
        private Button CreateStartRecordingButton()
        {
            var startButton = new Button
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

            // Create rounded button template
            var buttonTemplate = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            buttonTemplate.VisualTree = borderFactory;
            startButton.Template = buttonTemplate;

            // Hover effect
            startButton.MouseEnter += (s, e) => {
                startButton.Background = new SolidColorBrush(Color.FromArgb(255, 26, 44, 204)); // Darker blue on hover
            };

            startButton.MouseLeave += (s, e) => {
                startButton.Background = new SolidColorBrush(Color.FromArgb(255, 33, 55, 255)); // Original blue
            };

            startButton.Click += StartRecordingButton_Click;

            return startButton;
        }

        /// <summary>
        /// Resolves a display name in three tiers: version resources of the process's executable
        /// (ProductName, then FileDescription), then a formatted ProcessName with a few fixed
        /// mappings, then the window title. Example: with no readable version info and ProcessName
        /// "msedge.exe", the name becomes "msedge", then "Msedge", then "Microsoft Edge".
        /// </summary>
        private string GetAppName(WindowInfo window)
        {
            try
            {
                // Try to get marketing name from version info first
                GetWindowThreadProcessId(window.Handle, out uint processId);
                var exePath = GetExecutablePathFromPID(processId);

                // File.Exists guards GetVersionInfo, which throws for a missing file.
                if (!string.IsNullOrEmpty(exePath) && System.IO.File.Exists(exePath))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(exePath);

                    // Prefer ProductName (marketing name) over FileDescription
                    if (!string.IsNullOrEmpty(versionInfo.ProductName))
                    {
                        Logger.Debug($"[APP_OVERLAY_WPF] Got marketing name: {versionInfo.ProductName}");
                        return versionInfo.ProductName;
                    }

                    if (!string.IsNullOrEmpty(versionInfo.FileDescription))
                    {
                        Logger.Debug($"[APP_OVERLAY_WPF] Got file description: {versionInfo.FileDescription}");
                        return versionInfo.FileDescription;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the first tier is logged at debug level only and falls through to
                // the process-name tier.
                Logger.Debug($"[APP_OVERLAY_WPF] Failed to get version info: {ex.Message}");
            }

            // Fallback to process name with formatting
            if (!string.IsNullOrEmpty(window.ProcessName))
            {
                // Replace is case-sensitive and removes every ".exe" occurrence, so "CODE.EXE"
                // keeps its suffix.
                var processName = window.ProcessName.Replace(".exe", "");
                if (processName.Length > 0)
                {
                    // Only the first letter is upper-cased and the rest kept as it is, so the
                    // switch matches "msedge" but not "MSEDGE".
                    processName = char.ToUpper(processName[0]) + processName.Substring(1);

                    // Common app name mappings
                    return processName switch
                    {
                        "Msedge" => "Microsoft Edge",
                        "Chrome" => "Google Chrome",
                        "Firefox" => "Mozilla Firefox",
                        "Code" => "Visual Studio Code",
                        "Explorer" => "File Explorer",
                        "Notepad" => "Notepad",
                        _ => processName
                    };
                }
            }

            // Reached when ProcessName is null, empty or nothing but ".exe".
            return window.Title;
        }

        /// <summary>
        /// Opens the process with limited query rights and reads its full image path into a
        /// 1024-character buffer; returns null when the process cannot be opened, the query fails
        /// or anything throws. The handle is closed on both the success and the failure branch.
        /// </summary>
        private string GetExecutablePathFromPID(uint pid)
        {
            try
            {
                IntPtr procHandle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (procHandle == IntPtr.Zero)
                    return null;

                var exePath = new System.Text.StringBuilder(1024);
                // size carries the capacity in, and QueryFullProcessImageName writes back the
                // length of the path.
                int size = exePath.Capacity;

                if (QueryFullProcessImageName(procHandle, 0, exePath, ref size))
                {
                    CloseHandle(procHandle);
                    return exePath.ToString();
                }

                CloseHandle(procHandle);
            }
            catch
            {
                // Ignore errors
            }

            return null;
        }

        // Event Handlers
        private void ResizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds a new context menu on every click: active popular sizes first, then one
            // submenu per aspect ratio that has at least one active size. Each leaf item carries
            // its size key in Tag; OnResizeSizeSelected acts only when that Tag is a string.
            try
            {
                // Null when InitializeDimensionManager found no display or threw.
                if (_dimensionManager == null)
                {
                    Logger.Warning("[APP_OVERLAY_WPF] No dimension manager available");
                    return;
                }

                var contextMenu = new ContextMenu();
                var collection = _dimensionManager.DimensionCollection;

                // Add popular sizes
                foreach (var size in collection.PopularSizes.Where(s => s.IsActive))
                {
                    var item = new MenuItem
                    {
                        Header = size.Label,
                        Tag = size.Key
                    };
                    item.Click += OnResizeSizeSelected;
                    contextMenu.Items.Add(item);
                }

                // Add separator if there are aspect ratios
                if (collection.PopularSizes.Any(s => s.IsActive) && collection.AspectRatios.Any())
                {
                    // Added when an active popular size exists and the collection has any
                    // aspect-ratio group; the groups are filtered for active sizes only after this
                    // check.
                    contextMenu.Items.Add(new System.Windows.Controls.Separator());
                }

                // Add aspect ratio groups
                foreach (var aspectRatio in collection.AspectRatios)
                {
                    var activeSizes = aspectRatio.Sizes.Where(s => s.IsActive).ToList();
                    // Groups with no active sizes are skipped rather than shown as empty submenus.
                    if (activeSizes.Count == 0)
                        continue;

                    var ratioItem = new MenuItem
                    {
                        Header = aspectRatio.Ratio
                    };

                    foreach (var size in activeSizes)
                    {
                        var item = new MenuItem
                        {
                            Header = size.Label,
                            Tag = size.Key
                        };
                        item.Click += OnResizeSizeSelected;
                        ratioItem.Items.Add(item);
                    }

                    contextMenu.Items.Add(ratioItem);
                }

                // Anchoring to _resizeButton with Bottom placement opens the menu under the button
                // rather than at the mouse position.
                contextMenu.PlacementTarget = _resizeButton;
                contextMenu.Placement = PlacementMode.Bottom;
                contextMenu.IsOpen = true;

                Logger.Debug("[APP_OVERLAY_WPF] Resize menu opened");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] Failed to show resize menu");
            }
        }

        /// <summary>
        /// Runs in order: remember and persist the key, resize the target's client area if the
        /// manager knows the key, wait 100 ms, then re-measure the target and move and relabel the
        /// overlay. The wait and re-measure still run when GetSize returns null, which only
        /// refreshes position and label. Exceptions from these steps are logged so none escape this
        /// async void handler.
        /// </summary>
        private async void OnResizeSizeSelected(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string sizeKey)
            {
                try
                {
                    Logger.Info($"[APP_OVERLAY_WPF] Resizing window to: {sizeKey}");

                    _currentSizeKey = sizeKey;

                    // Save preference
                    Configuration.PreferredWindowSize = sizeKey;

                    // Resize window (the sizes are DIP on the display the menu was built for)
                    if (_dimensionManager?.GetSize(sizeKey) is { } size)
                        await WindowResizer.ResizeClientAsync(_window.Handle, size.Width, size.Height);

                    // Small delay to ensure window resizing completes and DPI is updated
                    await System.Threading.Tasks.Task.Delay(100);

                    // Reposition overlay to match new window size
                    PositionOverWindow();

                    // Update size display with physical pixel dimensions
                    if (GetWindowRect(_window.Handle, out RECT rect))
                    {
                        int width = rect.Right - rect.Left;
                        int height = rect.Bottom - rect.Top;
                        UpdateSizeDisplay(width, height);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[APP_OVERLAY_WPF] Failed to resize window");
                }
            }
        }

        /// <summary>
        /// BeginAnimation replaces any running animation on the Color property, so a quick enter
        /// and leave continues from the colour reached so far.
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
        /// async void handler, so the await sits inside try to log any failure instead of letting
        /// it escape to the dispatcher.
        /// </summary>
        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info("[APP_OVERLAY_WPF] Close button clicked");
                // Close all overlays (both application and floating menu)
                await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] Error closing overlay");
            }
        }

        /// <summary>
        /// Escape is caught on the tunnelling pass, before any child control can consume the key;
        /// marking it handled stops the bubbling KeyDown from reaching normally subscribed
        /// handlers.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Logger.Info("[APP_OVERLAY_WPF] ESC key pressed (PreviewKeyDown) - closing all overlays");
                e.Handled = true;  // Mark as handled to prevent default behavior
                await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
            }
        }

        /// <summary>
        /// Second Escape path on the bubbling KeyDown, reached only when the key event arrives at
        /// the window still unhandled.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Logger.Info("[APP_OVERLAY_WPF] ESC key pressed (KeyDown) - closing all overlays");
                e.Handled = true;  // Mark as handled to prevent default behavior
                await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
            }
        }

        /// <summary>
        /// Close() raises Closing and Closed before it returns, so the overlay is already hidden
        /// and out of the topmost band when the callback starts; if Close throws, the callback is
        /// skipped and the error logged.
        /// </summary>
        private void StartRecordingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info($"[APP_OVERLAY_WPF] Starting recording for: {_window.Title}");

                // Close overlay
                Close();

                // Trigger recording
                _onStartRecording?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] Error starting recording");
            }
        }

        /// <summary>
        /// Runs after the first render, when the HWND exists and is shown: adds WS_EX_TOOLWINDOW,
        /// sets the process DPI awareness context, re-asserts topmost without moving, resizing or
        /// activating, then takes focus explicitly so Escape reaches the window's key handlers.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            try
            {
                var windowHandle = new WindowInteropHelper(this).Handle;

                // Hide from taskbar and Alt+Tab
                HideWindowFromTaskbar(windowHandle);

                // Set DPI awareness to match target window - critical for full DPI support
                SetProcessDpiAwarenessContext((int)DPI_AWARENESS_CONTEXT.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

                // Set topmost without moving or resizing
                SetWindowPos(windowHandle, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

                // Take focus so keyboard input reaches the overlay
                Activate();
                // Focusing the content as well gives keyboard input a target element inside the
                // window, not only the window itself.
                Focus();
                if (Content is UIElement content)
                {
                    content.Focus();
                }

                Logger.Info("[APP_OVERLAY_WPF] Window rendering completed and focused");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_WPF] Error in OnContentRendered");
            }
        }

        /// <summary>
        /// ORs the tool-window bit into the existing extended style, keeping every other bit as it
        /// was.
        /// </summary>
        private static void HideWindowFromTaskbar(IntPtr hwnd)
        {
            // Hide from Alt+Tab and taskbar using WS_EX_TOOLWINDOW
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);
        }

        /// <summary>
        /// base.OnClosing raises the Closing event first. The steps then stop hit testing on the
        /// window and its content, hide it, and, if a handle exists, take it out of the topmost
        /// band and clear the WS_EX_NOACTIVATE bit. Errors are logged as warnings so closing
        /// continues.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            try
            {
                // CRITICAL ORDER: Make invisible to input FIRST, then remove from Z-order
                // This prevents any chance of this window blocking input after we're done
                
                // Step 1: FIRST make window invisible to input (prevents stuck overlays)
                IsHitTestVisible = false;
                // The content's own flag is cleared too, so its elements stop receiving input
                // along with the window.
                if (Content is UIElement content)
                {
                    content.IsHitTestVisible = false;
                }
                
                // Step 2: Hide the window
                Hide();
                
                // Step 3: Drop topmost and noactivate BEFORE actual close
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    // Remove topmost flag
                    Topmost = false;
                    
                    // Place behind all topmost windows (HWND_NOTOPMOST = -2)
                    var HWND_NOTOPMOST = new System.IntPtr(-2);
                    // Keeps position and size; unlike the topmost call in OnContentRendered,
                    // SWP_NOACTIVATE is not passed here.
                    SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0, 
                        SWP_NOMOVE | SWP_NOSIZE);
                    
                    // Remove WS_EX_NOACTIVATE style if it was added
                    int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                    // AND with the complement clears only that bit; if it was not set, the style
                    // is written back unchanged.
                    exStyle &= ~0x08000000; // Remove WS_EX_NOACTIVATE flag
                    SetWindowLong(hwnd, GWL_EXSTYLE, exStyle);
                    
                    Logger.Debug("[APP_OVERLAY_WPF] Removed topmost and noactivate flags");
                }

                Logger.Debug("[APP_OVERLAY_WPF] Application overlay closing...");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[APP_OVERLAY_WPF] Error during window closing: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears hit testing on the content once more, then base.OnClosed raises the Closed event
        /// last.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Final cleanup - window is already invisible to input from OnClosing
            if (Content is UIElement content)
            {
                content.IsHitTestVisible = false;
            }
            
            Logger.Info("[APP_OVERLAY_WPF] Application overlay closed and cleaned up");
            base.OnClosed(e);
        }
    }
}
