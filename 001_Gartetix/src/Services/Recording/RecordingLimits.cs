using System;
using System.IO;

namespace Gartetix.Services.Recording;

/// <summary>
/// Recording length and disk-space guardrails.
/// </summary>
public static class RecordingLimits
{
    /// <summary>Hard ceiling regardless of pause time.</summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(60);

    /// <summary>Heads-up shown on the countdown before auto-stop.</summary>
    public static readonly TimeSpan WarningBeforeLimit = TimeSpan.FromMinutes(5);

    /// <summary>Minimum below which a start is outright refused.</summary>
    public const long MinimumFreeBytesToStart = 1_000_000_000;

    /// <summary>Low-disk warning threshold while recording.</summary>
    public const long WarnBelowFreeBytes = 2_000_000_000;

    /// <summary>Auto-stop (keeping the portion already recorded) threshold.</summary>
    public const long StopBelowFreeBytes = 500_000_000;

    /// <summary>Recordings shorter than this are treated as too short.</summary>
    public static readonly TimeSpan MinimumRecorded = TimeSpan.FromSeconds(2.5);

    public static bool IsTooShort(TimeSpan recorded) => recorded < MinimumRecorded;

    /// <summary>
    /// A start needs at least 1 GB, which sits between the stop and warning thresholds, so a fresh
    /// start can already be in the warning band.
    /// </summary>
    public static bool CanStart(long freeBytes) => freeBytes >= MinimumFreeBytesToStart;

    /// <summary>
    /// Checked from the lowest threshold up, so below 500 MB stops even though it is also below the
    /// warning level.
    /// </summary>
    public static DiskSpaceAction Evaluate(long freeBytes)
    {
        // Stops at 499,999,999 free bytes and warns at 1,999,999,999.
        if (freeBytes < StopBelowFreeBytes)
        {
            return DiskSpaceAction.StopAndKeep;
        }

        if (freeBytes < WarnBelowFreeBytes)
        {
            return DiskSpaceAction.Warn;
        }

        return DiskSpaceAction.Ok;
    }

    /// <summary>
    /// True while the recording is inside the warning window before the
    /// time limit.
    /// </summary>
    public static bool ShouldWarnAboutTimeLimit(TimeSpan recorded)
        => recorded >= MaxDuration - WarningBeforeLimit && recorded < MaxDuration;

    /// <summary>
    /// Exactly 60:00 counts as reached, matching the warning window's exclusive upper bound.
    /// </summary>
    public static bool HasReachedTimeLimit(TimeSpan recorded) => recorded >= MaxDuration;

    /// <summary>Free bytes on the drive holding <paramref name="path"/>;
    /// <see cref="long.MaxValue"/> when undeterminable so an unrelated error
    /// never blocks a start or fakes a stop.</summary>
    public static long FreeBytesAt(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A relative or rootless path can yield no root, which is treated like an unknown
            // drive.
            return string.IsNullOrEmpty(root) ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return long.MaxValue;
        }
    }

    /// <summary>
    /// Decimal units: 1,500,000,000 shows as "1.5 GB"; 999,999,999 shows as "999 MB", truncated
    /// rather than rounded, and negatives show as "0 MB".
    /// </summary>
    public static string FormatBytes(long bytes)
        => bytes >= 1_000_000_000
            ? $"{bytes / 1_000_000_000.0:0.#} GB"
            : $"{Math.Max(0L, bytes) / 1_000_000} MB";
}
