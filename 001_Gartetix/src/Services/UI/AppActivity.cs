using System.Windows;
using System.Windows.Threading;
using Gartetix.Infrastructure;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.Services.Permissions;
using Gartetix.Services.Recording;
using Gartetix.Views.Upload;

namespace Gartetix.Services.UI;

/// <summary>
/// Answers the question the whole interface keeps asking — what is the app doing, right
/// now? — from the host's single shared truth.
/// </summary>
/// <remarks>
/// Screens ask here instead of keeping their own copy of the host's state, so there is
/// nothing left that can quietly disagree. It also gives the tray icon, tooltip and menu
/// one source.
/// </remarks>
public sealed class AppActivity
{
    /// <summary>
    /// One instance for the whole app, so the tray, its menu and the main window all read the same
    /// Current.
    /// </summary>
    public static AppActivity Shared { get; } = new();

    private readonly DispatcherTimer _tick;
    private bool _started;
    private bool _hasWaitingRecordings;

    public ActivitySnapshot Current { get; private set; } = new(ActivityKind.Idle, TimeSpan.Zero, null, false);

    public event Action<ActivitySnapshot>? Changed;

    private AppActivity()
    {
        // Background priority, so the once-a-second refresh yields to input and layout. Elapsed
        // only moves forward through these ticks between host events.
        _tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => Publish();
    }

    /// <summary>Subscribe once. Safe to call again; it does nothing after the first time.</summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }
        _started = true;

        // This one calls Publish directly rather than through Post, so it runs on whichever thread
        // raises SnapshotChanged.
        RecordingSessionCenter.Shared.SnapshotChanged += (_, _) => Publish();
        if (AppServices.TryGetService<IRecordingNotificationHub>() is { } hub)
        {
            hub.StateChanged += (_, _) => Post(Publish);
        }
        // A card that finished, failed or was deleted changes what waits; read it again once no
        // card is uploading, so progress ticks cause no disk reads.
        UploadCardStack.Shared.Changed += (_, _) => Post(() =>
        {
            if (UploadCardStack.Shared.ActiveProgress is null) RefreshWaiting();
            Publish();
        });
        // Signing in or out changes which recordings count as waiting, so re-read them before
        // publishing.
        AuthService.Instance.AuthStateChanged += (_, _) => Post(() => { RefreshWaiting(); Publish(); });
        PermissionManager.Instance.PropertyChanged += (_, _) => Post(Publish);

        // Publish once now, so Current reflects the real state before any event arrives.
        RefreshWaiting();
        Publish();
    }

    /// <summary>Re-read, for a caller that knows something changed before we get told.</summary>
    public void Refresh()
    {
        RefreshWaiting();
        Publish();
    }

    private void RefreshWaiting()
    {
        try
        {
            // Either a kept pending recording or a waiting upload card is enough. A failed read
            // counts as nothing waiting, so a read error raises no attention flag.
            _hasWaitingRecordings = PendingRecordingStore.Shared.Waiting()
                .Any(p => p.Manifest.State == PendingRecordingState.Kept)
                || UploadCardStack.Shared.WaitingCount > 0;
        }
        catch
        {
            _hasWaitingRecordings = false;
        }
    }

    private void Publish()
    {
        var snapshot = Read();
        Current = snapshot;

        // The timer runs only while not idle, so an idle app costs no ticks.
        if (snapshot.Kind != ActivityKind.Idle && !_tick.IsEnabled)
        {
            _tick.Start();
        }
        else if (snapshot.Kind == ActivityKind.Idle && _tick.IsEnabled)
        {
            _tick.Stop();
        }

        // Raised on every publish, including timer ticks that change nothing but Elapsed, so
        // subscribers see it about once a second while live.
        Changed?.Invoke(snapshot);
    }

    private ActivitySnapshot Read()
    {
        var center = RecordingSessionCenter.Shared;
        var live = center.Live;
        var elapsed = live.Clock.Elapsed(RecordingClock.UtcNow);

        // A recording phase always wins over an upload; Uploading is reported only when no
        // recording is under way.
        var kind = live.Phase switch
        {
            RecordingPhase.Preparing or RecordingPhase.Countdown => ActivityKind.Starting,
            RecordingPhase.Recording => ActivityKind.Recording,
            RecordingPhase.Paused => ActivityKind.Paused,
            RecordingPhase.Finishing => ActivityKind.Saving,
            _ => center.HasActiveUpload || UploadCardStack.Shared.ActiveProgress is not null
                ? ActivityKind.Uploading
                : ActivityKind.Idle,
        };

        // Only an idle app asks for attention, so a live recording or upload is never masked by
        // it.
        var needsAttention = kind == ActivityKind.Idle
            && (!AuthService.Instance.IsSignedIn || ShellCommands.NeedsSetup || _hasWaitingRecordings);

        return new ActivitySnapshot(
            kind,
            elapsed,
            kind == ActivityKind.Uploading ? UploadCardStack.Shared.ActiveProgress : null,
            needsAttention);
    }

    /// <summary>Under an hour "M:SS"; from an hour "H:MM:SS". Never "1:01:05".</summary>
    public static string Clock(TimeSpan t)
    {
        // Past the automatic stop TimeLeft goes negative; that shows as "0:00", not a minus sign.
        if (t < TimeSpan.Zero)
        {
            t = TimeSpan.Zero;
        }
        var culture = Loc.Culture;
        // 45 min 7 s gives "45:07"; 2 h 3 min 4 s gives "2:03:04".
        return t.TotalHours >= 1
            ? string.Format(culture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
            : string.Format(culture, "{0}:{1:00}", (int)t.TotalMinutes, t.Seconds);
    }

    /// <summary>Apply a change of host state on the thread that owns the window.</summary>
    private static void Post(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application, or one shutting down, the update is dropped.
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return;
        }
        // Already on the window's thread: run inline, so Current is up to date when the event
        // handler returns.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}
