using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using Gartetix.Debugging;
using Gartetix.Infrastructure;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.Services.Shortcuts;
using Gartetix.Services.SystemIntegration;
using Gartetix.Services.Storage;
using Gartetix.Services.UI;
using Gartetix.Services.Updates;
using Gartetix.Themes;
using Gartetix.ViewModels;
using Gartetix.Views;
using Gartetix.Views.Launcher;
using Gartetix.Views.WindowManagers;
using Gartetix.Views.Workspace;
using Microsoft.Extensions.DependencyInjection;
using Gartetix.Utilities;
using Gartetix.Windows.AppShell;

namespace Gartetix;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.18362.0")]
public partial class App : Application
{
    private ServiceProvider? _serviceProvider;
    private MainViewModel? _mainViewModel;
    private SystemTrayService? _systemTrayService;
    private TaskbarLauncherWindow? _taskbarLauncherWindow;
    // What the button display was last applied to — `null` until the first apply, so the launch
    // always applies the preference; settings sync re-applies only a *changed* preference.
    private bool? _appliedTaskbarButton;

    // The identity Windows groups this app's notifications and taskbar entries under.
    private const string AppUserModelId = "Gartetix.GartetixWindows";

    // Base name; the actual mutex is derived per-package so the Store/MSIX install and the sideload
    // build may run at the same time.
    private const string SingleInstanceMutexNameBase = "Global\\GartetixDesktopApp_SingleInstance";
    private const int MinimumSupportedWindowsBuild = 18362;
    private static bool _appUserModelIdInitialized;
    private bool _quitInProgress;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason);

    [DllImport("user32.dll")]
    private static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

    // True when the command line carries --updated, i.e. the app was relaunched after an update.
    private static bool WasRelaunchedAfterUpdate =>
        Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase));

    public static void ReleaseSingleInstanceMutex()
    {
        SingleInstanceMutexCoordinator.ReleaseMutex();
    }

    // Closes the recording launcher from code; failures are ignored.
    public static void CloseLauncher()
    {
        try { RecordingLauncherWindowManager.Instance.Close(); }
        catch { }
    }

    public App()
    {
        OsVersionStartupGate.ExitIfBelowMinimumBuild(MinimumSupportedWindowsBuild);

        // First, before any window is created — otherwise Windows may bitmap-scale our windows.
        Win32Interop.InitializeDpiAwareness();

        // One notification identity for the whole app.
        AppUserModelIdHelper.TrySetAppUserModelId(AppUserModelId + DebugInstance.Suffix, ref _appUserModelIdInitialized);

        // Log startup
        Logger.Info("WPF Application starting...");

        // Latched before the single-instance block below: a protocol activation that lost the single-instance
        // race must still be detectable for the bounded final handoff.
        var startupProtocolUrl = ProtocolActivationStartup.FindProtocolUrlInCommandLine();

        // Check for single instance FIRST - before any window creation
        if (!EnsureSingleInstance())
        {
            // Only a protocol activation is handed off here; if that handoff succeeds this process
            // exits inside the call, otherwise it falls through to the generic activation below.
            ProtocolActivationStartup.TryFinalHandoffAfterMutexDeniedAndExitIfSuccessful(startupProtocolUrl);
            // Without a protocol URL, a pending jump list task is handed to the running instance
            // first, and only if that fails is the existing instance simply brought forward.
            if (string.IsNullOrEmpty(startupProtocolUrl))
            {
                if (!JumpListService.TryHandOff(ProtocolActivationIPC.SendToExistingInstance))
                {
                    ProtocolActivationStartup.TryActivateExistingInstance();
                }
            }

            Logger.Warning("[SINGLE_INSTANCE] Another instance is already running - exiting");
            // Exits immediately instead of returning: no Startup handler is wired yet, so letting
            // WPF continue would leave a second process with no UI and no way to quit.
            Environment.Exit(0);
            return;
        }

        // Register shutdown handlers
        Startup += OnStartup;
        // OnExit and OnQuit both run CleanupApplicationResources, so every step there must
        // tolerate running twice; each one null-checks or swallows its own failure.
        Exit += OnExit;
        // SessionEnding only fires for Windows logoff or shutdown, never for Shutdown() called
        // from OnQuit.
        SessionEnding += OnSessionEnding;
        WpfGlobalExceptionRegistration.Register(this);

        // Prevent app from exiting when windows are closed
        // App will only exit when Quit() is called explicitly
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Configure services with DI
        ConfigureServices();
    }

    private void ConfigureServices()
    {
        _serviceProvider = AppServices.GetOrCreateServiceProvider();
    }

    private bool EnsureSingleInstance()
    {
        var mutexName = SingleInstanceMutexCoordinator.GetMutexNameForCurrentPackage(
            SingleInstanceMutexNameBase + DebugInstance.Suffix);

        return SingleInstanceMutexCoordinator.TryAcquireFirstInstance(mutexName);
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        Logger.Info("=== WPF APPLICATION STARTED ===");

        // Recording and upload phases reach the tray, the cards and the panes on this thread.
        RecordingSessionCenter.Dispatcher = new Gartetix.Core.Platform.WpfUiDispatcher();

        // Flip WPF to dark/light live when the user's theme mode setting or the system
        // theme changes. Harmless before sign-in — there are no UI surfaces yet.
        ThemeManager.Start();

        // Restores the desktop icons if a previous session ended while they were hidden.
        // Runs before the launch flow.
        DesktopIconsHider.RestoreAfterCrashIfNeeded();

        try
        {
            var coldStart = new StartupColdStart(
                BindMainViewModel: () =>
                {
                    // Resolved inside the cold start callback so the view model exists before its
                    // events are subscribed; both quit paths end in OnQuit, which guards against a
                    // second run.
                    _mainViewModel = AppServices.GetRequiredService<MainViewModel>();
                    _mainViewModel.OnShowFloatingToolbarRequested += ShowLauncher;
                    _mainViewModel.OnQuitRequested += OnQuit;
                },
                InitializeSystemTray: () =>
                {
                    _systemTrayService = SystemTrayService.Instance;
                    _systemTrayService.Initialize();
                    _systemTrayService.OnQuitRequested += OnQuit;
                    JumpListService.Install();
                },
                InitializeTaskbarLauncher: InitializeTaskbarLauncher,
                CheckForProtocolActivationWithResult: CheckForProtocolActivationWithResult);
            // The result reports whether a protocol URL was handled during cold start; the
            // branches below use it so a link activation is never overridden by the post-launch
            // flow or a jump list task.
            var coldStartResult = StartupOrchestrator.RunColdStart(coldStart);

            AuthService.Instance.AuthStateChanged += OnAuthStateChanged;

            // Apply behavior preferences (e.g. register at Windows sign-in) immediately and on
            // every change from now on — they must take effect before sign-in too.
            Configuration.SettingsChanged += OnSettingsChanged;

            // Login-item state is an OS call, so it's applied here (preferences are a plain
            // data store). Isolated debug instances leave the Run entry alone.
            if (!DebugInstance.IsIsolated)
            {
                LaunchAtLoginManager.SyncWithSetting();
            }

            // Pre-warm the singleton now so the first sound doesn't pay the NAudio init cost.
            _ = StartupSoundPlayer.Instance;

            if (!DebugInstance.IsIsolated)
            {
                // Fire-and-forget on the thread pool: deleting files older than 168 hours (7 days)
                // must not delay the UI thread, and its failures are not observed here.
                _ = Task.Run(() =>
                {
                    TempFileManager.Instance.CleanupOrphanedFiles(maxAgeHours: 168);
                });
            }

            // Hand interrupted uploads to UploadManager.
            PendingUploadResumer.ResumeAtLaunch(
                AppServices.GetRequiredService<Services.Recording.IUploadManager>(),
                AuthService.Instance);

            Logger.Info("Step 6.5: Registering app shortcuts...");
            if (!DebugInstance.IsIsolated)
            {
                AppServices.GetRequiredService<ShortcutManager>().Start();
            }

            Logger.Info("Step 7: Checking permissions in the background...");
            // The returned task is not awaited, so startup continues while the permission check
            // runs.
            PermissionBootstrapper.RunLaunchPermissionCheckAsync();

            Logger.Info("Step 8: Running post-launch flow...");
            LaunchFlowOrchestrator.Start();

            // Tells about the changes once after an update.
            UpdateNotice.ShowIfUpdated();

            if (DebugInstance.IsIsolated)
            {
                // Isolated debug runs don't open the recorder; the tray is enough to test with.
                Logger.Info("[APP] Isolated debug instance {Name} - staying in the background", DebugInstance.Name);
            }
            else if (LaunchAtLoginManager.WasLaunchedAtLogin && !coldStartResult.WasProtocolActivated)
            {
                // Started at Windows sign-in: stay in the background instead of
                // opening the toolbar over whatever app the user has focused.
                // A protocol activation still takes precedence — the user asked for it now.
                Logger.Info("[APP] Started at Windows sign-in - staying in the background");
            }
            else if (WasRelaunchedAfterUpdate && !coldStartResult.WasProtocolActivated)
            {
                // Relaunched after an update: open the recorder only if the user asked for it
                // before the update. A protocol activation wins, as everywhere else.
                if (Configuration.OpenRecorderAfterUpdate)
                {
                    // Cleared before opening so the request applies to one relaunch only; a later
                    // update relaunch stays in the background unless the user asks again.
                    Configuration.OpenRecorderAfterUpdate = false;
                    Logger.Info("[APP] Restarted after an update the user asked for to record - opening the recorder");
                    LaunchFlowOrchestrator.RunPostLaunchFlow();
                }
                else
                {
                    Logger.Info("[APP] Restarted after an update - staying in the background");
                }
            }
            else
            {
                // A protocol activation outranks a pending jump list task, matching the precedence
                // in the branches above.
                var jumpListTask = coldStartResult.WasProtocolActivated
                    ? null
                    : JumpListService.PendingTask;
                if (jumpListTask != null)
                {
                    // Started from a jump list entry: run that task instead of the post-launch flow.
                    JumpListService.Run(jumpListTask);
                }
                else if (!coldStartResult.WasProtocolActivated)
                {
                    LaunchFlowOrchestrator.RunPostLaunchFlow();
                }
                else
                {
                    Logger.Info("[APP] Protocol activation will drive the flow after auth completes");
                }
            }

            Logger.Success("=== WPF Application initialized successfully ===");

            ScheduleLegacyStoreMigrationPromptIfNeeded();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "=== FAILED to initialize WPF application ===");

            // CRITICAL: Cleanup resources before throwing to ensure protocol handler releases file lock
            // This prevents "file in use" errors for NSIS installer even when initialization fails
            CleanupApplicationResources();

            // Rethrown after cleanup so the startup failure still surfaces through the registered
            // global exception handling instead of leaving a half-started app.
            throw;
        }
    }

    private void OnSettingsChanged()
    {
        // SettingsChanged may be raised off the UI thread; the window and Run-entry updates are
        // marshalled to the dispatcher, and a failure is only logged so one bad apply can't break
        // later changes.
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // Mirrors OnStartup's own Run-entry ownership rule — see the comment there.
                if (!DebugInstance.IsIsolated)
                {
                    LaunchAtLoginManager.SyncWithSetting();
                }

                // Re-applies the taskbar button only when the preference changed.
                ApplyTaskbarButton(force: false);
            }
            catch (Exception ex)
            {
                Logger.Warning("[APP] Failed to apply settings change: " + ex.Message);
            }
        });
    }

    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        // Marshalled to the UI thread because the launch flow opens and closes windows in
        // response.
        Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[APP] Auth state changed");
            LaunchFlowOrchestrator.OnAuthStateChanged();
        });
    }

    /// <summary>
    /// One-shot, deferred so it cannot compete with startup MessageBoxes.
    /// Asks permission before opening the Store listing.
    /// </summary>
    private void ScheduleLegacyStoreMigrationPromptIfNeeded()
    {
        if (!StorePackageHelper.LegacyStoreMigrationPromptEnabled) return;

        // Dismissal is stored only when the user picks Yes, so choosing No shows the prompt again
        // on the next launch.
        if (!StorePackageHelper.IsLegacyInstall || Configuration.LegacyStoreMigrationPromptDismissed)
            return;

        // ApplicationIdle priority runs the prompt after startup work and dialogs have drained
        // from the dispatcher queue.
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
            try
            {
                var result = MessageBox.Show(
                    "Gartetix for Windows is available on the Microsoft Store. The Store version receives updates automatically and is the recommended install.\n\n" +
                    "Would you like to open the Microsoft Store listing now?\n\n" +
                    "Choose \"No\" if you want to keep using this desktop installer build for now — you can move to the Store later.",
                    "Get Gartetix from Microsoft Store",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    _ = StorePackageHelper.OpenStorePageAsync();
                    Configuration.LegacyStoreMigrationPromptDismissed = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[STORE] Legacy migration prompt failed");
            }
            }),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Public method to allow other parts of the app to show the floating toolbar.
    /// </summary>
    public void InvokeShowFloatingToolbar()
    {
        ShowLauncher();
    }

    private void ShowLauncher()
    {
        LaunchFlowOrchestrator.RunPostLaunchFlow();
    }

    public void ShowTaskbarLauncher()
    {
        RunTaskbarLauncherUpdate(() =>
        {
            // A closed launcher window can't be shown again — recreate it from scratch.
            if (_taskbarLauncherWindow?.IsClosed == true)
            {
                Logger.Warning("[TASKBAR] Launcher window was closed; recreating it");
                _taskbarLauncherWindow = null;
                InitializeTaskbarLauncher();
                return;
            }

            // Forced, so the button is applied again even if the preference matches the last
            // applied state.
            ApplyTaskbarButton(force: true);
        });
    }

    // Applies the current ShowInTaskbar preference to the button. No-ops when the resolved
    // state hasn't changed since the last apply — except a forced apply.
    private void ApplyTaskbarButton(bool force)
    {
        var launcher = _taskbarLauncherWindow;
        if (launcher == null) return;

        var setting = Configuration.ShowInTaskbar;
        var resolved = TaskbarPresence.PermanentButtonChange(
            setting, force ? null : _appliedTaskbarButton);
        // A null result means nothing to change, and _appliedTaskbarButton keeps its previous
        // value.
        if (!resolved.HasValue) return;

        _appliedTaskbarButton = resolved;
        launcher.SetVisible(resolved.Value);
    }

    public void HideTaskbarLauncher()
    {
        // Recording no longer toggles the button — the taskbar launcher stays an entry point
        // while a recording runs.
    }

    private static void RunTaskbarLauncherUpdate(System.Action update)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            // After dispatcher shutdown starts, Invoke can no longer run work, so the update is
            // silently dropped.
            if (dispatcher is null || dispatcher.HasShutdownStarted)
            {
                return;
            }

            dispatcher.Invoke(update);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[TASKBAR] Failed to update taskbar launcher");
        }
    }

    private async void OnQuit()
    {
        // Re-entrancy guard: the flow runs modal dialogs (which pump messages), so a second
        // Quit arriving mid-sequence must not stack a second sequence onto the first.
        if (_quitInProgress) return;

        try
        {
            var manager = RecordingManager.Instance;
            if (manager.HasLiveRecording)
            {
                // Confirming is the one way an unfinished recording gets stopped.
                if (LightChoiceDialog.Ask(
                        RecordingStrings.QuitWhileRecordingTitle,
                        RecordingStrings.QuitWhileRecordingBody,
                        [RecordingStrings.ButtonStopAndQuit, RecordingStrings.ButtonKeepRecording],
                        cancelIndex: 1) != 0)
                {
                    return;
                }

                // Set only after the user confirms, so cancelling the question leaves Quit
                // available again; set before the await because the stop can yield to the message
                // loop.
                _quitInProgress = true;
                await manager.StopAndKeepForExitAsync();
            }
            else if (RecordingSessionCenter.Shared.HasActiveUpload &&
                     LightChoiceDialog.Ask(
                         RecordingStrings.QuitWhileUploadingTitle,
                         RecordingStrings.QuitWhileUploadingBody,
                         [RecordingStrings.ButtonQuit, RecordingStrings.ButtonKeepUploading],
                         cancelIndex: 1) != 0)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // Never let the question block an intended quit.
            Logger.Error(ex, "[APP] Quit question failed; quitting anyway (the recording is kept on disk)");
        }

        // Also reached when the question itself threw, so a failing dialog still results in a
        // quit.
        _quitInProgress = true;

        // Before the shutdown proper, so a pending update installs on the way out.
        try { UpdateCoordinator.Shared.InstallOnQuit(); }
        catch (Exception ex) { Logger.Error(ex, "[UPDATES] Install on quit failed; quitting anyway"); }

        try
        {
            Logger.Info("Quitting application");
            CleanupApplicationResources();
            // Shutdown() raises Exit, which runs the cleanup a second time; the cleanup tolerates
            // that.
            Shutdown();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error during application quit");
            // Exit code 1 marks the forced exit taken when cleanup or shutdown threw.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Windows is shutting down or logging off while we're recording — keep the
    /// recording instead of letting Windows kill it at the end of its grace period.
    /// </summary>
    private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        var manager = RecordingManager.Instance;
        if (!manager.HasLiveRecording) return;

        Logger.Warning("[APP] Windows is ending the session ({Reason}) during a recording - stopping and keeping it",
            e.ReasonSessionEnding);

        // A block reason is shown while the save runs, when there is a window to own it.
        var handle = IntPtr.Zero;
        // The handler returns only after the save ends or times out, which keeps the session from
        // ending while the recording is still running.
        try
        {
            if (_taskbarLauncherWindow != null)
            {
                // The launcher is the only window used to own the block reason; with no handle,
                // the recording is still kept, just without a message.
                handle = new System.Windows.Interop.WindowInteropHelper(_taskbarLauncherWindow).Handle;
            }

            if (handle != IntPtr.Zero)
            {
                ShutdownBlockReasonCreate(handle, RecordingStrings.ShutdownBlockReason);
            }

            // Pump the dispatcher while the recording is stopped and kept, bounded in time.
            if (!RecordingManager.WaitPumping(
                    manager.StopAndKeepForExitAsync(),
                    TimeSpan.FromSeconds(25)))
            {
                Logger.Error("[APP] Keeping the recording took too long; the next launch checks its folder");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Keeping the recording at session end failed");
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                // Destroyed in finally so a failed or timed-out save never leaves shutdown blocked
                // with a stale reason.
                ShutdownBlockReasonDestroy(handle);
            }
        }
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        CleanupApplicationResources();
    }

    private void CleanupApplicationResources()
    {
        // CRITICAL: Close surfaces before disposing services - prevents "file in use" errors for NSIS installer
        // recorder/editor/upload/post-recording windows (and their player) reference the service singletons below
        try
        {
            LaunchFlowOrchestrator.CloseAllAuthedSurfaces();
            SettingsWindowManager.Instance.Close();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Failed to close launch-flow surfaces during cleanup");
        }

        try
        {
            _taskbarLauncherWindow?.CloseForShutdown();
            _taskbarLauncherWindow = null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Failed to close taskbar launcher during cleanup");
        }

        try
        {
            _systemTrayService?.Dispose();
            _systemTrayService = null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Failed to dispose system tray during cleanup");
        }

        try
        {
            // Stopping the listener ends the handoff path that later instances use to reach this
            // one.
            ProtocolActivationIPC.Instance.StopListening();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Failed to stop IPC listener during cleanup");
        }

        try
        {
            AuthService.Instance.AuthStateChanged -= OnAuthStateChanged;
            // Unsubscribed before the provider is disposed so a late event can't reach disposed
            // services.
            Configuration.SettingsChanged -= OnSettingsChanged;
        }
        catch
        {
        }

        // Restores the desktop icons whatever a recording left them as.
        try
        {
            DesktopIconsHider.Restore();
        }
        catch
        {
        }

        // ServiceProvider implements IDisposable
        try
        {
            // Last, because every surface closed above may still hold the service singletons it
            // owns.
            _serviceProvider?.Dispose();
            _serviceProvider = null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Failed to dispose service provider during cleanup");
        }
    }

    private void InitializeTaskbarLauncher()
    {
        if (_taskbarLauncherWindow != null)
        {
            return;
        }

        // The tray toggle is passed as the click action, so the taskbar button and the tray icon
        // open the same launcher.
        _taskbarLauncherWindow = new TaskbarLauncherWindow(RecordingLauncherWindow.ToggleFromTray);
        ApplyTaskbarButton(force: true);
    }

    private void CheckForProtocolActivation()
    {
        CheckForProtocolActivationWithResult();
    }

    /// <returns>True if a protocol URL was detected and processed.</returns>
    private bool CheckForProtocolActivationWithResult()
    {
        try
        {
            var protocolUrl = ProtocolActivationStartup.FindProtocolUrlInCommandLine();
            if (string.IsNullOrEmpty(protocolUrl))
            {
                return false;
            }

            Logger.Info("[ACTIVATION] Protocol URL detected: {Url}",
                Logger.SanitizeUriForLog(protocolUrl));
            // A refused sign-in callback (one this launch never started) leaves the launch flow to run.
            return ProcessProtocolUrl(protocolUrl);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[ACTIVATION] Error checking for protocol activation");
            return false;
        }
    }

    private bool ProcessProtocolUrl(string protocolUrl)
    {
        try
        {
            Logger.Info("[ACTIVATION] Processing protocol URL: {Url}",
                Logger.SanitizeUriForLog(protocolUrl));

            var success = URLSchemeHandler.Instance.ProcessURL(protocolUrl);

            if (success)
            {
                Logger.Success("[ACTIVATION] Successfully processed protocol URL");
            }
            else
            {
                Logger.Error("[ACTIVATION] Failed to process protocol URL");
            }
            return success;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[ACTIVATION] Error processing protocol URL");
            return false;
        }
    }
}
