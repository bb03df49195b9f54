/*
 * Renders a periodic text dashboard of a running recording to the log. StartDashboard creates a
 * repeating timer, and each tick calls LogDashboard, which gets a snapshot from
 * CalculateCurrentStats. That snapshot draws on three sources: frame counters and fault counts in
 * the shared RecordingMetrics, encode latencies from PerformanceLogger, and the working set of the
 * current process. DetermineHealthStatus then grades the snapshot. A new memory peak is written
 * back into RecordingMetrics, so that object's peak depends on the dashboard ticking;
 * StopDashboard or Dispose ends the ticks.
 */
using System.Diagnostics;
using Gartetix.Core.Models.Recording;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Diagnostics;

/// <summary>
/// Dashboard service: Real-time performance monitoring during recording
/// </summary>
public class PerformanceDashboard : IDisposable
{
    private readonly PerformanceLogger _logger;
    private readonly RecordingMetrics _metrics;
    private System.Timers.Timer? _dashboardTimer;
    /// <summary>
    /// Handle to this process, opened once in the constructor and re-read on each tick; it is null
    /// after Dispose.
    /// </summary>
    private Process? _currentProcess;
    /// <summary>
    /// Set when the dashboard starts; every duration and FPS figure on a tick is measured from it.
    /// </summary>
    private DateTime _recordingStartTime;

    public PerformanceDashboard(PerformanceLogger logger, RecordingMetrics metrics)
    {
        _logger = logger;
        _metrics = metrics;
        _currentProcess = Process.GetCurrentProcess();
    }

    public void StartDashboard(RecordingSession session, int intervalSeconds = 5)
    {
        _recordingStartTime = DateTime.UtcNow;
        Logger.Info("[DASHBOARD] Starting performance dashboard...");

        // The timer interval is in milliseconds, so the default 5 becomes 5000;
        // System.Timers.Timer rejects a zero or negative interval with an exception, and Elapsed
        // runs on a thread-pool thread rather than the caller's.
        _dashboardTimer = new System.Timers.Timer(intervalSeconds * 1000);
        _dashboardTimer.Elapsed += (s, e) => LogDashboard();
        _dashboardTimer.AutoReset = true;
        _dashboardTimer.Start();

        Logger.Success($"[DASHBOARD] Dashboard started (updates every {intervalSeconds}s)");
    }

    public void StopDashboard()
    {
        _dashboardTimer?.Stop();
        _dashboardTimer?.Dispose();
        _dashboardTimer = null;
        Logger.Info("[DASHBOARD] Dashboard stopped");
    }

    private void LogDashboard()
    {
        try
        {
            var stats = CalculateCurrentStats();
            Logger.Info(
                $@"
╔════════════════════════════════════════════════════════════╗
║         RECORDING PERFORMANCE DASHBOARD                    ║
╠════════════════════════════════════════════════════════════╣
║ Duration:          {stats.DurationSeconds:F1}s                              ║
║ Frames Captured:   {stats.CapturedFrames} ({stats.CaptureFps:F1} FPS)       ║
║ Frames Encoded:    {stats.EncodedFrames} (VFR)                               ║
║ Duplicated:        {stats.DuplicatedFrames} ({stats.DupRate:F1}%)                      ║
║ Avg Latency:       {stats.AvgLatencyMs:F2}ms (Target: <33ms)            ║
║ P99 Latency:       {stats.P99LatencyMs:F2}ms (Target: <100ms)           ║
║ Memory Usage:      {stats.MemoryMB:F1}MB (Peak: {stats.PeakMB:F1}MB)          ║
║ CPU Usage:         {stats.CpuPercent:F1}%                                  ║
║ NV12 Pool:         {stats.NV12PoolInUse}/3 textures                       ║
║ Health:            {stats.HealthStatus}                                    ║
╚════════════════════════════════════════════════════════════╝"
            );
        }
        catch (Exception ex)
        {
            // A failed tick is only logged and the timer keeps running, so the next tick tries
            // again.
            Logger.Error(ex, "[DASHBOARD] Error updating dashboard");
        }
    }

