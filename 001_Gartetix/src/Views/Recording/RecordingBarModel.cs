using System;
using System.Collections.Generic;
using System.Linq;

namespace Gartetix.Views.Recording;

/// <summary>
/// What the bar shows, in plain terms — no WPF types, so it can be tested and asked about
/// without a desktop. The one thing it does own is change detection: every setter raises
/// <see cref="Changed"/> only when the value really changed, so the controller can push
/// freely after every control.
/// </summary>
public sealed class RecordingBarModel
{
    int _seconds;
    int? _secondsUntilLimit;
    double _micLevel;
    bool _paused;
    bool _saving;
    bool _busy;
    bool _notes;

    /// <summary>Something that isn't the elapsed time changed — repaint the whole bar.</summary>
    public event Action? Changed;

    /// <summary>Just the time (and the time left before the limit).</summary>
    public event Action? TimeChanged;

    /// <summary>Just the meter.</summary>
    public event Action? LevelChanged;

    public RecordingBarModel()
    {
        // Issues starts empty, not null, so HasIssue and IsInterrupted work before any issue
        // arrives.
        Issues = Array.Empty<BarIssue>();
    }

    public int Seconds
    {
        get => _seconds;
        set { if (_seconds != value) { _seconds = value; TimeChanged?.Invoke(); } }
    }

    /// <summary>
    /// How much of the limit is left to tell the user about, or null for nothing to tell.
    /// </summary>
    public int? SecondsUntilLimit
    {
        get => _secondsUntilLimit;
        set { if (_secondsUntilLimit != value) { _secondsUntilLimit = value; TimeChanged?.Invoke(); } }
    }

    public double MicLevel
    {
        get => _micLevel;
        // Changes of 0.001 or less are dropped, so a meter fed at audio rate doesn't repaint for
        // noise. For example, going from 0.5 to 0.5008 keeps 0.5 and raises nothing.
        set { if (Math.Abs(_micLevel - value) > 0.001) { _micLevel = value; LevelChanged?.Invoke(); } }
    }

    public bool IsPaused { get; private set; }

    public bool IsSaving { get; private set; }

    public bool IsBusy { get; private set; }

    /// <summary>The bar's one line of words about the limit, or null for none.</summary>
    public string? LimitNotice { get; private set; }

    /// <summary>Waiting for the user to decide something; null when it isn't.</summary>
    public BarConfirmation? Confirmation { get; private set; }

    public bool IsMicrophoneOn { get; private set; }

    public bool MicrophoneLost { get; private set; }

    public bool IsCameraOn { get; private set; }

    public bool CameraLost { get; private set; }

    /// <summary>
    /// Whether the camera's tile is actually on screen — which is not whether the camera
    /// toggle is on.
    /// </summary>
    public bool IsCameraPreviewVisible { get; private set; } = true;

    public bool IsNotesVisible { get; private set; }

    /// <summary>The capture itself is gone — the recording has to stop before it can do the next thing.</summary>
    public bool IsInterrupted => Issues.Any(i => i.Id == "capture");

    /// <summary>Read-only to the bar: <see cref="ReplaceIssue"/> and friends are how the controller speaks.</summary>
    public IReadOnlyList<BarIssue> Issues { get; private set; }

    public void SetPaused(bool value) => Set(ref _paused, value, v => IsPaused = v);

    public void SetSaving(bool value) => Set(ref _saving, value, v => IsSaving = v);

    public void SetBusy(bool value) => Set(ref _busy, value, v => IsBusy = v);

    /// <summary>
    /// The one call for the microphone's whole state.
    /// </summary>
    public void SetMicrophone(bool on, bool lost)
    {
        if (IsMicrophoneOn == on && MicrophoneLost == lost) return;
        IsMicrophoneOn = on;
        MicrophoneLost = lost;
        Changed?.Invoke();
    }

