/*
 * Checks a recording's metrics against performance thresholds and grades the run as PASS, DEGRADED
 * or FAIL. RunBenchmark asks the metrics object to calculate its aggregates, then stores eight
 * pass/fail checks in a dictionary under fixed keys. The two count checks, device lost and texture
 * pool exhaustion, are critical: either one failing makes the run FAIL. Any other failure only
 * makes it DEGRADED. The returned results can be logged as a boxed table or written to a file as
 * indented JSON.
 */
using Gartetix.Core.Models.Recording;
using Gartetix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Gartetix.Services.Recording.Diagnostics
{
    /// <summary>
    /// Automated performance regression tests for recording pipeline.
    /// Validates that performance targets are met.
    /// </summary>
    public class BenchmarkRunner
    {
        /// <summary>
        /// Thresholds for the checks. Each one is an inclusive upper bound, so a metric exactly
        /// equal to its target passes. The two count checks do not read a value from here; their
        /// target is fixed at zero.
        /// </summary>
        public class BenchmarkTargets
        {
            /// <summary>
            /// Returns a new instance on every access, so a caller can change its properties
            /// without affecting later uses of Default.
            /// </summary>
            public static BenchmarkTargets Default => new BenchmarkTargets();

            public double MaxCaptureLatencyMs { get; set; } = 33.0;  // 30fps
            public double MaxEncodeLatencyMs { get; set; } = 100.0;
            public double MaxCpuPercent { get; set; } = 15.0;
            /// <summary>
            /// Compared against the peak memory converted from bytes at 1024 × 1024 bytes per MB,
            /// so 500 allows up to 524,288,000 bytes.
            /// </summary>
            public long MaxMemoryMB { get; set; } = 500;
            public double MaxFrameTimingVarianceMs { get; set; } = 1.0;
            public double MaxFrameDuplicationPercent { get; set; } = 5.0;
            public long MaxAudioDriftMs { get; set; } = 33;
        }

        /// <summary>
        /// One row of the report. Message explains the shortfall when Passed is false and holds a
        /// fixed approving text otherwise, but only a failing row has its message logged.
        /// </summary>
        public class BenchmarkCheck
        {
            public string Name { get; set; } = string.Empty;
            public double TargetValue { get; set; }
            public double ActualValue { get; set; }
            public bool Passed { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// Set by RunBenchmark. PASS means no check failed, FAIL means at least one critical check
        /// failed, and DEGRADED means only non-critical checks failed.
        /// </summary>
        public enum OverallStatus
        {
            PASS,
            DEGRADED,
            FAIL
        }

        public class BenchmarkResults
        {
            /// <summary>
            /// Keyed by short identifiers such as "CpuUsage". Each check's Name holds the display
            /// text that is used for sorting and logging.
            /// </summary>
            public Dictionary<string, BenchmarkCheck> Checks { get; set; } = new();
            public OverallStatus Status { get; set; }

            public void LogDetailedResults()
            {
                Logger.Info("╔════════════════════════════════════════════════════════════╗");
                Logger.Info("║           RECORDING BENCHMARK RESULTS                      ║");
                Logger.Info("╠════════════════════════════════════════════════════════════╣");

                // Sorted by display name rather than by key, so the log lists checks
                // alphabetically and not in the order RunBenchmark ran them.
                foreach (var check in Checks.Values.OrderBy(c => c.Name))
                {
                    var statusIcon = check.Passed ? "✓ PASS" : "✗ FAIL";
                    
                    Logger.Info($"║ {statusIcon} - {check.Name}");
                    Logger.Info($"║   Target: {check.TargetValue:F2}, Actual: {check.ActualValue:F2}");
                    if (!check.Passed)
                    {
                        // Written as a warning only for failed checks, so passing rows show just
                        // their target and actual values.
                        Logger.Warning($"║   {check.Message}");
                    }
                }

                Logger.Info("╠════════════════════════════════════════════════════════════╣");
                Logger.Info($"║ Overall Status: {Status}");
                Logger.Info("╚════════════════════════════════════════════════════════════╝");
            }

            /// <summary>
            /// Writes the status, the UTC time of the export and every check to the given path,
            /// replacing any existing file. Any exception from serialising or writing is logged and
            /// swallowed, so the caller gets no sign of failure beyond the log.
            /// </summary>
            public void ExportToJson(string path)
            {
                try
                {
                    var resultData = new
                    {
                        Status = Status.ToString(),
                        Timestamp = DateTime.UtcNow,
                        Checks = Checks.Values.Select(c => new
                        {
                            c.Name,
                            c.Passed,
                            c.TargetValue,
                            c.ActualValue,
                            c.Message
                        })
                    };

                    var json = JsonSerializer.Serialize(resultData, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                    System.IO.File.WriteAllText(path, json);
                    Logger.Success($"[BENCHMARK] Results exported to: {path}");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[BENCHMARK] Failed to export results");
                }
            }
        }

        /// <summary>
        /// Builds a new results object on every call; targets is dereferenced directly, so it must
        /// not be null. CalculateAggregates is called before any average, percentile or peak is
        /// read. Checks are then added and graded.
        /// </summary>
        public BenchmarkResults RunBenchmark(
            RecordingSession? session,
            RecordingMetrics metrics,
            PerformanceLogger perfLogger,
            BenchmarkTargets targets)
        {
            Logger.Info($"[BENCHMARK] Running performance benchmark suite...");

            // Each check below writes its own fixed key, so the dictionary ends with exactly eight
            // entries.
            var results = new BenchmarkResults();
            
            // Calculate aggregate metrics
            metrics.CalculateAggregates();

            // Test 1: Capture Latency (should be under target)
            results.Checks["CaptureLatency"] = new BenchmarkCheck
            {
                Name = "Capture Latency (avg)",
                TargetValue = targets.MaxCaptureLatencyMs,
                ActualValue = metrics.AverageCaptureLatencyMs,
                Passed = metrics.AverageCaptureLatencyMs <= targets.MaxCaptureLatencyMs,
                Message = metrics.AverageCaptureLatencyMs > targets.MaxCaptureLatencyMs ? 
                    $"Exceeded target by {metrics.AverageCaptureLatencyMs - targets.MaxCaptureLatencyMs:F2}ms" : 
                    "Within acceptable range"
            };

            // Test 2: P99 Encode Latency
            results.Checks["EncodeLatencyP99"] = new BenchmarkCheck
            {
                Name = "Encode Latency (P99)",
                TargetValue = targets.MaxEncodeLatencyMs,
                ActualValue = metrics.P99EncodeLatencyMs,
                Passed = metrics.P99EncodeLatencyMs <= targets.MaxEncodeLatencyMs,
                Message = metrics.P99EncodeLatencyMs > targets.MaxEncodeLatencyMs ? 
                    $"Exceeded target by {metrics.P99EncodeLatencyMs - targets.MaxEncodeLatencyMs:F2}ms" : 
                    "Within acceptable range"
            };

            // Test 3: CPU Usage
            results.Checks["CpuUsage"] = new BenchmarkCheck
            {
                Name = "CPU Usage (avg)",
                TargetValue = targets.MaxCpuPercent,
                ActualValue = metrics.AverageCpuUsagePercent,
                Passed = metrics.AverageCpuUsagePercent <= targets.MaxCpuPercent,
                Message = metrics.AverageCpuUsagePercent > targets.MaxCpuPercent ? 
                    $"Exceeded target by {metrics.AverageCpuUsagePercent - targets.MaxCpuPercent:F2}%" : 
                    "Efficient CPU usage"
            };

            // Test 4: Memory Usage
            double peakMemoryMB = metrics.PeakMemoryUsageBytes / (1024.0 * 1024.0);
            // Example: a PeakMemoryUsageBytes of 629,145,600 gives 600.00 MB. That is above 500,
            // so the check fails with the message "Exceeded target by 100MB - possible memory
            // leak".
            results.Checks["MemoryUsage"] = new BenchmarkCheck
            {
                Name = "Memory Usage (peak)",
                TargetValue = targets.MaxMemoryMB,
                ActualValue = peakMemoryMB,
                Passed = peakMemoryMB <= targets.MaxMemoryMB,
                Message = peakMemoryMB > targets.MaxMemoryMB ? 
                    $"Exceeded target by {peakMemoryMB - targets.MaxMemoryMB:F0}MB - possible memory leak" : 
                    "Memory usage within limits"
            };

            // Test 5: Frame Timing Variance (prefer lower variance)
            results.Checks["FrameTimingVariance"] = new BenchmarkCheck
            {
                Name = "Frame Timing Variance (timing quality)",
                TargetValue = targets.MaxFrameTimingVarianceMs,
                ActualValue = metrics.FrameTimingVarianceMs,
                Passed = metrics.FrameTimingVarianceMs <= targets.MaxFrameTimingVarianceMs,
                Message = metrics.FrameTimingVarianceMs > targets.MaxFrameTimingVarianceMs ? 
                    $"Frame timing precision degraded by {metrics.FrameTimingVarianceMs - targets.MaxFrameTimingVarianceMs:F3}ms" : 
                    "Excellent frame timing precision"
            };

            // Test 6: Frame Duplication Rate
            double frameDuplicationRate = metrics.TotalFramesEncoded > 0 ? 
                ((double)metrics.FramesDuplicated / metrics.TotalFramesEncoded) * 100 : 0;
            
            // With zero encoded frames the rate is forced to 0, so the check passes instead of
            // dividing by zero. Example: 12 duplicated out of 200 encoded gives 6%, which fails
            // the default 5% target. Unlike the latency messages, this message does not include
            // the size of the excess.
            results.Checks["FrameDuplication"] = new BenchmarkCheck
            {
                Name = "Frame Duplication Rate",
                TargetValue = targets.MaxFrameDuplicationPercent,
                ActualValue = frameDuplicationRate,
                Passed = frameDuplicationRate <= targets.MaxFrameDuplicationPercent,
                Message = frameDuplicationRate > targets.MaxFrameDuplicationPercent ? 
                    "High duplication rate - check if window was minimized or WGC throttling" : 
                    "Acceptable duplication rate"
            };

            // Test 7: Texture Pool Exhaustion
            results.Checks["TexturePoolExhaustion"] = new BenchmarkCheck
            {
                Name = "Texture Pool Exhaustions",
                TargetValue = 0,
                ActualValue = metrics.TexturePoolExhaustionCount,
                Passed = metrics.TexturePoolExhaustionCount == 0,
                Message = metrics.TexturePoolExhaustionCount > 0 ? 
                    "Texture pool was exhausted - may indicate encoder stalling" : 
                    "No texture pool issues"
            };

            // Test 8: Device Lost Events
            results.Checks["DeviceLost"] = new BenchmarkCheck
            {
                Name = "Device Lost Events",
                TargetValue = 0,
                ActualValue = metrics.DeviceLostCount,
                Passed = metrics.DeviceLostCount == 0,
                Message = metrics.DeviceLostCount > 0 ? 
                    "GPU device was lost - check drivers and TDR events" : 
                    "No device issues"
            };

            // Determine overall status
            var failedChecks = results.Checks.Values.Count(c => !c.Passed);

            // Critical failures that cause FAIL
            var criticalFailures = new[] { "DeviceLost", "TexturePoolExhaustion" }
                .Count(name => results.Checks.ContainsKey(name) && !results.Checks[name].Passed);

            // Example: if CPU usage and device lost both fail, failedChecks is 2 and
            // criticalFailures is 1, so the run is FAIL. If only CPU usage fails, the run is
            // DEGRADED. The ContainsKey guard always holds here because both critical keys were
            // set above.
            if (failedChecks == 0)
            {
                results.Status = OverallStatus.PASS;
                Logger.Success("[BENCHMARK] All performance checks PASSED");
            }
            else if (criticalFailures > 0)
            {
                results.Status = OverallStatus.FAIL;
                Logger.Error($"[BENCHMARK] Benchmark FAILED - {criticalFailures} critical failures, {failedChecks} total failures");
            }
            else
            {
                results.Status = OverallStatus.DEGRADED;
                Logger.Warning($"[BENCHMARK] Performance DEGRADED - {failedChecks} non-critical failures");
            }

            // Returned whatever the status. Logging the table or exporting JSON is left to the
            // caller.
            return results;
        }
    }
}
