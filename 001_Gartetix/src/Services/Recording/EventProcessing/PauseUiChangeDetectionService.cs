using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Gartetix.Core.Models.Events;
using Gartetix.Utilities;
using Windows.Media.Editing;
using Windows.Storage.Streams;

#pragma warning disable CA1416

namespace Gartetix.Services.Recording.EventProcessing;

/// <summary>
/// Applies pause classifications by detecting UI change near pause events.
///   - Groups pause_start/pause_end pairs
///   - Uses a pool of N MediaComposition clips (N = min(ProcessorCount, 8, pairCount))
///     and processes all pause pairs concurrently using a bounded channel pool.
///   - Applies all event class changes in one pass for efficiency.
/// </summary>
public sealed class PauseUiChangeDetectionService
{
    // Offset for end-state sampling (end_event_at + 200ms)
    // Using 200ms accounts for standard UI animation durations (100-200ms)
    private const int PauseEndOffsetMs = 200;

    // Internal sampling parameters (when endpoint samples show no visual change)
    private const int InternalComparisonSamplesMin = 3;
    private const int InternalComparisonSamplesMax = 7;
    private const int InternalSampleEdgeOffsetMs = 250;
    private const int SignificantHashDistanceThreshold = 5; // Hamming > this = visible change
    private const int PHashDimension = 50;
    private const int BinarySearchPrecisionMs = 250;
    private const int MinBufferFromStartMs = 500;
    private const int MinBufferFromEndMs = 500;
    private const int DefaultFallbackTimeMs = 1000;
    private const int ChangePointBufferMs = 1000;
    private const double MinPauseDurationForDetailedAnalysisSec = 2.0;

    // Clamping constants
    private const int MinimalPauseDurationMs = 250;
    private const int MinWordsForPauseReduction = 10;
    private const int ShortActionSequencePauseThresholdMs = 600;

    // Deep baseline search
    private const double MaxBaselineDistancePx = 150.0;
    private const int MinBaselineGapMs = 200;

    // Maximum look-back window for the deep baseline search.
    private const int MaxBaselineGapMs = 2000;

    // Retry count when a frame extraction yields a blank (all-false) perceptual hash.
    private const int MaxFrameExtractRetries = 3;

    // Delay between consecutive pHash retries to let the compositor publish a new frame.
    // 3 retries × 250ms = 750ms max total wait.
    private const int FrameRetryDelayMs = 250;

    // Extra samples for isolated pauses: offsets just before pause_start and just after pause_end.
    // Each extra sample has its own capture frame, so iterating positions gives
    // more chances to catch a brief change than multiple retries at the same position would.
    // The deep baseline (if any) is always tested first; a change against it wins immediately.
    private static readonly int[] PauseStartOffsetSamplesMs = [-300, -200];
    private static readonly int[] PauseEndAdditionalSamplesMs = [100, 200];

    private readonly string _videoPath;

    // Frame hash cache: shared across parallel pause pair workers to avoid redundant extraction.
    // Key: quantized time in milliseconds, Value: pHash result.
    private readonly Dictionary<int, bool[]> _frameHashCache = [];
    private readonly object _frameHashCacheLock = new();

    public PauseUiChangeDetectionService(string videoPath)
    {
        _videoPath = videoPath;
    }

