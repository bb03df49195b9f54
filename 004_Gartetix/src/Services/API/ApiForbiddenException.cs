/*
 * Turns a 403 response into a typed exception that carries the server's error code and reason, and
 * finds such an exception again inside a chain of wrapping exceptions. FromResponse reads the
 * response body once and builds the exception. Find is for errors caught later, after tasks or
 * other exceptions may have wrapped it.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Gartetix.Localization;

namespace Gartetix.Services.API;

public sealed class ApiForbiddenException : HttpRequestException
{
    public const string NoRecordableWorkspaceCode = "no_recordable_workspace";
    public const string InsufficientTeamRoleReason = "insufficient_team_role";

    public ApiForbiddenException(string message, string? errorCode = null, string? reason = null)
        : base(message, null, HttpStatusCode.Forbidden)
    {
        ErrorCode = errorCode;
        Reason = reason;
    }

    public string? ErrorCode { get; }
    public string? Reason { get; }

    /// <summary>
    /// Expects a body such as
    /// {"error":"no_recordable_workspace","data":{"reason":"insufficient_team_role"}}, from which
    /// ErrorCode and Reason come. A root that is not an object, a missing field, or a value that is
    /// not a string leaves that part null.
    /// </summary>
    public static ApiForbiddenException FromResponse(string message, string content)
    {
        string? code = null;
        string? reason = null;
        if (!string.IsNullOrWhiteSpace(content))
        {
            // Malformed JSON is caught and ignored, so a bad body still produces an exception,
            // just with a null code and a null reason.
            try
            {
                using JsonDocument document = JsonDocument.Parse(content);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (document.RootElement.TryGetProperty("error", out JsonElement codeElement)
                        && codeElement.ValueKind == JsonValueKind.String)
                    {
                        code = codeElement.GetString();
                    }

                    if (document.RootElement.TryGetProperty("data", out JsonElement data)
                        && data.ValueKind == JsonValueKind.Object
                        && data.TryGetProperty("reason", out JsonElement reasonElement)
                        && reasonElement.ValueKind == JsonValueKind.String)
                    {
                        reason = reasonElement.GetString();
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        // A blank message, or one that starts like raw JSON, is replaced by the localized fallback
        // text, so a response body passed through as the message is not displayed.
        string displayMessage = string.IsNullOrWhiteSpace(message) || LooksLikeJson(message)
            ? S.Launcher_Banner_WorkspaceBlockedFallback
            : message;
        return new ApiForbiddenException(displayMessage, code, reason);
    }

    public static ApiForbiddenException? Find(Exception? error)
    {
        Exception? current = error;
        // The walk stops after 8 links and returns null, even if a match is wrapped more deeply
        // than that.
        for (int depth = 0; current != null && depth < 8; depth++)
        {
            if (current is ApiForbiddenException forbidden)
            {
                return forbidden;
            }

            // Only an AggregateException with exactly one inner exception is unwrapped through
            // InnerExceptions; with several, the walk follows InnerException instead.
            if (current is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
            {
                current = aggregate.InnerExceptions[0];
            }
            else
            {
                current = current.InnerException;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the first non-whitespace character is checked, so a message like "[x] failed" also
    /// counts as JSON and is replaced.
    /// </summary>
    private static bool LooksLikeJson(string text)
    {
        string trimmed = text.TrimStart();
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }
}
