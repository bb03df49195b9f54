/*
 * Controls the single dim overlay covering the recording region. Showing first closes any existing
 * overlay at once. It then creates RecordingOverlayWindowWPF on the application dispatcher, starts
 * it fully transparent and eases its opacity from 0 to 1 over 300 ms. Closing either closes the
 * window immediately or fades it from its current opacity to 0 and closes it when that animation
 * ends. The window field is read and written only inside code run on the dispatcher, except when
 * no Application exists.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Views.FloatingToolbar.WPF;
using Gartetix.Utilities;

#pragma warning disable CA1416

namespace Gartetix.Services.UI
{
    public class RecordingOverlayManager
    {
        private static readonly Lazy<RecordingOverlayManager> _instance =
            new Lazy<RecordingOverlayManager>(() => new RecordingOverlayManager());

        public static RecordingOverlayManager Instance => _instance.Value;

        /// <summary>
        /// Holds at most one window. It is cleared before closing, so a second close call finds
        /// null and does nothing.
        /// </summary>
        private RecordingOverlayWindowWPF? _overlayWindow;

        private RecordingOverlayManager()
        {
        }

        /// <summary>
        /// Shows the recording dim overlay for the given recording region only.
        /// onShown is invoked when the fade-in animation has completed (on the UI thread),
        /// so callers can ensure caption window is created after the dim window exists.
        /// </summary>
        public void ShowRecordingOverlay(DisplayInfo display, Rectangle holePhysicalRect, Action? onShown = null)
        {
            // Any existing overlay is closed with no fade before the new one is made. With no
            // Application, this only drops the reference, and Show then returns without creating a
            // window.
            CloseRecordingOverlay(immediate: true);

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            if (dispatcher.CheckAccess())
            {
                Create();
            }
            else
            {
                // Invoke blocks the calling thread until the window exists and its fade-in has
                // started.
                dispatcher.Invoke(Create);
            }

            void Create()
            {
                try
                {
                    _overlayWindow = new RecordingOverlayWindowWPF(display, holePhysicalRect);
                    // Opacity is set to 0 before Show so the window does not flash at full opacity
                    // before the animation starts.
                    _overlayWindow.Opacity = 0;
                    _overlayWindow.Show();
                    var duration = TimeSpan.FromMilliseconds(300);
                    var animation = new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = duration,
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    // onShown runs only when the fade-in completes. If the constructor or Show
                    // throws, the catch logs the error and onShown is never called.
                    animation.Completed += (_, _) => onShown?.Invoke();
                    _overlayWindow.BeginAnimation(UIElement.OpacityProperty, animation);
                    Logger.Info("[RECORDING_OVERLAY] Dim overlay shown for recording region");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[RECORDING_OVERLAY] Failed to show dim overlay");
                }
            }
        }

        public void CloseRecordingOverlay(bool immediate = false)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                _overlayWindow = null;
                return;
            }

            if (dispatcher.CheckAccess())
            {
                CloseInternal();
            }
            else
            {
                dispatcher.Invoke(CloseInternal);
            }

            void CloseInternal()
            {
                var window = _overlayWindow;
                // The field is cleared before the window closes, so a Show during a fade-out
                // creates a new window and leaves the fading one alone.
                _overlayWindow = null;
                if (window == null)
                    return;
                if (immediate)
                {
                    window.Close();
                    return;
                }
                var duration = TimeSpan.FromMilliseconds(300);
                // From takes the current opacity, so a window caught at 0.4 during its fade-in
                // fades out from 0.4 instead of jumping to 1.
                var animation = new DoubleAnimation
                {
                    From = window.Opacity,
                    To = 0,
                    Duration = duration,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                // In the animated case, Close is deferred until the fade to 0 has finished.
                animation.Completed += (_, _) => window.Close();
                window.BeginAnimation(UIElement.OpacityProperty, animation);
            }
        }
    }
}
#pragma warning restore CA1416