    /// <summary>
    /// Analyzes video and applies event classification.
    /// </summary>
    /// <param name="events">Tracked events to be classified and cropped</param>
    /// <param name="ct">Cancellation token for cooperative cancellation</param>
    /// <returns>Updated events with recommended cropping times and classifications</returns>
    public async Task<List<TrackedEventData>> ApplyAsync(List<TrackedEventData> events, CancellationToken ct = default)
    {
        try
        {
            // Returns the caller's list itself, not a copy, when there is nothing to analyse.
            if (events.Count == 0)
            {
                return events;
            }

            // Find pause pairs (pause_start → pause_end)
            var pausePairs = FindPausePairs(events);
            if (pausePairs.Count == 0)
            {
                return events;
            }

            // Get video duration
            var videoFile = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(_videoPath);
            var mediaClip = await MediaClip.CreateFromFileAsync(videoFile);
            // Sample times are passed along with this duration, but times past the end of the
            // video are not clamped in the shown code.
            var durationMs = (int)Math.Round(mediaClip.OriginalDuration.TotalMilliseconds);

            // Skip parallel pool for single-pair cases
            if (pausePairs.Count == 1)
            {
                var composition = new MediaComposition();
                composition.Clips.Add(mediaClip);
                var result = await AnalyzePauseAsync(pausePairs[0], events, composition, durationMs, ct);
                var results = result is not null ? new List<PauseResult> { result } : [];
                return ApplyResults(events, results);
            }

            // Create pool of MediaComposition instances for parallel extraction
            var poolSize = Math.Max(1, Math.Min(Math.Min(Environment.ProcessorCount, 8), pausePairs.Count));
            var compositionPool = Channel.CreateBounded<MediaComposition>(poolSize);

            // The first pool slot reuses the already opened MediaClip
            var firstComposition = new MediaComposition();
            firstComposition.Clips.Add(mediaClip);
            await compositionPool.Writer.WriteAsync(firstComposition, ct);

            // Open a separate MediaClip for each remaining pool slot
            for (var i = 1; i < poolSize; i++)
            {
                // Each slot gets its own MediaClip from a fresh file handle, so parallel thumbnail
                // requests never share a clip.
                var videoFileCopy = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(_videoPath);
                var clipCopy = await MediaClip.CreateFromFileAsync(videoFileCopy);
                var compositionCopy = new MediaComposition();
                compositionCopy.Clips.Add(clipCopy);
                await compositionPool.Writer.WriteAsync(compositionCopy, ct);
            }

            Logger.Info("PauseUiChangeDetectionService: analyzing {Count} pause pairs with {Workers} parallel workers", pausePairs.Count, poolSize);

            // Analyze all pause pairs concurrently, acquiring a MediaComposition from the pool for each
            var tasks = pausePairs.Select(async pair =>
            {
                // Every task is started at once but blocks here until a composition is free, so at
                // most poolSize pairs extract frames concurrently while each composition is used
                // by one pair at a time.
                var composition = await compositionPool.Reader.ReadAsync(ct);
                try
                {
                    return await AnalyzePauseAsync(pair, events, composition, durationMs, ct);
                }
                finally
                {
                    // TryWrite always succeeds here because the channel capacity equals the pool
                    // size and each composition was read out before being returned, so the pool
                    // never loses a slot.
                    compositionPool.Writer.TryWrite(composition);
                }
            }).ToList();

            // Pairs whose endpoint frames could not be hashed yield null and are dropped, so their
            // events are left unchanged.
            var allResults = (await Task.WhenAll(tasks)).Where(r => r != null).Select(r => r!).ToList();

            return ApplyResults(events, allResults);
        }
        finally
        {
            // Release frame-hash cache so memory is not held past the event-pass lifetime.
            lock (_frameHashCacheLock)
            {
                // The cache is keyed only by time, so it is valid for this video only; clearing it
                // in finally also covers the early returns and exceptions.
                _frameHashCache.Clear();
            }
        }
    }

