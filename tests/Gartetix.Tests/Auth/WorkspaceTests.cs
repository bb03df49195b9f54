using Gartetix.Services.Authentication;
using Gartetix.Services.Workspace;
using Gartetix.Utilities;

namespace Gartetix.Tests.Auth;

/// The app's own sign-in (AuthService.Instance) pointed at the stand-in through the custom-domain
/// setting, as a user points it at a test server. It writes the settings file, as the others of its
/// collection do.
[Collection(Settings.LaunchAtLoginSettingTests.SettingsFile)]
public class WorkspaceTests(BackendStandIn backend) : IClassFixture<BackendStandIn>
{
    [Fact]
    public async Task The_workspace_list_and_a_switch_go_through_the_configured_server()
    {
        Configuration.CustomDomain = backend.Url;
        Configuration.EnvironmentType = "custom";
        var auth = AuthService.Instance;
        var callback = await backend.SignInPageAsync("w");
        await auth.SignInAsync(callback["token"]!, callback["user_id"]!, callback["refresh_token"], callback["email"]);

        var target = await WorkspaceTargetService.ResolveAsync();
        Assert.Equal(["tm_demo", "tm_viewing"], target!.Workspaces.Select(w => w.PublicId));
        Assert.Equal("tm_demo", target.TeamId);

        await WorkspaceTargetService.SwitchWorkspaceAsync("tm_viewing");
        Assert.Equal("tm_viewing", auth.CurrentTeamId);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => WorkspaceTargetService.SwitchWorkspaceAsync("tm_unknown"));
    }
}
