using System.Windows.Input;

namespace Gartetix.Core.Models.Shortcuts;

/// <summary>The recording verbs a global shortcut can run. Stored by value: append only.</summary>
public enum ShortcutAction
{
    PauseResumeRecording,
    RestartRecording,
    CancelRecording,
    CompleteRecording,
    ToggleSpeakerNotes,
    ToggleRecordingControls,
}

/// <summary>One global shortcut as saved in the settings.</summary>
public sealed class ShortcutBinding
{
    public ShortcutAction Action { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Key Key { get; set; }
    public ModifierKeys Modifiers { get; set; }
    public bool IsEnabled { get; set; } = true;

    public ShortcutBinding Clone() => (ShortcutBinding)MemberwiseClone();
}
