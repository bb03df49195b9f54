using System.Runtime.InteropServices;
using System.Text;

namespace Gartetix.Utilities;

/// <summary>
/// Whether this copy runs as the Microsoft Store (MSIX) package or as the desktop installer build:
/// the package updates through the Store and keeps its files in the package's own folders.
/// </summary>
public static class StorePackageHelper
{
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder? name);

    /// <summary>The package family, or null when the process has no package identity.</summary>
    public static string? PackageFamilyName { get; } = ReadFamilyName();

    public static bool IsPackaged => PackageFamilyName is not null;

    /// <summary>The desktop installer build, which the Store listing is meant to replace.</summary>
    public static bool IsLegacyInstall => !IsPackaged && !Configuration.IsDevelopmentMode;

    /// <summary>
    /// Off: the move to the Store is offered only once its listing is published; until then the
    /// prompt would send people to a page that does not exist.
    /// </summary>
    public static bool LegacyStoreMigrationPromptEnabled => false;

    /// <summary>This package's page in the Store app, where its updates are installed.</summary>
    public static async Task OpenStorePageAsync()
    {
        try
        {
            var uri = new Uri("ms-windows-store://pdp/?PFN=" + Uri.EscapeDataString(PackageFamilyName ?? string.Empty));
            await global::Windows.System.Launcher.LaunchUriAsync(uri);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[STORE] Could not open the Store page");
        }
    }

    private static string? ReadFamilyName()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            uint length = 0;
            if (GetCurrentPackageFamilyName(ref length, null) == APPMODEL_ERROR_NO_PACKAGE) return null;
            var name = new StringBuilder((int)length);
            return GetCurrentPackageFamilyName(ref length, name) == 0 ? name.ToString() : null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }
}
