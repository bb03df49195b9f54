using Gartetix.Debugging;
using Gartetix.Utilities;
using Microsoft.Win32;

namespace Gartetix.Services.SystemIntegration;

/// <summary>
/// "Open at login": an entry under HKCU\...\Run that starts the app with <c>--login</c>, so a launch
/// at Windows sign-in stays in the tray instead of opening the recorder over the user's work.
/// </summary>
public static class LaunchAtLoginManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string LoginArgument = "--login";

    private static string ValueName => "Gartetix" + DebugInstance.Suffix;

    /// <summary>The Store package has no Run entry of its own; only the desktop build offers the switch.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows() && !StorePackageHelper.IsPackaged;

    public static bool WasLaunchedAtLogin { get; } =
        Environment.GetCommandLineArgs().Contains(LoginArgument, StringComparer.OrdinalIgnoreCase);

    /// <summary>The Run entry's command: the exe quoted (its path may hold spaces) and the login flag.</summary>
    public static string CommandLine(string executablePath) => $"\"{executablePath}\" {LoginArgument}";

    /// <summary>Makes the Run entry match the setting (also repairs an entry left pointing at an old path).</summary>
    public static void SyncWithSetting() => Apply(Configuration.LaunchAtStartup);

    public static void Apply(bool enabled)
    {
        if (!IsSupported) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            var exe = Environment.ProcessPath;
            if (enabled && !string.IsNullOrEmpty(exe))
            {
                var command = CommandLine(exe);
                if (key.GetValue(ValueName) as string == command) return;
                key.SetValue(ValueName, command);
                Logger.Info("[LOGIN_ITEM] Registered to open at Windows sign-in");
            }
            else if (key.GetValue(ValueName) is not null)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                Logger.Info("[LOGIN_ITEM] Removed from Windows sign-in");
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Logger.Warning(ex, "[LOGIN_ITEM] Could not change the Run entry");
        }
    }
}
