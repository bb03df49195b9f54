/*
 * Uploads recording files to the API, either from a ready list (video segments or sequence-frame
 * JPEGs) or through a streaming pipeline that extracts segments and uploads them as they arrive.
 * Both paths take upload targets from a URLPool that is filled up front and topped up in the
 * background when it runs low. A semaphore sized by AdaptiveConcurrency caps how many uploads run
 * at once, and each file goes through UploadFileWithRetryAsync, which retries with exponential
 * backoff and a timeout on each attempt. Results are gathered in concurrent bags and sorted by
 * index before they are returned, so completion order does not matter. The pipeline path also
 * checks that accepted extractions and uploads match one to one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Runtime.ExceptionServices;
using Gartetix.Core.Models.Recording;
using Gartetix.Core.Models.Events;
using Gartetix.Services.Recording.Segments;
using Gartetix.Services.Authentication;
using Gartetix.Services.API;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Upload;

/// <summary>
/// Coordinates uploads for one team and recording; each public call builds its own URL pool,
/// semaphore and result collections, so concurrent calls share only the API service and the ids.
/// </summary>
public class BatchedUploadCoordinator
{
    /// <summary>
    /// Number of upload URLs asked for in each pool refill, and the cap on the initial prefetch.
    /// </summary>
    private const int BatchSize = 50;
    private const int MinConcurrentUploads = 2;
    private const int MaxConcurrentUploads = 12;
    private const int MaxRetries = 5;
    private const int BaseRetryDelayMs = 1000;
    private const int MaxRetryDelayMs = 30000;
    /// <summary>
    /// When the pool reports fewer than this many available URLs, a background refill of BatchSize
    /// starts; it is also the item count up to which AdaptiveConcurrency picks 4.
    /// </summary>
    private const int PrefetchThreshold = 10;
    /// <summary>
    /// Limit for a single attempt, enforced by WithTimeoutAsync; a timeout counts as a failed
    /// attempt and is retried like any other exception.
    /// </summary>
    private const int UploadAttemptTimeoutSeconds = 60;
    
    private readonly string _teamId;
    private readonly string _recordingId;
    private readonly RecordingApiService _apiService;
    
    public BatchedUploadCoordinator(string teamId, string recordingId, AuthService authService)
    {
        _teamId = teamId;
        _recordingId = recordingId;
        // The API service is built here from the auth service and reused by every pool and upload
        // this instance starts.
        _apiService = new RecordingApiService(authService);
    }
    
    public async Task<List<UploadResult>> UploadSegmentsAsync(
        List<(int index, string path)> segments,
        IProgress<(double percent, string step)>? progress = null,
        CancellationToken ct = default)
    {
        // The content type string also selects the upload endpoint in PerformUploadAsync.
        return await UploadFilesAsync(segments, RecordingApiService.BatchUploadType.Segment, "video/mp4", progress, ct);
    }
    
    public async Task<List<UploadResult>> UploadSequenceFramesAsync(
        List<(int index, string path)> frames,
        IProgress<(double percent, string step)>? progress = null,
        CancellationToken ct = default)
    {
        return await UploadFilesAsync(frames, RecordingApiService.BatchUploadType.SequenceFrame, "image/jpeg", progress, ct);
    }
    
    /// <summary>
    /// Uploads every item concurrently and returns one result per item, sorted by index; if any
    /// upload still fails after its retries, the exception surfaces from Task.WhenAll and no list
    /// is returned.
    /// </summary>
    private async Task<List<UploadResult>> UploadFilesAsync(
        List<(int index, string path)> items,
        RecordingApiService.BatchUploadType uploadType,
        string contentType,
        IProgress<(double percent, string step)>? progress = null,
        CancellationToken ct = default)
    {
        if (items.Count == 0)
        {
            return new List<UploadResult>();
        }
        
        var totalItems = items.Count;
        Logger.Info($"BatchedUploadCoordinator: Starting upload of {totalItems} {uploadType} files");
        
        var urlPool = new URLPool(_apiService, _teamId, _recordingId, uploadType, BatchSize, PrefetchThreshold);
        
        // Only as many URLs as can be used are prefetched: 8 items request 8 and 200 items request
        // 50, with the rest fetched by background refills.
        await urlPool.EnsureAvailableAsync(Math.Min(totalItems, BatchSize), ct);
        
        var results = new ConcurrentBag<UploadResult>();
        var concurrency = AdaptiveConcurrency(totalItems);
        var semaphore = new SemaphoreSlim(concurrency);
        var completedCount = 0;
        
        // A task is created for every item at once; the semaphore, not the Select, limits how many
        // upload at the same time.
        var tasks = items.Select(async item =>
        {
            // The wait sits outside the try, so Release in the finally block runs only after a
            // slot was actually taken.
            await semaphore.WaitAsync(ct);
            
            try
            {
                var available = await urlPool.GetAvailableCountAsync();
                if (available < PrefetchThreshold)
                {
                    // The refill is fire-and-forget: this upload does not wait for it and goes
                    // straight on to AcquireAsync.
                    _ = Task.Run(() => urlPool.EnsureAvailableAsync(BatchSize, ct), ct);
                }
                
                var uploadInfo = await urlPool.AcquireAsync(ct);
                
                var uploadPath = await UploadFileWithRetryAsync(
                    item.path,
                    uploadInfo,
                    contentType,
                    ct);
                
                // Uploads finish on different threads, so the counter is incremented atomically;
                // for example, the 3rd of 12 completions reports 0.25.
                var completed = Interlocked.Increment(ref completedCount);
                var percent = (double)completed / totalItems;
                progress?.Report((percent, $"Uploading {uploadType}s..."));
                
                results.Add(new UploadResult 
                { 
                    Index = item.index, 
                    FilePath = uploadPath
                });
            }
            finally
            {
                semaphore.Release();
            }
        }).ToList();
        
        await Task.WhenAll(tasks);
        
        Logger.Success($"BatchedUploadCoordinator: Completed upload of {results.Count} files");
        // ConcurrentBag keeps no order, so results are sorted by the caller's index before
        // returning.
        return results.OrderBy(r => r.Index).ToList();
    }
    
    /// <summary>
    /// Extract segments and upload them in parallel using Channel pattern
    /// This overlaps extraction (I/O) with upload (network)
    /// </summary>
    public async Task<(List<SegmentVideoResult> extractions, List<UploadResult> uploads, List<int> rejectedIndices)> ExtractAndUploadSegmentsAsync(
        string videoPath,
        List<EventSegment> segments,
        List<TrackedEventData> normalizedEvents,
        string recordingId,
        IProgress<(double percent, string step)>? progress = null,
        CancellationToken ct = default)
    {
        if (segments.Count == 0)
        {
            return (new List<SegmentVideoResult>(), new List<UploadResult>(), new List<int>());
        }
        
        var totalSegments = segments.Count;
        Logger.Info($"BatchedUploadCoordinator: Starting extract+upload pipeline for {totalSegments} segments");
        
        // Create channel for extraction results - allows producer (extraction) to run ahead of consumer (upload)
        var channel = Channel.CreateUnbounded<SegmentVideoResult>(new UnboundedChannelOptions
        {
            SingleReader = false,  // Multiple upload workers
            SingleWriter = false
        });
        
        // Producer and consumer share the rejected indices: the producer adds to the bag and the
        // upload progress reads its count.
        var extractions = new ConcurrentBag<SegmentVideoResult>();
        var uploads = new ConcurrentBag<UploadResult>();
        var rejectedIndices = new ConcurrentBag<int>();

        // Producer task: Extract segments and write to channel
        var extractionTask = new Func<Task>(async () =>
        {
            // The async lambda is invoked at once, so extraction starts on the calling thread and
            // runs until its first real await while the consumer below is scheduled.
            try
            {
                // Initialize extraction service
                var extractionService = new SegmentVideoExtractionService();
                var extractedCount = 0;
                // Extraction progress is scaled into 0–30% of the overall bar; a reported 0.5
                // becomes 0.15.
                await foreach (var extraction in extractionService.ExtractSegmentsStreamingAsync(
                    videoPath,
                    segments,
                    normalizedEvents,
                    recordingId,
                    new Progress<(double percent, string step)>(p => 
                        progress?.Report((p.percent * 0.3, p.step)) // Extraction is 0-30%
                    ),
                    ct))
                {
                    // A non-viable extraction is logged, recorded as rejected and its file
                    // deleted. It counts as processed but is never written to the channel or the
                    // extractions bag, so it is neither uploaded nor part of the parity check.
                    if (!SegmentVideoExtractionService.IsViableSegmentVideo(extraction))
                    {
                        Logger.Warning(
                            "BatchedUploadCoordinator: Rejecting non-viable segment-{Index} (duration={Duration}ms, fileSizeKb={Size}, path={Path})",
                            extraction.SegmentIndex,
                            extraction.DurationMs,
                            extraction.FileSizeKb?.ToString() ?? "unknown",
                            string.IsNullOrWhiteSpace(extraction.LocalPath) ? "<missing>" : Path.GetFileName(extraction.LocalPath));

                        rejectedIndices.Add(extraction.SegmentIndex);
                        TryCleanupSegmentFile(extraction.LocalPath);
                        extractedCount++;
                        continue;
                    }

                    extractions.Add(extraction);
                    // The channel is unbounded, so this write never waits on uploads, and
                    // extracted files can pile up on disk ahead of the consumer.
                    await channel.Writer.WriteAsync(extraction, ct);
                    extractedCount++;
                }
                
                Logger.Info($"Extraction complete: {extractedCount} segments processed, {rejectedIndices.Count} rejected as non-viable");
            }
            finally
            {
                // Completing the writer in finally ends the consumer's ReadAllAsync loop even when
                // extraction throws or is cancelled; without it the consumer would wait forever.
                // Any producer exception then surfaces from the final Task.WhenAll.
                channel.Writer.Complete();
            }
        })();
        
        // Consumer task: Read from channel and upload with parallelism
        var uploadTask = Task.Run(async () =>
        {
            // The pipeline uses its own segment URL pool and prefetches min(total segments, 50)
            // URLs before reading the first extraction.
            var urlPool = new URLPool(
                _apiService,
                _teamId,
                _recordingId,
                RecordingApiService.BatchUploadType.Segment,
                BatchSize,
                PrefetchThreshold);
            
            await urlPool.EnsureAvailableAsync(Math.Min(totalSegments, BatchSize), ct);
            
            // The semaphore is sized by the total segment count, which includes segments that may
            // later be rejected.
            var semaphore = new SemaphoreSlim(AdaptiveConcurrency(totalSegments));
            var uploadedCount = 0;
            var uploadTasks = new List<Task>();
            
            await foreach (var extraction in channel.Reader.ReadAllAsync(ct))
            {
                // The slot is taken before the upload task starts, so reading from the channel
                // pauses while all slots are busy.
                await semaphore.WaitAsync(ct);
                
                var available = await urlPool.GetAvailableCountAsync();
                if (available < PrefetchThreshold)
                {
                    _ = Task.Run(() => urlPool.EnsureAvailableAsync(BatchSize, ct), ct);
                }
                
                var uploadTaskItem = Task.Run(async () =>
                {
                    try
                    {
                        var localPath = extraction.LocalPath;
                        // The file is checked before a URL is acquired from the pool, so a missing
                        // file fails without drawing a URL.
                        if (!File.Exists(localPath))
                        {
                            throw new FileNotFoundException($"Segment file missing before upload: {localPath}");
                        }

                        var uploadInfo = await urlPool.AcquireAsync(ct);

                        var uploadPath = await UploadFileWithRetryAsync(
                            localPath,
                            uploadInfo,
                            "video/mp4",
                            ct);
                        
                        // Report progress: Extraction 0-30%, Upload 30-60%
                        // Because rejected segments never enter upload stage, denominator shrinks to accepted segments
                        var completed = Interlocked.Increment(ref uploadedCount);
                        // Only rejections seen so far are subtracted, because the producer may
                        // still be adding to the bag. For example, 10 segments with 2 rejected and
                        // 4 uploaded gives 4/8, and the reported value is 0.3 + 0.5 × 0.3 = 0.45.
                        // The 1.0 fallback avoids dividing by zero.
                        var uploadedTarget = totalSegments - rejectedIndices.Count;
                        var uploadPercent = uploadedTarget > 0
                            ? (double)completed / uploadedTarget
                            : 1.0;
                        progress?.Report((0.3 + (uploadPercent * 0.3), "Uploading segments..."));
                        
                        uploads.Add(new UploadResult 
                        { 
                            Index = extraction.SegmentIndex, 
                            FilePath = uploadPath 
                        });
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, ct);
                
                // The tasks are kept so that in-flight uploads can be awaited once the channel
                // closes.
                uploadTasks.Add(uploadTaskItem);
            }
            
            // Wait for all uploads to complete
            await Task.WhenAll(uploadTasks);
            Logger.Info($"Upload complete: {uploads.Count} segments uploaded");
        }, ct);
        
        // Wait for both extraction and upload to complete
        await Task.WhenAll(extractionTask, uploadTask);
        
        // Bags are unordered, so all three lists are sorted by segment index.
        var orderedExtractions = extractions.OrderBy(e => e.SegmentIndex).ToList();
        var orderedUploads = uploads.OrderBy(u => u.Index).ToList();
        var orderedRejectedIndices = rejectedIndices.OrderBy(x => x).ToList();

        // Only accepted segments are expected. For example, 10 segments with 2 rejected must yield
        // exactly 8 extractions and 8 uploads with the same indices; otherwise an exception is
        // thrown after all uploads have run.
        ValidatePipelineParity(totalSegments - orderedRejectedIndices.Count, orderedExtractions, orderedUploads);
        
        Logger.Success($"BatchedUploadCoordinator: Pipeline complete - {extractions.Count} extractions, {uploads.Count} uploads, {rejectedIndices.Count} rejected");
        return (orderedExtractions, orderedUploads, orderedRejectedIndices);
    }

    /// <summary>
    /// Deletion failures are swallowed, and a missing file is skipped, so a rejected segment never
    /// stops the pipeline.
    /// </summary>
    private static void TryCleanupSegmentFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup is best-effort only.
        }
    }
    
    /// <summary>
    /// Returns the path produced by the upload call. A missing or empty file fails at once, before
    /// any attempt, since retrying cannot help it.
    /// </summary>
    private async Task<string> UploadFileWithRetryAsync(
        string localPath,
        RecordingApiService.UploadUrlInfo uploadInfo,
        string contentType,
        CancellationToken ct = default)
    {
        if (!File.Exists(localPath))
        {
            throw new FileNotFoundException($"Upload file does not exist: {localPath}");
        }

        var fileInfo = new FileInfo(localPath);
        if (fileInfo.Length <= 0)
        {
            throw new Exception($"Upload file is empty: {Path.GetFileName(localPath)}");
        }

        // There are up to five attempts; the exception filter is false on the fifth, so that
        // attempt's failure propagates unchanged instead of being caught.
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                return await WithTimeoutAsync(
                    TimeSpan.FromSeconds(UploadAttemptTimeoutSeconds),
                    () => PerformUploadAsync(localPath, uploadInfo, contentType, ct),
                    ct);
            }
            catch (Exception ex) when (attempt < MaxRetries)
            {
                Logger.Warning($"Upload attempt {attempt} failed for {Path.GetFileName(localPath)}, retrying...: {ex.Message}");

                // Backoff doubles from 1 s: the waits after attempts 1–4 are 1000, 2000, 4000 and
                // 8000 ms, each plus 0–400 ms of jitter, and the 30 s ceiling bounds the formula.
                var exponentialDelay = Math.Min(
                    BaseRetryDelayMs * (1 << Math.Max(0, attempt - 1)),
                    MaxRetryDelayMs);
                var jitter = Random.Shared.Next(0, 401);

                // The delay observes ct, so cancellation during backoff throws instead of starting
                // another attempt.
                await Task.Delay(exponentialDelay + jitter, ct);
            }
        }
        
        throw new Exception($"Upload failed after {MaxRetries} attempts: {Path.GetFileName(localPath)}");
    }
    
    private async Task<string> PerformUploadAsync(
        string localPath,
        RecordingApiService.UploadUrlInfo uploadInfo,
        string contentType,
        CancellationToken ct = default)
    {
        // The content type picks the endpoint: exactly "video/mp4" uses the segment upload, and
        // any other value uses the sequence-frame upload.
        if (contentType == "video/mp4")
        {
            return await _apiService.UploadSegmentFileAsync(localPath, uploadInfo, null);
        }

        return await _apiService.UploadSequenceFrameFileAsync(localPath, uploadInfo, null);
    }
    
    /// <summary>
    /// Worked values: 1 or 2 items give 2, 3 or 4 give 3, 5–10 give 4, 11–20 give 6, 21–40 give 8,
    /// and more than 40 give 12.
    /// </summary>
    private static int AdaptiveConcurrency(int totalItems)
    {
        if (totalItems <= 4) return Math.Max(2, Math.Min(totalItems, 3));
        if (totalItems <= PrefetchThreshold) return 4;   // Small batches: 4 concurrent
        if (totalItems <= 20) return 6;                   // Medium batches: 6 concurrent  
        if (totalItems <= 40) return 8;                   // Large batches: 8 concurrent
        return MaxConcurrentUploads;                      // Larger batches: 12 max concurrent
    }

    /// <summary>
    /// Throws unless both lists have exactly expectedTotal entries, neither repeats an index, and
    /// both hold the same set of indices.
    /// </summary>
    private static void ValidatePipelineParity(
        int expectedTotal,
        List<SegmentVideoResult> extracted,
        List<UploadResult> uploaded)
    {
        if (extracted.Count != expectedTotal)
        {
            throw new Exception($"Extraction count mismatch. Expected {expectedTotal}, got {extracted.Count}");
        }

        if (uploaded.Count != expectedTotal)
        {
            throw new Exception($"Upload count mismatch. Expected {expectedTotal}, got {uploaded.Count}");
        }

        // Collapsing to sets exposes duplicates: a list of 8 with one index repeated gives a set
        // of 7.
        var extractedIndices = extracted.Select(x => x.SegmentIndex).ToHashSet();
        var uploadedIndices = uploaded.Select(x => x.Index).ToHashSet();

        if (extractedIndices.Count != extracted.Count)
        {
            throw new Exception("Extracted segment indices are incomplete or duplicated");
        }

        if (uploadedIndices.Count != uploaded.Count)
        {
            throw new Exception("Uploaded segment indices are incomplete or duplicated");
        }

        if (!extractedIndices.SetEquals(uploadedIndices))
        {
            throw new Exception("Extracted and uploaded segment index sets do not match");
        }
    }

    /// <summary>
    /// Races the operation against a delay whose token is linked to ct; whichever finishes first
    /// decides the outcome.
    /// </summary>
    private static async Task<T> WithTimeoutAsync<T>(
        TimeSpan timeout,
        Func<Task<T>> operation,
        CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var timeoutTask = Task.Delay(timeout, timeoutCts.Token);
        Task<T> operationTask;

        operationTask = operation();

        // Cancelling ct also ends the delay task, which then wins the race and is reported through
        // the same TimeoutException.
        var winner = await Task.WhenAny(operationTask, timeoutTask);
        if (winner == timeoutTask)
        {
            throw new TimeoutException($"Upload attempt timed out after {(int)timeout.TotalSeconds}s");
        }

        // Once the operation has won, cancelling the linked source stops the pending delay;
        // awaiting operationTask then returns its value or rethrows its exception.
        timeoutCts.Cancel();
        return await operationTask;
    }
}
