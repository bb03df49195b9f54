/*
 * Turns raw progress reports into a non-decreasing progress stream with user-facing status text.
 * ReportAbsolute clamps its input to 0..1, and ReportInRange rescales a raw range into a target
 * slice. Both send their result through EmitMonotonic, which keeps the highest value seen so far
 * under a lock.
 */
namespace Gartetix.Services.Recording.Operations;

internal sealed class CompletionProgressPresenter
{
    private readonly IProgress<(double Progress, string Status)>? _progress;
    /// <summary>
    /// High-water mark of reported progress. It starts at 0 and only ever grows.
    /// </summary>
    private double _lastProgress;
    private readonly object _lock = new();

    public CompletionProgressPresenter(IProgress<(double Progress, string Status)>? progress)
    {
        _progress = progress;
    }

    public void ReportAbsolute(double progress, string status)
    {
        var clamped = Math.Clamp(progress, 0, 1);
        EmitMonotonic(clamped, FriendlyStatus(status));
    }

    public void ReportInRange(
        double rawProgress,
        double rawMin,
        double rawMax,
        double targetMin,
        double targetMax,
        string status)
    {
        // Example: raw 50 in 0..200 gives 0.25, and with target 0.4..0.8 this maps to 0.5. An
        // empty or inverted raw range yields targetMin.
        var normalized = rawMax > rawMin
            ? Math.Clamp((rawProgress - rawMin) / (rawMax - rawMin), 0, 1)
            : 0;

        var mapped = targetMin + (normalized * (targetMax - targetMin));
        EmitMonotonic(mapped, FriendlyStatus(status));
    }

    private void EmitMonotonic(double progress, string status)
    {
        lock (_lock)
        {
            // A lower value after a higher one is raised to the high-water mark: after 0.6, a
            // report of 0.5 is sent as 0.6 with the new status.
            var monotonic = Math.Max(progress, _lastProgress);
            _lastProgress = monotonic;
            // The high-water mark is updated even when there is no progress sink.
            _progress?.Report((monotonic, status));
        }
    }

    private static string FriendlyStatus(string raw)
    {
        var normalized = raw.ToLowerInvariant();

        // The first match wins, so the order of checks matters: "uploading segments" becomes the
        // extract/segment message, not the upload one.
        if (normalized.Contains("extract") || normalized.Contains("segment"))
            return "Finding the best moments from your recording...";
        if (normalized.Contains("upload"))
            return "Securely syncing your recording...";
        if (normalized.Contains("sequence") || normalized.Contains("frame"))
            return "Crafting visual highlights...";
        if (normalized.Contains("render") || normalized.Contains("video"))
            return "Preparing your recap visuals...";
        if (normalized.Contains("final") || normalized.Contains("processing on server"))
            return "Final touches in progress...";

        return "Gartetix is preparing your recording...";
    }
}
