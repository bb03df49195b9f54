/*
 * Runs the update lifecycle on the WPF dispatcher: a timer drives periodic checks, each cycle may
 * block recording, downloads what it finds, then tries to install. Installing is deferred while
 * the app is busy, just launched, postponed or not yet quiet for the gate's period, re-polled
 * every few seconds; when someone is at the PC a restart toast with a postpone action comes first.
 * If the app folder is not writable, installation is left to quit time through InstallOnQuit.
 * Entry points called from outside marshal onto the UI thread, and the _cycleRunning and
 * _installStarted flags keep cycles from overlapping and stop all work once the updater has
 * launched.
 */
using Gartetix.Core.Enums;
using Gartetix.Services.EventTracking;
using Gartetix.Services.Recording;
using Gartetix.UI.DesignSystem;
using Gartetix.Localization;
using Gartetix.Utilities;
using Gartetix.Views.Permissions;
using Gartetix.Views.Recording;
using Gartetix.Views.Sources;
using Gartetix.Views.Tour;
using Gartetix.Views.WindowManagers;
using Gartetix.Windows.AppShell;
using Gartetix.Features.Setup;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Gartetix.Services.Updates;

public sealed class UpdateCoordinator
{
    public static UpdateCoordinator Shared => _shared.Value;
    /// <summary>
    /// Lazy builds the single instance on first access, so the constructor reads the remembered
    /// block from configuration at that moment.
    /// </summary>
    private static readonly Lazy<UpdateCoordinator> _shared = new(() => new UpdateCoordinator());

    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    public static readonly TimeSpan RequiredRetryInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LaunchDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan IdlePollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ShutdownForInstallDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LaunchGracePeriod = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Someone counts as at the PC when system-wide input has been idle for less than this.
    /// </summary>
    private static readonly TimeSpan UserPresentIdleLimit = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RestartNoticeDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PostponeAfterLater = TimeSpan.FromHours(1);
    /// <summary>
    /// Longest the countdown waits for a still-visible restart toast before it goes ahead anyway.
    /// </summary>
    private static readonly TimeSpan RestartNoticeMaxHold = TimeSpan.FromMinutes(2);

    private readonly UpdateService _service = UpdateService.Instance;
    private readonly IdleInstallGate _gate = new();

    private DispatcherTimer? _checkTimer;
    private DispatcherTimer? _idlePoll;
    private bool _started;
    private bool _cycleRunning;
    private bool _installStarted;
    private bool _loggedWaitingForQuit;
    /// <summary>
    /// Cached result of the write probe: null until first asked, then fixed for the rest of the
    /// process.
    /// </summary>
    private bool? _appFolderWritable;
    private DateTime? _postponedUntilUtc;
    private DispatcherTimer? _restartNotice;
    private string? _serverRefusalMessage;
    /// <summary>
    /// Consecutive cycles that ended Failed while recording was blocked; ScheduleNextCheck uses it
    /// for backoff.
    /// </summary>
    private int _failedCyclesWhileBlocked;
    private bool _restartNoticeVisible;
    /// <summary>
    /// Set again in Start; the launch grace period in TryInstall is measured from it.
    /// </summary>
    private DateTime _startedUtc = DateTime.UtcNow;

    private UpdateCoordinator()
    {
        string current = UpdateService.CurrentVersion;
        // The block survives a restart only when updates are available and the remembered version
        // matches the running one, compared trimmed and case-insensitively.
        IsRecordingBlocked = UpdateService.IsAvailable
            && UpdateRequirement.IsRememberedFor(Configuration.UpdateRequiredForVersion, current);
    }

    /// <summary>
    /// A newer release exists than the running version. Recording is held back until the update installs.
    /// </summary>
    public bool IsRecordingBlocked { get; private set; }

    /// <summary>
    /// Set by CheckNow; cleared by automatic cycles unless recording is blocked, and when the block
    /// lifts. While true, open windows do not count as busy, the grace period, postponement and
    /// restart toast are skipped, and the install runs non-silently.
    /// </summary>
    public bool UserRequestedUpdate { get; private set; }

    /// <summary>
    /// The update is downloaded but the app folder cannot be written: it will install when Gartetix quits.
    /// </summary>
    public bool InstallsOnQuitOnly => _service.CurrentState == UpdateState.ReadyToInstall && !IsAppFolderWritable();

    public event EventHandler? Changed;

    public void Start()
    {
        // Idempotent: later calls do nothing.
        if (_started) return;
        _started = true;
        _startedUtc = DateTime.UtcNow;

        if (!UpdateService.IsAvailable)
        {
            Logger.Info("[UPDATES] Off in this build (Store package, development build or isolated instance)");
            IsRecordingBlocked = false;
            return;
        }

        Logger.Info("[UPDATES] Started (version " + UpdateService.CurrentVersion
            + (IsRecordingBlocked ? ", a newer release was found earlier: recording blocked until updated" : "") + ")");

        // The first tick comes 3 seconds after Start; ScheduleNextCheck then replaces the interval
        // after every cycle.
        _checkTimer = new DispatcherTimer { Interval = LaunchDelay };
        _checkTimer.Tick += (_, _) => _ = RunCycleAsync(manual: false);
        _checkTimer.Start();
    }

