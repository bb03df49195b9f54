using System.ComponentModel;
using Gartetix.Localization;
using Gartetix.Services.Recording;
using Gartetix.UI.DesignSystem;
using System.Windows.Threading;

namespace Gartetix.Views.Upload;

/// <summary>The app's upload HUD: cards stack down from the work area's top corner, at most three
/// visible. Owns card creation, placement, hiding while a recording is live, and hiding on sign-out;
/// the upload code reports into the cards through <see cref="UploadCardModel"/></summary>
public sealed class UploadCardStack
{
    public const int MaxVisibleCards = 3;

    /// <summary>
    /// The instance is created lazily without a lock, so Shared is meant to be used from the UI
    /// thread only.
    /// </summary>
    public static UploadCardStack Shared => _shared ??= new UploadCardStack();
    private static UploadCardStack? _shared;

    /// <summary>Gap from the work area's edges, in device-independent units</summary>
    private const double MarginDip = 12;
    /// <summary>Vertical breathing room between stacked cards</summary>
    private const double GapDip = 8;

    private readonly List<Entry> _entries = [];
    private bool _layoutQueued;
    private bool _wasLive;

    private UploadCardStack()
    {
        RecordingSessionCenter.Shared.SnapshotChanged += (_, snapshot) =>
            OnLiveChanged(snapshot.Phase?.IsLive() == true);
        // Signed out: every card hides and the recent-recordings list is forgotten
        Gartetix.Services.Authentication.AuthService.Instance.AuthStateChanged += (_, _) => Dispatch(() =>
        {
            // Only the signed-out state acts; signing in leaves hidden cards hidden until they are
            // revealed.
            if (!Gartetix.Services.Authentication.AuthService.Instance.IsSignedIn)
            {
                HideAll();
                RecentRecordingsStore.Shared.Clear();
            }
        });
        // This sets the starting live state, so a recording already live at construction does not
        // count as a new go-live that clears finished cards.
        _wasLive = RecordingSessionCenter.Shared.HasLiveRecording;
    }

    /// <summary>
    /// Entries are newest first, so this picks the most recently opened card that is still saving
    /// or uploading.
    /// </summary>
    private Entry? Running =>
        _entries.FirstOrDefault(e => e.Model.Phase is UploadCardPhase.Saving or UploadCardPhase.Uploading);

    public double? ActiveProgress => Running?.Model.Progress;

    public string? ActiveRemainingText => Running?.Model.Detail;

    /// <summary>The strip's one-glance line — name and percent — from the lead card's own numbers</summary>
    public string? ActiveUploadSummary
    {
        get
        {
            var lead = Running;
            return lead == null ? null
                : S.Launcher_UploadStrip(lead.ShortName, Math.Clamp(lead.Model.Progress, 0.0, 1.0).ToString("P0", Gartetix.Localization.Loc.Culture));
        }
    }

    /// <summary>
    /// This counts every card past saving, uploading and done, which is the same set for which
    /// CanDelete is true.
    /// </summary>
    public int WaitingCount => _entries.Count(e => e.Model.Phase is not (UploadCardPhase.Saving or UploadCardPhase.Uploading or UploadCardPhase.Done));
    public int HiddenCount => _entries.Count(e => e.Hidden);

    public IReadOnlyList<UploadCardModel> Cards => _entries.Select(e => e.Model).ToList();

    /// <summary>Show the card for <paramref name="recordingId"/>, reusing the one already open.
    /// <paramref name="monitor"/> anchors a new card; an existing one moves only when a monitor is given.
    /// <paramref name="shortName"/> is the card's visible name</summary>
    public UploadCardModel Open(string recordingId, string title, string shortName, nint monitor)
    {
        var entry = _entries.FirstOrDefault(e => e.Model.RecordingId == recordingId);
        if (entry == null)
        {
            var model = new UploadCardModel(recordingId, title);
            // A zero handle means no monitor was given, so the card falls back to the primary
            // monitor.
            entry = new Entry(model, shortName, monitor == IntPtr.Zero ? HudScreens.PrimaryMonitor() : monitor);
            model.HideRequested += (_, _) => Hide(model);
            model.PropertyChanged += OnModelChanged;
            // Layout walks this list in order, so the newest card takes the top, full-size slot.
            _entries.Insert(0, entry); // newest first
        }
        else if (monitor != IntPtr.Zero) { entry.Monitor = monitor; }
        // Opening again also reveals a card the user had hidden.
        entry.Hidden = false;
        QueueLayout();
        return entry.Model;
    }

