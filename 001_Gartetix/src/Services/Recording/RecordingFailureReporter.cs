/*
 * Sends a redacted, length-capped failure report for a recording session to the server without
 * making the caller wait for it. Report checks both ids, builds the message, picks the V2 or older
 * endpoint, then starts the upload on a background task. Failures while preparing or sending are
 * logged as warnings instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

public static class RecordingFailureReporter
{
    private const int MaxMessageLength = 2000;

    public static void Report(
        AuthService authService,
        RecordingSession session,
        Exception error,
        string phase,
        bool? usesV2 = null)
    {
        try
        {
            var teamId = session.TeamId;
            var recordingId = session.RecordingId;
            if (string.IsNullOrWhiteSpace(teamId) || string.IsNullOrWhiteSpace(recordingId))
            {
                Logger.Warning("[FAILURE_REPORT] Missing team or recording id; not reporting");
                return;
            }

            // Only the exception type name and the redacted message are sent; the 2000-character
            // cap applies to this combined text, so a long message loses its tail.
            var safeMessage = $"{error.GetType().Name}: {Logger.RedactSensitiveText(error.Message)}";
            if (safeMessage.Length > MaxMessageLength)
            {
                safeMessage = safeMessage.Substring(0, MaxMessageLength);
            }

            // An explicit usesV2 argument wins over the session's own flag.
            var useV2 = usesV2 ?? session.UsesV2Recording;

            // The task is discarded, so Report returns before the request finishes.
            _ = Task.Run(async () =>
            {
                try
                {
                    var apiService = new RecordingApiService(authService);
                    if (useV2)
                    {
                        await apiService.ReportRecordingFailureV2Async(teamId, recordingId, safeMessage, phase, null);
                    }
                    else
                    {
                        await apiService.ReportRecordingFailureAsync(teamId, recordingId, safeMessage, phase, null);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning("[FAILURE_REPORT] Report failed (non-critical): " + ex.Message);
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Warning("[FAILURE_REPORT] Could not prepare failure report: " + ex.Message);
        }
    }
}
