using Gartetix.Utilities;

namespace Gartetix.Core.Platform;

/// <summary>
/// The backend the app talks to: its web app (sign-in pages, recordings) and the API under it.
/// </summary>
/// <param name="WebAppUrl">The web app's origin, no trailing slash.</param>
/// <param name="ApiEnvironment">The name the recording API is told ("production" or "custom").</param>
public sealed record ServerEnvironment(string WebAppUrl, string ApiEnvironment)
{
    public static ServerEnvironment Production { get; } = new("https://app.gartetix.example", "production");

    /// <summary>The API lives under the web app's own origin.</summary>
    public string ApiBaseUrl => WebAppUrl + "/api/v1/";

    /// <summary>
    /// From the settings: <c>EnvironmentType</c> "custom" with a <c>CustomDomain</c> points the app at
    /// another server (a self-hosted or test one); anything else is production.
    /// </summary>
    public static ServerEnvironment Current =>
        string.Equals(Configuration.EnvironmentType, "custom", StringComparison.OrdinalIgnoreCase)
        && Custom(Configuration.CustomDomain) is { } custom ? custom : Production;

    /// <summary>
    /// A bare host gets https, except a loopback host, which is a server on this machine and gets http.
    /// </summary>
    public static ServerEnvironment? Custom(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return null;
        var text = domain.Trim().TrimEnd('/');
        if (!text.Contains("://"))
        {
            var host = text.Split('/', ':')[0];
            var loopback = host is "localhost" || System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip);
            text = (loopback ? "http://" : "https://") + text;
        }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? new ServerEnvironment(uri.GetLeftPart(UriPartial.Authority), "custom")
            : null;
    }
}
