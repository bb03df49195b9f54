/*
 * Holds the display state of one upload card and turns user actions into events for subscribers to
 * handle. Every settable property writes through Set, which ignores equal values and raises
 * PropertyChanged only on a real change. When Phase changes, Set also raises PropertyChanged for
 * the derived CanDelete. The Request methods only raise their event; ConfirmDelete first clears
 * IsConfirmingDelete and then raises DeleteConfirmed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Gartetix.Views.Upload;

/// <summary>
/// Plain UploadCard view model class.
///
/// <para>
/// This stays UI-framework-free. The platform bridges wire events to commands and
/// reflect the public properties through <see cref="System.ComponentModel.INotifyPropertyChanged"/>.
/// </para>
/// </summary>
public sealed class UploadCardModel : INotifyPropertyChanged
{
	UploadCardPhase _phase;
	string _title;
	double _progress;
	string _detail;
	string _reason;
	string _destination;
	string _note;
	bool _isSlow;
	bool _isConfirmingDelete;
	bool _openedInBrowser;
	bool _isCompact;
	string _primaryDisabledReason;

	/// <summary>
	/// Fields are assigned directly here, so construction raises no PropertyChanged; the string
	/// fields not set here start as null.
	/// </summary>
	public UploadCardModel(string recordingId, string title, UploadCardPhase phase = UploadCardPhase.Saving)
	{
		RecordingId = recordingId;
		_title = title;
		_phase = phase;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public event EventHandler PrimaryRequested;
	public event EventHandler DeleteConfirmed;
	public event EventHandler HideRequested;
	public event EventHandler OpenRequested;
	public event EventHandler ShowFilesRequested;
	public event EventHandler CopyDetailsRequested;

	public string RecordingId { get; }

	/// <summary>
	/// A change here also notifies CanDelete, for example moving from Uploading to a terminal phase
	/// turns delete on.
	/// </summary>
	public UploadCardPhase Phase { get => _phase; set => Set(ref _phase, value); }
	public string Title { get => _title; set => Set(ref _title, value); }
	public double Progress { get => _progress; set => Set(ref _progress, value); }
	public string Detail { get => _detail; set => Set(ref _detail, value); }
	public string Reason { get => _reason; set => Set(ref _reason, value); }
	public string Destination { get => _destination; set => Set(ref _destination, value); }
	public string Note { get => _note; set => Set(ref _note, value); }
	public bool IsSlow { get => _isSlow; set => Set(ref _isSlow, value); }
	public bool IsConfirmingDelete { get => _isConfirmingDelete; set => Set(ref _isConfirmingDelete, value); }

	/// <summary>Whether the recording was opened in the browser on completion.</summary>
	public bool OpenedInBrowser { get => _openedInBrowser; set => Set(ref _openedInBrowser, value); }

	/// <summary>Whether the card uses the compact layout.</summary>
	public bool IsCompact { get => _isCompact; set => Set(ref _isCompact, value); }

	/// <summary>Sentence explaining why the primary action cannot run right now.</summary>
	public string PrimaryDisabledReason { get => _primaryDisabledReason; set => Set(ref _primaryDisabledReason, value); }

	/// <summary>Terminal-only delete.</summary>
	public bool CanDelete => Phase is not (UploadCardPhase.Saving or UploadCardPhase.Uploading or UploadCardPhase.Retrying);

	public void RequestPrimary() => PrimaryRequested?.Invoke(this, EventArgs.Empty);
	public void ConfirmDelete()
	{
		// Cleared before the event is raised, so handlers already see the card out of its
		// confirming state.
		IsConfirmingDelete = false;
		DeleteConfirmed?.Invoke(this, EventArgs.Empty);
	}
	public void RequestHide() => HideRequested?.Invoke(this, EventArgs.Empty);
	public void RequestOpen() => OpenRequested?.Invoke(this, EventArgs.Empty);
	public void RequestShowFiles() => ShowFilesRequested?.Invoke(this, EventArgs.Empty);
	public void RequestCopyDetails() => CopyDetailsRequested?.Invoke(this, EventArgs.Empty);

	void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		// The default comparer compares doubles exactly, so setting Progress to 0.5 twice raises
		// one notification.
		if (EqualityComparer<T>.Default.Equals(field, value))
			return;
		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		// CanDelete has no setter and is computed from Phase, so bindings only learn of its change
		// through this extra notice.
		if (name == nameof(Phase))
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanDelete)));
	}
}
