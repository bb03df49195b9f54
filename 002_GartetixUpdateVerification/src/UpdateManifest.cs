using System.Linq;
using System.Text.RegularExpressions;

namespace Gartetix.UpdateVerification;

/// <summary>
/// What the channel file promises about the installer: version, length, SHA-256, EC-DSA over all three.
/// </summary>
/// <param name="Version">The product version of the installer.</param>
/// <param name="Sha256">Lowercase hex, 64 digits.</param>
/// <param name="Signature">Base64 EC-DSA P-256, IEEE P1363 r||s, 88 characters.</param>
public sealed record UpdateManifest(string? Version, string? Sha256, long Length, string? Signature)
{
    /// <summary>
    /// One to five digits per part keeps every component within int range, so CompareVersions'
    /// int.Parse cannot overflow.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^\d{1,5}(\.\d{1,5}){1,3}$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads a release tag — v2026.1.1 — as the version the manifest carries: plain numeric dots,
    /// no prefix.
    /// </summary>
    /// <remarks>
    /// A pre-release or build-metadata tag is refused rather than compared on a guessed prefix.
    /// </remarks>
    public static string? NormalizeVersion(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return null;

        var v = tag.Trim();
        // Only a single leading "v" or "V" is dropped; "vv1.0" still fails the pattern.
        if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            v = v[1..];

        return VersionPattern.IsMatch(v) ? v : null;
    }

    /// <summary>
    /// The leading numeric version of the product version the OS reports for an installer.
    /// </summary>
    public static string? LeadingVersion(string? productVersion)
    {
        if (string.IsNullOrWhiteSpace(productVersion))
            return null;

        // The lookahead refuses "1.2.3.4.5" and "1.2.3." instead of returning a prefix, while
        // "1.2.3 beta" gives "1.2.3".
        var m = Regex.Match(productVersion.Trim(), @"^v?(\d{1,5}(\.\d{1,5}){1,3})(?![\d.])",
            RegexOptions.CultureInvariant);
        return m.Success ? m.Groups[1].Value : null;
    }

    public static bool IsValidSha256(string? sha256) => sha256 is not null && Sha256Pattern.IsMatch(sha256);

    /// <summary>
    /// The text the signature covers, signed as UTF-8.
    /// </summary>
    public static string Message(string? version, string? sha256, long length)
        => $"gartetix-windows-update:v1\n{version}\n{sha256}\n{length}";

    /// <summary>
    /// Compares dotted versions component by component as numbers; a missing component counts as zero.
    /// </summary>
    /// <remarks>
    /// Comparing them as strings would be wrong: "2026.10.0" sorts before "2026.9.9".
    /// </remarks>
    public static int CompareVersions(string a, string b)
    {
        // Only pass strings NormalizeVersion or LeadingVersion accepted; anything else throws on
        // int.Parse.
        var x = a.Split('.').Select(int.Parse).ToArray();
        var y = b.Split('.').Select(int.Parse).ToArray();
        // A missing component counts as zero, so "1.2" and "1.2.0" compare equal.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var xi = i < x.Length ? x[i] : 0;
            var yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi.CompareTo(yi);
        }
        return 0;
    }
}
