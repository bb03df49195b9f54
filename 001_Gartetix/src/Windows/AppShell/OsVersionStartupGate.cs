/*
 * Stops the process at startup when the Windows build number is below a required minimum. It shows
 * a localized error naming the required build in readable form and the actual major.minor.build.
 */
using System.Windows;
using Gartetix.Localization;

namespace Gartetix.Windows.AppShell;

/// <summary>
/// Enforces the installer's OS minimum build before anything runs.
/// </summary>
internal static class OsVersionStartupGate
{
    public static void ExitIfBelowMinimumBuild(int minimumBuild)
    {
        var os = Environment.OSVersion.Version;
        // Only the build number is compared. For example, minimumBuild 19041 on a 22631 system
        // returns at once.
        if (os.Build >= minimumBuild)
        {
            return;
        }

        var required = DescribeWindowsBuild(minimumBuild);
        MessageBox.Show(
            S.Startup_OsTooOld(required, $"{os.Major}.{os.Minor}.{os.Build}"),
            "Gartetix",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // MessageBox.Show blocks, so exit code 1 ends the process only after the user dismisses
        // the dialog.
        Environment.Exit(1);
    }

    /// <summary>
    /// Builds not in the table fall back to a generic form. For example, 20000 gives "Windows
    /// 10.0.20000".
    /// </summary>
    internal static string DescribeWindowsBuild(int build) =>
        build switch
        {
            18362 => "Windows 10 1903",
            18363 => "Windows 10 1909",
            19041 => "Windows 10 2004",
            19042 => "Windows 10 20H2",
            19043 => "Windows 10 21H1",
            19044 => "Windows 10 21H2",
            19045 => "Windows 10 22H2",
            22000 => "Windows 11 21H2",
            22621 => "Windows 11 22H2",
            22631 => "Windows 11 23H2",
            26100 => "Windows 11 24H2",
            _ => $"Windows 10.0.{build}"
        };
}