    /// <summary>
    /// False means a recording must not start now: either Gartetix is closing to install an update, or a newer release must be
    /// installed first, in which case the update is started and its window shown.
    /// </summary>
    public bool AllowsRecording()
    {
        // Once the updater has launched, recording is refused even when no block is set.
        if (_installStarted)
        {
            Logger.Warning("[UPDATES] Recording refused: Gartetix is closing to install an update");
            return false;
        }
        if (!IsRecordingBlocked) return true;

        Logger.Warning("[UPDATES] Recording blocked until the newer release installs; updating now");
        UpdateNowForRecording();
        return false;
    }

    /// <summary>
    /// The server said this version can no longer record. Adopt that immediately (block recording, show the update window, start
    /// the check this instant) instead of waiting for the timer to learn it.
    /// </summary>
    public bool OnServerRequiresUpdate(string serverMessage)
    {
        // Returns false without doing anything when updates are off; otherwise the work is queued
        // or run on the UI thread and true returns at once.
        if (!UpdateService.IsAvailable) return false;

        OnUiThread(() =>
        {
            Logger.Warning("[UPDATES] The server requires the latest version to record; updating now");
            _serverRefusalMessage = serverMessage;
            SetRecordingBlocked(true);
            UpdateNowForRecording();
        });
        return true;
    }

    private void UpdateNowForRecording()
    {
        // The check starts before the window is shown, so the window opens on a cycle already
        // under way.
        OnUiThread(() => { CheckNow(); ShowWindow(); });
    }

