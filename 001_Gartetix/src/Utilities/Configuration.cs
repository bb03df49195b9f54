using System.Text.Json;
using System.Text.Json.Nodes;
using Gartetix.Core.Models.Shortcuts;
using Gartetix.Debugging;
using Gartetix.Services.Shortcuts;

namespace Gartetix.Utilities;

/// <summary>
/// The user's settings: one JSON object in <c>settings.json</c> in the app data folder. Every write
/// saves the file and raises <see cref="SettingsChanged"/>, so open windows and services follow it.
/// </summary>
public static class Configuration
{
    /// <summary>Raised after every change, whichever setting it was.</summary>
    public static event Action? SettingsChanged;

    private static readonly object Sync = new();
    private static JsonObject? _values;
    private static DateTime _loadedWriteTime;

    /// <summary>The countdown lengths the settings offer, in seconds (0 = no countdown).</summary>
    public static int[] CountdownOptions { get; } = [0, 3, 5, 10];

    private const int DefaultCountdown = 3;

    private static string SettingsPath => Path.Combine(GetAppDataFolderPath(), "settings.json");

    /// <summary>The per-user folder of this instance (an isolated debug instance has its own).</summary>
    public static string GetAppDataFolderPath()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DebugInstance.AppDataFolderName);
        Directory.CreateDirectory(path);
        return path;
    }

    #region Settings

    public static bool ShowInTaskbar { get => Get("showInTaskbar", true); set => Set("showInTaskbar", value); }
    public static bool LaunchAtStartup { get => Get("launchAtStartup", false); set => Set("launchAtStartup", value); }
    public static bool OpenRecordingWhenUploaded { get => Get("openRecordingWhenUploaded", true); set => Set("openRecordingWhenUploaded", value); }
    public static bool RecordingStartBeepEnabled { get => Get("recordingStartBeepEnabled", true); set => Set("recordingStartBeepEnabled", value); }
    public static bool HideDesktopIcons { get => Get("hideDesktopIcons", false); set => Set("hideDesktopIcons", value); }
    public static bool HideMenuBarInRecording { get => Get("hideMenuBarInRecording", false); set => Set("hideMenuBarInRecording", value); }
    public static bool CameraPreviewHidden { get => Get("cameraPreviewHidden", false); set => Set("cameraPreviewHidden", value); }
    public static bool OpenRecorderAfterUpdate { get => Get("openRecorderAfterUpdate", false); set => Set("openRecorderAfterUpdate", value); }
    public static bool LegacyStoreMigrationPromptDismissed { get => Get("legacyStoreMigrationPromptDismissed", false); set => Set("legacyStoreMigrationPromptDismissed", value); }
    public static bool ForceSoftwareEncoder { get => Get("forceSoftwareEncoder", false); set => Set("forceSoftwareEncoder", value); }
    public static DateTime? ForceSoftwareEncoderSetAtUtc { get => Get<DateTime?>("forceSoftwareEncoderSetAtUtc", null); set => Set("forceSoftwareEncoderSetAtUtc", value); }
    public static DateTime? LastUpdateCheckDate { get => Get<DateTime?>("lastUpdateCheckDate", null); set => Set("lastUpdateCheckDate", value); }

    public static bool MicrophoneEnabled { get => Get("microphoneEnabled", true); set => Set("microphoneEnabled", value); }
    public static bool CameraEnabled { get => Get("cameraEnabled", false); set => Set("cameraEnabled", value); }
    public static bool SystemAudioEnabled { get => Get("systemAudioEnabled", false); set => Set("systemAudioEnabled", value); }
    public static string? SelectedMicrophoneId { get => Get<string?>("selectedMicrophoneId", null); set => Set("selectedMicrophoneId", value); }
    public static string? SelectedCameraDeviceId { get => Get<string?>("selectedCameraDeviceId", null); set => Set("selectedCameraDeviceId", value); }

    public static int CountdownDuration { get => Get("countdownDuration", DefaultCountdown); set => Set("countdownDuration", value); }
    public static double NotesFontSize { get => Get("notesFontSize", 0d); set => Set("notesFontSize", value); }
    public static string NotesBody { get => Get("notesBody", string.Empty); set => Set("notesBody", value); }
    public static string? NotesFrame { get => Get<string?>("notesFrame", null); set => Set("notesFrame", value); }
    public static string? CameraBubbleOrigin { get => Get<string?>("cameraBubbleOrigin", null); set => Set("cameraBubbleOrigin", value); }
    public static string? CameraPreviewSize { get => Get<string?>("cameraPreviewSize", null); set => Set("cameraPreviewSize", value); }
    public static string? PreferredWindowSize { get => Get<string?>("preferredWindowSize", null); set => Set("preferredWindowSize", value); }
    public static string? LastLaunchedAppVersion { get => Get<string?>("lastLaunchedAppVersion", null); set => Set("lastLaunchedAppVersion", value); }
    public static string? UpdateRequiredForVersion { get => Get<string?>("updateRequiredForVersion", null); set => Set("updateRequiredForVersion", value); }

    /// <summary>The server the app talks to: a custom domain (for a self-hosted or test server) or the product's own.</summary>
    public static string? CustomDomain { get => Get<string?>("customDomain", null); set => Set("customDomain", value); }

    /// <summary>"production", or "custom" to use <see cref="CustomDomain"/>.</summary>
    public static string EnvironmentType { get => Get("environmentType", "production"); set => Set("environmentType", value); }

    /// <summary>The web app of the configured server (sign-in pages, recordings).</summary>
    public static string WebAppUrl => Core.Platform.ServerEnvironment.Current.WebAppUrl;

    /// <summary>Debug builds show the server settings and skip the "updated" notice.</summary>
    public static bool IsDevelopmentMode =>
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>Saved bindings merged with the defaults, so an action added later still has its keys.</summary>
    public static List<ShortcutBinding> Shortcuts
    {
        get => ShortcutDefaults.MergeWithDefaults(Get<List<ShortcutBinding>?>("shortcuts", null));
        set => Set("shortcuts", value);
    }

    #endregion

    /// <summary>A stored countdown that is no longer offered is shown (and used) as the nearest option.</summary>
    public static int CountdownShownAs(int seconds) =>
        CountdownOptions.OrderBy(o => Math.Abs(o - seconds)).ThenBy(o => o).First();

    /// <summary>Rewrites a stored countdown that the settings no longer offer.</summary>
    public static void NormalizeCountdownDuration()
    {
        var shown = CountdownShownAs(CountdownDuration);
        if (shown != CountdownDuration) CountdownDuration = shown;
    }

    /// <summary>Older versions kept a default project to record into; recordings now follow the workspace.</summary>
    public static void RemoveLegacyDefaultProjectId()
    {
        lock (Sync)
        {
            if (Values.Remove("defaultProjectId")) Save();
        }
    }

    public static int? GetInt(string key) => Get<int?>(key, null);
    public static void SetInt(string key, int value) => Set(key, value);
    public static bool? GetBool(string key) => Get<bool?>(key, null);
    public static void SetBool(string key, bool value) => Set(key, value);

    private static T Get<T>(string key, T fallback)
    {
        lock (Sync)
        {
            try
            {
                return Values[key] is { } node ? node.Deserialize<T>() ?? fallback : fallback;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                // A value of the wrong type (hand-edited or from another version) reads as unset.
                return fallback;
            }
        }
    }

    private static void Set<T>(string key, T value)
    {
        lock (Sync)
        {
            Values[key] = JsonSerializer.SerializeToNode(value);
            Save();
        }
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Loaded on first use and again whenever the file on disk is newer than what was read, so a
    /// file replaced by another process or a restore is not overwritten with stale values.
    /// </summary>
    private static JsonObject Values
    {
        get
        {
            var path = SettingsPath;
            var written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
            if (_values is null || written != _loadedWriteTime)
            {
                _values = Load(path);
                _loadedWriteTime = written;
            }
            return _values;
        }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : new JsonObject();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Logged only after the settings are in place: the log's own folder comes from here.
            _ = Task.Run(() => Logger.Warning(ex, "[CONFIG] Settings file unreadable; using defaults"));
            return new JsonObject();
        }
    }

    private static void Save()
    {
        var path = SettingsPath;
        try
        {
            // Written beside and moved over, so a crash mid-write never leaves half a file.
            var temp = path + ".tmp";
            File.WriteAllText(temp, _values!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
            _loadedWriteTime = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ = Task.Run(() => Logger.Warning(ex, "[CONFIG] Could not save settings"));
        }
    }
}
