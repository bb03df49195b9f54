using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// The limits a recording runs under: its length, and the free disk space it needs to start and
/// keep going. Every one fails by keeping what was already captured.
/// </summary>
public static class RecordingLimits
{
    /// <summary>
    /// The longest a recording may run.
    /// </summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(1);

    /// <summary>
    /// How far before <see cref="MaxDuration"/> the user is warned that the recording will stop.
    /// </summary>
    public static readonly TimeSpan WarningBeforeLimit = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A recording shorter than this is too short to keep.
    /// </summary>
    public static readonly TimeSpan MinimumRecorded = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// A start with less free space behind it is refused.
    /// </summary>
    public const long MinimumFreeBytesToStart = 1_000_000_000L;

    /// <summary>Below this a running recording warns about free space.</summary>
    public const long WarnBelowFreeBytes = 2_000_000_000L;

    /// <summary>
    /// Below this the recording ends by itself, and the frames captured so far are kept.
    /// </summary>
    public const long StopBelowFreeBytes = 500_000_000L;

    /// <summary>True when <paramref name="recorded"/> is shorter than <see cref="MinimumRecorded"/>.</summary>
    public static bool IsTooShort(TimeSpan recorded) => recorded < MinimumRecorded;

    /// <summary>True when <paramref name="freeBytes"/> is enough to start a recording.</summary>
    public static bool CanStart(long freeBytes) => freeBytes >= MinimumFreeBytesToStart;

    /// <summary>
    /// What the amount left now asks of a recording already running: nothing, a warning, or stopping
    /// while what was captured is still intact.
    /// </summary>
    public static DiskSpaceAction Evaluate(long freeBytes)
        => freeBytes < StopBelowFreeBytes ? DiskSpaceAction.StopAndKeep
           : freeBytes < WarnBelowFreeBytes ? DiskSpaceAction.Warn
           : DiskSpaceAction.Ok;

    /// <summary>
    /// True within the last <see cref="WarningBeforeLimit"/> before <see cref="MaxDuration"/>: the
    /// time the user is told the recording stops itself.
    /// </summary>
    public static bool ShouldWarnAboutTimeLimit(TimeSpan recorded)
        => recorded >= MaxDuration - WarningBeforeLimit && recorded < MaxDuration;

    /// <summary>
    /// True once a recording has reached <see cref="MaxDuration"/>. Both checks take the recorded
    /// duration rather than the wall clock.
    /// </summary>
    public static bool HasReachedTimeLimit(TimeSpan recorded) => recorded >= MaxDuration;

    /// <summary>
    /// Free bytes on the drive <paramref name="path"/> lives on. A path that doesn't exist yet
    /// names the nearest folder upward that does, so a start check can run before the recording's
    /// folder is created; fails open with <see cref="long.MaxValue"/> if nothing answers at all.
    /// </summary>
    public static long FreeBytesAt(string path)
    {
        // The long.MaxValue returned on failure passes CanStart and makes Evaluate return Ok.
        try
        {
            // Relative paths resolve against the current directory.
            var root = Path.GetFullPath(path);
            // GetDirectoryName returns null at the root, which ends the walk.
            while (!Directory.Exists(root) && Path.GetDirectoryName(root) is { } up)
                root = up;
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            // A check that cannot read a drive must never block a recording on it, or name it in a warning.
            return long.MaxValue;
        }
    }

    /// <summary>A free-space figure for a message: exact megabytes small, GB resolution large.</summary>
    public static string FormatBytes(long bytes)
        => bytes < MinimumFreeBytesToStart ? $"{Math.Max(0L, bytes) / 1_000_000L} MB"
            : $"{bytes / 1_000_000_000.0:0.#} GB";
}
