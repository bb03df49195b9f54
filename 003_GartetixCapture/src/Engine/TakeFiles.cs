namespace Gartetix.Capture.Engine;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gartetix.Services.Recording;

/// <summary>
/// The on-disk layout of one take.
///
/// <para>
/// Take 0 uses the bare component names; a restarted take takes
/// <see cref="PendingRecordingStore"/>'s per-restart file name, keeping the original extension.
/// </para>
///
/// <para>
/// The main and AI-inference videos are separate FILES, and the microphone, spoken and system
/// audio tracks keep distinct files as well.
/// </para>
/// </summary>
/// <param name="MainVideo">The human-watchable video track.</param>
/// <param name="AiVideo">The AI-inference video track.</param>
/// <param name="MicrophoneAudio">The microphone track; <c>null</c> when absent.</param>
/// <param name="SpokenAudio">
/// The voice track used for transcription; present exactly when the microphone is.
/// </param>
/// <param name="SystemAudio">The OS audio track; <c>null</c> when absent.</param>
/// <param name="CameraVideo">
/// The camera recording, separate from the main video; <c>null</c> when camera was off.
/// </param>
public sealed record TakeFiles(
    string MainVideo,
    string AiVideo,
    string? MicrophoneAudio,
    string? SpokenAudio,
    string? SystemAudio,
    string? CameraVideo)
{
    /// <summary>Canonical file name of the human-watchable video track.</summary>
    public const string MainVideoName = "video.mp4";

    /// <summary>Canonical file name of the AI-inference video track.</summary>
    public const string AiVideoName = "ai-inference-video.mp4";

    /// <summary>Canonical file name of the microphone audio track.</summary>
    public const string MicrophoneAudioName = "microphone-audio.m4a";

    /// <summary>Canonical file name of the derived voice track used for transcription and selection.</summary>
    public const string SpokenAudioName = "spoken-audio.m4a";

    /// <summary>Canonical file name of the system audio track.</summary>
    public const string SystemAudioName = "system-audio.m4a";

    /// <summary>Canonical file name of the camera viewfinder asset.</summary>
    public const string CameraVideoName = "camera-video.mp4";

    /// <summary>
    /// The take's full file set.
    /// </summary>
    /// <param name="directory">The session directory the files live in.</param>
    /// <param name="takeNumber">0 for the original; a restart's sequence beyond it.</param>
    /// <param name="microphone">Whether the take carries a microphone track.</param>
    /// <param name="systemAudio">Whether the take carries a system-audio track.</param>
    /// <param name="camera">Whether the take carries a camera viewfinder track.</param>
    /// <param name="unixMs">Restart file suffix stamps - ignored for take 0.</param>
    /// <returns>The take's file set, with only present tracks carrying paths.</returns>
    public static TakeFiles For(
        string directory,
        int takeNumber,
        bool microphone,
        bool systemAudio,
        bool camera,
        long unixMs)
    {
        // Take 0 keeps the bare component names; a restart tags every file of its take.
        string Take(string first, string stream) => takeNumber == 0
            ? Path.Combine(directory, first)
            : Path.Combine(directory, Path.ChangeExtension(PendingRecordingStore.RestartFileName(stream, unixMs), Path.GetExtension(first)));

        // The arguments must follow the record's parameter order. They are all strings, so a swap
        // still compiles.
        return new TakeFiles(
            Take(MainVideoName, "main"),
            Take(AiVideoName, "ai-inference-video"),
            microphone ? Take(MicrophoneAudioName, "microphone-audio") : null,
            microphone ? Take(SpokenAudioName, "spoken-audio") : null,
            systemAudio ? Take(SystemAudioName, "system-audio") : null,
            camera ? Take(CameraVideoName, "camera-video") : null);
    }

    /// <summary>
    /// Every file path this take has.
    /// </summary>
    /// <returns>The non-null file paths.</returns>
    public IEnumerable<string> All() => new[]
    {
        this.MainVideo,
        this.AiVideo,
        this.MicrophoneAudio,
        this.SpokenAudio,
        this.SystemAudio,
        this.CameraVideo,
    }.Where(f => f is not null)!;
}
