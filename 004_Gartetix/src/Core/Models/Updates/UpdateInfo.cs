/*
 * Describes an available update as read from JSON, with snake_case property names mapped by
 * attributes, and answers version questions about it. ToManifest builds a verification manifest
 * only when the version, hash and package length all pass checks, and returns null otherwise.
 * Version comparison goes through CompareVersions, which uses ParseVersion to turn dotted strings
 * into integer arrays. It then compares them element by element, padding the shorter array with
 * zeros.
 */
using System;
using System.Text.Json.Serialization;

namespace Gartetix.Core.Models.Updates
{
    public class UpdateInfo
    {
        [JsonPropertyName("tag_name")]
        public string TagName { get; set; } = string.Empty;

        [JsonPropertyName("package_url")]
        public string PackageUrl { get; set; } = string.Empty;

        [JsonPropertyName("build_number")]
        [JsonConverter(typeof(BuildNumberConverter))]
        public int BuildNumber { get; set; } = 0;

        [JsonPropertyName("release_date")]
        public DateTime ReleaseDate { get; set; } = DateTime.MinValue;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = null;

        [JsonPropertyName("package_length")]
        public long? PackageLength { get; set; } = null;

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = null;

        [JsonPropertyName("minimum_version")]
        public string MinimumVersion { get; set; } = null;

        /// <summary>
        /// Excluded from serialization because it is computed from TagName on every read.
        /// </summary>
        [JsonIgnore]
        public string SafeVersion => UpdateVerification.UpdateManifest.NormalizeVersion(TagName);

        public UpdateVerification.UpdateManifest ToManifest()
        {
            var safeVersion = SafeVersion;
            // The hash is lowercased before validation and again when building the manifest, so an
            // uppercase hex digest in the JSON is accepted. A missing package length, or one of 0
            // or less, rejects the manifest.
            if (safeVersion == null || !UpdateVerification.UpdateManifest.IsValidSha256(Sha256?.ToLowerInvariant()) || !PackageLength.HasValue || PackageLength.Value <= 0)
                return null;
            return new UpdateVerification.UpdateManifest(safeVersion, Sha256.ToLowerInvariant(), PackageLength.Value, Signature);
        }

        /// <summary>
        /// Returns null when MinimumVersion does not normalize, which is distinct from false. Only
        /// the minimum is normalized, and currentVersion is compared as given.
        /// </summary>
        public bool? IsBelowMinimum(string currentVersion)
        {
            var normalizedMinimum = UpdateVerification.UpdateManifest.NormalizeVersion(MinimumVersion);
            if (normalizedMinimum == null)
                return null;
            return CompareVersions(currentVersion, normalizedMinimum) < 0;
        }

        public string Version
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TagName))
                    return "0.0.0";

                // Only one leading v or V is stripped: "v2.1.0" gives "2.1.0", while "vv2" gives
                // "v2".
                if (TagName.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                    return TagName.Substring(1);

                return TagName;
            }
        }

        public bool IsNewerThan(string currentVersion)
        {
            // A blank current version is treated as older than any update, so the update is
            // reported as newer.
            if (string.IsNullOrWhiteSpace(currentVersion))
                return true;

            // Compare versions
            return CompareVersions(Version, currentVersion) > 0;
        }

        private static int CompareVersions(string version1, string version2)
        {
            if (string.IsNullOrWhiteSpace(version1) && string.IsNullOrWhiteSpace(version2))
                return 0;

            if (string.IsNullOrWhiteSpace(version1))
                return -1;

            if (string.IsNullOrWhiteSpace(version2))
                return 1;

            var v1Parts = ParseVersion(version1);
            var v2Parts = ParseVersion(version2);

            // Missing trailing parts count as 0, so "1.2" against "1.2.0" gives 0. "1.10" against
            // "1.9" gives 1 because parts compare as numbers, not as text.
            var maxLength = Math.Max(v1Parts.Length, v2Parts.Length);

            for (int i = 0; i < maxLength; i++)
            {
                var v1Part = i < v1Parts.Length ? v1Parts[i] : 0;
                var v2Part = i < v2Parts.Length ? v2Parts[i] : 0;

                if (v1Part > v2Part) return 1;
                if (v1Part < v2Part) return -1;
            }

            return 0;
        }

        private static int[] ParseVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return new int[] { 0, 0, 0 };

            // Only the whole string is trimmed, so a space inside a part makes that part fail to
            // parse.
            var parts = version.Trim().Split('.');
            var numbers = new int[parts.Length];

            for (int i = 0; i < parts.Length; i++)
            {
                // Keep only the leading digits of the part (drops suffixes like -beta, -alpha)
                var cleanPart = parts[i];
                var leadingDigits = 0;
                while (leadingDigits < cleanPart.Length && char.IsDigit(cleanPart[leadingDigits]))
                {
                    leadingDigits++;
                }

                // A part with no leading digit is left whole, and the TryParse below then fails on
                // it.
                if (leadingDigits > 0)
                {
                    cleanPart = cleanPart.Substring(0, leadingDigits);
                }

                // A failed parse, such as "rc1" or a number too large for int, leaves that slot at
                // 0, so "2.rc1" parses to [2, 0] while "3-beta" gives 3.
                if (int.TryParse(cleanPart, out int part))
                    numbers[i] = part;
            }

            return numbers;
        }
    }
}
