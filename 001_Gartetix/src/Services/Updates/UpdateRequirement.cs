using System;
using Gartetix.Core.Models.Updates;

namespace Gartetix.Services.Updates;

/// <summary>
/// Whether an available release must be installed before recording: any release newer than the running version is required,
/// and so is any update when the feed's minimum version is above the running one.
/// </summary>
public static class UpdateRequirement
{
    /// <summary>
    /// True when the newest advertised release is newer than the running version, or the running version is below the
    /// feed's minimum.
    /// </summary>
    public static bool IsRequired(string currentVersion, UpdateInfo? latest)
        => latest is not null && (latest.IsNewerThan(currentVersion) || latest.IsBelowMinimum(currentVersion) == true);

    /// <summary>
    /// True when the block was remembered for this exact running version, so it survives a restart that installed nothing.
    /// </summary>
    public static bool IsRememberedFor(string? rememberedVersion, string currentVersion)
        => !string.IsNullOrWhiteSpace(rememberedVersion)
           && string.Equals(rememberedVersion.Trim(), currentVersion, StringComparison.OrdinalIgnoreCase);
}
