/*
 * Decides what the user sees after launch. A one-time Start hooks sign-in completion into Shell,
 * then RunPostLaunchFlow routes to Setup, the tour or the recording launcher, depending on setup
 * completion and tour state. When the session is lost, the windows that need it are closed on the
 * WPF dispatcher. RunPostLaunchFlow calls Start on every run and relies on its guard so the
 * SignedIn handler is attached once.
 */
using Gartetix.Features.Setup;
using Gartetix.Services.Authentication;
using Gartetix.Services.UI;
using Gartetix.Services.Updates;
using Gartetix.Utilities;
using Gartetix.Views.Tour;
using Gartetix.Views.WindowManagers;
using System.Windows;
using System.Windows.Threading;

namespace Gartetix.Windows.AppShell;

public static class LaunchFlowOrchestrator
{
    private static bool _started;

    public static void Start()
    {
        if (_started)
        {
            return;
        }

        // The flag is set before subscribing, so any later Start returns early and never adds a
        // second SignedIn handler.
        _started = true;

        SignInFlow.Start();
        SignInFlow.Shared.SignedIn += (_, origin) => Shell.SignInSucceeded(origin);

        if (AuthService.Instance.IsSignedIn)
        {
            // Only a session already present at startup refreshes consent here. Later sign-ins
            // refresh through Shell.SignInSucceeded.
            RecordingConsentStore.Shared.RefreshFromServer();
        }
    }

    /// <summary>Closes every surface that requires a session. Safe from any thread.</summary>
    public static void CloseAllAuthedSurfaces()
    {
        void DoClose()
        {
            try
            {
                RecordingLauncherWindowManager.Instance.Close();
            }
            catch
            {
            }

            // The updates window stays open while UpdateCoordinator reports recording as blocked.
            if (!UpdateCoordinator.Shared.IsRecordingBlocked)
            {
                try
                {
                    UpdatesWindowManager.Instance.Close();
                }
                catch
                {
                }
            }
        }

        // With no Application or dispatcher, nothing is closed.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            DoClose();
        }
        else
        {
            // Invoke is synchronous, so a caller off the UI thread returns only after both closes
            // have run. Each Close is wrapped so that one failure does not skip the other.
            dispatcher.Invoke(DoClose);
        }
    }

    public static void RunPostLaunchFlow()
    {
        Start();

        // Signed-out users or without consent for the current Terms go back through Setup.
        if (!Shell.IsSetupComplete)
        {
            Logger.Info("[LAUNCH_FLOW] Setup isn't done (signed in: {SignedIn}) - showing Setup", AuthService.Instance.IsSignedIn);
            Shell.ShowSetup();
            return;
        }

        // Token validation runs fire-and-forget on the thread pool. A failure is only logged at
        // debug level and does not change which window opens next.
        Task.Run(async () =>
        {
            try
            {
                await AuthService.Instance.ValidateTokenAsync();
            }
            catch (Exception ex)
            {
                Logger.Debug("[LAUNCH_FLOW] Token validation failed: " + ex.Message);
            }
        });

        // The tour is skipped while an activity is live. Closing the tour opens the launcher, so
        // the user still reaches the recorder.
        if (TourWindow.IsDue && !TourWindow.IsOpen && !AppActivity.Shared.Current.IsLive)
        {
            Logger.Info("[LAUNCH_FLOW] Showing the tour (version {Version})", TourWindow.CurrentVersion);
            TourWindow.Show(autoplay: false, onClose: Shell.OpenLauncher);
            return;
        }

        Logger.Info("[LAUNCH_FLOW] Showing the recorder");
        Shell.OpenLauncher();
    }

    public static void OnAuthStateChanged()
    {
        if (!AuthService.Instance.IsSignedIn)
        {
            CloseAllAuthedSurfaces();
        }
    }
}
