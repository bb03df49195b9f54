using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Gartetix.Features.Recording;
using Gartetix.Localization;
using Gartetix.Services.WindowManagement;
using Gartetix.Utilities;

namespace Gartetix.Views.Sources;

/// <summary>
/// The window that is being used as the source of the recording.
/// </summary>
/// <remarks>
/// State shared between the Start screen and the window picker, in a place that no dialog
/// owns: each of them draws it while it is alive and when the next one opens it asks for
/// it anew.
/// </remarks>
public sealed class WindowSource
{
    /// <summary>
    /// The one instance, shared by every dialog that binds to it.
    /// </summary>
    public static WindowSource Shared { get; } = new();

    /// <summary>
    /// Current window. <see langword="null"/> when there is none.
    /// </summary>
    public PickerWindow Window { get; private set; }

    /// <summary>
    /// The window to be filmed, already resolved: <see langword="null"/> when there is no
    /// current window. It does not check whether the window is still there.
    /// </summary>
    public RecordingTarget.Window Target => Window is { } window ? new RecordingTarget.Window(window) : null;

    /// <summary>
    /// Windows listed at the moment.
    /// </summary>
    public IReadOnlyList<PickerWindow> Windows { get; private set; } = [];

    /// <summary>
    /// Title of what is picked.
    /// </summary>
    public string Caption { get; private set; } = "";

    /// <summary>
    /// Whether the user chose the source, rather than it being resolved as a fallback.
    /// </summary>
    public bool IsChosen { get; private set; }

    /// <summary>
    /// Whether the list is still being loaded.
    /// </summary>
    public bool IsLoading { get; private set; }

    /// <summary>
    /// Last window chosen. <see cref="IntPtr.Zero"/> when none was chosen or it no longer
    /// exists.
    /// </summary>
    private nint _chosen;

    /// <summary>
    /// The window the highlight is placed over. It is replaced by every BeginAsync and can be null.
    /// </summary>
    private System.Windows.Window _launcher;

    /// <summary>
    /// Whenever the state changes.
    /// </summary>
    public event Action Changed;

    /// <summary>
    /// The user chose a window to be filmed from the picker.
    /// </summary>
    public event Action<PickerWindow> Chosen;

    /// <summary>
    /// Private because the only instance is Shared. Its subscriptions to WindowHighlight.Shared are
    /// never removed, which is harmless since both are application-wide singletons.
    /// </summary>
    private WindowSource()
    {
        // The highlighted window went away: forget it and list the windows again.
        WindowHighlight.Shared.TargetGone += () =>
        {
            // The handle is cleared before reloading, so LoadAsync goes straight to the fallback
            // instead of searching for a window that is gone.
            _chosen = IntPtr.Zero;
            LoadAsync();
        };

        // The highlighted window changed without going away: take its new state.
        WindowHighlight.Shared.TargetChanged += OnTargetChanged;
    }

    /// <summary>
    /// Listing the windows. With <paramref name="keepChoice"/> the last one is tried
    /// again: that is what is wanted when it is opened again from the Start screen, and
    /// not when a new one rises.
    /// </summary>
    public Task BeginAsync(System.Windows.Window launcher, bool keepChoice = false)
    {
        _launcher = launcher;

        // Without keepChoice, a handle remembered from an earlier session is dropped, and the new
        // list resolves to the fallback.
        if (!keepChoice)
            _chosen = IntPtr.Zero;

        return LoadAsync();
    }

    /// <summary>
    /// Letting go of what was being done when the dialog closed.
    /// </summary>
    public void End() => WindowHighlight.Shared.Clear();

    /// <summary>
    /// Loading the list.
    /// </summary>
    public async Task LoadAsync()
    {
        // Changed is raised before the await, so bound views show loading while the list is
        // enumerated.
        IsLoading = true;
        Changed?.Invoke();

        List<PickerWindow> windows;

        try
        {
            windows = await WindowCatalog.ListAsync();
        }
        catch (Exception exception)
        {
            // If the operating system refuses to give away the list, the whole thing
            // falls to the functional fallback.
            Logger.Warning("[WINDOW_SOURCE] Listing windows failed: {Error}", exception.Message);
            // An empty list still goes through the fallback resolution below, so the source is
            // never left in the loading state.
            windows = [];
        }

        Windows = windows;
        IsLoading = false;

        // If the one that had been chosen is still there it stays the source.
        if (_chosen != IntPtr.Zero)
        {
            // Matching is by handle only. The entry from the new list replaces the old one, so
            // title and placement are fresh.
            var kept = windows.FirstOrDefault(w => w.Handle == _chosen);

            if (kept is not null)
            {
                Set(kept, true, S.Launcher_Window_CaptionOutlined);

                // Highlight it only when the highlight is not already on it.
                if (WindowHighlight.Shared.Target?.Handle != kept.Handle)
                    WindowHighlight.Shared.Select(kept, false, _launcher);

                return;
            }
        }

        // This point is reached when nothing was chosen or the chosen handle is no longer listed.
        // Either way the highlight and the memory of the choice are dropped together.
        _chosen = IntPtr.Zero;
        WindowHighlight.Shared.Clear();

        // Otherwise the source is resolved as a fallback, not chosen.
        var fallback = SourceTargets.ResolveWindow(windows);
        // The fallback target may be something other than a window. In that case the cast gives
        // null and Window becomes null while Caption still describes the fallback.
        Set((fallback.Target as RecordingTarget.Window)?.Info, false, fallback.Caption);
    }

    /// <summary>
    /// The user picked a window: it becomes the remembered source.
    /// </summary>
    public void Choose(PickerWindow window)
    {
        // The handle is stored first so that a later LoadAsync or TargetChanged keeps this window
        // as the source.
        _chosen = window.Handle;
        RecordingTargetPreference.Remember(window);
        RecordingTargetPreference.Mode = CaptureMode.Window;
        Set(window, true, S.Launcher_Window_CaptionOutlined);

        // A window on another desktop cannot be outlined.
        if (window.Placement != WindowPlacement.OtherDesktop)
            WindowHighlight.Shared.Select(window, true, _launcher);

        // Chosen is raised after Changed, so listeners that read the state see the new window
        // already set.
        Chosen?.Invoke(window);
    }

    private void OnTargetChanged(PickerWindow window)
    {
        // The list is rebuilt rather than edited in place, so the same IReadOnlyList instance is
        // never seen changing. Entries that do not match are kept as they are.
        Windows = Windows.Select(w => w.Handle == window.Handle ? window : w).ToList();

        if (Window?.Handle == window.Handle)
        {
            // The chosen flag and caption are preserved, so a rename or a move does not turn a
            // choice into a fallback.
            Set(window, IsChosen, Caption);

            if (IsChosen)
                RecordingTargetPreference.Remember(window);
        }
    }

    private void Set(PickerWindow window, bool chosen, string caption)
    {
        Window = window;
        IsChosen = chosen;
        Caption = caption;
        Changed?.Invoke();
    }
}
