namespace Gartetix.Utilities;

/// <summary>
/// What the next recording captures besides the screen, as chosen in the launcher and kept in the
/// settings between launches.
/// </summary>
public static class RecordingCapturePreferences
{
    public static bool IsMicrophoneEnabled { get => Configuration.MicrophoneEnabled; set => Configuration.MicrophoneEnabled = value; }
    public static bool IsCameraEnabled { get => Configuration.CameraEnabled; set => Configuration.CameraEnabled = value; }
    public static string? SelectedCameraDeviceId { get => Configuration.SelectedCameraDeviceId; set => Configuration.SelectedCameraDeviceId = value; }

    /// <summary>The user's choice; what is captured also depends on the output device (<see cref="ShouldCaptureSystemAudio"/>).</summary>
    public static bool IsSystemAudioEnabled { get => Configuration.SystemAudioEnabled; set => Configuration.SystemAudioEnabled = value; }

    /// <summary>On speakers with the microphone on, the microphone already hears the playback.</summary>
    public static bool ShouldCaptureSystemAudio =>
        AudioOutputDeviceClassifier.ShouldCaptureSystemAudio(IsSystemAudioEnabled, IsMicrophoneEnabled);
}

/// <summary>Where the default output device plays: into the user's ears only, or into the room.</summary>
public enum AudioOutputRouteKind
{
    Private,
    SharedSpeakers,
}
