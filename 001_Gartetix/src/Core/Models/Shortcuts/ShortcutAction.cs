namespace Gartetix.Core.Models.Shortcuts;

/// <summary>
/// The verbs a global shortcut can run. The values are saved with the settings and added to the
/// hotkey id base, so they must not be renumbered.
/// </summary>
public enum ShortcutAction
{
    PauseResumeRecording,
    RestartRecording,
    CancelRecording,
    CompleteRecording,
    ToggleSpeakerNotes,
    ToggleRecordingControls
}
