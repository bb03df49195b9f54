using System.Globalization;
using System.Text.RegularExpressions;
using Gartetix.Core.Localization;

namespace Gartetix.Views.Upload;

/// <summary>
/// Card text and browser URL rules for the upload card. Pure: no UI, time, or IO; the
/// caller passes "elapsed" so this stays testable without a clock.
/// </summary>
public static class UploadCardText
{
	/// <summary>Short month/day plus short time ("Jan 9, 14:32" in en).</summary>
	public static string ShortDate(DateTime local, CultureInfo culture)
	{
		DateTimeFormatInfo f = culture.DateTimeFormat;
		var monthDay = f.MonthDayPattern.Replace("MMMM", "MMM", StringComparison.Ordinal);

		return local.ToString(monthDay, culture) + ", " + local.ToString(f.ShortTimePattern, culture);
	}

	public static string BaseTitle(DateTime createdAtUtc)
		=> createdAtUtc == default ? S.A11y_Recording
			: S.Upload_Name(ShortDate(createdAtUtc.ToLocalTime(), Loc.Culture));

	/// <summary>Title with the recording's duration appended when known ("date, 00:53").</summary>
	public static string Title(DateTime createdAtUtc, int? durationMs)
	{
		var baseTitle = BaseTitle(createdAtUtc);

		return durationMs is > 0
			? S.Common_NameAndDetail(baseTitle, Clock(durationMs.Value / 1000))
			: baseTitle;
	}

	public static string Clock(int seconds)
	{
		if (seconds < 0)
			seconds = 0;

		var t = TimeSpan.FromSeconds(seconds);

		return t.TotalHours >= 1
			? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
			: string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", t.Minutes, t.Seconds);
	}

	/// <summary>
	/// Minutes left, extrapolated from progress and elapsed wall-clock time. null = no
	/// estimate yet (too little progress or time), 0 = less than a minute.
	/// </summary>
	public static int? MinutesLeft(double progress, TimeSpan elapsed)
	{
		if (progress <= 0.08 || elapsed.TotalSeconds <= 5)
			return null;
		var remainingSeconds = elapsed.TotalSeconds / progress * (1 - progress);

		return remainingSeconds < 60 ? 0 : (int)Math.Round(remainingSeconds / 60, MidpointRounding.AwayFromZero);
	}
	public static string? RemainingText(double progress, TimeSpan elapsed)
	{
		var minutes = MinutesLeft(progress, elapsed);

		// Say "less than a minute" rather than "about 0 minutes".
		return minutes is null
			? null
			: minutes == 0 ? S.Upload_Progress_LessThanMinute : S.Upload_Progress_MinutesLeft(minutes.Value, minutes.Value);
	}

	/// <summary>Percentage, optionally followed by a detail ("84%, 12 minutes left").</summary>
	public static string ProgressLine(double progress, string? detail)
	{
		var pct = Math.Clamp(progress, 0d, 1d).ToString("P0", Loc.Culture);

		return detail is null ? pct : S.Common_NameAndDetail(pct, detail);
	}

	/// <summary>
	/// Returns the URL only when it is absolute HTTPS, carries no user info and is on the
	/// web app's host; otherwise null.
	/// </summary>
	public static Uri? TrustedWebAppUrl(string? url, string webAppUrl)
	{
		if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? opened))
			return null;
		if (!Uri.TryCreate(webAppUrl, UriKind.Absolute, out Uri? app))
			return null;

		if (opened.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(opened.UserInfo))
			return null;

		return string.Equals(opened.IdnHost, app.IdnHost, StringComparison.OrdinalIgnoreCase) ? opened : null;
	}

	/// <summary>
	/// The server's one human sentence, readable: a leading HTTP status prefix is stripped and
	/// ASCII apostrophes become typographic ones.
	///
	/// <para>
	/// Unreadable bodies (empty, very short or very long, JSON/HTML, exceptions, "SQL", or
	/// text starting with a URL) come back null so recovery copy stays readable.
	/// </para>
	/// <para>
	/// Not localized on purpose: the sentence is data the server sends and is shown verbatim.
	/// </para>
	/// </summary>
	public static string? ReadableServerReason(string? message)
	{
		if (string.IsNullOrWhiteSpace(message))
			return null;

		var s = Regex.Replace(message.Trim(), @"^(HTTP \d{3}|\d{3}( [A-Za-z]+)+): ", string.Empty).Trim();
		var lower = s.ToLowerInvariant();

		if (s.Length is < 8 or > 200 || s.Contains('{') || s.Contains('<')
			|| lower.Contains("exception") || s.Contains("SQL", StringComparison.Ordinal) || lower.StartsWith("http", StringComparison.Ordinal))
			return null;

		s = s.Replace('\'', '’');
		return !s.EndsWith('.') && !s.EndsWith('?') ? s + "." : s;
	}

	/// <summary>The web recording page for this recording, or null without a team or a valid web URL.</summary>
	public static Uri? WatchUrl(string webAppUrl, string? teamId, string recordingId)
	{
		if (string.IsNullOrEmpty(teamId) || !Uri.TryCreate(webAppUrl, UriKind.Absolute, out Uri? app))
		{
			return null;
		}

		return new UriBuilder(app)
		{
			Path = "/team/" + Uri.EscapeDataString(teamId) + "/recordings",
			Query = "watch=" + Uri.EscapeDataString(recordingId),
		}.Uri;
	}
}
