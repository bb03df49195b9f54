using Gartetix.Core.Models.Recording;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// A recording that never produced a video must still leave a trace on the server, which moves
/// the recording to error.
/// Best-effort by design: one failed POST must never block the next recording's start.
/// </summary>
public static class RecordingFailureReporter
{
    /// <summary>The longest message sent; anything beyond is cut off.</summary>
    private const int MaxMessageLength = 2000;

    /// <param name="usesV2">
    /// Whether the recording was made through the v2 API; null falls back to the session's own
    /// <c>UsesV2Recording</c>. The report always goes through v2.
    /// </param>
    public static void Report(AuthService authService, RecordingSession session, Exception error, string phase,
        bool? usesV2 = null)
    {
        // Preparation errors are caught as well, so reporting never throws into the caller.
        try
        {
            var teamId = session.TeamId;
            var recordingId = session.RecordingId;
            // Both ids address the report on the server; without either, nothing is sent.
            if (string.IsNullOrWhiteSpace(teamId) || string.IsNullOrWhiteSpace(recordingId))
            {
                Logger.Warning("[FAILURE_REPORT] Missing team or recording id; not reporting");
                return;
            }

            // The type name comes first, as in "InvalidOperationException: …", and redaction
            // happens before the cut. The 2000-character limit therefore covers the whole string.
            var message = error.GetType().Name + ": " + Logger.RedactSensitiveText(error.Message);
            if (message.Length > MaxMessageLength) message = message[..MaxMessageLength];
            var useV2 = usesV2 ?? session.UsesV2Recording;
            // The caller returns before the POST is made; a failed report is only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    var api = new RecordingApiService(authService);
                    // Only the v2 route exists in this build, so a v1 recording is reported through it too.
                    if (!useV2) { Logger.Warning("[FAILURE_REPORT] v1 recordings don't exist on Linux; reporting through v2"); }
                    await api.ReportRecordingFailureV2Async(teamId, recordingId,
                        message, phase);
                }
                catch (Exception e)
                {
                    Logger.Warning("[FAILURE_REPORT] Report failed (non-critical): " + e.Message);
                }
            });
        }
        catch (Exception e)
        {
            Logger.Warning("[FAILURE_REPORT] Could not prepare failure report: " + e.Message);
        }
    }
}