    /// <summary>
    /// Analyzes a single pause pair and returns the result.
    /// </summary>
    private async Task<PauseResult?> AnalyzePauseAsync(
        PausePair pair,
        List<TrackedEventData> events,
        MediaComposition composition,
        int durationMs,
        CancellationToken ct)
    {
        // Compare hash at pause_start against hash at pause_end + 200ms.
        // If the screen is visibly different, a UI change occurred during the pause
        // (even if it happened at the very start or very end, e.g. command palette opening at frame 0).
        // Using hash-vs-hash (not hash-vs-baseline) catches the common case where pause_start is
        // already the changed state and no more change happens after - comparing to a stale baseline
        // would wrongly reject those.
        var startHash = await FrameHashAtAsync(composition, pair.StartTimeMs, durationMs, ct);
        // The end sample is taken 200ms after pause_end so an animation triggered at pause_end has
        // settled; it may land past the video end for a pause near the end.
        var endHash = await FrameHashAtAsync(composition, pair.EndTimeMs + PauseEndOffsetMs, durationMs, ct);

        System.Diagnostics.Debug.WriteLine($"[CropV2][PauseDetect] PAIR {pair.StartTimeMs}-{pair.EndTimeMs} type={pair.PauseType} startIdx={pair.StartIndex} endIdx={pair.EndIndex}");

        // Without both endpoint hashes no comparison is possible, so the pair is skipped rather
        // than guessed.
        if (startHash is null || endHash is null)
        {
            return null;
        }

        var startToEndHamming = HammingDistance(startHash, endHash);
        // With 50×50 = 2500 bits, a distance of 6 or more differing bits counts as a visible
        // change.
        var hasChange = startToEndHamming > SignificantHashDistanceThreshold;
        System.Diagnostics.Debug.WriteLine($"[CropV2][PauseDetect]   endpoint test: startToEnd={startToEndHamming} => hasChange={hasChange}");

        // Only isolated pauses get these extra edge samples; other types go straight to interior
        // sampling.
        if (!hasChange && pair.PauseType == "isolated")
        {
            // Endpoint samples show no visual change, but the pause might still contain
            // a brief intermediate UI state around or inside the pause window.
            // Sample extra frames and compare each against the start/end
            // baselines. Any sample that differs from an endpoint indicates transient
            // activity around the pause.
            var pauseDurationMs = pair.EndTimeMs - pair.StartTimeMs;
            // Starting from the endpoint distance means a sample only counts if it is farther from
            // an endpoint than the endpoints are from each other.
            var maxDistance = startToEndHamming;
            var samplePoints = new List<int>();
            var deepBaseline = FindOptimalDeepBaseline(pair, events);
            if (deepBaseline.HasValue)
            {
                // The deep baseline is added first, so it is tested before the edge samples and a
                // change against it stops the loop immediately.
                samplePoints.Add(deepBaseline.Value);
            }

            // Try offsets just before pause_start - the change may appear slightly ahead
            // of pause_start depending on the action's visual timing, so
            // two independent samples are tested by design.
            foreach (var offset in PauseStartOffsetSamplesMs)
            {
                var sampleMs = pair.StartTimeMs + offset;
                // Offsets that would fall at or before time zero are dropped; end offsets are not
                // range-checked.
                if (sampleMs > 0)
                {
                    samplePoints.Add(sampleMs);
                }
            }

            foreach (var offset in PauseEndAdditionalSamplesMs)
            {
                samplePoints.Add(pair.EndTimeMs + offset);
            }

            // Add midpoint for pauses longer than 1s
            if (pauseDurationMs > 1000)
            {
                samplePoints.Add(pair.StartTimeMs + pauseDurationMs / 2);
                // For very long pauses (>2s), add more samples at quarter points
                if (pauseDurationMs > MaxBaselineGapMs)
                {
                    samplePoints.Add(pair.StartTimeMs + pauseDurationMs / 4);
                    samplePoints.Add(pair.StartTimeMs + 3 * pauseDurationMs / 4);
                }
            }

            foreach (var sampleMs in samplePoints)
            {
                ct.ThrowIfCancellationRequested();
                var sampleHash = await FrameHashAtAsync(composition, sampleMs, durationMs, ct);
                if (sampleHash is null)
                {
                    continue;
                }

                // Measure how far this sample is from each endpoint.
                var distToStart = HammingDistance(startHash, sampleHash);
                var distToEnd = HammingDistance(endHash, sampleHash);
                var maxDist = Math.Max(distToStart, distToEnd);
                if (maxDist > maxDistance)
                {
                    maxDistance = maxDist;
                    // Mark as change if EITHER distance exceeds threshold.
                    // This catches give/take patterns where the sample is closer to one endpoint.
                    if (maxDist > SignificantHashDistanceThreshold)
                    {
                        hasChange = true;
                        System.Diagnostics.Debug.WriteLine($"[CropV2][PauseDetect]      sample {sampleMs} maxDist={maxDist} => CHANGE DETECTED");
                        // The first sample past the threshold ends the loop, so later samples are
                        // not fetched.
                        break;
                    }
                }
            }
        }

        // If still no change at endpoints, do intermediate sampling
        // This catches brief UI state changes that occur within the pause but are reverted
        if (!hasChange)
        {
            hasChange = await DetectInternalUiChangeAsync(pair.StartTimeMs, pair.EndTimeMs, startHash, endHash, composition, durationMs, ct);
            System.Diagnostics.Debug.WriteLine($"[CropV2][PauseDetect]   internal UI change check: hasChange={hasChange}");
        }

        // If we have a change, find when it occurred (so last_change_time_ms is meaningful).
        // Only computed for pauses longer than the detailed-analysis threshold.
        int? lastChangeTimeMs = null;
        var pairDurationSec = (pair.EndTimeMs - pair.StartTimeMs) / 1000.0;
        // Short changed pauses keep LastChangeTimeMs null, which steers ApplyResults to the
        // default or no-crop branches.
        if (hasChange && pairDurationSec > MinPauseDurationForDetailedAnalysisSec)
        {
            lastChangeTimeMs = await FindLastChangeTimestampAsync(pair.StartTimeMs, pair.EndTimeMs, endHash, composition, durationMs, ct);
        }

        return new PauseResult(
            pair.StartIndex,
            pair.EndIndex,
            pair.StartTimeMs,
            pair.EndTimeMs,
            pair.PauseType,
            hasChange,
            lastChangeTimeMs);
    }

