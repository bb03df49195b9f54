using System;
using System.Collections.Generic;

namespace Gartetix.Services.Workspace;

/// <summary>
///   Workspace context carried in the query of a recording link. Every field is optional.
/// </summary>
public sealed record RecordingHandOff(
    string? TeamId,
    string? ProjectId,
    string? UserId,
    DateTime ReceivedAtUtc)
{
    /// <summary>True when the link arrived without any workspace context.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(TeamId)
                           && string.IsNullOrEmpty(ProjectId)
                           && string.IsNullOrEmpty(UserId);
}

/// <summary>Parses the query string of a recording link.</summary>
public static class RecordingHandOffParser
{
    /// <summary>
    ///   Parses the query of a link. Missing or blank values come back as null and padded values
    ///   are trimmed; unrecognized parameters are ignored. Returns null when the link carries no
    ///   workspace context.
    /// </summary>
    public static RecordingHandOff? Parse(string? query, DateTime receivedAtUtc)
    {
        var parameters = ParseQuery(query);
        var handOff = new RecordingHandOff(
            Value(parameters, "team_id"),
            Value(parameters, "project_id"),
            Value(parameters, "user_id"),
            receivedAtUtc);
        // A link with no team, project or user yields null rather than an empty hand-off.
        return handOff.IsEmpty ? null : handOff;
    }

    /// <summary>
    ///   True when the link names a user other than the signed-in one.
    /// </summary>
    public static bool IsDifferentAccount(string? linkUserId, string? signedInUserId)
    {
        // If either id is missing, the accounts are treated as the same, so no mismatch is
        // reported without both ids.
        if (string.IsNullOrWhiteSpace(linkUserId) || string.IsNullOrWhiteSpace(signedInUserId))
            return false;
        return !string.Equals(linkUserId.Trim(), signedInUserId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string? Value(IReadOnlyDictionary<string, string> parameters, string key)
    {
        return parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
    }

    private static Dictionary<string, string> ParseQuery(string? query)
    {
        // Keys are case-sensitive, so "Team_Id" does not match "team_id".
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(query))
            return parameters;

        // A leading '?' is tolerated, and empty segments such as "a=1&&b=2" are skipped.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is limited to two parts, so "k=a=b" keeps "a=b" as the value. A pair with
            // no '=' is dropped.
            var split = pair.Split('=', 2);
            if (split.Length != 2)
                continue;
            try
            {
                // '+' becomes a space before unescaping, so "%2B" still decodes to a literal plus.
                var key = Uri.UnescapeDataString(split[0].Replace('+', ' '));
                var value = Uri.UnescapeDataString(split[1].Replace('+', ' '));
                // If a key repeats, the last value wins.
                parameters[key] = value;
            }
            catch (UriFormatException)
            {
                // A malformed pair is ignored rather than failing the whole recording link.
            }
        }

        return parameters;
    }
}
