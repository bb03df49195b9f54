/*
 * Shows a WPF overlay over a chosen application window and, when the overlay's callback fires,
 * records that window's client area. ShowOverlayForApplication picks a display, closes existing
 * overlays, restores and foregrounds the window, and may resize its client area to the configured
 * preferred size. It then opens the overlay with a callback into StartRecordingForApplication.
 * That method checks the team, measures the client area in screen coordinates and picks the
 * display again. It shows a preparation overlay and waits until that overlay's proceed callback
 * has started the recording. The class keeps no mutable fields of its own; coordination goes
 * through the other singletons it calls.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Services.Recording;
using Gartetix.Services.WindowManagement;
using Gartetix.Utilities;
using Gartetix.Windows.Core.Models.API;
using Gartetix.Services.API;
using Windows.Graphics;
using Gartetix.Views.FloatingToolbar.WPF;
using System.Drawing;
using System.Threading;

namespace Gartetix.Services.UI
{
    /// <summary>
    /// Manages application-specific WPF overlay windows and recording
    /// </summary>
    public class ApplicationOverlayManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safe mode builds exactly one instance on the first
        /// read of Instance; the private constructor stops any other code from creating more.
        /// </summary>
        private static readonly Lazy<ApplicationOverlayManager> _instance =
            new Lazy<ApplicationOverlayManager>(() => new ApplicationOverlayManager());
        public static ApplicationOverlayManager Instance => _instance.Value;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Win32 value that restores a minimized or maximized window to its normal size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);
        /// <summary>
        /// DWM attribute for the visible frame bounds, which leave out the invisible resize borders
        /// that GetWindowRect includes.
        /// </summary>
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        /// <summary>
        /// Field order and int sizes match the Win32 POINT layout, which ClientToScreen relies on
        /// when it marshals this struct by reference.
        /// </summary>
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Field order must stay Left, Top, Right, Bottom to match the Win32 RECT that the user32
        /// and dwmapi calls fill in.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private ApplicationOverlayManager()
        {
        }

        /// <summary>
        /// Shows overlay for a specific application window
        /// </summary>
        public async void ShowOverlayForApplication(WindowInfo window)
        {
            // Callers cannot await an async void method, so this catch is where every failure ends
            // up, logged and not rethrown.
            try
            {
                Logger.Info($"[APP_OVERLAY_MGR] Showing overlay for application: {window.Title}");

                // The display is resolved before any overlay is closed or the window is touched,
                // so a null result leaves everything as it was.
                var selectedDisplay = ResolveDisplayForWindow(window);
                if (selectedDisplay == null)
                {
                    Logger.Error($"[APP_OVERLAY_MGR] No display found for selected application window");
                    return;
                }

                // Close any existing overlays/toolbars first
                await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);

                // The window is restored and brought forward, then given a short pause before its
                // client area is resized.
                BringWindowToFront(window.Handle);
                await Task.Delay(200);

                // The preferred size as the overlay's menu offers it for this display, in DIP.
                var sizes = new WindowDimensionManager((int)(selectedDisplay.WorkingArea.Width / selectedDisplay.DpiScale),
                    (int)(selectedDisplay.WorkingArea.Height / selectedDisplay.DpiScale));
                // Example: a 2880x1620 working area at DpiScale 1.5 gives a 1920x1080 screen, and
                // key "1920_1080" returns that size. A null setting becomes "", which never
                // matches because every key has the form "w_h". GetSize ignores IsActive, so a
                // stored size larger than the screen is still applied.
                if (sizes.GetSize(Configuration.PreferredWindowSize ?? "") is { } size)
                    await WindowResizer.ResizeClientAsync(window.Handle, size.Width, size.Height);
                await Task.Delay(200);

                // The overlay's callback uses the display captured here, and
                // StartRecordingForApplication re-checks it against the window's position at that
                // later time.
                var overlayWindow = new ApplicationOverlayWindowWPF(window, async () =>
                {
                    await StartRecordingForApplication(window, selectedDisplay);
                });

                OverlayUtilityHelper.Instance.SetCurrentWpfOverlayWindow(overlayWindow);
                // The overlay is registered with the helper before Show, and then activated and
                // focused so it takes input ahead of the window it covers.
                overlayWindow.Show();
                overlayWindow.Activate();
                overlayWindow.Focus();
                Logger.Success($"[APP_OVERLAY_MGR] Overlay shown for application: {window.Title}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_MGR] Failed to show application overlay");
            }
        }

        /// <summary>
        /// Brings the selected application window to the foreground
        /// </summary>
        private void BringWindowToFront(IntPtr hwnd)
        {
            try
            {
                // Both return values are ignored. Windows can refuse SetForegroundWindow under its
                // foreground rules, and in that case the method simply carries on.
                ShowWindow(hwnd, SW_RESTORE);
                SetForegroundWindow(hwnd);
                Logger.Debug($"[APP_OVERLAY_MGR] Brought window to front: {hwnd}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_MGR] Failed to bring window to front");
            }
        }

        /// <summary>
        /// Checks if a window is on a specific display
        /// </summary>
        private bool IsWindowOnDisplay(IntPtr hwnd, DisplayInfo display)
        {
            RECT rect;
            // DwmGetWindowAttribute returns an HRESULT, where nonzero means failure. In that case
            // GetWindowRect supplies the bounds, including the invisible borders.
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out rect, Marshal.SizeOf(typeof(RECT))) != 0)
            {
                if (!GetWindowRect(hwnd, out rect))
                    return false;
            }
            
            // Only the centre point is tested. Example: a rect spanning 100..1100 by 50..850 has
            // centre (600,450), which lies on a display at X=0 with width 1920. The checks are
            // half-open, so a centre on an edge shared by two displays belongs only to the right
            // or lower one.
            int centerX = (rect.Left + rect.Right) / 2;
            int centerY = (rect.Top + rect.Bottom) / 2;
            
            return centerX >= display.Bounds.X && 
                   centerX < display.Bounds.X + display.Bounds.Width &&
                   centerY >= display.Bounds.Y && 
                   centerY < display.Bounds.Y + display.Bounds.Height;
        }

        /// <summary>
        /// Starts recording for the specified application window
        /// </summary>
        private async Task StartRecordingForApplication(WindowInfo window, DisplayInfo display)
        {
            try
            {
                Logger.Info($"[APP_OVERLAY_MGR] Starting recording for application: {window.Title}");

                // Close the overlay before starting recording
                await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);

                // Get current team
                var team = await UserAPIService.Instance.GetCurrentUserTeamAsync();
                
                // The team is checked before the display, so a missing team is reported with code
                // 301 even when the display is also missing.
                if (team == null || string.IsNullOrEmpty(team.PublicId))
                {
                    Logger.Error("[APP_OVERLAY_MGR] Failed to get current team");
                    RecordingErrorHandler.Instance.ShowErrorAsync(
                        new InvalidOperationException("No team found. Please ensure you're logged in."),
                        "ApplicationOverlayManager",
                        301  // Recording start failed
                    );
                    return;
                }
                
                Logger.Info($"[APP_OVERLAY_MGR] Recording for team: {team.Name} ({team.PublicId})");

                if (display == null)
                {
                    Logger.Error($"[APP_OVERLAY_MGR] Failed to find display for window");
                    RecordingErrorHandler.Instance.ShowErrorAsync(
                        new InvalidOperationException("Could not determine display for recording"),
                        "ApplicationOverlayManager",
                        302  // Recording display initialization failed
                    );
                    return;
                }

                // Get application name for recording naming
                var appName = window.ProcessName.Replace(".exe", "");
                
                Logger.Info($"[APP_OVERLAY_MGR] Starting recording - Display: {display.Name}, App: {appName}");

                // Get CLIENT RECT (excludes title bar and window borders) - for recording area
                if (!GetClientRect(window.Handle, out RECT clientRect))
                {
                    Logger.Error("[APP_OVERLAY_MGR] Failed to get client rect");
                    return;
                }

                // Convert client rect to screen coordinates
                var topLeft = new POINT { X = clientRect.Left, Y = clientRect.Top };
                // GetClientRect always reports Left and Top as 0, so this converts the client
                // origin into its screen position.
                ClientToScreen(window.Handle, ref topLeft);
                
                // Example: a 1920x1080 client area whose origin maps to screen (100,60) gives the
                // source rect (100,60,1920,1080).
                int clientWidth = clientRect.Right - clientRect.Left;
                int clientHeight = clientRect.Bottom - clientRect.Top;
                
                Logger.Info($"[APP_OVERLAY_MGR] Client area (content only): {clientWidth}x{clientHeight} at ({topLeft.X}, {topLeft.Y})");

                // Use the actual recorded window bounds to determine selected display
                var sourceRect = new RectInt32(topLeft.X, topLeft.Y, clientWidth, clientHeight);
                var windowBounds = new System.Drawing.Rectangle(topLeft.X, topLeft.Y, clientWidth, clientHeight);
                // The display is resolved again because the window may have been resized or moved
                // since the overlay opened. The live client bounds are consulted only if the
                // handle-based lookup fails, and the earlier display is used if every lookup
                // returns null.
                var recordingDisplay = ResolveDisplayForWindow(window, windowBounds) ?? display;
                // A changed display is only logged. Recording continues on the newly resolved one.
                if (!string.Equals(recordingDisplay.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warning($"[APP_OVERLAY_MGR] Recording display changed from {display.DeviceName} to {recordingDisplay.DeviceName} after window reposition");
                }
                
                Logger.Info($"[APP_OVERLAY_MGR] Recording area (client rect): {windowBounds.Width}x{windowBounds.Height} at ({windowBounds.X}, {windowBounds.Y})");
                
                // For window recordings, use client rect dimensions (content area only, no borders/title bar)
                // This matches what we calculated for the capture region
                int recordingWidth = windowBounds.Width;
                int recordingHeight = windowBounds.Height;
                
                Logger.Info($"[APP_OVERLAY_MGR] Application recording dimensions (physical): {recordingWidth}x{recordingHeight}");

                // Show preparation overlay for application recording
                // Wait for overlay to call back onProceed before starting encoding
                var preparationOverlayManager = PreparationOverlayManager.Instance;
                // Connects the preparation overlay's proceed callback to this method. A result
                // lets the method finish, and an exception is rethrown at the await and logged by
                // the outer catch.
                var proceedTcs = new TaskCompletionSource<bool>();
                // An int rather than a bool, because Interlocked.CompareExchange needs an int
                // field to swap atomically from 0 to 1.
                var proceedInvoked = 0; // Use Interlocked to ensure thread-safe single invocation
                
                preparationOverlayManager.ShowPreparationOverlay(
                    sourceRect,
                    onProceed: async () =>
                    {
                        // Ensure proceedCallback is only executed once (thread-safe)
                        if (Interlocked.CompareExchange(ref proceedInvoked, 1, 0) != 0)
                        {
                            Logger.Warning("[APP_OVERLAY_MGR] Proceed callback already invoked, ignoring duplicate call");
                            return;
                        }
                        
                        try
                        {
                            // Close context menu before starting recording
                            Services.UI.SystemTrayService.Instance.CloseContextMenu();
                            
                            // Start recording when preparation overlay closes
                            await RecordingManager.Instance.StartRecordingAsync(
                                teamId: team.PublicId,
                                display: recordingDisplay.DeviceName,
                                width: recordingWidth,
                                height: recordingHeight,
                                region: "application",
                                name: appName,
                                sourceRect: windowBounds,  // Pass the actual selected bounds
                                hwnd: window.Handle  // Pass window handle
                            );
                            // TrySetResult is used instead of SetResult, so a task that has
                            // already completed causes only a warning and not an exception.
                            if (!proceedTcs.TrySetResult(true))
                            {
                                Logger.Warning("[APP_OVERLAY_MGR] TaskCompletionSource already completed, ignoring result");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "[APP_OVERLAY_MGR] Failed to start recording from proceed callback");
                            // The exception is logged here and again by the outer catch once the
                            // await rethrows it.
                            if (!proceedTcs.TrySetException(ex))
                            {
                                Logger.Warning("[APP_OVERLAY_MGR] TaskCompletionSource already completed, ignoring exception");
                            }
                        }
                    }
                );

                // No timeout - the proceed callback will be invoked by the preparation overlay
                await proceedTcs.Task;

                Logger.Success($"[APP_OVERLAY_MGR] Recording started successfully for: {appName}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[APP_OVERLAY_MGR] Failed to start application recording");
            }
        }

        /// <summary>
        /// Resolves the display that should be used for recording the selected window.
        /// Prefers live Win32 window monitor information, then falls back to current bounds.
        /// </summary>
        private DisplayInfo ResolveDisplayForWindow(WindowInfo window, Rectangle? liveBounds = null)
        {
            // The display list is refreshed first, so every lookup below works from the current
            // monitor layout.
            var displayManager = DisplayManager.Instance;
            displayManager.Refresh();

            // Fallback order: the monitor of the handle, then the caller's live bounds, then the
            // current frame bounds, then the WindowInfo snapshot bounds, then a centre-point test
            // on each display, and finally the primary display. The result is null if none of
            // these finds a display.
            var display = displayManager.GetDisplayForWindow(window.Handle);
            if (display != null)
                return display;

            if (liveBounds.HasValue)
            {
                var liveBoundsDisplay = displayManager.GetDisplayFromRectangle(liveBounds.Value);
                if (liveBoundsDisplay != null)
                    return liveBoundsDisplay;
            }

            var currentWindowBounds = GetCurrentWindowBounds(window.Handle);
            if (currentWindowBounds.HasValue)
            {
                var currentBoundsDisplay = displayManager.GetDisplayFromRectangle(currentWindowBounds.Value);
                if (currentBoundsDisplay != null)
                    return currentBoundsDisplay;
            }

            var snapshotDisplay = displayManager.GetDisplayFromRectangle(window.Bounds);
            if (snapshotDisplay != null)
                return snapshotDisplay;

            var allDisplays = displayManager.GetAllDisplays();
            // IsWindowOnDisplay reads the window bounds again for each display it checks.
            return allDisplays.FirstOrDefault(d => IsWindowOnDisplay(window.Handle, d))
                ?? allDisplays.FirstOrDefault(d => d.IsPrimary);
        }

        /// <summary>
        /// Gets the authoritative window bounds (DWM frame bounds preferred).
        /// </summary>
        private Rectangle? GetCurrentWindowBounds(IntPtr hwnd)
        {
            try
            {
                // Example: a frame with Left=-8, Top=0, Right=1928, Bottom=1048 becomes the
                // Rectangle (-8,0,1936,1048). Right and Bottom are exclusive edges, so subtracting
                // gives the width and height.
                if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frameRect, Marshal.SizeOf(typeof(RECT))) != 0)
                {
                    if (!GetWindowRect(hwnd, out frameRect))
                        return null;
                }

                return new Rectangle(
                    frameRect.Left,
                    frameRect.Top,
                    frameRect.Right - frameRect.Left,
                    frameRect.Bottom - frameRect.Top
                );
            }
            catch (Exception ex)
            {
                // Any failure while reading the bounds, including one from the native calls, is
                // logged at debug level and returned as null, so the caller moves on to its next
                // fallback.
                Logger.Debug($"[APP_OVERLAY_MGR] Failed to read current window bounds: {ex.Message}");
                return null;
            }
        }
    }
}