    /// <summary>Bring a hidden card back</summary>
    public void Reveal(UploadCardModel model)
    {
        var e = Find(model);
        if (e == null || !e.Hidden) return;
        e.Hidden = false;
        QueueLayout();
    }

    /// <summary>Hide a card. A finished card is removed instead</summary>
    public void Hide(UploadCardModel model)
    {
        var e = Find(model);
        if (e == null) return;
        // A finished card has nothing left to show, so hiding it removes it instead of keeping it
        // around.
        if (model.Phase == UploadCardPhase.Done) { Remove(model); return; }
        e.Hidden = true;
        QueueLayout();
    }

    /// <summary>Drop a card entirely — its recording stays where it was saved</summary>
    public void Remove(UploadCardModel model)
    {
        var e = Find(model);
        if (e == null) return;
        _entries.Remove(e);
        // The timer is stopped so a pending timed close does not fire for a card that is already
        // gone.
        e.CloseTimer?.Stop();
        model.PropertyChanged -= OnModelChanged;
        e.Window?.Dismiss();
        QueueLayout();
    }

    /// <summary>Close the card after a delay. Skipped if the card left the Done phase or is
    /// confirming a delete in the meantime</summary>
    public void CloseAfter(UploadCardModel model, TimeSpan delay)
    {
        var e = Find(model);
        if (e == null) return;
        // Stopping the old timer means only the latest delay counts; for example, a 5 s request
        // followed by a 2 s request closes after 2 s.
        e.CloseTimer?.Stop(); // a newer request resets the clock
        var timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The state is checked again when the timer fires, so a card that failed again or is
            // confirming a delete stays open.
            if (model.Phase == UploadCardPhase.Done && !model.IsConfirmingDelete) Remove(model);
        };
        e.CloseTimer = timer;
        timer.Start();
    }

    /// <summary>Records the time the upload started, the base for the elapsed time</summary>
    public void MarkUploadStarted(UploadCardModel model)
    {
        var entry = Find(model);
        if (entry != null) entry.UploadStartedUtc = DateTime.UtcNow;
    }

    public TimeSpan UploadElapsed(UploadCardModel model)
    {
        var entry = Find(model);
        // Without MarkUploadStarted, elapsed time counts from when the card was created.
        return entry == null ? TimeSpan.Zero : DateTime.UtcNow - entry.UploadStartedUtc;
    }

    /// <summary>Show a message on the card; a card that is not visible shows nothing</summary>
    public void Announce(UploadCardModel model, string text)
    {
        var window = Find(model)?.Window;
        if (window is { IsVisible: true }) window.View.Announce(text);
    }

    /// <summary>Every card hides, without being forgotten</summary>
    public void HideAll()
    {
        // Cards keep their place in the list and come back through ShowAll or Reveal.
        foreach (var e in _entries) e.Hidden = true;
        QueueLayout();
    }

    /// <summary>Every card comes back, anchored to its own monitor</summary>
    public void ShowAll()
    {
        foreach (var e in _entries) e.Hidden = false;
        QueueLayout();
    }

    private Entry? Find(UploadCardModel model) => _entries.FirstOrDefault(e => ReferenceEquals(e.Model, model));

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>Raised after anything the strip's count or content depends on changed</summary>
    public event EventHandler? Changed;

    private void OnLiveChanged(bool live)
    {
        // When a recording goes live, finished cards are removed
        if (live && !_wasLive)
            foreach (var e in _entries.ToList().Where(e => e.Model.Phase == UploadCardPhase.Done))
                Remove(e.Model);
        _wasLive = live;
        QueueLayout();
    }

    /// <summary>Queues one layout pass on the dispatcher, however often it is asked for</summary>
    private void QueueLayout()
    {
        if (_layoutQueued) return;
        _layoutQueued = true;
        // With no Application, nothing is queued and the flag stays set, so later layout requests
        // are ignored.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _layoutQueued = false;
            Layout();
        }), DispatcherPriority.Loaded);
    }

    private void Layout()
    {
        // While a recording is live, every card is hidden, whatever its own state.
        var live = RecordingSessionCenter.Shared.HasLiveRecording;
        // This stores the next free top edge for each monitor, so every monitor gets its own
        // column of cards.
        var nextTop = new Dictionary<nint, int>();
        var visibleCount = 0;
        foreach (var entry in _entries.ToList())
        {
            // Cards beyond the first three visible ones are hidden; a hidden card does not use up
            // a slot.
            if (live || entry.Hidden || visibleCount >= MaxVisibleCards)
            {
                entry.Window?.Hide();
                continue;
            }
            entry.Model.IsCompact = visibleCount > 0;
            visibleCount++;
            var isNew = entry.Window == null;
            // The window is created only the first time a card becomes visible.
            var window = entry.Window ?? (entry.Window = CreateWindow(entry));
            var monitor = entry.Monitor;
            void Place()
            {
                var work = HudScreens.WorkArea(monitor);
                if (work.IsEmpty)
                {
                    // An empty work area means the monitor is gone, so the card moves to the
                    // primary monitor for good.
                    monitor = entry.Monitor = HudScreens.PrimaryMonitor();
                    work = HudScreens.WorkArea(monitor);
                }
                var scale = HudScreens.Scale(monitor);
                // Margins are in device-independent units scaled to pixels; for example, 12 at a
                // scale of 1.5 gives 18 px.
                var margin = (int)Math.Round(MarginDip * scale);
                var size = window.SurfaceBoundsPixels;
                // In right-to-left languages the stack sits in the left corner.
                var x = Gartetix.Localization.Loc.IsRightToLeft ? work.Left + margin : work.Right - margin - size.Width;
                var top = nextTop.TryGetValue(monitor, out var t) ? t : work.Top + margin;
                window.MoveSurfaceTo(x, top);
                // The card's height is read after the move, so the next card stacks below this
                // card's current size.
                nextTop[monitor] = top + window.SurfaceBoundsPixels.Height + (int)Math.Round(GapDip * HudScreens.Scale(monitor));
            }
            // A new or hidden card is presented first, then placed
            if (isNew || !window.IsVisible) window.Present(Place);
            else Place();
        }
        // This fires on every pass, so the strip sees changes to hidden or visible counts.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The one place a card window is configured</summary>
    private UploadCardWindow CreateWindow(Entry entry)
    {
        var window = new UploadCardWindow(entry.Model);
        window.SizeChanged += (_, e) =>
        {
            // A card's own height change re-packs its neighbours
            if (e.PreviousSize.Height > 0) QueueLayout();
        };
        // This checks it is the same window, so closing an old window does not clear a newer one.
        window.Closed += (_, _) => { if (ReferenceEquals(entry.Window, window)) entry.Window = null; };
        return window;
    }

    /// <summary>Once shutdown has started the dispatcher no longer runs queued work, so the action
    /// is dropped</summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private sealed class Entry(UploadCardModel model, string shortName, nint monitor)
    {
        public UploadCardModel Model { get; } = model;
        /// <summary>The card's visible name</summary>
        public string ShortName { get; } = shortName;
        public nint Monitor { get; set; } = monitor;
        public UploadCardWindow? Window { get; set; }
        public bool Hidden { get; set; }
        public DispatcherTimer? CloseTimer { get; set; }
        /// <summary>When this card's upload was marked started; set to now when the card is created</summary>
        public DateTime UploadStartedUtc { get; set; } = DateTime.UtcNow;
    }
}
