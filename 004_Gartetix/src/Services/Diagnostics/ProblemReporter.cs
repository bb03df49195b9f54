/*
 * Sends a problem report: it resolves the current user's team, collects system details, optionally
 * builds a redacted log zip in workFolder through ProblemReportBundle, and uploads the
 * description, zip and details together. The zip exists only for the send and is deleted in the
 * finally block whether the upload succeeds or throws.
 */
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.Diagnostics;

public sealed class ProblemReporter(AuthService auth, string logsFolder, string workFolder, Func<IReadOnlyDictionary<string, string>>? details = null) : IProblemReporter
{
    /// <summary>
    /// The default is a delegate, so the details reflect auth's context at each send rather than at
    /// construction.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, string>> _details =
        details ?? (() => SystemDetails.Current(auth.Context.Platform, auth.Context.LanguageTag));

    public async Task<string> SendAsync(string description, bool includeLogs, CancellationToken cancellationToken = default)
    {
        var team = await new UserAPIService(auth).GetCurrentUserTeamAsync().ConfigureAwait(false);
        var info = _details();
        string? archive = null;
        try
        {
            if (includeLogs)
                archive = await ProblemReportBundle
                    .CreateAsync(logsFolder, info, workFolder, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            return await new ProblemReportApiService(auth)
                .SendAsync(team.PublicId, description, archive, info, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            if (archive is not null)
                try { File.Delete(archive); }
                catch (IOException e) { Logger.Warning("[REPORT] Couldn't delete the report's zip: {Message}", e.Message); }
        }
    }
}
