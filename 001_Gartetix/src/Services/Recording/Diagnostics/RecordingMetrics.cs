/*
 * Accumulates raw samples and counters during a recording and reduces them to summary figures on
 * request. Record methods append latency, CPU and presentation-timestamp samples and update maxima
 * immediately. Averages, percentiles and frame jitter are computed only when CalculateAggregates
 * runs; until then those properties keep their last values, starting at 0. ExportToJson and
 * GetHealthCheckData read the computed properties, so their figures reflect the last
 * CalculateAggregates call. Counters and the memory peak are plain settable properties written by
 * other code, including PerformanceDashboard, and the class takes no locks.
 */
using System.IO;
using System.Text.Json;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Diagnostics;

/// <summary>
/// Metrics collection service: Gathers performance data during recording session
/// </summary>
public class RecordingMetrics
{
    /// <summary>
    /// Raw samples are kept for the whole session because percentiles need the full set; nothing
    /// trims them.
    /// </summary>
    private readonly List<double> _captureLatencies = new();
    private readonly List<double> _encodeLatencies = new();
    private readonly List<double> _cpuSamples = new();
    private readonly List<long> _framePtsTimings = new();

    /// <summary>
    /// Set directly by callers; nothing in this class increments them.
    /// </summary>
    public long TotalFramesReceived { get; set; }
    public long TotalFramesEncoded { get; set; }
    public long FramesDuplicated { get; set; }

    public double AverageCaptureLatencyMs { get; private set; }
    public double AverageEncodeLatencyMs { get; private set; }
    public double MaxCaptureLatencyMs { get; set; }
    public double MaxEncodeLatencyMs { get; set; }

    public double P95CaptureLatencyMs { get; private set; }
    public double P95EncodeLatencyMs { get; private set; }
    public double P99CaptureLatencyMs { get; private set; }
    public double P99EncodeLatencyMs { get; private set; }

    public long PeakMemoryUsageBytes { get; set; }
    public double AverageCpuUsagePercent { get; private set; }
    public double MaxCpuUsagePercent { get; set; }

    public double FrameTimingVarianceMs { get; private set; }

    public int TexturePoolExhaustionCount { get; set; }
    public int DeviceLostCount { get; set; }

    public void RecordCaptureLatency(double latencyMs)
    {
        _captureLatencies.Add(latencyMs);
        // Maxima start at 0, so a negative sample is stored but never becomes the maximum.
        if (latencyMs > MaxCaptureLatencyMs)
            MaxCaptureLatencyMs = latencyMs;
    }

    public void RecordEncodeLatency(double latencyMs)
    {
        _encodeLatencies.Add(latencyMs);
        if (latencyMs > MaxEncodeLatencyMs)
            MaxEncodeLatencyMs = latencyMs;
    }

    public void RecordCpuUsage(double cpuPercent)
    {
        _cpuSamples.Add(cpuPercent);
        if (cpuPercent > MaxCpuUsagePercent)
            MaxCpuUsagePercent = cpuPercent;
    }

    public void RecordFrameTiming(long ptsTicks)
    {
        // Expected in 100-nanosecond ticks, the unit CalculateAggregates assumes when converting
        // jitter to milliseconds.
        _framePtsTimings.Add(ptsTicks);
    }

    public void CalculateAggregates()
    {
        // Capture latency aggregates
        if (_captureLatencies.Count > 0)
        {
            // Each group is recomputed only when it has samples, so an empty list leaves the
            // previous figures in place instead of zeroing them.
            AverageCaptureLatencyMs = _captureLatencies.Average();
            P95CaptureLatencyMs = CalculatePercentile(_captureLatencies, 95);
            P99CaptureLatencyMs = CalculatePercentile(_captureLatencies, 99);
        }

        // Encode latency aggregates
        if (_encodeLatencies.Count > 0)
        {
            AverageEncodeLatencyMs = _encodeLatencies.Average();
            P95EncodeLatencyMs = CalculatePercentile(_encodeLatencies, 95);
            P99EncodeLatencyMs = CalculatePercentile(_encodeLatencies, 99);
        }

        // CPU aggregates
        if (_cpuSamples.Count > 0)
        {
            AverageCpuUsagePercent = _cpuSamples.Average();
        }

        // Frame timing variance (jitter)
        if (_framePtsTimings.Count > 1)
        {
            // Jitter needs at least two timestamps to form one interval; intervals are differences
            // between successive stored values in the order they were recorded.
            var intervals = new List<long>();
            for (int i = 1; i < _framePtsTimings.Count; i++)
            {
                intervals.Add(_framePtsTimings[i] - _framePtsTimings[i - 1]);
            }

            if (intervals.Count > 0)
            {
                var avgInterval = intervals.Average();
                // Population standard deviation of the intervals, stored in FrameTimingVarianceMs
                // despite that name. For example, timestamps 0, 333333, 666667 and 1000000 give
                // intervals 333333, 333334 and 333333 with mean 333333.33; the deviation is about
                // 0.47 ticks, or 0.000047 ms.
                var standardDeviation = Math.Sqrt(intervals.Select(i => Math.Pow(i - avgInterval, 2)).Average());
                // A tick is 100 ns, so dividing by 10000 gives milliseconds.
                FrameTimingVarianceMs = standardDeviation / 10000.0; // Convert ticks to ms
            }
        }

        Logger.Debug(
            "[METRICS] Aggregates calculated: "
                + $"AvgCapture={AverageCaptureLatencyMs:F2}ms, "
                + $"AvgEncode={AverageEncodeLatencyMs:F2}ms, "
                + $"P99Encode={P99EncodeLatencyMs:F2}ms, "
                + $"FrameVar={FrameTimingVarianceMs:F3}ms"
        );
    }