    private static void OnUiThread(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // With no Application, or already on the UI thread, the action runs inline; otherwise it
        // is queued and runs after this method returns.
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>Starts the downloaded update as Gartetix quits, without relaunching; elevated when the app folder cannot be written.</summary>
    public bool InstallOnQuit()
    {
        if (!UpdateService.IsAvailable || _installStarted || _service.CurrentState != UpdateState.ReadyToInstall) return false;

        bool elevated = !IsAppFolderWritable();
        Logger.Info("[UPDATES] Installing " + _service.ReadyVersion + " on quit" + (elevated ? " (elevated: the app folder needs administrator rights)" : ""));
        // Relaunch is off because the app is quitting; the install folder is passed only when
        // elevation is needed.
        _installStarted = _service.StartUpdater(new UpdateInstallOptions(Relaunch: false, Silent: true,
            InstallDirectory: elevated ? AppDirectory() : null));
        return _installStarted;
    }

    public void CheckNow()
    {
        if (!UpdateService.IsAvailable) return;

        OnUiThread(() =>
        {
            UserRequestedUpdate = true;
            // Already downloaded: cancel any pending restart toast and postponement and clear the
            // gate, so TryInstall can install immediately unless recording or uploading is under
            // way.
            if (_service.CurrentState == UpdateState.ReadyToInstall)
            {
                _restartNotice?.Stop();
                _restartNotice = null;
                _postponedUntilUtc = null;
                _gate.Reset();
                TryInstall();
                return;
            }
            _ = RunCycleAsync(manual: true);
        });
    }

    private async System.Threading.Tasks.Task RunCycleAsync(bool manual)
    {
        // An overlapping check is dropped rather than queued, including a manual one requested
        // while an automatic cycle runs.
        if (_cycleRunning || _installStarted) return;
        _cycleRunning = true;
        // An automatic cycle forgets an earlier user request unless recording is still blocked.
        if (!manual && !IsRecordingBlocked) UserRequestedUpdate = false;

        try
        {
            string current = UpdateService.CurrentVersion;
            var latest = await _service.CheckForUpdatesAsync(manual);

            if (latest != null)
            {
                bool required = UpdateRequirement.IsRequired(current, latest);
                // The block follows every cycle that returns release info; a null result leaves it
                // as it was.
                SetRecordingBlocked(required);

                // The server refused this version, but what the feed carries is no newer than it. Surface the server's reason
                // rather than declaring the app up to date and leaving a recording that keeps being refused.
                string? message = _serverRefusalMessage;
                if (!required && message is not null)
                {
                    _serverRefusalMessage = null;
                    Logger.Warning("[UPDATES] The server refused this version but the update feed has nothing newer yet");
                    DsToasts.Show(message, null, BannerKind.Error, null, null, null);
                }
            }

            // Downloads only when the check left the service in UpdateAvailable with info to hand.
            if (_service.CurrentState == UpdateState.UpdateAvailable
                && _service.CurrentUpdateInfo is { } found)
            {
                await _service.DownloadUpdateAsync(found);
            }

            if (_service.CurrentState == UpdateState.ReadyToInstall)
            {
                // Clearing the gate means an idle app installs at once: with no busy time
                // recorded, CanInstall(false) returns true immediately.
                _gate.Reset();
                TryInstall();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[UPDATES] Update cycle failed");
        }
        finally
        {
            _cycleRunning = false;
            ScheduleNextCheck();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ScheduleNextCheck()
    {
        // Nothing is scheduled before Start has created the timer or when updates are off.
        if (_checkTimer == null) return;
        _checkTimer.Stop();
        // Once the updater has launched the timer stays stopped.
        if (_installStarted) return;

        bool failed = _service.CurrentState == UpdateState.Failed;
        _failedCyclesWhileBlocked = (IsRecordingBlocked && failed) ? _failedCyclesWhileBlocked + 1 : 0;

        // Backoff while blocked and failing: failures 1, 2, 3 give 1, 2, 4 minutes, doubling; the
        // shift stops at 6, so 64 minutes is capped to the hourly CheckInterval. Any other outcome
        // resets to hourly.
        _checkTimer.Interval = _failedCyclesWhileBlocked > 0
            ? TimeSpan.FromTicks(Math.Min(CheckInterval.Ticks, RequiredRetryInterval.Ticks << Math.Min(_failedCyclesWhileBlocked - 1, 6)))
            : CheckInterval;

        if (IsRecordingBlocked && failed)
            Logger.Info("[UPDATES] Update failed ({Reason}); trying again in {Minutes:N0} min",
                _service.LastError ?? "unknown", _checkTimer.Interval.TotalMinutes);

        _checkTimer.Start();
    }

    private void SetRecordingBlocked(bool blocked)
    {
        // Remember the block for this version, so it still holds after a restart that installed nothing.
        if (blocked) Configuration.UpdateRequiredForVersion = UpdateService.CurrentVersion;
        else if (Configuration.UpdateRequiredForVersion != null) Configuration.UpdateRequiredForVersion = null;

        // Logging and the reset of UserRequestedUpdate happen only on an actual change.
        if (IsRecordingBlocked == blocked) return;
        IsRecordingBlocked = blocked;

        if (blocked)
            Logger.Warning("[UPDATES] A release newer than " + UpdateService.CurrentVersion + " exists; recording is blocked until it installs");
        else
        {
            Logger.Info("[UPDATES] Recording is no longer blocked");
            UserRequestedUpdate = false;
        }
    }

    private void TryInstall()
    {
        if (_installStarted || _service.CurrentState != UpdateState.ReadyToInstall) return;

        // Unwritable folder: no idle poll runs; the update waits for InstallOnQuit, and listeners
        // are told so InstallsOnQuitOnly can be shown.
        if (!IsAppFolderWritable())
        {
            if (!_loggedWaitingForQuit)
            {
                _loggedWaitingForQuit = true;
                Logger.Info("[UPDATES] " + _service.ReadyVersion + " is ready; the app folder needs administrator rights, so it installs when Gartetix quits");
            }
            StopIdlePoll();
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        // A restart notice is already counting down.
        if (_restartNotice is not null) return;

        string? why;
        bool busy = UpdateActivity.IsBusy(out why);

        // Right after launch, and while the user has postponed, do not present a restart.
        if (!busy && !UserRequestedUpdate)
        {
            DateTime now = DateTime.UtcNow;
            if (now - _startedUtc < LaunchGracePeriod) { busy = true; why = "just started"; }
            else if (_postponedUntilUtc is { } until && now < until) { busy = true; why = "postponed"; }
        }

        // A busy observation restarts the quiet clock. Example with the 10-second period: busy at
        // t=0, idle polls at t=5 (5 < 10, keep waiting) and t=10 (passes).
        if (!_gate.CanInstall(busy, DateTime.UtcNow))
        {
            // Only one poll timer exists; each tick re-enters TryInstall, which stops it once the
            // gate passes or the folder proves unwritable.
            if (_idlePoll == null)
            {
                Logger.Info($"[UPDATES] {_service.ReadyVersion} is ready; waiting until Gartetix is idle ({why ?? "quiet period"})");
                _idlePoll = new DispatcherTimer { Interval = IdlePollInterval };
                _idlePoll.Tick += (_, _) => TryInstall();
                _idlePoll.Start();
            }
            return;
        }

        StopIdlePoll();
        // Only automatic installs with someone at the PC get the restart toast; everything else
        // installs directly.
        if (!UserRequestedUpdate && IsUserAtThePc())
        {
            ShowRestartNotice();
            return;
        }
        InstallNow();
    }

    private static bool IsUserAtThePc()
    {
        try { return GlobalEventMonitor.GetSystemIdleDuration() < UserPresentIdleLimit; }
        catch { return false; } // cannot tell, so install on the quiet period alone
    }

    private void ShowRestartNotice()
    {
        Logger.Info($"[UPDATES] {_service.ReadyVersion} is ready and someone is at the PC; restarting in {RestartNoticeDelay.TotalSeconds:N0}s unless postponed");

        // Fresh timer per notice, so a tick can tell whether its own notice is still the current
        // one.
        var countdown = new DispatcherTimer { Interval = RestartNoticeDelay };
        DateTime noticeShownUtc = DateTime.UtcNow;
        _restartNotice = countdown;
        countdown.Tick += (_, _) =>
        {
            if (!ReferenceEquals(_restartNotice, countdown)) { countdown.Stop(); return; } // postponed

            // Example: toast shown at 0 s, first tick at 10 s; while it is still visible the timer
            // ticks every second until it is dismissed or 120 s have passed.
            if (_restartNoticeVisible && DateTime.UtcNow - noticeShownUtc < RestartNoticeMaxHold)
            {
                countdown.Interval = TimeSpan.FromSeconds(1); // hold; check again shortly until dismissed or over the hold cap
                return;
            }

            countdown.Stop();
            _restartNotice = null;
            // If Gartetix became busy while the notice was up, do not restart over the user's work: wait until it is idle again.
            if (UpdateActivity.IsBusy(out string? reason))
            {
                // The notice field is already null here, so TryInstall does not return early and,
                // seeing the app busy, starts the idle poll again.
                Logger.Info("[UPDATES] Restart held back (" + reason + "); waiting until Gartetix is idle again");
                _gate.Reset();
                TryInstall();
            }
            else InstallNow();
        };
        countdown.Start();

        _restartNoticeVisible = true;
        // Later calls PostponeRestart; the final callback clears the visible flag, which releases
        // the countdown's hold.
        DsToasts.Show(S.Updates_Toast_RestartSoon, null, BannerKind.Info, S.Updates_Toast_Later, PostponeRestart,
            () => _restartNoticeVisible = false);
    }

    private void PostponeRestart()
    {
        // A Later click after the countdown has finished is ignored.
        if (_restartNotice is null) return;
        _restartNotice.Stop();
        _restartNotice = null;
        // The postponement only holds back automatic installs; CheckNow clears it.
        _postponedUntilUtc = DateTime.UtcNow + PostponeAfterLater;
        Logger.Info($"[UPDATES] Restart postponed by the user for {PostponeAfterLater.TotalMinutes:N0} min (it also installs when Gartetix quits)");
        _gate.Reset();
        TryInstall(); // start the idle poll again; the postponement keeps it waiting
    }

    private void InstallNow()
    {
        if (_installStarted || _service.CurrentState != UpdateState.ReadyToInstall) return;

        Logger.Info("[UPDATES] Gartetix is idle; installing " + _service.ReadyVersion + " and restarting");
        // Reopen the recorder after the restart only when the user asked for this update while recording was blocked.
        Configuration.OpenRecorderAfterUpdate = UserRequestedUpdate && IsRecordingBlocked;
        // Silent unless the user asked for this update.
        _installStarted = _service.StartUpdater(new UpdateInstallOptions(Relaunch: true, Silent: !UserRequestedUpdate));
        // On failure _installStarted stays false and the check timer keeps running, so the next
        // cycle retries.
        if (!_installStarted)
        {
            Logger.Error("[UPDATES] The updater did not start; trying again at the next check");
            return;
        }

        // No further checks once the updater is running.
        _checkTimer?.Stop();
        Changed?.Invoke(this, EventArgs.Empty);

        // Shut down to let the installer replace the files. Give the
        // updater a moment to actually start first.
        var shutdown = new DispatcherTimer { Interval = ShutdownForInstallDelay };
        shutdown.Tick += (_, _) =>
        {
            shutdown.Stop();
            // The shutdown is skipped when there is no Application.
            Application.Current?.Shutdown();
        };
        shutdown.Start();
    }

    private void StopIdlePoll()
    {
        _idlePoll?.Stop();
        _idlePoll = null;
    }

    private bool IsAppFolderWritable()
    {
        // The probe file is created at most once per process, and only when an install decision
        // first needs it.
        return _appFolderWritable ??= UpdateActivity.CanWriteFolder(AppDirectory());
    }

    /// <summary>
    /// Uses the executable's folder, falling back to the base directory when the process path or
    /// its folder is unavailable.
    /// </summary>
    private static string AppDirectory() => Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory;

    private static void ShowWindow()
    {
        try
        {
            // Failures are logged and swallowed, so the caller's check still proceeds.
            UpdatesWindowManager.Instance.Show();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[UPDATES] Could not show the update window");
        }
    }
}
