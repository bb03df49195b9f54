namespace Gartetix.Services.Recording;

/// <summary>
/// A recording folder in the Pending store: its manifest and where its files are.
/// </summary>
public sealed class PendingRecording
{
    public PendingRecording(PendingRecordingManifest manifest, string directory)
    {
        Manifest = manifest;
        Directory = directory;
    }

    public PendingRecordingManifest Manifest { get; }

    public string Directory { get; }

    public string? VideoPath => PathOf(Manifest.VideoFile);

    /// <summary>
    /// The full path of a file the manifest names, or null when it names none. Only the name is
    /// taken, so a manifest can never point outside its folder.
    /// </summary>
    public string? PathOf(string? file)
        => string.IsNullOrEmpty(file) ? null : Path.Combine(Directory, Path.GetFileName(file));
}
