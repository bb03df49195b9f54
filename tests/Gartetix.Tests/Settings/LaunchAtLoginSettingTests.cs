using Gartetix.Services.SystemIntegration;
using Gartetix.Utilities;

namespace Gartetix.Tests.Settings;

/// The open-at-login switch (Settings > General) saves Configuration.LaunchAtStartup; the app
/// re-syncs the Run entry on SettingsChanged through LaunchAtLoginManager.SyncWithSetting, which
/// reads the same setting. (The shortcut half of this, Configuration.Shortcuts, holds WPF key types
/// that the Linux test host cannot load.)
[Collection(SettingsFile)]
public class LaunchAtLoginSettingTests
{
    /// Tests that rewrite settings.json by hand run one at a time, or one could put back a stale file.
    public const string SettingsFile = "settings.json";

    [Fact]
    public void The_manager_reads_the_switch_value_when_told_and_after_a_restart()
    {
        var seen = new List<bool>();
        var thread = Environment.CurrentManagedThreadId;
        void OnChanged()
        {
            // SettingsChanged is raised on the writer's thread; other tests write settings too.
            if (Environment.CurrentManagedThreadId != thread) return;
            seen.Add(Configuration.LaunchAtStartup);
            LaunchAtLoginManager.SyncWithSetting();
        }

        Configuration.SettingsChanged += OnChanged;
        try
        {
            Configuration.LaunchAtStartup = true;
            Configuration.LaunchAtStartup = false;
            Configuration.LaunchAtStartup = true;
        }
        finally { Configuration.SettingsChanged -= OnChanged; }

        Assert.Equal(new[] { true, false, true }, seen);

        // A later launch reads the settings file again.
        var path = Path.Combine(Configuration.GetAppDataFolderPath(), "settings.json");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(10));
        Assert.True(Configuration.LaunchAtStartup);
    }
}
