using System.Drawing;
using System.Text.Json;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Services.WindowManagement;
using Gartetix.Utilities;

namespace Gartetix.Features.Recording;

/// <summary>
/// What was chosen last — the kind of source, the display, the area, the window — so the launcher and
/// the record shortcut open on it. Kept in <c>recording-target.json</c> in the app data folder.
/// </summary>
public static class RecordingTargetPreference
{
    /// <summary>A window is found again by its app and title (its handle does not survive a restart).</summary>
    public sealed record RememberedWindow(string ExecutablePath, string Title, string AppName, Size? Size);

    private sealed class Saved
    {
        public CaptureMode Mode { get; set; }
        public string? DisplayId { get; set; }
        public Rectangle? AreaPixels { get; set; }
        public string? AreaDisplayId { get; set; }
        public RememberedWindow? Window { get; set; }
    }

    private static readonly object Sync = new();
    private static Saved? _saved;

    private static string FilePath => Path.Combine(Configuration.GetAppDataFolderPath(), "recording-target.json");

    public static CaptureMode Mode { get => Read(s => s.Mode); set => Write(s => s.Mode = value); }

    /// <summary>The stable id (<see cref="Displays.StableId"/>) of the display recorded last.</summary>
    public static string? DisplayId => Read(s => s.DisplayId);

    /// <summary>The area in physical pixels and the stable id of the display it lies on.</summary>
    public static (Rectangle Pixels, string DisplayId)? Area
    {
        get => Read(s => s.AreaPixels is { } r && s.AreaDisplayId is { } id ? (r, id) : ((Rectangle, string)?)null);
        set => Write(s => (s.AreaPixels, s.AreaDisplayId) = (value?.Pixels, value?.DisplayId));
    }

    public static RememberedWindow? Window => Read(s => s.Window);

    public static void Remember(PickerWindow window) =>
        Write(s => s.Window = new RememberedWindow(window.ExecutablePath, window.Title, window.AppName, new Size(window.Width, window.Height)));

    public static void RememberDisplay(DisplayInfo display)
    {
        var id = Displays.StableId(display);
        Write(s => { s.DisplayId = id; s.Mode = CaptureMode.Display; });
    }

    private static T Read<T>(Func<Saved, T> read)
    {
        lock (Sync) return read(_saved ??= Load());
    }

    private static void Write(Action<Saved> change)
    {
        lock (Sync)
        {
            change(_saved ??= Load());
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_saved)); }
            catch (IOException ex) { Logger.Warning("[TARGET] Could not save the last source: {Message}", ex.Message); }
        }
    }

    private static Saved Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new();
        }
    }
}
