/*
 * Drives UpdateService against an in-memory HTTP handler instead of the network. The tests check
 * three things: what a feed check offers, what a refused download leaves behind, and how a feed's
 * minimum version decides whether an update is required. Each test builds a fresh service through
 * Service, which wires a Feed into an HttpClient with the running version fixed. The assertions
 * also read static state that lives outside the service, namely Configuration and UpdateDirectory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Gartetix.Core.Enums;
using Gartetix.Core.Platform;
using Gartetix.Services.Updates;
using Gartetix.UpdateVerification;
using Gartetix.Utilities;

namespace Gartetix.Tests.Updates;

/// The updater reads the server's feed, offers only a newer release, and keeps no download the verifier refuses.
public sealed class UpdateServiceTests
{
    /// <summary>
    /// Every feed version in the theories is compared with this value: 2.0.0 is newer, 1.5.0 is
    /// equal and 1.4.9 is older.
    /// </summary>
    const string Running = "1.5.0";
    static readonly byte[] Package = "Backend stand-in package; unsigned.\n"u8.ToArray();

    /// Answers as the backend stand-in does: the feed at /updates/windows/latest.json of the configured
    /// server, the package beside it, and no signature it could make with the program's key.
    sealed class Feed(string version, string? sha256 = null, string? minimum = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var origin = request.RequestUri!.GetLeftPart(UriPartial.Authority);
            var file = $"Gartetix-Setup-{version}.exe";
            // A request to any scheme, host or port other than the current server's web app URL
            // gets a null path and falls through to 404, so a service that asks elsewhere finds
            // nothing.
            var path = origin == ServerEnvironment.Current.WebAppUrl ? request.RequestUri.AbsolutePath : null;
            // The sha256 field defaults to the hash of Package, and package_length is always
            // Package's length, so only an explicit sha256 argument makes the advertised hash
            // disagree with the bytes served.
            return Task.FromResult(path switch
            {
                "/updates/windows/latest.json" => new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new
                    {
                        tag_name = "v" + version,
                        package_url = $"{origin}/updates/windows/{file}",
                        build_number = 100,
                        release_date = DateTime.UtcNow,
                        sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Package)),
                        package_length = Package.LongLength,
                        signature = "",
                        minimum_version = minimum,
                    })
                },
                _ when path == "/updates/windows/" + file => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            });
        }
    }

    static UpdateService Service(Feed feed) => new(new HttpClient(feed), Running);

    [Theory]
    [InlineData("2.0.0", true)]
    [InlineData("1.5.0", false)]
    [InlineData("1.4.9", false)]
    public async Task A_newer_release_is_offered_and_an_older_or_same_one_is_not(string feedVersion, bool offered)
    {
        var before = DateTime.UtcNow;
        var service = Service(new Feed(feedVersion));

        var latest = await service.CheckForUpdatesAsync(manual: true);

        // Version is checked in every case, so the feed's release comes back even when it is not
        // newer; only CurrentState and CurrentUpdateInfo show whether it was offered.
        Assert.Equal(feedVersion, latest?.Version);
        Assert.Equal(offered ? UpdateState.UpdateAvailable : UpdateState.UpToDate, service.CurrentState);
        Assert.Equal(offered, service.CurrentUpdateInfo is not null);
        // Compared with >= rather than equality, so a check stamped in the same clock tick as
        // before still passes.
        Assert.True(Configuration.LastUpdateCheckDate >= before);
    }

    [Theory]
    [InlineData(true, "SHA-256")]
    [InlineData(false, "signature")]
    public async Task A_download_whose_hash_or_signature_does_not_match_is_refused_and_deleted(bool wrongHash, string reason)
    {
        // With wrongHash the feed advertises the hash of other bytes. Otherwise the hash matches
        // the served package, so the refusal must come from signature verification, and the reason
        // text shows which check failed.
        var sha = wrongHash ? Convert.ToHexStringLower(SHA256.HashData("another file"u8)) : null;
        var service = Service(new Feed("2.0.0", sha));
        var latest = await service.CheckForUpdatesAsync(manual: false);

        await service.DownloadUpdateAsync(latest!);

        Assert.Equal(UpdateState.Failed, service.CurrentState);
        Assert.Contains(reason, service.LastError);
        Assert.Null(service.ReadyVersion);
        // False here shows that nothing was left staged for the updater to install.
        Assert.False(service.StartUpdater(new UpdateInstallOptions(Relaunch: false, Silent: true)));
        // After a refusal no file may remain anywhere under the update directory, subfolders
        // included.
        Assert.Empty(Directory.GetFiles(UpdateDirectory.Root, "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("2.0.0", true)]
    [InlineData("1.5.0", false)]
    [InlineData(null, false)]
    public async Task A_feed_whose_minimum_is_above_the_running_version_blocks_recording(string? minimum, bool blocked)
    {
        // The feed offers nothing newer, so only its minimum can block.
        var latest = await Service(new Feed(Running, minimum: minimum)).CheckForUpdatesAsync(manual: false);

        // With Running at 1.5.0, a minimum of 2.0.0 is above it and required, an equal minimum is
        // not, and a feed without a minimum never is.
        Assert.Equal(blocked, UpdateRequirement.IsRequired(Running, latest));
    }
}
