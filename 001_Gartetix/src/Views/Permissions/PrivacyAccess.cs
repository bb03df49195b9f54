/*
 * Reports whether Windows privacy settings deny microphone or webcam access by reading the consent
 * store in the registry, and opens the matching Settings page. It also supplies the localized
 * title, detail and status text for each kind.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using Gartetix.Localization;
using Gartetix.Utilities;

namespace Gartetix.Views.Permissions;

public static class PrivacyAccess
{
    private const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    public static PrivacyStatus Status(PrivacyKind kind)
    {
        var capability = kind == PrivacyKind.Microphone ? "microphone" : "webcam";
        try
        {
            // Checked in order at machine level, user level, and the user's entry for non-packaged
            // desktop apps; a "Deny" at any level yields TurnedOff.
            if (IsDenied(Registry.LocalMachine, Store + capability)) return PrivacyStatus.TurnedOff;
            if (IsDenied(Registry.CurrentUser, Store + capability)) return PrivacyStatus.TurnedOff;
            if (IsDenied(Registry.CurrentUser, Store + capability + @"\NonPackaged")) return PrivacyStatus.TurnedOff;
            return PrivacyStatus.Allowed;
        }
        catch (Exception ex)
        {
            Logger.Debug($"[PRIVACY] Could not read the {capability} setting: {ex.Message}");
            // A registry read that fails counts as allowed.
            return PrivacyStatus.Allowed;
        }
    }

    private static bool IsDenied(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        // A missing key or value counts as not denied; the comparison ignores case.
        return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
    }

    public static void OpenSettings(PrivacyKind kind) =>
        OpenUri(kind == PrivacyKind.Microphone ? "ms-settings:privacy-microphone" : "ms-settings:privacy-webcam");

    public static void OpenUri(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Warning($"[PRIVACY] Could not open {uri}: {ex.Message}");
        }
    }

    public static string Title(PrivacyKind kind) =>
        kind == PrivacyKind.Microphone ? S.Common_Microphone : S.Launcher_Camera_Label;

    public static string Detail(PrivacyKind kind) =>
        kind == PrivacyKind.Microphone ? S.Setup_Permission_Microphone_Detail : S.Setup_Permission_Camera_Detail;

    public static string Spoken(PrivacyStatus status) => status switch
    {
        PrivacyStatus.Checking => S.Setup_Status_Checking,
        PrivacyStatus.Allowed => S.Setup_Status_Allowed,
        _ => S.Setup_Status_TurnedOff(S.Common_WindowsSettings)
    };
}
