/*
 * Gives one shared entry point for the countdown overlay. ShowPreparationOverlay converts the
 * RectInt32 bounds to a System.Drawing Rectangle and has CountdownController build the window with
 * the configured duration and callbacks. It then registers that window in OverlayUtilityHelper's
 * preparation slot. Both close paths go through that slot and move the call onto the application
 * dispatcher when called from another thread. Every public method logs and swallows its own
 * exceptions instead of passing them to the caller.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Utilities;
using Gartetix.Views.Recording;
using global::Windows.Graphics;

namespace Gartetix.Services.UI
{
    public class PreparationOverlayManager
    {
        /// <summary>
        /// Lazy creates the single instance on the first read of Instance.
        /// </summary>
        private static readonly Lazy<PreparationOverlayManager> _instance =
            new Lazy<PreparationOverlayManager>(() => new PreparationOverlayManager());

        public static PreparationOverlayManager Instance => _instance.Value;

        private PreparationOverlayManager()
        {
        }

        /// <summary>
        /// onProceed and onPrepAborted are handed unchanged to CountdownController. If Show throws,
        /// the error is logged and the preparation slot keeps whatever it held before.
        /// </summary>
        public void ShowPreparationOverlay(RectInt32 bounds, Func<System.Threading.Tasks.Task>? onProceed = null, Action? onPrepAborted = null)
        {
            try
            {
                Logger.Info($"[PREP_OVERLAY_MGR] Showing preparation overlay for bounds: {bounds.Width}x{bounds.Height}");

                // X, Y, Width and Height are copied one for one. For example, bounds (100, 50,
                // 1280, 720) become a Rectangle at 100,50 sized 1280x720.
                var rect = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);

                // Delegate window creation to CountdownController
                // Module manages its own animation logic
                var window = CountdownController.Shared.Show(rect, Configuration.CountdownDuration, onProceed, onPrepAborted);

                // Registering the window lets both close methods find it later. Any earlier window
                // in the slot is replaced there without being closed, but it stays in the helper's
                // list.
                OverlayUtilityHelper.Instance.SetCurrentWpfPreparationOverlayWindow(window);
                Logger.Success("[PREP_OVERLAY_MGR] Preparation overlay shown");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PREP_OVERLAY_MGR] Failed to show preparation overlay");
            }
        }

        /// <summary>
        /// Returns the same task as ClosePreparationOverlayAsync, so callers can await either one.
        /// </summary>
        public System.Threading.Tasks.Task ClosePreparationOverlay()
        {
            return ClosePreparationOverlayAsync();
        }

        public async System.Threading.Tasks.Task ClosePreparationOverlayAsync()
        {
            try
            {
                Logger.Info("[PREP_OVERLAY_MGR] Closing preparation overlay");

                // We need to access the window to close it properly
                // Since we don't hold the reference here anymore (it's in CountdownController/OverlayUtilityHelper),
                // we can delegate to OverlayUtilityHelper or ask Controller to close.
                // For simplicity and consistency with the animation cleanup, we'll use the general OverlayHelper.

                var dispatcher = Application.Current?.Dispatcher;
                // With no Application the dispatcher is null, and the helper is called directly on
                // the current thread.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // The outer await yields the helper's Task from the dispatcher operation, and
                    // the inner await waits until the overlay has faded or closed.
                    await await dispatcher.InvokeAsync(() => OverlayUtilityHelper.Instance.CloseWpfPreparationOverlayAsync());
                }
                else
                {
                    await OverlayUtilityHelper.Instance.CloseWpfPreparationOverlayAsync();
                }

                // This success message is also logged when no overlay was open, because the helper
                // returns quietly in that case.
                Logger.Success("[PREP_OVERLAY_MGR] Preparation overlay closed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PREP_OVERLAY_MGR] Failed to close preparation overlay");
            }
        }

        public void ClosePreparationOverlayImmediately()
        {
            try
            {
                Logger.Info("[PREP_OVERLAY_MGR] Closing preparation overlay immediately");
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // Invoke blocks this thread until the overlay has been hidden and closed on
                    // the UI thread.
                    dispatcher.Invoke(() => OverlayUtilityHelper.Instance.CloseWpfPreparationOverlayImmediately());
                }
                else
                {
                    OverlayUtilityHelper.Instance.CloseWpfPreparationOverlayImmediately();
                }
                Logger.Success("[PREP_OVERLAY_MGR] Preparation overlay closed immediately");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PREP_OVERLAY_MGR] Failed to close preparation overlay immediately");
            }
        }
    }
}