    private DashboardStats CalculateCurrentStats()
    {
        var stats = new DashboardStats();

        // Calculate elapsed time
        stats.DurationSeconds = (DateTime.UtcNow - _recordingStartTime).TotalSeconds;

        // Read frame counts
        stats.CapturedFrames = _metrics.TotalFramesReceived;
        stats.EncodedFrames = _metrics.TotalFramesEncoded;
        stats.DuplicatedFrames = _metrics.FramesDuplicated;

        // Guards the division: 300 frames after 10.0 s gives 30.0 FPS, and at zero duration
        // CaptureFps stays 0.
        if (stats.DurationSeconds > 0)
        {
            stats.CaptureFps = stats.CapturedFrames / stats.DurationSeconds;
        }

        // The rate is duplicates over encoded frames, not captured ones: 3 of 60 encoded gives
        // 5.0%, which DetermineHealthStatus does not flag because it needs more than 5.
        if (stats.EncodedFrames > 0)
        {
            stats.DupRate = ((double)stats.DuplicatedFrames / stats.EncodedFrames) * 100;
        }

        // Get latency from logger
        var (totalFrames, dupFrames, avgLatency, p99Latency) = _logger.GetCurrentStats();
        // These are encode latencies from the logger, averaged and taken at the 99th percentile
        // over entries above zero; the tuple's frame counts are not used here.
        stats.AvgLatencyMs = avgLatency;
        stats.P99LatencyMs = p99Latency;

        // Get memory usage
        if (_currentProcess != null)
        {
            try
            {
                // Process caches its values, so without Refresh WorkingSet64 would keep its first
                // reading.
                _currentProcess.Refresh();
                stats.MemoryMB = _currentProcess.WorkingSet64 / 1024.0 / 1024.0;
                stats.PeakMB = _metrics.PeakMemoryUsageBytes / 1024.0 / 1024.0;

                // Raising the stored peak here makes this dashboard the writer of
                // RecordingMetrics.PeakMemoryUsageBytes, which its JSON export and health data
                // then report.
                if (_currentProcess.WorkingSet64 > _metrics.PeakMemoryUsageBytes)
                {
                    _metrics.PeakMemoryUsageBytes = _currentProcess.WorkingSet64;
                    stats.PeakMB = stats.MemoryMB;
                }
            }
            catch
            {
                // If reading the process fails, memory shows 0 for this tick and the stored peak
                // is left unchanged.
                stats.MemoryMB = 0;
                stats.PeakMB = 0;
            }
        }

        // CPU usage from metrics
        stats.CpuPercent = _metrics.AverageCpuUsagePercent;

        // NV12 pool status
        stats.NV12PoolInUse = 0;

        // Health status based on metrics
        stats.HealthStatus = DetermineHealthStatus(stats);

        return stats;
    }

    /// <summary>
    /// Device loss overrides everything and gives RED. Otherwise each crossed threshold adds an
    /// issue: P99 over 100 ms, duplication over 5%, memory over 500 MB, or any pool exhaustion. One
    /// or more issues give YELLOW with the list, and none gives GREEN; for example, P99 of 120 ms
    /// with 600 MB yields YELLOW (High latency, High memory).
    /// </summary>
    private string DetermineHealthStatus(DashboardStats stats)
    {
        var issues = new List<string>();

        if (stats.P99LatencyMs > 100)
            issues.Add("High latency");
        if (stats.DupRate > 5)
            issues.Add("High duplication");
        if (stats.MemoryMB > 500)
            issues.Add("High memory");
        if (_metrics.TexturePoolExhaustionCount > 0)
            issues.Add("Pool exhaustion");
        if (_metrics.DeviceLostCount > 0)
            return "🔴 RED (Device Lost)";

        if (issues.Count >= 2)
            return $"🟡 YELLOW ({string.Join(", ", issues)})";
        if (issues.Count == 1)
            return $"🟡 YELLOW ({issues[0]})";

        return "🟢 GREEN";
    }

    public void Dispose()
    {
        // Stops the timer before releasing the process handle that the ticks read.
        StopDashboard();
        _currentProcess?.Dispose();
        _currentProcess = null;
    }

    /// <summary>
    /// Current dashboard statistics
    /// </summary>
    private class DashboardStats
    {
        public double DurationSeconds { get; set; }
        public long CapturedFrames { get; set; }
        public long EncodedFrames { get; set; }
        public long DuplicatedFrames { get; set; }
        public double CaptureFps { get; set; }
        public double DupRate { get; set; }
        public double AvgLatencyMs { get; set; }
        public double P99LatencyMs { get; set; }
        public double MemoryMB { get; set; }
        public double PeakMB { get; set; }
        public double CpuPercent { get; set; }
        public int NV12PoolInUse { get; set; }
        public string HealthStatus { get; set; } = "🟢 GREEN";
    }
}
