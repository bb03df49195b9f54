using System;
using System.Threading.Tasks;
using Windows.Graphics;
using Gartetix.Utilities;
using Gartetix.Views.FloatingToolbar.WPF;
using Gartetix.Services.Recording;
using Gartetix.Services.API;
using Gartetix.Core.Models.WindowManagement;

namespace Gartetix.Services.UI
{
    /// <summary>
    /// Manages display-specific recording overlays
    /// Singleton pattern for centralized state management
    /// </summary>
    public class DisplayOverlayManager
    {
        private static readonly Lazy<DisplayOverlayManager> _instance = new Lazy<DisplayOverlayManager>(() => new DisplayOverlayManager());

        /// <summary>
        /// Gets the singleton instance of DisplayOverlayManager
        /// </summary>
        public static DisplayOverlayManager Instance => _instance.Value;

        private DisplayOverlayManager()
        {
        }

        #region WPF Methods

        /// <summary>
        /// Show overlay for a specific display (WPF version)
        /// </summary>
        public void ShowOverlayForDisplay(DisplayInfo display)
        {
            Logger.Info($"[DISPLAY_OVERLAY_MGR] >>> METHOD CALLED for display: {display.Name}");
            try
            {
                // Close any existing overlays
                Logger.Info($"[DISPLAY_OVERLAY_MGR] Step 1: Closing existing overlays");
                // The returned task is not awaited, so this method proceeds to build the new
                // overlay while the close runs; exceptions from that close do not reach the catch
                // below.
                OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(animate: true);

                // Get display bounds from all available displays
                Logger.Info($"[DISPLAY_OVERLAY_MGR] Step 2: Getting display bounds");
                var resolvedDisplay = ResolveDisplay(display) ?? display;
                var displayBounds = GetDisplayBounds(resolvedDisplay);

                // Create and show WPF overlay window
                Logger.Info($"[DISPLAY_OVERLAY_MGR] Step 3: Creating DisplayOverlayWindowWPF");
                // The callback captures resolvedDisplay and displayBounds as they are now;
                // StartRecordingForDisplay resolves the display again when the user picks it, so a
                // display change in between is picked up there.
                var wpfOverlayWindow = new DisplayOverlayWindowWPF(resolvedDisplay, () =>
                {
                    // The task is discarded by the lambda; StartRecordingForDisplay catches and
                    // logs its own failures, so nothing reaches the overlay window.
                    StartRecordingForDisplay(resolvedDisplay, displayBounds);
                });

                // Track the WPF overlay window
                Logger.Info($"[DISPLAY_OVERLAY_MGR] Step 4: Tracking window");
                OverlayUtilityHelper.Instance.SetCurrentWpfOverlayWindow(wpfOverlayWindow);

                Logger.Info($"[DISPLAY_OVERLAY_MGR] Step 5: Showing window");
                wpfOverlayWindow.Show();
                wpfOverlayWindow.Activate();
                wpfOverlayWindow.Focus();

                Logger.Success($"[DISPLAY_OVERLAY_MGR] Overlay shown for display: {resolvedDisplay.Name}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[DISPLAY_OVERLAY_MGR] EXCEPTION: Failed to show display overlay");
            }
        }

        #endregion


        private RectInt32 GetDisplayBounds(DisplayInfo display)
        {
            var resolved = ResolveDisplay(display);
            if (resolved != null)
            {
                return new RectInt32(resolved.Bounds.X, resolved.Bounds.Y, resolved.Bounds.Width, resolved.Bounds.Height);
            }

            Logger.Warning($"[DISPLAY_OVERLAY_MGR] Could not find bounds for display {display.Name}, using defaults");
            // Used when the display cannot be resolved, such as after a disconnect; recording then
            // targets this fixed 1920x1080 area at the origin.
            return new RectInt32(0, 0, 1920, 1080); // Default bounds
        }

