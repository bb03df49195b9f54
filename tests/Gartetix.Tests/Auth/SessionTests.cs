using System.IO.Compression;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Diagnostics;
using Gartetix.Utilities;

namespace Gartetix.Tests.Auth;

public class SessionTests(BackendStandIn backend) : IClassFixture<BackendStandIn>
{
    [Fact]
    public async Task Sign_out_revokes_the_session_on_the_server_and_clears_the_secret_store()
    {
        var secrets = new MemorySecretStore();
        var auth = await backend.SignedInAuthAsync(secrets);
        var refreshToken = secrets.Values[AuthService.RefreshTokenKey];
        // Four stored values show that sign-in saved its secrets, so the later empty store proves
        // that sign-out cleared them.
        Assert.Equal(4, secrets.Values.Count);

        auth.SignOut();

        Assert.False(auth.IsSignedIn);
        await WaitUntil(() => secrets.Values.Count == 0);
        // The revoked refresh token no longer renews anything.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", refreshToken);
        // The old refresh token is sent as the bearer; once the server has revoked its pair,
        // trading it in is refused with 401.
        await WaitUntil(async () => (await http.PostAsync(backend.Url + "/api/v1/auth/token/refresh", null)).StatusCode == System.Net.HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task A_problem_report_uploads_the_redacted_logs_and_returns_its_reference()
    {
        var auth = await backend.SignedInAuthAsync();
        var logs = Path.Combine(TestEnvironment.DataHome, "report-logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(logs);
        // The Bearer value and the email in this line must not reach the uploaded archive.
        File.WriteAllText(Path.Combine(logs, $"gartetix-{DateTime.Now:yyyyMMdd}.log"),
            "2026-12-14 10:00:00.000 +00:00 [INF] [AUTH] refresh with Bearer abc.def for ann@example.com\n");
        // A part that rotation has just begun is still empty, and it comes first.
        File.WriteAllText(Path.Combine(logs, $"gartetix-{DateTime.Now:yyyyMMdd}_001.log"), "");

        var reference = await new ProblemReporter(auth, logs, Path.Combine(logs, "work")).SendAsync("It froze", includeLogs: true);

        Assert.StartsWith("CLV-", reference);
        var zip = Directory.GetFiles(Path.Combine(backend.DataFolder, "logs"), "*.zip", SearchOption.AllDirectories).Single();
        using var archive = ZipFile.OpenRead(zip);
        var text = string.Join("\n", archive.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        Assert.Contains("Bearer [redacted]", text);
        Assert.DoesNotContain("ann@example.com", text);
        // The work folder used to build the archive must be empty after sending.
        Assert.Empty(Directory.GetFiles(Path.Combine(logs, "work")));
    }

    static async Task WaitUntil(Func<bool> condition) => await WaitUntil(() => Task.FromResult(condition()));

    static async Task WaitUntil(Func<Task<bool>> condition)
    {
        // Up to 50 checks 100 ms apart, about five seconds, then one last assert so a timeout
        // fails the test.
        for (var i = 0; i < 50 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }
}

public class TokenRefreshTests(ShortLivedTokenStandIn backend) : IClassFixture<ShortLivedTokenStandIn>
{
    [Fact]
    public async Task An_expired_access_token_is_refreshed_once_and_the_call_retried()
    {
        var secrets = new MemorySecretStore();
        var auth = await backend.SignedInAuthAsync(secrets);
        var firstAccess = auth.AccessToken;
        // Waiting two seconds lets the short-lived first access token expire before the API call.
        await Task.Delay(TimeSpan.FromSeconds(2));

        var team = await new UserAPIService(auth).GetCurrentUserTeamAsync();

        Assert.Equal("tm_demo", team.PublicId);
        Assert.NotEqual(firstAccess, auth.AccessToken);
        // The refreshed token must also be written back to the secret store.
        Assert.Equal(auth.AccessToken, secrets.Values[AuthService.AccessTokenKey]);
        Assert.True(auth.IsSignedIn);
    }
}
