/*
 * Collects per-frame timing entries and resource samples for one session in memory and turns them
 * into logs and files. Recording code appends through LogFrameTiming and LogResourceSnapshot.
 * GetCurrentStats gives the live summary the dashboard reads on each tick, and the three export
 * methods write CSV files or an indented JSON report. A single lock guards both lists, so appends,
 * summaries and exports never see a list mid-change. Nothing is ever removed, so memory use and
 * the cost of each summary grow with session length.
 */
using System.IO;
using System.Text.Json;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Diagnostics;

/// <summary>
/// Performance analysis service: Logs frame timings, memory, CPU metrics
/// </summary>
public class PerformanceLogger
{
    /// <summary>
    /// Only used to label the benchmark report.
    /// </summary>
    private readonly string _sessionId;
    private readonly List<FrameTimingEntry> _frameTimings = new();
    private readonly List<ResourceSnapshot> _resourceSnapshots = new();
    private readonly object _lock = new();

    public PerformanceLogger(string sessionId)
    {
        _sessionId = sessionId;
    }

    public void LogFrameTiming(FrameTimingEntry entry)
    {
        lock (_lock)
        {
            _frameTimings.Add(entry);
            // Logs frames 0, 60, 120 and so on while every entry is still stored; the memory
            // figure here is the managed heap from GC.GetTotalMemory, not the working set the
            // dashboard shows.
            if (entry.FrameNumber % 60 == 0) // Log every 60 frames
            {
                Logger.Debug(
                    $"[PERF] Frame {entry.FrameNumber}: "
                        + $"Capture={entry.CaptureLatencyMs:F2}ms, "
                        + $"Encode={entry.EncodeLatencyMs:F2}ms, "
                        + $"Dup={entry.WasDuplicated}, "
                        + $"NV12Pool={entry.NV12PoolInUse}/3, "
                        + $"Memory={GC.GetTotalMemory(false) / 1024.0 / 1024.0:F1}MB"
                );
            }
        }
    }

    public void LogResourceSnapshot(ResourceSnapshot snapshot)
    {
        lock (_lock)
        {
            _resourceSnapshots.Add(snapshot);
        }
    }

    /// <summary>
    /// Takes no lock because it touches no stored state; it formats the given pairs into one log
    /// line, showing each value through its ToString.
    /// </summary>
    public void LogEncoderState(string state, Dictionary<string, object> data)
    {
        var dataStr = string.Join(", ", data.Select(kvp => $"{kvp.Key}={kvp.Value}"));
        Logger.Info($"[PERF] Encoder state: {state} ({dataStr})");
    }

