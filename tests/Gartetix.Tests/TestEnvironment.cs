using System.Runtime.CompilerServices;

namespace Gartetix.Tests;

/// Points the app data folder (settings, logs, pending recordings) at a fresh temporary folder for
/// the whole test run, so no test reads or writes the real user's files.
static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "gartetix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }
}
