using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;

namespace Gartetix.Views.Notes;

/// <summary>The one singleton that owns the notepad window: creates it, places it, remembers its
/// frame, and makes sure it is there when summoned.</summary>
public sealed class NotesWindowManager
{
    public static NotesWindowManager Shared { get; } = new();

    private NotesWindow? _window;
    private DispatcherTimer? _saveFrameTimer;

    private NotesWindowManager() { }

    public bool IsVisible => _window?.IsVisible ?? false;

    /// <summary>
    /// Reuses the one window if it exists, and reloads its text on every summon so edits made
    /// elsewhere show up. Placement runs only when it was hidden, so a visible window keeps where
    /// it is.
    /// </summary>
    public void Show() => OnUi(() =>
    {
        var window = _window ?? (_window = Create());
        window.ReloadText();
        if (!window.IsVisible) window.Present(() => Place(window));
        window.Activate();
        window.FocusEditor();
    });

    public void Toggle() => OnUi(() =>
    {
        // Toggle closes only a visible window; a created but hidden one is shown again.
        if (IsVisible) Close();
        else Show();
    });

    public void Close() => OnUi(() =>
    {
        var window = _window;
        // Closing a window that is missing or already hidden does nothing and does not overwrite
        // the saved frame.
        if (window is null || !window.IsVisible) return;
        // The frame is saved before dismissing, so the last position is kept even if the debounce
        // timer has not fired yet.
        SaveFrame(window);
        window.Dismiss();
    });

    // ==================== Frame ====================

    private NotesWindow Create()
    {
        var window = new NotesWindow();

        // The window's own close request goes through the same Close() as everything else.
        window.CloseRequested += Close;

        // Clears the field only if it still points at this window, so a closed window never clears
        // a newer one.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_window, window)) _window = null;
        };

        // Whatever moved or resized it (a drag, a maximise, a DPI change), the frame is
        // remembered as it becomes true, so the next summon finds it where it was left.
        window.LocationChanged += (_, _) => ScheduleSave(window);
        window.SizeChanged += (_, _) => ScheduleSave(window);

        return window;
    }

    /// <summary>The remembered frame when there is one (and it is still on a screen), else a
    /// small panel in the corner of the monitor under the cursor.</summary>
    private static void Place(NotesWindow window)
    {
        if (TryLoadFrame(out var frame))
        {
            window.SetSurfacePixels(frame);
            window.ClampToWorkArea(0);
            return;
        }

        var monitor = HudScreens.MonitorFromCursor();
        var work = HudScreens.WorkArea(monitor);
        var scale = HudScreens.Scale(monitor);
        // At a scale of 1.5 the default panel is 480 by 570 pixels, 36 from the right edge and 180
        // below the top of the work area.
        var width = (int)Math.Round(NotesWindow.DefaultSurfaceWidth * scale);
        var height = (int)Math.Round(NotesWindow.DefaultSurfaceHeight * scale);
        var inset = (int)Math.Round(24 * scale);
        var titleBand = (int)Math.Round(120 * scale);

        window.SetSurfacePixels(new Rectangle(
            work.Right - width - inset,
            work.Top + titleBand,
            width, height));
        window.ClampToWorkArea(0);
    }

    private void ScheduleSave(NotesWindow window)
    {
        // Moves and resizes of a hidden window are not remembered.
        if (!window.IsVisible) return;

        // One timer is shared by all moves. Each move restarts it, so the frame is written once,
        // 350 ms after the last move.
        _saveFrameTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(350), DispatcherPriority.Background, delegate
        {
            _saveFrameTimer?.Stop();
            // Saves whichever window is current when the timer fires, not the one that started it.
            if (_window is not null) SaveFrame(_window);
        }, window.Dispatcher);

        _saveFrameTimer.Stop();
        _saveFrameTimer.Start();
    }

    private static void SaveFrame(NotesWindow window)
    {
        var frame = window.SurfacePixels;
        // An empty frame is never written, so a stored frame stays valid.
        if (frame.IsEmpty) return;

        // Stored as "left,top,width,height" in invariant culture, for example "1576,160,480,570",
        // so the saved value reads the same in every locale.
        Configuration.NotesFrame = string.Join(",",
            new[] { frame.Left, frame.Top, frame.Width, frame.Height }
                .Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>The remembered frame, if it parses and still intersects the work area of its monitor.</summary>
    private static bool TryLoadFrame(out Rectangle frame)
    {
        frame = default;
        var parts = Configuration.NotesFrame?.Split(',');
        // A missing or malformed value falls back to the default placement.
        if (parts is not { Length: 4 }) return false;

        var values = new int[4];
        for (var i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
            values[i] = (int)Math.Round(v);
        }

        // A zero or negative size is treated as no saved frame.
        if (values[2] <= 0 || values[3] <= 0) return false;
        frame = new Rectangle(values[0], values[1], values[2], values[3]);

        // A monitor that left the arrangement since would put the window off-screen.
        var monitor = HudScreens.MonitorFromPixel(frame.Left + frame.Width / 2, frame.Top + frame.Height / 2);
        return HudScreens.WorkArea(monitor).IntersectsWith(frame);
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // During shutdown calls are dropped instead of being marshalled onto a dispatcher that is
        // closing.
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;

        // Invoke is synchronous, so callers off the UI thread wait until the action has run.
        if (dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }
}
