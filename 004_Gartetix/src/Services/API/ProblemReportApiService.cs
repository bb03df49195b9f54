/*
 * Sends a problem report to the team's log-upload endpoint as a multipart form and returns a
 * reference string for it. SendAsync checks and trims the input, reads the whole log archive into
 * memory, or uses a short placeholder text when there is no archive, and then passes
 * PostMultipartAsync a factory that builds the form. The server's reference is returned when it
 * provides one; otherwise ReferenceFor derives one from the numeric log id.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Gartetix.Windows.Core.Models.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.API;

public sealed class ProblemReportApiService(AuthService auth) : ApiClient(auth)
{
    /// <summary>
    /// Allows 120 seconds for the upload.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    public const int MaxDescriptionLength = 5000;

    public const string NoLogsText = "Logs not included.\n";

    public async Task<string> SendAsync(
        string teamId,
        string description,
        string? archivePath,
        IReadOnlyDictionary<string, string> details,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(teamId))
        {
            throw new InvalidOperationException("Team information is missing.");
        }

        // Trimming happens before the length cap, so surrounding whitespace never uses up any of
        // the 5000 characters.
        description = description.Trim();
        if (description.Length > MaxDescriptionLength)
        {
            description = description[..MaxDescriptionLength];
        }

        bool includeLogs = archivePath is not null;
        // A missing archive is signalled by a null path; the placeholder text is then sent as a
        // plain-text file named "no-logs.txt".
        byte[] file = includeLogs
            ? await File.ReadAllBytesAsync(archivePath!, cancellationToken)
            : Encoding.UTF8.GetBytes(NoLogsText);
        string platform = auth.Context.Platform.Platform;
        string detailsJson = JsonSerializer.Serialize(details);

        Logger.Info("[REPORT] Sending a problem report (logs: {Included}, {Bytes} bytes)",
            includeLogs, file.Length);
        // The factory builds new content on each call from values captured beforehand, so no file
        // is read inside it. The description part is left out when it is empty after trimming.
        LogUploadResponse? response = await PostMultipartAsync<LogUploadResponse>(
            $"app/team/{teamId}/logs/upload",
            () =>
            {
                MultipartFormDataContent content = new();
                ByteArrayContent fileContent = new(file);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(
                    includeLogs ? "application/zip" : "text/plain");
                content.Add(fileContent, "log_file",
                    includeLogs ? Path.GetFileName(archivePath!) : "no-logs.txt");
                content.Add(new StringContent(platform, Encoding.UTF8), "platform");
                content.Add(new StringContent(includeLogs ? "1" : "0", Encoding.UTF8), "include_logs");
                if (description.Length > 0)
                {
                    content.Add(new StringContent(description, Encoding.UTF8), "description");
                }
                content.Add(new StringContent(detailsJson, Encoding.UTF8, "application/json"),
                    "platform_details");
                return content;
            },
            Timeout,
            cancellationToken);

        // A failed call, a Success other than true, or data not marked valid all throw, using the
        // server's message when it sent one.
        if (response?.Success != true || response.Data?.IsValid != true)
        {
            throw new HttpRequestException(response?.Message ?? "The server did not accept the report.");
        }

        string reference = string.IsNullOrWhiteSpace(response.Data.Reference)
            ? ReferenceFor(response.Data.LogId)
            : response.Data.Reference;
        Logger.Info("[REPORT] Problem report sent: {Reference}", reference);
        return reference;
    }

    /// <summary>
    /// Writes a positive id in base 36 with digits 0-9 then A-Z, padded to at least four
    /// characters. For example, 1295 gives remainders 35 and 35, so "ZZ", which becomes "CLV-00ZZ".
    /// Ids of zero or less skip the conversion: 0 gives "CLV-0" and -5 gives "CLV--5".
    /// </summary>
    public static string ReferenceFor(long logId)
    {
        if (logId <= 0)
        {
            return "CLV-" + logId.ToString(CultureInfo.InvariantCulture);
        }

        StringBuilder digits = new();
        for (long value = logId; value > 0; value /= 36)
        {
            digits.Insert(0, "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(value % 36)]);
        }

        return "CLV-" + digits.ToString().PadLeft(4, '0');
    }
}
