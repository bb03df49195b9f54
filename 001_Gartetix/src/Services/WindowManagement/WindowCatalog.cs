using System.Drawing;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Localization;

namespace Gartetix.Services.WindowManagement;

/// <summary>One row in the picker: an actual window, not an "instance" (§3.7 model note).</summary>
public sealed record PickerWindow(
    nint Handle,
    int ProcessId,

    /// <summary>Reliable on elevated apps too (via NT volume mapping). "" when unresolvable.</summary>
    string ExecutablePath,

    /// <summary>Display name of the owning app.</summary>
    string AppName,

    /// <summary>Window title; may be blank.</summary>
    string Title,

    /// <summary>Physical pixels, +1 inset (§3.3).</summary>
    Rectangle FramePixels,

    /// <summary>Client area in physical pixels.</summary>
    Rectangle ClientPixels,

    /// <summary>The window's saved Scale at list time; the request's content rect is this ÷ it.</summary>
    double Scale,

    WindowPlacement Placement)
{
    /// <summary>Stable app identity: exe path, lowercased; pid fallback when unresolvable.</summary>
    public string AppKey => ExecutablePath.Length > 0 ? ExecutablePath.ToLowerInvariant() : $"pid:{ProcessId}";

    /// <summary>Name: title, else the app name.</summary>
    public string Name => Title.Length > 0 ? Title : AppName;

    /// <summary>Client dimensions in logical px.</summary>
    public int Width => (int)Math.Round(ClientPixels.Width / Scale);

    /// <summary>
    /// Scale is not guarded here; a zero Scale would make these divide by zero into an overflowing
    /// cast.
    /// </summary>
    public int Height => (int)Math.Round(ClientPixels.Height / Scale);
    public string SizeText => SizeTexts.Of(Width, Height);
    public string SpokenSize => S.A11y_SizeBy(Width, Height);

    /// <summary>Minimised / other-desktop tags (§3.7 table).</summary>
    public string? PlacementTag => Placement switch
    {
        WindowPlacement.Minimised => S.Picker_Tag_Minimised,
        WindowPlacement.OtherDesktop => S.Picker_Tag_OtherDesktop,
        _ => null
    };

    /// <summary>Bridge to the existing window chrome models (ReferenceGuide, Toolbar, RecordingWindow).</summary>
    public WindowInfo ToWindowInfo() => new()
    {
        Handle = Handle,
        Title = Title,
        ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath),
        ExecutablePath = ExecutablePath,
        Bounds = FramePixels,
        ProcessId = ProcessId,
        IsMinimized = Placement == WindowPlacement.Minimised,
        IsVisible = Placement != WindowPlacement.OtherDesktop
    };
}

/// <summary>Window language shared by the picker, hotkey path, and shutter (§3.7).</summary>
public static class SizeTexts
{
    /// <summary>"1280 × 720" with LRMs so RTL neighbours can't reorder the separator (§3.7: never bi-di).</summary>
    public static string Of(int width, int height) => $"\u200E{width} × {height}\u200E";
}
