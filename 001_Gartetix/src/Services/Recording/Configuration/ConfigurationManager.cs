namespace Gartetix.Services.Recording.Configuration;

/// <summary>
/// Holds the capture and encoder settings of the recorder. They are fixed in code (no file
/// overrides them), so every recording of a build behaves the same.
/// </summary>
public sealed class ConfigurationManager
{
    public static ConfigurationManager Instance { get; } = new();

    public RecordingConfiguration Configuration { get; } = new();

    private ConfigurationManager()
    {
    }
}