    /// <summary>One call for the camera too. Preview is asked separately because hiding the
    /// bar's camera tile doesn't turn the camera's toggle off.</summary>
    public void SetCamera(bool on, bool lost, bool previewVisible)
    {
        // All three values are compared, so a preview-only toggle still repaints.
        if (IsCameraOn == on && CameraLost == lost && IsCameraPreviewVisible == previewVisible) return;
        IsCameraOn = on;
        CameraLost = lost;
        IsCameraPreviewVisible = previewVisible;
        Changed?.Invoke();
    }

    public void SetNotesVisible(bool value) => Set(ref _notes, value, v => IsNotesVisible = v);

    public void SetLimitNotice(string? notice)
    {
        if (LimitNotice == notice) return;
        LimitNotice = notice;
        Changed?.Invoke();
    }

    public void SetConfirmation(BarConfirmation? confirmation)
    {
        // This is reference or record equality, depending on how BarConfirmation defines ==.
        // Setting null clears a pending confirmation.
        if (Confirmation == confirmation) return;
        Confirmation = confirmation;
        Changed?.Invoke();
    }

    public bool HasIssue(string id) => Issues.Any(i => i.Id == id);

    /// <summary>
    /// Ids are unique in Issues: a second issue with an id already present is ignored, not merged.
    /// Use ReplaceIssue to change one.
    /// </summary>
    public void AddIssue(BarIssue issue)
    {
        if (HasIssue(issue.Id)) return;
        // The list is replaced, never changed in place, so a view still iterating the old Issues
        // isn't disturbed.
        Issues = Issues.Append(issue).ToArray();
        Changed?.Invoke();
    }

    /// <summary>
    /// If the id is absent, nothing happens and no event fires. Changed fires whenever the id is
    /// present, even if change returns an equal issue.
    /// </summary>
    public void ReplaceIssue(string id, Func<BarIssue, BarIssue> change)
    {
        if (!HasIssue(id)) return;
        Issues = Issues.Select(i => i.Id == id ? change(i) : i).ToArray();
        Changed?.Invoke();
    }

    public void RemoveIssue(string id)
    {
        if (!HasIssue(id)) return;
        Issues = Issues.Where(i => i.Id != id).ToArray();
        Changed?.Invoke();
    }

    /// <summary>Clears the session's state between recordings.</summary>
    public void Reset()
    {
        // Reset writes the backing fields straight, so it raises no per-field events. The single
        // Changed and TimeChanged calls below repaint everything at once, even when nothing was
        // set.
        _paused = _saving = _busy = _notes = false;
        IsPaused = IsSaving = IsBusy = IsNotesVisible = false;
        LimitNotice = null;
        Issues = Array.Empty<BarIssue>();
        Confirmation = null;
        // The on flags for the microphone and camera, and the camera preview, are left as they
        // are. Only the lost states are cleared between recordings.
        MicrophoneLost = CameraLost = false;
        // The time and the level are cleared without LevelChanged or the setters. A meter showing
        // a stale level keeps it until the next MicLevel push that differs by more than 0.001 from
        // zero.
        _seconds = 0;
        _secondsUntilLimit = null;
        _micLevel = 0;
        Changed?.Invoke();
        TimeChanged?.Invoke();
    }

    /// <summary>
    /// This is shared by the plain bool flags. The private field is the one that's compared, and
    /// apply mirrors it into the public property before Changed fires, so handlers read the new
    /// value.
    /// </summary>
    void Set(ref bool field, bool value, Action<bool> apply)
    {
        if (field == value) return;
        field = value;
        apply(value);
        Changed?.Invoke();
    }

    // The view calls these when the user clicks something.
    public Action OnPauseResume { get; set; } = () => { };
    public Action OnAskRestart { get; set; } = () => { };
    public Action OnAskDelete { get; set; } = () => { };
    public Action<BarConfirmation> OnConfirm { get; set; } = _ => { };
    public Action OnDismissConfirmation { get; set; } = () => { };
    public Action OnStop { get; set; } = () => { };
    public Action OnNotes { get; set; } = () => { };
    public Action OnToggleCameraPreview { get; set; } = () => { };
    public Action OnDismissLimitNotice { get; set; } = () => { };
    public Action<string, BarIssueButton> OnIssueAction { get; set; } = (_, _) => { };
}
