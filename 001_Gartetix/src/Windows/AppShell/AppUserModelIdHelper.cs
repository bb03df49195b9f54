/*
 * Sets the explicit AppUserModelID for the current process through a shell32 P/Invoke. A flag
 * owned by the caller makes repeated calls do nothing once an attempt has returned. Failures are
 * logged, never thrown.
 */
using System.Runtime.InteropServices;
using Gartetix.Utilities;

namespace Gartetix.Windows.AppShell;

/// <summary>
/// Sets the process AppUserModelID exactly once for Start Menu, taskbar, notifications, and protocol registration.
/// </summary>
internal static class AppUserModelIdHelper
{
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    /// <summary>
    /// The flag is passed by ref so the caller keeps the once-only state. It becomes true after any
    /// HRESULT comes back, success or not, but stays false if the call throws, so a later call
    /// tries again.
    /// </summary>
    public static void TrySetAppUserModelId(string appUserModelId, ref bool initializedFlag)
    {
        if (initializedFlag)
        {
            return;
        }
        
        try
        {
            var result = SetCurrentProcessExplicitAppUserModelID(appUserModelId);
            
            // Zero is S_OK. Any other HRESULT is logged in hex through the X format.
            if (result == 0)
            {
                Logger.Info($"[APP] AppUserModelID set to {appUserModelId}");
            }
            else
            {
                Logger.Warning($"[APP] Failed to set AppUserModelID (HRESULT: 0x{result:X})");
            }
            
            initializedFlag = true;
        }
        catch (EntryPointNotFoundException)
        {
            Logger.Warning("[APP] SetCurrentProcessExplicitAppUserModelID not available on this OS version");
        }
        catch (DllNotFoundException)
        {
            Logger.Warning("[APP] shell32.dll not found - cannot set AppUserModelID");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[APP] Unexpected error while setting AppUserModelID");
        }
    }
}