        private async Task StartRecordingForDisplay(DisplayInfo display, RectInt32 bounds)
        {
            try
            {
                var resolvedDisplay = ResolveDisplay(display) ?? display;
                var recordingBounds = GetDisplayBounds(resolvedDisplay);

                Logger.Info($"[DISPLAY_OVERLAY_MGR] Starting recording for display: {resolvedDisplay.Name}");

                // Close all overlays with animation before showing preparation overlay
                await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(animate: true);

                // Get current team from API
                var team = await UserAPIService.Instance.GetCurrentUserTeamAsync();

                // Without a team PublicId there is nothing to record under, so recording stops
                // here before any preparation overlay is shown.
                if (team == null || string.IsNullOrEmpty(team.PublicId))
                {
                    Logger.Error("[DISPLAY_OVERLAY_MGR] Failed to get current team");
                    _ = RecordingErrorHandler.Instance.ShowErrorAsync(
                        new InvalidOperationException("No team found. Please ensure you're logged in."),
                        "DisplayOverlayManager",
                        401);
                    return;
                }

                Logger.Info($"[DISPLAY_OVERLAY_MGR] Recording for team: {team.Name} ({team.PublicId})");

                // Calculate recording width/height from the display bounds and DPI scale
                Logger.Info($"[DISPLAY_OVERLAY_MGR] Starting recording - Display: {resolvedDisplay.Name} ({recordingBounds.Width}x{recordingBounds.Height})");

                // Get the monitor's DPI scale
                var dpiScale = resolvedDisplay.DpiScale;
                int recordingWidth;
                int recordingHeight;

                // Scales of 2.0 and above always halve, so a 3840x2160 display at 2.5x records at
                // 1920x1080 rather than 1536x864.
                if (dpiScale >= 2.0)
                {
                    // For high DPI displays (2.0x+), halve the display bounds
                    recordingWidth = resolvedDisplay.Bounds.Width / 2;
                    recordingHeight = resolvedDisplay.Bounds.Height / 2;
                    Logger.Info($"[DISPLAY_OVERLAY_MGR] High DPI ({dpiScale}x) - recording at actual size: {recordingWidth}x{recordingHeight}");
                }
                else
                {
                    // For normal DPI displays, divide the display bounds by the DPI scale
                    recordingWidth = (int)(resolvedDisplay.Bounds.Width / dpiScale);
                    recordingHeight = (int)(resolvedDisplay.Bounds.Height / dpiScale);
                    Logger.Info($"[DISPLAY_OVERLAY_MGR] Normal DPI ({dpiScale}x) - recording at logical size: {recordingWidth}x{recordingHeight}");
                }

                // Show preparation overlay and wait for user to click Proceed before starting recording
                var preparationManager = PreparationOverlayManager.Instance;

                // Create a task that will complete when user clicks Proceed
                var proceedTcs = new TaskCompletionSource<bool>();

                preparationManager.ShowPreparationOverlay(recordingBounds, async () =>
                {
                    // This callback executes when user clicks Proceed button
                    try
                    {
                        // Close system tray context menu before starting recording
                        SystemTrayService.Instance.CloseContextMenu();

                        // Start recording after preparation is complete
                        await RecordingManager.Instance.StartRecordingAsync(team.PublicId, resolvedDisplay.DeviceName, recordingWidth, recordingHeight, "display", resolvedDisplay.Name);
                        proceedTcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "[DISPLAY_OVERLAY_MGR] Failed to start recording from proceed callback");
                        // Faults the awaited task, so the failure is also logged by the outer
                        // catch below.
                        proceedTcs.SetException(ex);
                    }
                });

                // Wait for user to click Proceed button before continuing
                await proceedTcs.Task;

                Logger.Success($"[DISPLAY_OVERLAY_MGR] Recording started successfully for display: {resolvedDisplay.Name}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[DISPLAY_OVERLAY_MGR] Failed to start display recording");
            }
        }

        /// <summary>
        /// Returns null only for a non-primary display that no longer matches any connected display
        /// by handle or device name; callers fall back to the passed-in display.
        /// </summary>
        private DisplayInfo? ResolveDisplay(DisplayInfo display)
        {
            var displayManager = Services.WindowManagement.DisplayManager.Instance;
            // Always refresh to get latest display information (especially important after disconnection)
            displayManager.Refresh();
            var allDisplays = displayManager.GetAllDisplays();

            // First, try to match by handle (HMONITOR) - most reliable
            var matched = allDisplays.Find(d => d.Handle == display.Handle);
            if (matched != null)
                return matched;

            // Then try to match by device name
            matched = allDisplays.Find(d => string.Equals(d.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase));
            if (matched != null)
                return matched;

            // Special handling for primary display: if the original display was primary and we can't find it by handle/device name,
            // fall back to the current primary display (handles windowed-to-fullscreen transition on primary display)
            if (display.IsPrimary)
            {
                // Matching is by primary status, so the returned display may have a different
                // handle or name than the one passed in.
                return displayManager.GetPrimaryDisplay();
            }

            // Display not found (e.g., disconnected)
            return null;
        }
    }
}
