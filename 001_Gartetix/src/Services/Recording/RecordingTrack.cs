namespace Gartetix.Services.Recording;

/// <summary>
/// The tracks recorded beside the screen, any of which can be lost on its own.
/// </summary>
public enum RecordingTrack
{
    Microphone,
    SystemAudio,
    Camera
}
