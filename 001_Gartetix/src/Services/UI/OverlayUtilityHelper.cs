/*
 * Keeps one shared record of overlay windows: a list of every registered window plus two current
 * slots, one for a general overlay and one for the preparation countdown overlay. The setters fill
 * a slot and add the window to the list once. The close methods empty the list or the preparation
 * slot. Before each Close they turn off hit testing and hide the window, so input passes through
 * at once. Closing the preparation overlay runs on that window's dispatcher and falls back to a
 * plain Close if the normal path throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Gartetix.Utilities;
using Gartetix.Views.Recording;

#pragma warning disable CA1416

namespace Gartetix.Services.UI
{
    /// <summary>
    /// Utility helper for managing overlay windows
    /// </summary>
    public class OverlayUtilityHelper
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, and its default mode lets
        /// only one thread run the factory.
        /// </summary>
        private static readonly Lazy<OverlayUtilityHelper> _instance =
            new Lazy<OverlayUtilityHelper>(() =>
                new OverlayUtilityHelper());
        /// <summary>
        /// Each call to SetCurrentWpfOverlayWindow overwrites this slot, and only
        /// CloseAllOverlaysAsync resets it to null.
        /// </summary>
        private System.Windows.Window? _currentWpfOverlayWindow;
        /// <summary>
        /// CloseAllOverlaysAsync and both preparation close methods reset this slot, but only while
        /// it still holds the window they closed.
        /// </summary>
        private System.Windows.Window? _currentWpfPreparationOverlayWindow;
        /// <summary>
        /// Holds every window passed to either setter. The Contains checks keep one entry per
        /// window, even when the same window fills both slots.
        /// </summary>
        private readonly List<System.Windows.Window> _wpfOverlayWindows = new List<System.Windows.Window>();

        public static OverlayUtilityHelper Instance => _instance.Value;

        /// <summary>
        /// The private constructor means Instance is the only way to get the helper.
        /// </summary>
        private OverlayUtilityHelper()
        {
        }

        /// <summary>
        /// Set the current WPF overlay window
        /// </summary>
        public void SetCurrentWpfOverlayWindow(System.Windows.Window window)
        {
            _currentWpfOverlayWindow = window;
            // Registering the same window again, here or through the preparation setter, adds
            // nothing, so CloseAllOverlaysAsync closes it only once.
            if (!_wpfOverlayWindows.Contains(window))
            {
                _wpfOverlayWindows.Add(window);
            }
            Logger.Info($"[OVERLAY] WPF overlay window set: {window.GetType().Name}");
        }

        /// <summary>
        /// Set the current WPF preparation overlay window
        /// </summary>
        public void SetCurrentWpfPreparationOverlayWindow(System.Windows.Window window)
        {
            _currentWpfPreparationOverlayWindow = window;
            if (!_wpfOverlayWindows.Contains(window))
            {
                _wpfOverlayWindows.Add(window);
            }
            Logger.Info($"[OVERLAY] WPF preparation overlay window set: {window.GetType().Name}");
        }

        /// <summary>
        /// Close all overlay windows
        /// </summary>
        public async Task CloseAllOverlaysAsync(bool animate = true)
        {
            Logger.Info($"[OVERLAY] Closing all WPF overlay windows: {_wpfOverlayWindows.Count}");

            // Close all WPF overlay windows
            var windowsToClose = new List<System.Windows.Window>(_wpfOverlayWindows);
            Logger.Debug($"[OVERLAY] Closing {windowsToClose.Count} WPF windows: {string.Join(", ", windowsToClose.Select(w => w.GetType().Name))}");
            // The loop works on a snapshot because the list is emptied before any window closes. A
            // window whose Close throws is still dropped from the list and is not retried later.
            _wpfOverlayWindows.Clear();
            
            // Each window has its own try, so one failing Close is logged and the remaining
            // windows still close.
            foreach (var window in windowsToClose)
            {
                try
                {
                    Logger.Debug($"[OVERLAY] Closing WPF window: {window.GetType().Name}, IsVisible: {window.IsVisible}, IsHitTestVisible: {window.IsHitTestVisible}");
                    
                    // Disable hit testing first to allow clicks to pass through immediately
                    window.IsHitTestVisible = false;
                    // Hit testing on the content element is set separately from the window's own
                    // flag.
                    if (window.Content is System.Windows.UIElement content)
                    {
                        content.IsHitTestVisible = false;
                    }
                    
                    // Hide the window first to ensure it's not blocking input
                    window.Hide();
                    Logger.Debug($"[OVERLAY] Disabled hit testing and hid window: {window.GetType().Name}");
                    
                    // Close runs after Hide, so the window has already stopped taking input even
                    // if Close throws.
                    window.Close();
                    Logger.Debug($"[OVERLAY] Successfully closed WPF window: {window.GetType().Name}");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"[OVERLAY] Error closing WPF window: {window.GetType().Name}");
                }
            }
            
            // Clear the current window references
            _currentWpfOverlayWindow = null;
            // Both slots are cleared after the loop whatever happened to their windows, so the
            // getters return null from now on.
            _currentWpfPreparationOverlayWindow = null;

            // Check if there are any remaining windows
            try
            {
                // Application.Windows lists every window of the application, including ones this
                // helper never registered. With no Application, the list is null and this log is
                // skipped. Any exception while enumerating is logged as a warning and not
                // rethrown.
                var remainingWindows = System.Windows.Application.Current?.Windows.Cast<System.Windows.Window>().ToList();
                if (remainingWindows != null && remainingWindows.Count > 0)
                {
                    Logger.Debug($"[OVERLAY] After closing, still have {remainingWindows.Count} WPF windows open:");
                    foreach (var w in remainingWindows)
                    {
                        Logger.Debug($"[OVERLAY]   - {w.GetType().Name}: IsVisible={w.IsVisible}, IsHitTestVisible={w.IsHitTestVisible}, Topmost={w.Topmost}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[OVERLAY] Could not enumerate open windows: {ex.Message}");
            }
            
            Logger.Success("[OVERLAY] All overlay windows closed");
            
            // The body never really awaits, so all the closing is done before the caller gets the
            // returned task, which is already complete.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Close all overlay windows (synchronous version for backward compatibility)
        /// </summary>
        public void CloseAllOverlays()
        {
            // Discarding the task is acceptable because all work finishes before the call returns.
            // An exception captured in that task is never observed by this caller.
            _ = CloseAllOverlaysAsync(false);
        }

        /// <summary>
        /// Close the WPF preparation overlay window
        /// </summary>
        public async Task CloseWpfPreparationOverlayAsync(bool animate = true)
        {
            // When no preparation window is set, the method does nothing and logs nothing.
            if (_currentWpfPreparationOverlayWindow != null)
            {
                Logger.Info("[OVERLAY] Closing WPF preparation overlay");
                
                // A local copy is taken so the checks after the await compare against the window
                // closed here, even if the slot changes in the meantime.
                var window = _currentWpfPreparationOverlayWindow;
                // prepOverlay is null when the window is not a CountdownWindow, and that case
                // always takes the non-animated Close path.
                var prepOverlay = window as CountdownWindow;
                
                // On the window's own thread, the inner task is awaited directly. From any other
                // thread, InvokeAsync returns an operation wrapping the inner Task: the first
                // await yields that Task and the second waits for the fade or the close to finish.
                try
                {
                    // Ensure we execute on the window's dispatcher
                    if (window.Dispatcher.CheckAccess())
                    {
                        // We are on the UI thread, execute directly and await the task
                        await CloseWpfPreparationOverlayInternalAsync(window, prepOverlay, animate);
                    }
                    else
                    {
                        // We are not on the UI thread, dispatch and await the returned task
                        await await window.Dispatcher.InvokeAsync(() => 
                            CloseWpfPreparationOverlayInternalAsync(window, prepOverlay, animate));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[OVERLAY] Error closing WPF preparation overlay");
                    // Attempt force close if dispatch fails
                    try
                    {
                        // The fallback must also run on the window's thread. Any exception from it
                        // is swallowed, so the cleanup below still runs.
                        if (window.Dispatcher.CheckAccess())
                        {
                            window.Close();
                        }
                        else
                        {
                            window.Dispatcher.Invoke(() => window.Close());
                        }
                    }
                    catch { }
                }

                // The window is removed and the slot cleared whether the close worked or failed.
                // The slot is cleared only if it still holds this window, so a newer preparation
                // overlay set during the await stays.
                _wpfOverlayWindows.Remove(window);
                if (_currentWpfPreparationOverlayWindow == window)
                {
                    _currentWpfPreparationOverlayWindow = null;
                }
                Logger.Success("[OVERLAY] WPF preparation overlay closed");
            }
        }

        /// <summary>
        /// When animate is true and the window is a CountdownWindow, only FadeOutAsync is awaited
        /// and this method does not call Close itself.
        /// </summary>
        private async Task CloseWpfPreparationOverlayInternalAsync(System.Windows.Window window, CountdownWindow? prepOverlay, bool animate)
        {
            if (animate && prepOverlay != null)
            {
                await prepOverlay.FadeOutAsync();
            }
            else
            {
                window.Close();
            }
        }

        /// <summary>
        /// Close the WPF preparation overlay window immediately (non-animated)
        /// </summary>
        public void CloseWpfPreparationOverlayImmediately()
        {
            // This is the synchronous counterpart: Dispatcher.Invoke blocks the calling thread
            // until the window has been hidden and closed.
            var window = _currentWpfPreparationOverlayWindow;
            if (window != null)
            {
                Logger.Info("[OVERLAY] Closing WPF preparation overlay immediately");
                try
                {
                    // Ensure we execute on the window's dispatcher
                    if (window.Dispatcher.CheckAccess())
                    {
                        CloseInternal();
                    }
                    else
                    {
                        window.Dispatcher.Invoke(CloseInternal);
                    }

                    // The local function captures the window variable, so it runs the same way
                    // whether called directly or through Invoke.
                    void CloseInternal()
                    {
                        // Disable hit testing immediately
                        window.IsHitTestVisible = false;
                        if (window.Content is System.Windows.UIElement content)
                        {
                            content.IsHitTestVisible = false;
                        }
                        
                        // Hide the window immediately so it's not blocking input
                        window.Hide();
                        
                        // Let CountdownWindow close itself immediately
                        if (window is CountdownWindow prepOverlay)
                        {
                            // A CountdownWindow is closed through its own CloseImmediately instead
                            // of Window.Close.
                            prepOverlay.CloseImmediately();
                        }
                        else
                        {
                            // Force close window immediately without animation
                            window.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[OVERLAY] Error closing WPF preparation overlay immediately");
                    // Try to force close the window as a fallback
                    try
                    {
                        if (window.Dispatcher.CheckAccess())
                        {
                            window.Close();
                        }
                        else
                        {
                            window.Dispatcher.Invoke(() => window.Close());
                        }
                    }
                    catch { }
                }
                
                // As in the async version, cleanup runs after success or failure and clears the
                // slot only if it still holds this window.
                _wpfOverlayWindows.Remove(window);
                if (_currentWpfPreparationOverlayWindow == window)
                {
                    _currentWpfPreparationOverlayWindow = null;
                }
            }
        }

        /// <summary>
        /// Get the current WPF overlay window
        /// </summary>
        public System.Windows.Window? GetCurrentWpfOverlayWindow()
        {
            return _currentWpfOverlayWindow;
        }

        /// <summary>
        /// Get the current WPF preparation overlay window
        /// </summary>
        public System.Windows.Window? GetCurrentWpfPreparationOverlayWindow()
        {
            return _currentWpfPreparationOverlayWindow;
        }
    }
}
#pragma warning restore CA1416
