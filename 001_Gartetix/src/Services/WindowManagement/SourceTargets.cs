using System.Drawing;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Features.Recording;
using Gartetix.Localization;

namespace Gartetix.Services.WindowManagement;

/// <summary>
/// What a hotkey passes through: which display/area/window to pick.
/// Records only — never captures, never shows UI (beyond native pickers).
/// </summary>
public sealed record ResolvedSource(
    /// <summary>Null = nothing to record.</summary>
    RecordingTarget? Target,

    /// <summary>Clarification line (last-used missing, window/app gone); "" when none.</summary>
    string Caption,

    /// <summary>Window restore beat: remembered instance highlighted.</summary>
    bool IsChosen = false);

/// <summary>What a hotkey records: resolver + menu builders.</summary>
public static class SourceTargets
{
    // -------- Display --------

    /// <summary>Remembered → pointer → primary.</summary>
    public static ResolvedSource ResolveDisplay(IReadOnlyList<DisplayInfo>? displays = null)
    {
        displays ??= Displays.All();

        // The remembered monitor wins even when the pointer is elsewhere.
        if (Displays.WithStableId(displays, RecordingTargetPreference.DisplayId) is { } remembered)
            return new ResolvedSource(new RecordingTarget.Display(remembered), "");

        // Only an empty display list reaches here, so no target and no caption.
        if (Displays.AtPointer(displays) is not { } fallback)
            return new ResolvedSource(null, "");

        // "Last monitor", not "primary": primary-on-miss would lie in the caption.
        var caption = RecordingTargetPreference.DisplayId is not null
            ? S.Launcher_Display_LastMissing(Displays.Name(fallback))
            : "";
        return new ResolvedSource(new RecordingTarget.Display(fallback), caption);
    }

    // -------- Area --------

    /// <summary>Remembered rect on remembered monitor (DPI re-read at pick time); else nothing.</summary>
    public static ResolvedSource ResolveArea(IReadOnlyList<DisplayInfo>? displays = null)
    {
        displays ??= Displays.All();

        // The rect must lie wholly inside the monitor's current bounds; a resolution or layout
        // change that clips it drops the area rather than recording a partial rect.
        if (RecordingTargetPreference.Area is { } area
            && Displays.WithStableId(displays, area.DisplayId) is { } monitor
            && monitor.Bounds.Contains(area.Pixels))
        {
            return new ResolvedSource(
                new RecordingTarget.Area(monitor, area.Pixels),
                S.Launcher_Area_LastUsed(Displays.Name(monitor)));
        }

        return new ResolvedSource(null, "");
    }

    /// <summary>Area target point subtitle: the rect at display scale ("1280 × 720"), no DPI framing.</summary>
    public static string AreaSizeText(RecordingTarget.Area area)
    {
        // A zero or negative scale would divide to infinity or flip signs, so it is treated as
        // 100%. E.g. 1920×1080 pixels at 1.5 gives "1280 × 720".
        var scale = area.Monitor.DpiScale <= 0 ? 1.0 : area.Monitor.DpiScale;
        return SizeTexts.Of((int)Math.Round(area.Pixels.Width / scale),
                            (int)Math.Round(area.Pixels.Height / scale));
    }

    // -------- Window --------

    /// <summary>
    /// Restore tiers: match (exe+title, size preferred) → same-app fallback that
    /// INHERITS the vanished window's name — "that's the one that closed", not a new session.
    /// </summary>
    public static (RestoreKind Kind, PickerWindow? Window, string WindowName) Restore(
        RecordingTargetPreference.RememberedWindow? remembered,
        IReadOnlyList<PickerWindow> windows)
    {
        if (remembered is null)
            return (RestoreKind.None, null, "");

        var sameApp = windows
            .Where(w => string.Equals(w.ExecutablePath, remembered.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Titles compare case-sensitively while paths compare ignoring case.
        var titleMatches = sameApp.Where(w => w.Title == remembered.Title).ToList();
        // Among same-title windows, one with the remembered client size wins; otherwise the first
        // in list order.
        if ((titleMatches.FirstOrDefault(w => remembered.Size is { } size && w.Width == size.Width && w.Height == size.Height)
             ?? titleMatches.FirstOrDefault()) is { } exact)
            return (RestoreKind.Match, exact, "");

        // No window of the same exe is left, so the app itself counts as closed.
        if (WindowCatalog.BestWindow(sameApp) is { } fallback)
        {
            // A blank remembered title falls back to the app name so the caption still names
            // something.
            var name = remembered.Title.Length > 0 ? remembered.Title : remembered.AppName;
            return (RestoreKind.Fallback, fallback, name);
        }

        return (RestoreKind.None, null, "");
    }

    /// <summary>Remembered window: live match → same app changed title → none + caption.</summary>
    public static ResolvedSource ResolveWindow(IReadOnlyList<PickerWindow> windows)
    {
        var remembered = RecordingTargetPreference.Window;

        var (kind, window, windowName) = Restore(remembered, windows);
        // The null-forgiving window! is valid because Restore returns a window for Match and
        // Fallback only.
        return kind switch
        {
            RestoreKind.Match => new ResolvedSource(
                new RecordingTarget.Window(window!),
                S.Launcher_Window_CaptionLastUsed),

            RestoreKind.Fallback => new ResolvedSource(
                new RecordingTarget.Window(window!),
                S.Launcher_Window_CaptionWindowClosed(windowName, window!.AppName)),

            _ => new ResolvedSource(
                null,
                remembered is null ? "" : S.Launcher_Window_CaptionAppClosed(remembered.AppName)),
        };
    }

    // -------- Dispatcher --------

    /// <summary>
    /// Last-used target for the record hotkey: window asks window list; display/area sync.
    /// </summary>
    public static async Task<ResolvedSource> ResolveRememberedAsync(CaptureMode? mode = null)
        => (mode ?? RecordingTargetPreference.Mode) switch
        {
            CaptureMode.Window => ResolveWindow(await WindowCatalog.ListAsync()),
            CaptureMode.Area => ResolveArea(),
            _ => ResolveDisplay(),
        };

    // -------- Window restore --------

    /// <summary>A restore tier.</summary>
    public enum RestoreKind { Match, Fallback, None }
}
