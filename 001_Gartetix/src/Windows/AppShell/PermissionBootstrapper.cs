/*
 * Runs the launch-time permission check and only logs the outcome. It opens no window and never
 * throws, because every exception is caught and logged.
 */
using Gartetix.Services.Permissions;
using Gartetix.Utilities;

namespace Gartetix.Windows.AppShell;

internal static class PermissionBootstrapper
{
    public static async Task RunLaunchPermissionCheckAsync()
    {
        try
        {
            var permissionManager = PermissionManager.Instance;
            await permissionManager.CheckAllPermissionsAsync();

            // When required permissions are missing, the screen recording and hook states are
            // logged and the method returns before the microphone check.
            if (!permissionManager.AreRequiredPermissionsGranted())
            {
                Logger.Info(
                    "[APP] Required permissions not granted yet (screen recording = {0}, mouse/keyboard hook = {1}) - LaunchFlowOrchestrator will surface the welcome window when needed",
                    permissionManager.IsScreenRecordingPermissionGranted,
                    permissionManager.IsAccessibilityPermissionGranted);
                return;
            }

            Logger.Success("[APP] Required permissions granted (screen recording + mouse/keyboard hook)");
            // The microphone is checked only after the required permissions pass. A missing grant
            // is logged as a notice, not treated as a failure.
            if (!permissionManager.IsMicrophonePermissionGranted)
            {
                Logger.Info("[APP] Microphone permission not granted - audio recording will be disabled");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Error checking permissions on launch");
        }
    }
}