    private double CalculatePercentile(List<double> samples, int percentile)
    {
        if (samples.Count == 0)
            return 0;

        // Same nearest-rank method as in PerformanceLogger: a sorted copy indexed at ceil(p/100 ×
        // n) − 1, clamped to the list, so 20 samples at P95 give index 18.
        var sorted = samples.OrderBy(x => x).ToList();
        var index = (int)Math.Ceiling((percentile / 100.0) * sorted.Count) - 1;
        index = Math.Max(0, Math.Min(index, sorted.Count - 1));
        return sorted[index];
    }

    public void ExportToJson(string path)
    {
        try
        {
            // The duplication rate is relative to encoded frames and is 0 when none were encoded;
            // 6 duplicates among 120 encoded gives 5.
            var json = JsonSerializer.Serialize(
                new
                {
                    Frames = new
                    {
                        FramesReceived = TotalFramesReceived,
                        FramesEncoded = TotalFramesEncoded,
                        FramesDuplicated = FramesDuplicated,
                        DuplicationRate =
                            TotalFramesEncoded > 0 ? (FramesDuplicated / (double)TotalFramesEncoded) * 100 : 0,
                    },
                    Latency = new
                    {
                        Capture = new
                        {
                            AvgMs = AverageCaptureLatencyMs,
                            MaxMs = MaxCaptureLatencyMs,
                            P95Ms = P95CaptureLatencyMs,
                            P99Ms = P99CaptureLatencyMs,
                        },
                        Encode = new
                        {
                            AvgMs = AverageEncodeLatencyMs,
                            MaxMs = MaxEncodeLatencyMs,
                            P95Ms = P95EncodeLatencyMs,
                            P99Ms = P99EncodeLatencyMs,
                        },
                    },
                    Resources = new
                    {
                        PeakMemoryMB = PeakMemoryUsageBytes / 1024.0 / 1024.0,
                        AvgCpuPercent = AverageCpuUsagePercent,
                        MaxCpuPercent = MaxCpuUsagePercent,
                    },
                    Stability = new
                    {
                        FrameTimingVarianceMs = FrameTimingVarianceMs,
                        TexturePoolExhaustions = TexturePoolExhaustionCount,
                        DeviceLostEvents = DeviceLostCount,
                    },
                },
                new JsonSerializerOptions { WriteIndented = true }
            );

            // An I/O or serialization failure is logged and swallowed, so the caller gets no
            // exception and the file may be missing.
            File.WriteAllText(path, json);
            Logger.Success("[METRICS] Exported to: " + path);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[METRICS] Failed to export to JSON");
        }
    }

    /// <summary>
    /// Returns a fresh dictionary with camel-case keys, built from the counters and from aggregates
    /// as of the last CalculateAggregates call; its type matches the data argument of
    /// PerformanceLogger.LogEncoderState.
    /// </summary>
    public Dictionary<string, object> GetHealthCheckData()
    {
        return new Dictionary<string, object>
        {
            { "framesReceived", TotalFramesReceived },
            { "framesEncoded", TotalFramesEncoded },
            { "framesDuplicated", FramesDuplicated },
            {
                "duplicationRate",
                TotalFramesEncoded > 0 ? (FramesDuplicated / (double)TotalFramesEncoded) * 100 : 0
            },
            { "avgCaptureLatencyMs", AverageCaptureLatencyMs },
            { "avgEncodeLatencyMs", AverageEncodeLatencyMs },
            { "p99EncodeLatencyMs", P99EncodeLatencyMs },
            { "peakMemoryMB", PeakMemoryUsageBytes / 1024.0 / 1024.0 },
            { "avgCpuPercent", AverageCpuUsagePercent },
            { "frameTimingVarianceMs", FrameTimingVarianceMs },
            { "texturePoolExhaustions", TexturePoolExhaustionCount },
            { "deviceLostEvents", DeviceLostCount },
        };
    }
}
