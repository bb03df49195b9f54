/*
 * Tells whether a recording phase is live: starting, downloading, recording, paused or stopping.
 */
namespace Gartetix.Services.Recording;

public static class RecordingPhaseExtensions
{
    /// <summary>
    /// Every phase not named here returns false.
    /// </summary>
    public static bool IsLive(this RecordingPhase phase) => phase is
        RecordingPhase.Starting or
        RecordingPhase.Downloading or
        RecordingPhase.Recording or
        RecordingPhase.Paused or
        RecordingPhase.Stopping;
}
