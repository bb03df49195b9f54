using Gartetix.Services.SystemIntegration;

namespace Gartetix.Tests.Shell;

public class LaunchAtLoginTests
{
    [Fact]
    public void The_Run_entry_starts_the_exe_quoted_with_the_login_flag()
    {
        // The flag is what makes a launch at sign-in stay in the tray (WasLaunchedAtLogin).
        Assert.Equal("\"C:\\Program Files\\Gartetix\\Gartetix.exe\" --login",
            LaunchAtLoginManager.CommandLine(@"C:\Program Files\Gartetix\Gartetix.exe"));
        Assert.Equal(LaunchAtLoginManager.LoginArgument, LaunchAtLoginManager.CommandLine("x").Split(' ')[1]);
    }
}
