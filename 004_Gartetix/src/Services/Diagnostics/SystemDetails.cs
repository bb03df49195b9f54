using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Gartetix.Services.Diagnostics;

/// <summary>
/// Adds environment details to error reports (e.g. auto-reported crashes) so they can
/// be triaged without asking the user. Linux-first; our support scope.
/// </summary>
/// <remarks>
/// Privacy: everything here is about the system, never about the user. Usernames,
/// hostnames, IP addresses and paths are deliberately not collected, and cannot end
/// up here by accident because nothing passes them in.
/// </remarks>
public static class SystemDetails
{
    /// <summary>Longest accepted value, keys excluded. Bounded so a hostile client can't bloat a row.</summary>
    public const int MaxValueLength = 64;

    /// <summary>Files checked for distro information, in order; the first one found is used.</summary>
    public static readonly string[] OsReleaseFiles = { "/etc/os-release", "/usr/lib/os-release" };

    /// <summary>The details of the machine we're running on. The keys are the contract.</summary>
    public static IReadOnlyDictionary<string, string> Current(Gartetix.Core.Platform.IPlatformInfo platform, string languageTag)
    {
        // Every read of the machine happens here; an unreadable file or unset variable reaches
        // Collect as null and ends up as "unknown" or a fallback, so building a report never
        // throws for a missing file.
        // On Windows there is no os-release: the same keys are filled from the OS version.
        return Collect(
            platform,
            languageTag,
            Environment.GetEnvironmentVariable,
            OperatingSystem.IsWindows()
                ? $"NAME=Windows\nID=windows\nVERSION_ID={Environment.OSVersion.Version}\nPRETTY_NAME={RuntimeInformation.OSDescription}"
                : ReadOsRelease(),
            OperatingSystem.IsWindows() ? Environment.OSVersion.Version.ToString() : KernelRelease(),
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Pure collection from the raw inputs, so it can be tested without touching the machine
    /// the tests run on.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Collect(
        Gartetix.Core.Platform.IPlatformInfo platform,
        string languageTag,
        Func<string, string?> environment,
        string? osRelease,
        string? kernel,
        string architecture)
    {
        // A null os-release parses as empty text, so every lookup misses and each key takes its
        // fallback.
        var release = ParseOsRelease(osRelease ?? string.Empty);
        // An assignment that is present but empty, such as "NAME=", counts as absent, so it falls
        // back like a missing one.
        string? Get(string key) => release.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

        var distroName = Get("NAME") ?? "Linux";
        var details = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["app_version"] = platform.AppVersion,
            ["build_number"] = platform.BuildNumber.ToString(CultureInfo.InvariantCulture),

            // PRETTY_NAME is what the distro itself says, e.g. "Ubuntu 24.04.1 LTS".
            ["os_version"] = Get("PRETTY_NAME")
                ?? (Get("VERSION_ID") is { } version ? $"{distroName} {version}" : distroName),

            ["distro"] = Get("ID") ?? "unknown",                   // "ubuntu"
            ["distro_version"] = Get("VERSION_ID") ?? "unknown",   // "24.04"

            ["desktop"] = NonEmpty(environment("XDG_CURRENT_DESKTOP")) ?? "unknown",
            ["session_type"] = NonEmpty(environment("XDG_SESSION_TYPE")) ?? "unknown",

            ["kernel"] = NonEmpty(kernel) ?? "unknown",
            ["architecture"] = architecture,

            // AppImage sets $APPIMAGE, so a crash that only happens there is visible.
            ["package"] = NonEmpty(environment("APPIMAGE")) is not null ? "appimage" : "other",

            ["language"] = languageTag,
        };

        // Every value passes through Clean, including app_version and language, which come from
        // the caller rather than the machine.
        return details.ToDictionary(
            pair => pair.Key,                 // keys use the ordinal comparer too
            pair => Clean(pair.Value),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Reads the distro file and returns its assignments. Takes the text rather
    /// than a path so the parsing can be tested.
    /// </summary>
    public static Dictionary<string, string> ParseOsRelease(string text)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);

        // Only '\n' splits lines; a '\r' left by CRLF endings is removed by the Trim below.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;

            var equals = line.IndexOf('=');
            // Skips lines with no '=' (-1) and lines starting with '=' (0), which would give an
            // empty key.
            if (equals <= 0) continue; // no key

            // Splits on the first '=', so "A=b=c" stores "b=c" under "A".
            var value = line[(equals + 1)..].Trim();
            // Quotes are stripped only when both ends carry the same quote; a lone `"` of length 1
            // is kept as-is.
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
                value = value[1..^1];

            // Only an escaped quote and an escaped backslash are unescaped, so an ordinary
            // single backslash -- legal in `VAR="a\q"` -- survives intact.
            value = value.Replace("\\\"", "\"", StringComparison.Ordinal)
                .Replace("\\\\", "\\", StringComparison.Ordinal);

            // A repeated key overwrites, so the last assignment in the file wins. Only the line is
            // trimmed, so "NAME =x" stores the key "NAME " with its trailing space.
            map[line[..equals]] = value;
        }

        return map;
    }

    /// <summary>
    /// Linux AND WSL2 both answer here; the file can disappear or become unreadable,
    /// which is reported as unknown rather than failing the report.
    /// </summary>
    public static string? KernelRelease(string path = "/proc/sys/kernel/osrelease")
    {
        // The file can vanish between Exists and the read; the catch turns that into null too.
        // Trim drops the trailing newline.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? ReadOsRelease()
    {
        foreach (var file in OsReleaseFiles)
        {
            try
            {
                // A file that exists but can't be read falls through to the next candidate instead
                // of ending the search.
                if (File.Exists(file)) return File.ReadAllText(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    private static string? NonEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Strips characters that would let a value mislead us (a newline would fake an
    /// extra line in a log) and enforces the length cap. Counts UTF-8 bytes rather
    /// than characters, so multi-byte input can't sneak past as fewer than it looks.
    /// </summary>
    static internal string Clean(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
            if (!char.IsControl(character)) builder.Append(character);

        // Control characters are removed before trimming, so whitespace they were hiding behind is
        // trimmed as well.
        var text = builder.ToString().Trim();
        // The cap is in bytes: 64 ASCII characters pass; 33 two-byte characters (66 bytes) are cut
        // to 32 (64 bytes).
        if (Encoding.UTF8.GetByteCount(text) <= MaxValueLength) return text;

        // StringInfo, not char: a cut that lands between a surrogate pair or inside a
        // combining sequence would end the report with a replacement character and
        // say nothing about what happened, which is exactly what this guards against.
        var capped = new StringBuilder();
        var pos = StringInfo.GetTextElementEnumerator(text);
        while (pos.MoveNext())
        {
            var glyph = pos.GetTextElement();
            // Stops at the first text element that would overflow, so a shorter element later on
            // is never appended after a gap.
            if (Encoding.UTF8.GetByteCount(capped + glyph) > MaxValueLength) break;
            capped.Append(glyph);
        }
        return capped.ToString();
    }
}
