using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Gartetix.Views.Upload;

/// <summary>Everything one upload card needs to show and act on — a strings-only render model so the
/// view never reaches into the upload bookkeeping. Events are the card's verbs; the stack owns the policy</summary>
public sealed class UploadCardModel : INotifyPropertyChanged
{
    public UploadCardModel(string recordingId, string title,
        UploadCardPhase phase = UploadCardPhase.Saving)
    {
        RecordingId = recordingId;
        _title = title;
        _phase = phase;
    }

    /// <summary>The recording this card is about — the stack's lookup key</summary>
    public string RecordingId { get; }

    private UploadCardPhase _phase;
    /// <summary>
    /// Set skips equal values, so assigning the same phase raises no PropertyChanged and the
    /// stack's Changed does not fire.
    /// </summary>
    public UploadCardPhase Phase { get => _phase; set => Set(ref _phase, value); }

    private string _title;
    public string Title { get => _title; set => Set(ref _title, value); }

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private string? _detail;
    public string? Detail { get => _detail; set => Set(ref _detail, value); }

    /// <summary>The failure line</summary>
    private string? _reason;
    public string? Reason { get => _reason; set => Set(ref _reason, value); }

    private string? _destination;
    public string? Destination { get => _destination; set => Set(ref _destination, value); }

    private string? _note;
    public string? Note { get => _note; set => Set(ref _note, value); }

    /// <summary>Upload is running past the expected time</summary>
    private bool _isSlow;
    public bool IsSlow { get => _isSlow; set => Set(ref _isSlow, value); }

    /// <summary>The delete row's two-step text state</summary>
    private bool _isConfirmingDelete;
    public bool IsConfirmingDelete { get => _isConfirmingDelete; set => Set(ref _isConfirmingDelete, value); }

    private bool _openedInBrowser;
    public bool OpenedInBrowser { get => _openedInBrowser; set => Set(ref _openedInBrowser, value); }

    /// <summary>Set by the stack on every card but the first visible one</summary>
    private bool _isCompact;
    public bool IsCompact { get => _isCompact; set => Set(ref _isCompact, value); }

    /// <summary>Tooltip for a disabled primary, or null when the primary works</summary>
    private string? _primaryDisabledReason;
    public string? PrimaryDisabledReason { get => _primaryDisabledReason; set => Set(ref _primaryDisabledReason, value); }

    /// <summary>Delete is offered only once the card is past saving, uploading and done</summary>
    public bool CanDelete => Phase is not (UploadCardPhase.Saving or UploadCardPhase.Uploading or UploadCardPhase.Done);

    public event EventHandler? PrimaryRequested;
    /// <summary>Fired after <see cref="IsConfirmingDelete"/> was cleared — the user confirmed</summary>
    public event EventHandler? DeleteConfirmed;
    public event EventHandler? HideRequested;
    public event EventHandler? OpenRequested;
    public event EventHandler? ShowFilesRequested;
    public event EventHandler? CopyDetailsRequested;

    internal void RequestPrimary() => PrimaryRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// The confirming state is cleared before the event fires, so a handler sees the card as no
    /// longer confirming; CloseAfter's timer also relies on this flag.
    /// </summary>
    internal void ConfirmDelete() { IsConfirmingDelete = false; DeleteConfirmed?.Invoke(this, EventArgs.Empty); }
    internal void RequestHide() => HideRequested?.Invoke(this, EventArgs.Empty);
    internal void RequestOpen() => OpenRequested?.Invoke(this, EventArgs.Empty);
    internal void RequestShowFiles() => ShowFilesRequested?.Invoke(this, EventArgs.Empty);
    internal void RequestCopyDetails() => CopyDetailsRequested?.Invoke(this, EventArgs.Empty);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each property's setter raises its
    /// own name with no string literal.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Object.Equals compares doubles and strings by value, so repeated equal progress reports
        // cause no redraw.
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
