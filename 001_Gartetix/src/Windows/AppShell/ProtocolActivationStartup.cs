using Gartetix.Services.SystemIntegration;
using Gartetix.Utilities;

namespace Gartetix.Windows.AppShell;

internal static class ProtocolActivationStartup
{
    public static string? FindProtocolUrlInCommandLine()
    {
        try
        {
            // GetCommandLineArgs includes the executable path first, which never matches a scheme
            // prefix.
            return ProtocolActivationParser.FindFirstGartetixUrl(Environment.GetCommandLineArgs());
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[ACTIVATION] Error getting protocol URL from args");
        }

        return null;
    }

    /// <summary>
    /// Asks a running instance to come forward. Suppressed at a login launch - the user hasn't asked for anything but to be back online.
    /// </summary>
    public static void TryActivateExistingInstance()
    {
        try
        {
            // The return happens inside the try, so nothing is sent at a login launch.
            if (LaunchAtLoginManager.WasLaunchedAtLogin)
            {
                return;
            }

            // An internal activation message rather than a protocol URL.
            if (ProtocolActivationIPC.SendToExistingInstance("gartetix-internal:activate"))
            {
                Logger.Info("[ACTIVATION] Asked the running instance to show its launcher");
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[ACTIVATION] Could not activate the running instance: " + ex.Message);
        }
    }

    /// <summary>
    /// When the single-instance mutex is already held, try to forward a protocol URL to the running process.
    /// </summary>
    public static void TryFinalHandoffAfterMutexDeniedAndExitIfSuccessful(string? protocolUrl)
    {
        // Without a URL there is nothing to forward, so the caller keeps running.
        if (string.IsNullOrEmpty(protocolUrl))
        {
            return;
        }

        Logger.Info("[ACTIVATION] Another instance detected, attempting final protocol handoff...");

        if (ProtocolActivationIPC.SendToExistingInstance(protocolUrl))
        {
            Logger.Success("[ACTIVATION] Successfully sent URL to existing instance after mutex check, exiting");
            // Exits only after a successful send; on failure this instance continues.
            Environment.Exit(0);
        }

        Logger.Warning("[ACTIVATION] Final protocol handoff failed after centralized retries");
    }
}