    /// <summary>
    /// Translates per-pair PauseResults back into per-event TrackedEventData updates.
    /// </summary>
    private List<TrackedEventData> ApplyResults(List<TrackedEventData> events, List<PauseResult> results)
    {
        // A shallow copy of the list: results replace entries by index, so the caller's list is
        // not modified, while unchanged entries are the same objects.
        var eventDataList = events.ToList();

        foreach (var result in results)
        {
            // Always set the end index to detected state
            // 100 = meaningful change found, 0 = no meaningful change detected
            eventDataList[result.EndIndex] = eventDataList[result.EndIndex].With(
                uiChange: result.HasChange ? 100 : 0,
                keepUnsetValues: true);

            // PauseType is compared as an exact string; any type other than these three only gets
            // uiChange set.
            if (result.PauseType == "action_sequence")
            {
                var pauseDurationMs = result.EndTimeMs - result.StartTimeMs;

                // Start cropping the video when active area changes
                if (result.HasChange && result.LastChangeTimeMs.HasValue)
                {
                    eventDataList[result.StartIndex] = eventDataList[result.StartIndex].With(
                        lastChangedFrame: result.LastChangeTimeMs.Value,
                        keepUnsetValues: true);
                }
                else if (result.HasChange || pauseDurationMs >= ShortActionSequencePauseThresholdMs)
                {
                    // Default 250ms after pause_start for long/changed pauses
                    // Short non-change pauses (< 600ms) are left without a CropStart override
                    eventDataList[result.StartIndex] = eventDataList[result.StartIndex].With(
                        lastChangedFrame: result.StartTimeMs + MinimalPauseDurationMs,
                        keepUnsetValues: true);
                }
            }
            else if (result.PauseType == "within_event" && result.HasChange)
            {
                // For long within_event pauses, crop at the detected change point
                if (result.LastChangeTimeMs.HasValue)
                {
                    eventDataList[result.StartIndex] = eventDataList[result.StartIndex].With(
                        lastChangedFrame: result.LastChangeTimeMs.Value,
                        keepUnsetValues: true);
                }
            }
            else if (result.PauseType == "isolated")
            {
                // For long isolated pauses with detected changes, crop at the change point
                // when it lies strictly inside the pause.
                if (result.HasChange && result.LastChangeTimeMs.HasValue)
                {
                    var lastChangeMs = result.LastChangeTimeMs.Value;
                    // The change time must lie strictly inside the pause; otherwise no crop start
                    // is written.
                    if (lastChangeMs > result.StartTimeMs && lastChangeMs < result.EndTimeMs)
                    {
                        eventDataList[result.StartIndex] = eventDataList[result.StartIndex].With(
                            lastChangedFrame: result.LastChangeTimeMs.Value,
                            keepUnsetValues: true);
                    }
                }
                else
                {
                    // Only shorten the pause to 250ms after pause_start when the pause_end
                    // event carries more than MinWordsForPauseReduction words.
                    if ((eventDataList[result.EndIndex].Words?.Count ?? 0) > MinWordsForPauseReduction)
                    {
                        eventDataList[result.StartIndex] = eventDataList[result.StartIndex].With(
                            lastChangedFrame: result.StartTimeMs + MinimalPauseDurationMs,
                            keepUnsetValues: true);
                    }
                }
            }
        }

        return eventDataList;
    }

