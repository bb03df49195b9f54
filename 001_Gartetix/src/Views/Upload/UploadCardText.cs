using System.Globalization;
using System.Text.RegularExpressions;
using Gartetix.Localization;

namespace Gartetix.Views.Upload;

/// <summary>The card's derived strings and gates: names, clocks, progress and time-left lines,
/// readable server reasons, and the web links the card may open</summary>
public static class UploadCardText
{
    /// <summary>The short month-day and time the card's visible name is built from</summary>
    /// <remarks>Uses the culture's month-day pattern with the full month name cut back to the
    /// abbreviated one.</remarks>
    public static string ShortDate(DateTime local, CultureInfo culture)
    {
        var format = culture.DateTimeFormat;
        // For example, "MMMM dd" becomes "MMM dd", giving "Mar 05"; a pattern without MMMM is left
        // as it is.
        var monthDay = format.MonthDayPattern.Replace("MMMM", "MMM", StringComparison.Ordinal);
        return local.ToString(monthDay, culture) + ", " + local.ToString(format.ShortTimePattern, culture);
    }

    /// <summary>The card's base name from the recording's creation time in local time. An unset
    /// time returns the bare fallback</summary>
    public static string BaseTitle(DateTime createdAtUtc) => createdAtUtc == default
        ? S.A11y_Recording
        : S.Upload_Name(ShortDate(createdAtUtc.ToLocalTime(), Loc.Culture));

    // Every string below is read from the localization layer per call, so a language switch applies.
    public static string Title(DateTime createdAtUtc, int? durationMs) => durationMs is > 0
        ? S.Common_NameAndDetail(BaseTitle(createdAtUtc), Clock(durationMs.Value / 1000))
        : BaseTitle(createdAtUtc);

    /// <summary>M:SS under an hour, H:MM:SS or longer — the card line's clock</summary>
    public static string Clock(int seconds)
    {
        // Negative input shows as 0:00.
        if (seconds < 0) seconds = 0;
        var span = TimeSpan.FromSeconds(seconds);
        return span.TotalHours < 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", span.Minutes, span.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
    }

    /// <summary>The time estimate from measured throughput, in minutes. Null while the 8% floor holds
    /// or in the first five seconds — before that the rate is noise</summary>
    public static int? MinutesLeft(double progress, TimeSpan elapsed)
    {
        if (progress <= 0.08 || elapsed.TotalSeconds <= 5) return null;
        // This extrapolates from the rate so far; for example, 30 s at 25% leaves 30 / 0.25 × 0.75
        // = 90 s, which rounds to 2 minutes.
        var remaining = elapsed.TotalSeconds / progress * (1 - progress);
        // Under a minute is 0; otherwise whole minutes, rounded half away from zero.
        return remaining < 60 ? 0 : (int)Math.Round(remaining / 60, MidpointRounding.AwayFromZero);
    }

    /// <summary>The estimate text: ~N minutes left, or "Less than a minute" under one; null when
    /// there is no estimate</summary>
    public static string? RemainingText(double progress, TimeSpan elapsed) => MinutesLeft(progress, elapsed) switch
    {
        null => null, 0 => S.Upload_Progress_LessThanMinute,
        int m => S.Upload_Progress_MinutesLeft(m, m),
    };

    /// <summary>"37%", or "37%" joined with the detail</summary>
    public static string ProgressLine(double progress, string? detail) =>
        detail == null
            ? Math.Clamp(progress, 0, 1).ToString("P0", Loc.Culture)
            : S.Common_NameAndDetail(Math.Clamp(progress, 0, 1).ToString("P0", Loc.Culture), detail);

    /// <summary>The URL opens only if it is the server's own — exact host, https, no credentials</summary>
    public static Uri? TrustedWebAppUrl(string? url, string webAppUrl)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return null;
        if (!Uri.TryCreate(webAppUrl, UriKind.Absolute, out var server)) return null;
        // Only https is accepted, and user:password@ in the URL is refused even on the right host.
        if (parsed.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(parsed.UserInfo)) return null;
        // IdnHost compares the punycode form of the host, so Unicode lookalike hosts cannot match
        // unless they are the same domain; ports and paths are not checked.
        return string.Equals(parsed.IdnHost, server.IdnHost, StringComparison.OrdinalIgnoreCase) ? parsed : null;
    }

    /// <summary>A short, single-line server message fit to show, or null when it is unusable.</summary>
    public static string? ReadableServerReason(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        // This strips a leading status prefix such as "HTTP 404: " or "503 Service Unavailable: ".
        var text = Regex.Replace(message.Trim(), @"^(HTTP \d{3}|\d{3}( [A-Za-z]+)+): ", string.Empty).Trim();
        var lower = text.ToLowerInvariant();
        // Text shorter than 8 or longer than 200 characters, or text that looks like JSON or
        // markup, is treated as unusable.
        if (text.Length < 8 || text.Length > 200 || text.Contains('{') || text.Contains('<')
            || lower.Contains("exception") || text.Contains("SQL", StringComparison.Ordinal) || lower.StartsWith("http", StringComparison.Ordinal))
            return null; // an exception message or a URL is never shown
        // Straight apostrophes become typographic ones, and a final period is added unless the
        // text already ends with "." or "?".
        return (text.Replace('\'', '’') is var t && !t.EndsWith('.') && !t.EndsWith('?')) ? t + "." : t;
    }

    /// <summary>The watch URL into the team's recordings list, or null without a team. Only the
    /// server's own URL is taken as is; the ids are escaped here</summary>
    public static Uri? WatchUrl(string webAppUrl, string? teamId, string recordingId)
    {
        if (string.IsNullOrEmpty(teamId) || !Uri.TryCreate(webAppUrl, UriKind.Absolute, out var app)) return null;
        // UriBuilder keeps the app's scheme, host and port but replaces any path and query the app
        // URL had.
        return new UriBuilder(app)
        {
            Path = "/team/" + Uri.EscapeDataString(teamId) + "/recordings",
            Query = "watch=" + Uri.EscapeDataString(recordingId),
        }.Uri;
    }
}
