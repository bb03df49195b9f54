using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using Gartetix.Localization;
using Gartetix.Services.WindowManagement;
using Gartetix.UI.DesignSystem;

namespace Gartetix.Views.Sources;

/// <summary>
/// Choosing a window in place: a HUD window to pick the target.
/// </summary>
/// <remarks>
/// This is one of the panels on the Gartetix surface, not a separate dialog. It opens over
/// the HUD window that launched it, when there is one.
/// </remarks>
public static class WindowPickerPopup
{
    /// <summary>
    /// Asks the user to choose a window.
    /// </summary>
    /// <param name="over">
    /// The other HUD window whose place comes first before it opens: for example the
    /// Start screen, so the picker rises in the same place instead of on the active
    /// monitor. <see langword="null"/> places it on the monitor occupied by the pointer.
    /// </param>
    /// <param name="keepChoice">See <see cref="WindowSource.BeginAsync"/>.</param>
    /// <returns>
    /// The chosen window the first time something is picked; <see langword="null"/> if it
    /// closes without picking.
    /// </returns>
    public static Task<PickerWindow> ShowAsync(Window over = null, bool keepChoice = true)
    {
        // Completed at most once: whichever of pick, done link or close comes first sets the
        // result, and the later TrySetResult calls are ignored.
        var tcs = new TaskCompletionSource<PickerWindow>();
        var view = new WindowPickerView(null);
        var panel = new HudWindow
        {
            Title = "window-picker",
            CanActivate = true,
            HudContent = view
        };
        AutomationProperties.SetName(panel, S.Picker_Title);

        view.BackRequested += () => panel.Dismiss();
        // The result is set before dismissing, so the Closed handler that follows cannot overwrite
        // the chosen window with null.
        view.WindowChosen += window =>
        {
            tcs.TrySetResult(window);
            panel.Dismiss();
        };

        // The done link returns the current window of the shared source.
        view.StartRequested += () =>
        {
            // This may be null when the shared source has no current window, and it may be a
            // fallback that the user never chose.
            tcs.TrySetResult(WindowSource.Shared.Window);
            panel.Dismiss();
        };

        // Closing without anything chosen, for example because it is moved over and
        // another one is picked, is the same as going back.
        panel.Closed += (_, _) => tcs.TrySetResult(null);

        // Just like the Start screen: enumerating the windows takes a few dozen
        // milliseconds, and it opens at once so that loading shows.
        WindowSource.Shared.BeginAsync(over, keepChoice);

        // Placement runs through Present, so the surface exists before it is moved.
        panel.Present(() =>
        {
            // Over the HUD window it opens, the same place; outside of one, on the
            // monitor occupied by the pointer.
            if (over is HudWindow under && under.IsVisible)
            {
                // The picker takes the launcher's top-left corner in pixels, then is clamped so
                // that a launcher near a screen edge does not push it off the work area.
                var pointAt = under.SurfaceBoundsPixels;
                panel.MoveSurfaceTo(pointAt.X, pointAt.Y);
                panel.ClampToWorkArea();
            }
            else
            {
                panel.PlaceOnMonitor(
                    HudScreens.MonitorFromCursor(),
                    HudAnchor.BottomRight);
            }
        });

        // Activation comes before focusing the search box, because keyboard focus only reaches the
        // box once the panel is the active window.
        panel.Activate();
        view.FocusSearch();
        return tcs.Task;
    }
}
