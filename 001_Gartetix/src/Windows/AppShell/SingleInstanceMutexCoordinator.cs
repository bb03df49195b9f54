/*
 * Holds a named mutex in a static field to mark the first running instance. When packaged, the
 * name is scoped to the package family. TryAcquireFirstInstance claims the mutex at startup, and
 * ReleaseMutex frees it so another process can take the name. Mutex ownership belongs to a thread,
 * so the release has to run on the thread that acquired it.
 */
using System.Threading;
using Gartetix.Utilities;

namespace Gartetix.Windows.AppShell;

/// <summary>
/// Owns the app's single-instance claim and the brief handoff to an elevated instance.
/// </summary>
internal static class SingleInstanceMutexCoordinator
{
    private static Mutex? _mutex;

    public static string GetMutexNameForCurrentPackage(string mutexNameBase)
    {
        try
        {
            if (StorePackageHelper.IsPackaged)
            {
                var packageFamilyName = StorePackageHelper.PackageFamilyName;
                if (!string.IsNullOrEmpty(packageFamilyName))
                {
                    // For example, base "X" with family name "Y" gives "X_Y". An exception or an
                    // empty family name falls back to the plain base.
                    return mutexNameBase + "_" + packageFamilyName;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[SINGLE_INSTANCE] Could not scope mutex for package identity; using base name {BaseName}", mutexNameBase);
            Logger.Warning(ex.Message);
        }

        return mutexNameBase;
    }

    public static bool TryAcquireFirstInstance(string mutexName)
    {
        try
        {
            // With initiallyOwned true, a newly created mutex is owned by this thread at once.
            _mutex = new Mutex(true, mutexName, out var createdNew);
            if (createdNew)
            {
                Logger.Success("[SINGLE_INSTANCE] This is the only instance - mutex acquired (" + mutexName + ")");
                return true;
            }

            Logger.Warning("[SINGLE_INSTANCE] Another instance is already running");
            // When another instance holds the name, the handle is dropped, so a later ReleaseMutex
            // finds null and does nothing.
            _mutex.Dispose();
            _mutex = null;
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SINGLE_INSTANCE] Failed to create mutex");
            // If the mutex cannot be created, this process is reported as the first instance, so
            // startup continues instead of exiting.
            return true;
        }
    }

    public static void ReleaseMutex()
    {
        if (_mutex is null)
        {
            return;
        }

        try
        {
            Logger.Info("[SINGLE_INSTANCE] Releasing mutex to allow elevated instance to start");
            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SINGLE_INSTANCE] Error releasing mutex");
        }
    }
}