    // ==================== Change Detection Methods ====================
    //
    // BASELINE COMPARISON LOGIC:
    // hash_at_pause_start vs hash_at_pause_end → determines if change occurred
    // Used both for detecting changes and finding the exact change point.

    /// <summary>
    /// Detects a transient UI change inside the pause window by sampling
    /// evenly spaced interior positions and comparing them to the endpoints.
    /// </summary>
    private async Task<bool> DetectInternalUiChangeAsync(
        int startTimeMs,
        int endTimeMs,
        bool[] startHash,
        bool[] endHash,
        MediaComposition composition,
        int durationMs,
        CancellationToken ct)
    {
        var pauseDurationMs = Math.Max(0, endTimeMs - startTimeMs);
        // Pauses under 250ms are never sampled internally, so they can only be marked changed by
        // the endpoint or edge tests.
        if (pauseDurationMs < InternalSampleEdgeOffsetMs)
        {
            // Don't try internal sampling for very short pauses
            return false;
        }

        // Decide how many interior samples to take based on pause length.
        // One interior sample per second (capped between min and max).
        // For longer pauses, we want higher resolution to catch transient events like DOM updates
        // that might only appear for a fraction of a second between sparse samples.
        var pauseSeconds = (int)Math.Floor(pauseDurationMs / 1000.0);
        var numSamples = Math.Max(InternalComparisonSamplesMin,
                                  Math.Min(InternalComparisonSamplesMax, pauseSeconds));

        // Interior sample points, evenly spaced, excluding a small margin near the
        // pause edges (so we don't accidentally re-test the exact endpoints).

        // Define interior sampling window (avoid edge effects)
        var effectiveStart = startTimeMs + InternalSampleEdgeOffsetMs;
        var effectiveEnd = endTimeMs - InternalSampleEdgeOffsetMs;

        // For a pause under 500ms the 250ms margins would cross, so the full range is used
        // instead.
        if (effectiveEnd <= effectiveStart)
        {
            // Pause too short for edge offset, sample whole range
            effectiveStart = startTimeMs;
            effectiveEnd = endTimeMs;
        }

        // Compare each sample against:
        // - the previous sample: catches changes within the pause
        // - the START and END hashes: catches changes that occur gradually
        var previousHash = startHash;
        for (var i = 1; i <= numSamples; i++)
        {
            ct.ThrowIfCancellationRequested();

            // Space samples evenly across the pause, never equal to endpoints.
            var t = (double)i / (numSamples + 1);
            var sampleMs = (int)Math.Round(effectiveStart + (effectiveEnd - effectiveStart) * t);

            var sampleHash = await FrameHashAtAsync(composition, sampleMs, durationMs, ct);
            if (sampleHash is not null)
            {
                // Check distance from previous sample (transient changes within pause)
                var previousDistance = HammingDistance(previousHash, sampleHash);
                if (previousDistance > SignificantHashDistanceThreshold)
                {
                    return true;
                }

                // Check distance from START and END hashes (changes that occur gradually, not between samples)
                var startDistance = HammingDistance(startHash, sampleHash);
                var endDistance = HammingDistance(endHash, sampleHash);
                if (startDistance > SignificantHashDistanceThreshold || endDistance > SignificantHashDistanceThreshold)
                {
                    return true;
                }

                // A failed sample is skipped without updating previousHash, so the next sample is
                // compared with the last good one.
                previousHash = sampleHash;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the timestamp of the last UI change within a pause interval using binary search (baseline method).
    /// </summary>
    private async Task<int> FindLastChangeTimestampAsync(
        int startTimeMs,
        int endTimeMs,
        bool[] endHash,
        MediaComposition composition,
        int durationMs,
        CancellationToken ct)
    {
        var left = startTimeMs;
        var right = endTimeMs;
        var lastChange = startTimeMs; // Default to start if no change found

        // Binary search to find the last frame that differs from endHash
        while (right - left > BinarySearchPrecisionMs)
        {
            ct.ThrowIfCancellationRequested();

            // Both bounds are non-negative ints, so the sum stays in range for any real video
            // time.
            var mid = (left + right) / 2;
            var midHash = await FrameHashAtAsync(composition, mid, durationMs, ct);

            if (midHash is null)
            {
                // Fallback: use 1 second after pause start
                return startTimeMs + DefaultFallbackTimeMs;
            }

            var distance = HammingDistance(endHash, midHash);
            if (distance > SignificantHashDistanceThreshold)
            {
                // Change detected in this range
                // Record last position where change was seen
                lastChange = mid;
                // Keep searching the right half to find the LAST change
                left = mid;
            }
            else
            {
                // No meaningful change at mid
                // Move search to left half
                right = mid;
            }
        }

        // Set crop start 1 second after the end of the LAST change point found.
        // This ensures CropStart is AFTER all UI changes have completed.
        // For short-lived state (like dropdown that opens and closes), this will find the change
        // and set CropStart right after it, preventing open/close animation from being shown.
        var cropStart = lastChange + ChangePointBufferMs;

        // Clamp to valid range
        if (cropStart - startTimeMs < MinBufferFromStartMs)
        {
            cropStart = startTimeMs + MinBufferFromStartMs;
        }

        // This end clamp runs after the start clamp, so when the pause is under 1000ms the end
        // margin wins and the result can fall before start + 500.
        if (endTimeMs - cropStart < MinBufferFromEndMs)
        {
            cropStart = endTimeMs - MinBufferFromEndMs;
        }

        // Ensure valid result (cropStart must be within pause interval)
        if (cropStart >= endTimeMs)
        {
            cropStart = endTimeMs - MinBufferFromEndMs;
        }

        // If the pause is 500ms or shorter, end - 500 can reach or pass the start, and this resets
        // to start + 500, which can reach or pass the end; callers only reach here for pauses over
        // 2s.
        if (cropStart <= startTimeMs)
        {
            cropStart = startTimeMs + MinBufferFromStartMs;
        }

        return cropStart;
    }

    // ==================== Helper Methods ====================

    /// <summary>
    /// Deep baseline for isolated-pause comparison. Walks back from
    /// pair.StartTimeMs over events within MaxBaselineGapMs that carry no event
    /// type and whose cursor is near the pause position, and returns the earliest
    /// such timestamp, or null. The scan stops at the first typed event or at
    /// the first event too far from the pause position.
    /// </summary>
    private static int? FindOptimalDeepBaseline(PausePair pair, List<TrackedEventData> events)
    {
        if (pair.X is null || pair.Y is null)
        {
            return null;
        }

        var minTime = pair.StartTimeMs - MaxBaselineGapMs;
        // The walk-back below relies on events being in time order, since it scans this filtered
        // list from the end.
        var candidates = events
            .Where(e => e.Timestamp >= minTime && e.Timestamp < pair.StartTimeMs)
            .ToList();

        int? bestMatch = null;
        for (var i = candidates.Count - 1; i >= 0; i--)
        {
            var e = candidates[i];
            if (e.Timestamp >= pair.StartTimeMs)
            {
                continue;
            }

            // Any typed event ends the walk, so the baseline never reaches past the nearest typed
            // event.
            if (e.EventType != null)
            {
                break;
            }

            var dx = pair.X.Value - e.X;
            var dy = pair.Y.Value - e.Y;
            // The square is computed in int before widening, so it assumes coordinate gaps small
            // enough not to overflow.
            var distance = Math.Sqrt((double)(dx * dx + dy * dy));
            if (distance > MaxBaselineDistancePx)
            {
                break;
            }

            // Overwritten on each accepted step, so the result is the earliest event in the
            // unbroken run next to the pause.
            bestMatch = e.Timestamp;
        }

        if (bestMatch is null)
        {
            return null;
        }

        var gap = pair.StartTimeMs - bestMatch.Value;
        // e.g. pause at 5000 with an untyped event at 4900 gives a 100ms gap, under 200ms, so no
        // baseline is used.
        if (gap < MinBaselineGapMs || gap > MaxBaselineGapMs)
        {
            return null;
        }

        return bestMatch;
    }

    /// <summary>
    /// Builds pause pairs (pause_start → pause_end) from the event list.
    /// </summary>
    private static List<PausePair> FindPausePairs(List<TrackedEventData> events)
    {
        var pairs = new List<PausePair>();
        // A stack pairs each pause_end with the latest open pause_start, so nested pauses pair
        // inner first; a pause_end with no open start is ignored and unmatched starts produce no
        // pair.
        var stack = new Stack<int>();

        for (int i = 0; i < events.Count; i++)
        {
            var evt = events[i];

            if (evt.EventType == "pause_start")
            {
                stack.Push(i);
            }
            else if (evt.EventType == "pause_end" && stack.Count > 0)
            {
                var startIdx = stack.Pop();
                pairs.Add(new PausePair(
                    StartIndex: startIdx,
                    EndIndex: i,
                    PauseType: events[startIdx].PauseType ?? "isolated",
                    PauseContext: events[startIdx].PauseContext,
                    StartTimeMs: events[startIdx].Timestamp,
                    EndTimeMs: events[i].Timestamp,
                    X: events[startIdx].X,
                    Y: events[startIdx].Y));
            }
        }

        return pairs;
    }

    /// <summary>
    /// Extracts a frame thumbnail at the given time and computes a perceptual hash.
    /// Accepts a shared MediaComposition to avoid allocating new clips for each pause pair.
    /// Checks cache first to avoid redundant extraction across parallel workers.
    /// </summary>
    private async Task<bool[]?> FrameHashAtAsync(MediaComposition composition, int timeMs, int durationMs, CancellationToken ct)
    {
        // Quantize to 50ms so nearby requests from parallel workers share a cache entry.
        var quantizedMs = (timeMs / 50) * 50;

        // Check cache first — an empty array marks a previously failed extraction.
        lock (_frameHashCacheLock)
        {
            if (_frameHashCache.TryGetValue(quantizedMs, out var cached))
            {
                // An empty array here is the shared Array.Empty instance stored after all retries
                // failed; the reference check tells it apart from a real hash, so a failed time is
                // re-extracted on every request instead of being returned as a hash.
                if (!ReferenceEquals(cached, Array.Empty<bool>()))
                {
                    return cached;
                }

                // Negative result was previously cached — extract again rather than giving up.
                Logger.Debug("FrameHashAt: negative cache hit at {Ms}ms (blank frame cached, will re-extract)",
                    quantizedMs);
            }
        }

        // Retry up to MaxFrameExtractRetries times. Composition.GetThumbnailAsync at
        // compositor-transition instants can return a frame not yet published by the
        // compositor, producing an all-false pHash that poisons everything downstream.
        for (var attempt = 0; attempt < MaxFrameExtractRetries; attempt++)
        {
            try
            {
                var thumb = await composition.GetThumbnailAsync(
                    TimeSpan.FromMilliseconds(quantizedMs),
                    PHashDimension,
                    PHashDimension,
                    VideoFramePrecision.NearestFrame);

                using (thumb)
                {
                    var hash = await BuildPerceptualHashAsync(thumb);

                    // Success requires at least one true bit (non-blank image).
                    // An all-false hash (blank mid-transition frame) must NOT be cached,
                    // and we must retry rather than returning null immediately.
                    if (hash is not null && Array.Exists(hash, b => b))
                    {
                        lock (_frameHashCacheLock)
                        {
                            _frameHashCache[quantizedMs] = hash;
                        }

                        return hash;
                    }

                    // Blank frame — fall through to retry after delay
                    Logger.Warning(
                        "FrameHashAt: blank pHash at {Ms}ms (attempt {Attempt}/{Max}) — compositor mid-publish, will retry",
                        quantizedMs,
                        attempt + 1,
                        MaxFrameExtractRetries);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "FrameHashAt: frame extraction failed at {Ms}ms (attempt {Attempt}/{Max})", quantizedMs, attempt + 1, MaxFrameExtractRetries);
                // An exception on the last attempt returns at once, skipping the delay and the
                // failure marker below.
                if (attempt == MaxFrameExtractRetries - 1)
                {
                    return null;
                }
            }

            // Wait before retrying — gives MediaComposition time to commit a new frame
            await Task.Delay(FrameRetryDelayMs, ct);
        }

        // All retries exhausted — cache an empty array so callers can distinguish
        // "never extracted" (key absent) from "extraction failed" (key present, Length == 0).
        lock (_frameHashCacheLock)
        {
            // The failure marker is written only after every attempt ended in a blank frame; the
            // exception path returns null on its last attempt without writing it.
            _frameHashCache[quantizedMs] = Array.Empty<bool>();
        }

        Logger.Warning("FrameHashAt: all {Retries} retries exhausted at {Ms}ms — returning null", MaxFrameExtractRetries, quantizedMs);
        return null;
    }

    /// <summary>
    /// Computes a perceptual hash from an image stream scaled to 50×50 BGRA pixels.
    /// Fast thumbnail-based hash that survives codec compression.
    /// </summary>
    private static async Task<bool[]?> BuildPerceptualHashAsync(IRandomAccessStream stream)
    {
        // The stream is rewound because the decoder reads from the current position.
        stream.Seek(0);
        var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var transform = new global::Windows.Graphics.Imaging.BitmapTransform
        {
            ScaledWidth = PHashDimension,
            ScaledHeight = PHashDimension,
            InterpolationMode = global::Windows.Graphics.Imaging.BitmapInterpolationMode.Linear
        };

        var data = await decoder.GetPixelDataAsync(
            global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            transform,
            global::Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            global::Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

        var pixels = data.DetachPixelData();
        // Fewer than 4 bytes means not even one BGRA pixel, and would divide by zero in the
        // average.
        if (pixels.Length < 4)
        {
            return null;
        }

        var pixelCount = pixels.Length / 4;
        long lumSum = 0;
        var gray = new byte[pixelCount];

        for (var i = 0; i < pixelCount; i++)
        {
            var offset = i * 4;
            var b = pixels[offset];
            var g = pixels[offset + 1];

            // BT.601 luma: (299*R + 587*G + 114*B) / 1000
            var lum = (byte)((pixels[offset + 2] * 299 + g * 587 + b * 114) / 1000);
            gray[i] = lum;
            lumSum += lum;
        }

        // Each bit records whether a pixel is brighter than the frame's mean luma, so the hash
        // follows layout rather than overall brightness.
        var avg = (int)(lumSum / pixelCount);
        var bits = new bool[pixelCount];
        for (var i = 0; i < pixelCount; i++)
        {
            bits[i] = gray[i] > avg;
        }

        return bits;
    }

    /// <summary>
    /// Computes Hamming distance between two perceptual hashes.
    /// </summary>
    private static int HammingDistance(bool[] a, bool[] b)
    {
        if (a.Length != b.Length)
        {
            // int.MaxValue exceeds any threshold, so hashes of different sizes always read as a
            // change.
            return int.MaxValue;  // Invalid comparison, treated as a change
        }

        var distance = 0;
        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                distance++;
            }
        }

        return distance;
    }

    // ==================== Value Types ====================

    /// <summary>
    /// Represents a pause_start → pause_end pair with computed timestamps.
    /// </summary>
    private sealed record PausePair(
        int StartIndex,
        int EndIndex,
        string PauseType,
        string? PauseContext,
        int StartTimeMs,
        int EndTimeMs,
        int? X,
        int? Y);

    /// <summary>
    /// Represents detected UI change for a single pause period.
    /// </summary>
    private sealed record PauseResult(
        int StartIndex,
        int EndIndex,
        int StartTimeMs,
        int EndTimeMs,
        string PauseType,
        bool HasChange,
        int? LastChangeTimeMs);
}
#pragma warning restore CA1416
