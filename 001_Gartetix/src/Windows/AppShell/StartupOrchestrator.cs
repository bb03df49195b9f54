/*
 * Performs the cold-start sequence in a fixed order and logs each numbered step. App-level
 * services come first, then the protocol IPC listener, then the UI pieces supplied by the caller,
 * and then updates, URL scheme registration and credential migration. Last, it asks the caller
 * whether this launch was a protocol activation. Work specific to the host comes in through
 * StartupColdStart delegates, so this class fixes only the order and returns the activation flag.
 */
using System.Windows;
using Gartetix.Debugging;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording.Management;
using Gartetix.Services.SystemIntegration;
using Gartetix.Services.Updates;
using Gartetix.Utilities;

namespace Gartetix.Windows.AppShell;

/// <summary>
/// Runs cold-start initialization in ordered phases.
/// </summary>
internal static class StartupOrchestrator
{
    /// <summary>Cold-start path.</summary>
    public static ColdStartResult RunColdStart(in StartupColdStart steps)
    {
        Logger.Info("Step 0: Starting without automatic elevation");
        Logger.Info("[APP] Administrator privileges are optional and only needed for some elevated/protected windows");
        UpdateNotice.CaptureLastLaunchedVersion();

        Logger.Info("Step 0.5: Refreshing encoder preference for app launch...");
        EncoderPreferenceManager.RefreshForAppLaunch();
        Configuration.NormalizeCountdownDuration();

        // The listener starts before any UI setup, so URLs forwarded by other processes can arrive
        // while the rest of startup runs.
        Logger.Info("Step 1: Starting IPC listener for protocol activation (EARLY)...");
        ProtocolActivationIPC.Instance.StartListening();
        Logger.Info("IPC listener started early");

        Logger.Info("Step 2: Initializing ViewModels...");
        steps.BindMainViewModel();
        Logger.Info("ViewModels initialized");

        Logger.Info("Step 3: Initializing SystemTrayService...");
        steps.InitializeSystemTray();
        Logger.Info("SystemTrayService initialized");

        Logger.Info("Step 3.5: Initializing taskbar launcher...");
        steps.InitializeTaskbarLauncher();
        Logger.Info("Taskbar launcher initialized");

        // An isolated instance skips only URL scheme registration and still runs every other step.
        var isIsolatedInstance = DebugInstance.IsIsolated;
        Logger.Info("Step 3.6: Starting background updates...");
        UpdateCoordinator.Shared.Start();
        Logger.Info("Background updates started");

        Logger.Info("Step 4: Registering URL scheme...");
        if (!isIsolatedInstance)
        {
            URLSchemeRegistration.RegisterURLScheme();
        }
        Logger.Info("URL scheme registration completed");

        Logger.Info("Step 5: Migrating credentials if needed...");
        KeychainService.Instance.MigrateCredentialsIfNeeded();
        Logger.Info("Credential migration check completed");

        Logger.Info("Step 6: Checking for protocol activation in this instance...");
        // Protocol activation is checked last, after the listener, view model, tray and credential
        // migration are in place.
        var wasProtocolActivated = steps.CheckForProtocolActivationWithResult();

        return new ColdStartResult { WasProtocolActivated = wasProtocolActivated };
    }

    /// <summary>Outcome of cold start.</summary>
    public readonly struct ColdStartResult
    {
        /// <summary>
        /// The value is init-only, so the result cannot change once built.
        /// </summary>
        public bool WasProtocolActivated { get; init; }
    }
}

/// <summary>
/// Passed with in. RunColdStart calls each delegate once, synchronously, in the order of the
/// numbered steps.
/// </summary>
internal readonly record struct StartupColdStart(
    Action BindMainViewModel,
    Action InitializeSystemTray,
    Action InitializeTaskbarLauncher,
    Func<bool> CheckForProtocolActivationWithResult);
