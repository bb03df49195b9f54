using System.Diagnostics;
using System.Web;
using Gartetix.Core.Platform;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;

namespace Gartetix.Tests;

/// The backend stand-in (stubs/backend) run on a free loopback port for the tests of a class, with
/// its own data folder. Start it through <see cref="IClassFixture{T}"/>.
public class BackendStandIn : IDisposable
{
    private readonly Process _process;

    public string Url { get; }
    public string DataFolder { get; } = Path.Combine(TestEnvironment.DataHome, "backend-" + Guid.NewGuid().ToString("N"));

    public BackendStandIn() : this("--access-ttl", "3600") { }

    protected BackendStandIn(params string[] settings)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Gartetix.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        var configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var dll = Path.Combine(root, "stubs", "backend", "bin", configuration, "net10.0", "Gartetix.Stubs.Backend.dll");

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { dll, "--urls", "http://127.0.0.1:0", "--data", DataFolder }.Concat(settings)) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        const string listening = "Now listening on: ";
        for (var line = _process.StandardOutput.ReadLine(); ; line = _process.StandardOutput.ReadLine())
        {
            if (line is null) throw new InvalidOperationException("The backend stand-in did not start");
            var at = line.IndexOf(listening, StringComparison.Ordinal);
            if (at >= 0) { Url = line[(at + listening.Length)..].Trim(); break; }
        }
        // Keep reading so the stand-in never blocks on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();
    }

    /// An AuthService of the program pointed at the stand-in, as AuthService.Instance is at the configured server.
    public AuthService NewAuth(MemorySecretStore? secrets = null) =>
        new(new ApiContext(ServerEnvironment.Custom(Url)!, new WindowsPlatformInfo(), "en"), secrets ?? new MemorySecretStore(), new NoBrowser());

    /// Signs in the way the browser page does: the page's redirect carries the tokens back.
    public async Task<System.Collections.Specialized.NameValueCollection> SignInPageAsync(string state)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var reply = await http.GetAsync($"{Url}/auth/desktop-login?device_name=test&platform=windows&state={Uri.EscapeDataString(state)}");
        return HttpUtility.ParseQueryString(reply.Headers.Location!.Query);
    }

    public async Task<AuthService> SignedInAuthAsync(MemorySecretStore? secrets = null)
    {
        var auth = NewAuth(secrets);
        var callback = await SignInPageAsync("s");
        await auth.SignInAsync(callback["token"]!, callback["user_id"]!, callback["refresh_token"], callback["email"]);
        return auth;
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// A stand-in whose access tokens expire after a second, so the program's refresh path runs for real.
public sealed class ShortLivedTokenStandIn() : BackendStandIn("--access-ttl", "1") { }

/// The secret store of a test: what the program keeps, in memory.
public sealed class MemorySecretStore : ISecretStore
{
    public Dictionary<string, string> Values { get; } = new();
    public bool IsAvailable => true;
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task SetAsync(string key, string value) { lock (Values) Values[key] = value; return Task.CompletedTask; }
    public Task DeleteAsync(string key) { lock (Values) Values.Remove(key); return Task.CompletedTask; }
}

/// No browser in a test: the sign-in page is asked for directly.
public sealed class NoBrowser : IUrlLauncher
{
    public List<Uri> Opened { get; } = new();
    public Task<bool> OpenAsync(Uri uri) { Opened.Add(uri); return Task.FromResult(true); }
}