    public void ExportFrameTimingsToCSV(string path)
    {
        try
        {
            // The lock is held through File.WriteAllText, so threads calling LogFrameTiming wait
            // until the file has been written.
            lock (_lock)
            {
                var csv = new System.Text.StringBuilder();
                csv.AppendLine(
                    "FrameNumber,CaptureTimestamp,EncodeStart,EncodeComplete,CaptureLatencyMs,EncodeLatencyMs,WasDuplicated,NV12PoolInUse,CapturePoolInUse"
                );

                foreach (var entry in _frameTimings)
                {
                    // Doubles use the invariant culture so the decimal separator is always a dot
                    // and never clashes with the comma delimiter; ticks are written raw and the
                    // duplicate flag as 1 or 0.
                    csv.AppendLine(
                        $"{entry.FrameNumber},{entry.CaptureTimestampTicks},{entry.EncodeStartTicks},{entry.EncodeCompleteTicks},{entry.CaptureLatencyMs.ToString(System.Globalization.CultureInfo.InvariantCulture)},{entry.EncodeLatencyMs.ToString(System.Globalization.CultureInfo.InvariantCulture)},{(entry.WasDuplicated ? "1" : "0")},{entry.NV12PoolInUse},{entry.CapturePoolInUse}"
                    );
                }

                File.WriteAllText(path, csv.ToString());
                Logger.Success($"[PERF_LOG] Frame timings CSV exported: {path} ({_frameTimings.Count} frames)");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[PERF_LOG] Failed to export frame timings CSV");
        }
    }

    public void ExportResourceSnapshotsToCSV(string path)
    {
        try
        {
            lock (_lock)
            {
                var csv = new System.Text.StringBuilder();
                csv.AppendLine("Timestamp,MemoryMB,CpuPercent,GpuPercent,ThreadCount");

                foreach (var snapshot in _resourceSnapshots)
                {
                    // The timestamp uses the round-trip "O" format, and memory goes from bytes to
                    // megabytes by two divisions by 1024, so 524288000 bytes prints as 500.
                    csv.AppendLine(
                        $"{snapshot.Timestamp:O},{(snapshot.MemoryUsedBytes / 1024.0 / 1024.0).ToString(System.Globalization.CultureInfo.InvariantCulture)},{snapshot.CpuPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)},{snapshot.GpuPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)},{snapshot.ThreadCount}"
                    );
                }

                File.WriteAllText(path, csv.ToString());
                Logger.Success($"[PERF_LOG] Resource snapshots CSV exported: {path} ({_resourceSnapshots.Count} samples)");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[PERF_LOG] Failed to export resource snapshots CSV");
        }
    }

    public void ExportBenchmarkReport(string path)
    {
        try
        {
            lock (_lock)
            {
                // Only latencies above zero count in the latency sections, so entries with no
                // measured latency lower neither average nor minimum, while the frame totals and
                // duplication rate still count every entry.
                var captureLatencies = _frameTimings.Select(f => f.CaptureLatencyMs).Where(l => l > 0).ToList();
                var encodeLatencies = _frameTimings.Select(f => f.EncodeLatencyMs).Where(l => l > 0).ToList();

                var duplicatedCount = _frameTimings.Count(f => f.WasDuplicated);

                // The Count > 0 checks are needed because LINQ Average, Min and Max throw on empty
                // sequences; with no frames every figure is 0, and with no resource snapshots
                // ResourceUsage is written as null.
                var report = JsonSerializer.Serialize(
                    new
                    {
                        SessionId = _sessionId,
                        Frames = new
                        {
                            TotalFrames = _frameTimings.Count,
                            DuplicatedFrames = duplicatedCount,
                            DuplicationRatePercent =
                                _frameTimings.Count > 0 ? (duplicatedCount / (double)_frameTimings.Count) * 100 : 0,
                        },
                        CaptureLatencyMs = new
                        {
                            Count = captureLatencies.Count,
                            Avg = captureLatencies.Count > 0 ? captureLatencies.Average() : 0,
                            Min = captureLatencies.Count > 0 ? captureLatencies.Min() : 0,
                            Max = captureLatencies.Count > 0 ? captureLatencies.Max() : 0,
                            P50 = CalculatePercentile(captureLatencies, 50),
                            P95 = CalculatePercentile(captureLatencies, 95),
                            P99 = CalculatePercentile(captureLatencies, 99),
                        },
                        EncodeLatencyMs = new
                        {
                            Count = encodeLatencies.Count,
                            Avg = encodeLatencies.Count > 0 ? encodeLatencies.Average() : 0,
                            Min = encodeLatencies.Count > 0 ? encodeLatencies.Min() : 0,
                            Max = encodeLatencies.Count > 0 ? encodeLatencies.Max() : 0,
                            P50 = CalculatePercentile(encodeLatencies, 50),
                            P95 = CalculatePercentile(encodeLatencies, 95),
                            P99 = CalculatePercentile(encodeLatencies, 99),
                        },
                        ResourceUsage = _resourceSnapshots.Count > 0
                            ? new
                            {
                                AvgMemoryMB = _resourceSnapshots.Average(s => s.MemoryUsedBytes / 1024.0 / 1024.0),
                                PeakMemoryMB = _resourceSnapshots.Max(s => s.MemoryUsedBytes / 1024.0 / 1024.0),
                                AvgCpuPercent = _resourceSnapshots.Average(s => s.CpuPercent),
                                PeakCpuPercent = _resourceSnapshots.Max(s => s.CpuPercent),
                            }
                            : null,
                    },
                    new JsonSerializerOptions { WriteIndented = true }
                );

                File.WriteAllText(path, report);
                Logger.Success("[PERF_LOG] Benchmark report exported: " + path);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[PERF_LOG] Failed to export benchmark report");
        }
    }

    /// <summary>
    /// Nearest-rank percentile: sort, take rank ceil(p/100 × n), then convert it to a zero-based
    /// index; with 10 values, P50 is ceil(5) − 1 = index 4 and P99 is ceil(9.9) − 1 = index 9, the
    /// largest.
    /// </summary>
    private double CalculatePercentile(List<double> values, int percentile)
    {
        if (values.Count == 0)
            return 0;

        var sorted = values.OrderBy(x => x).ToList();
        var index = (int)Math.Ceiling((percentile / 100.0) * sorted.Count) - 1;
        // Clamping keeps small percentiles in range: percentile 0 gives index −1, which becomes 0.
        index = Math.Max(0, Math.Min(index, sorted.Count - 1));
        return sorted[index];
    }

    /// <summary>
    /// The latency figures come from encode latencies only, skipping values of zero or less, and
    /// the list is filtered and sorted again on every call.
    /// </summary>
    public (int TotalFrames, int DuplicatedFrames, double AvgEncodeLatency, double P99EncodeLatency) GetCurrentStats()
    {
        lock (_lock)
        {
            var duplicatedCount = _frameTimings.Count(f => f.WasDuplicated);
            var encodeLatencies = _frameTimings.Select(f => f.EncodeLatencyMs).Where(l => l > 0).ToList();

            return (
                _frameTimings.Count,
                duplicatedCount,
                encodeLatencies.Count > 0 ? encodeLatencies.Average() : 0,
                CalculatePercentile(encodeLatencies, 99)
            );
        }
    }

    /// <summary>
    /// One row of the frame CSV; the three tick fields are exported as given, and the two latency
    /// fields also feed the statistics.
    /// </summary>
    public class FrameTimingEntry
    {
        public long FrameNumber { get; set; }
        public long CaptureTimestampTicks { get; set; }
        public long EncodeStartTicks { get; set; }
        public long EncodeCompleteTicks { get; set; }
        public double CaptureLatencyMs { get; set; }
        public double EncodeLatencyMs { get; set; }
        public bool WasDuplicated { get; set; }
        public int NV12PoolInUse { get; set; }
        public int CapturePoolInUse { get; set; }
    }

    /// <summary>
    /// One row of the resource CSV; MemoryUsedBytes and CpuPercent also feed the report's averages
    /// and peaks, while GpuPercent and ThreadCount appear only in the CSV.
    /// </summary>
    public class ResourceSnapshot
    {
        public DateTime Timestamp { get; set; }
        public long MemoryUsedBytes { get; set; }
        public double CpuPercent { get; set; }
        public double GpuPercent { get; set; }
        public int ThreadCount { get; set; }
    }
}
