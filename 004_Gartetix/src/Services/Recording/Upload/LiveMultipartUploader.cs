/*
 * Streams a file that is still growing into an S3-style multipart upload, using presigned part
 * URLs from the API service, and then finishes the upload with a complete call. StartPolling runs
 * a background loop. Each cycle measures the file, cuts every whole 5 MiB span past the streamed
 * offset into numbered parts, uploads them, and records the offset, the next part number and the
 * ETags under a lock. FinalizeAndCompleteMultipartAsync must come last: it cancels the loop,
 * snapshots that state, uploads the rest (including a held-back part 1) and sends the sorted,
 * contiguous part list. Each part upload reads its byte range into memory and retries transient
 * failures with a fresh URL and a growing backoff.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.API;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Upload;

/// <summary>
/// Uploads a main video file as S3 multipart while recording is still writing.
///
/// Lifecycle:
///   1. construct -> create with the presigned multipart info from the API (the URN is recordingId)
///   2. <see cref="StartPolling"/>                    -> background loop streams parts as the file grows.
///      When <c>holdBackFirstPart</c> is set, part 1 is held as a reserve and only later parts are streamed.
///   3. <see cref="FinalizeAndCompleteMultipartAsync"/> -> stop loop, upload part 1 (if held back) + all tail
///      parts, complete the multipart upload.
/// </summary>
public sealed class LiveMultipartUploader : IAsyncDisposable
{
    /// <summary>
    /// Every part except the last has exactly this length, so a part's offset is always (partNumber
    /// - 1) × 5 MiB; for example, part 4 starts at 15 MiB.
    /// </summary>
    private const int PartSizeBytes = 5 * 1024 * 1024; // classic multipart part size
    private const int LivePollMaxConcurrentParts = 2;  // only the small live-poll parts run concurrently
    private const int FinalizeMaxConcurrentParts = 1;  // keep the final tail + held-back part 1 upload strictly sequential
    private const int PartUrlBatchSize = 100;
    private const int MaxPartNumber = 10000;           // S3 hard limit
    /// <summary>
    /// 5,242,880 bytes × 10,000 parts = 52,428,800,000 bytes; finalize rejects a larger file before
    /// planning any parts.
    /// </summary>
    private const long MaxFileSizeBytes = (long)PartSizeBytes * MaxPartNumber; // max part count of full-size parts

    private const int PollIntervalMs = 200;
    private const int PartUploadMaxAttempts = 8;
    /// <summary>
    /// Before jitter, the retry delay doubles after each failed attempt: 2, 4, 8, 16 and 32 s, then
    /// it is held at 60 s.
    /// </summary>
    private const int InitialBackoffMs = 2_000;
    private const int MaxBackoffMs = 60_000;
    private const int MaxConsecutivePollFailures = 5;
    /// <summary>
    /// Upper bound on the poll loop's delay after consecutive failed cycles.
    /// </summary>
    private const int MaxPollBackoffMs = 30_000;

    private readonly RecordingApiService _api;
    private readonly RecordingApiService.MultipartUploadKind _kind;
    private readonly string _teamId;
    private readonly string _recordingId;
    private readonly MainVideoMultipartInfo _multipart;
    private readonly string _filePath;
    private readonly string _logLabel;
    private readonly bool _holdBackFirstPart;

    // Mutable progress
    private readonly object _stateLock = new();
    /// <summary>
    /// Guarded by _stateLock together with the two fields below; only a fully successful live cycle
    /// writes it, and it is kept sorted by part number.
    /// </summary>
    private readonly List<RecordingApiService.MultipartUploadedPart> _streamedParts = [];
    /// <summary>
    /// First byte not yet covered by a streamed part; it starts at 5 MiB when part 1 is held back.
    /// </summary>
    private long _streamedByteOffset;
    private int _nextPartNumber;
    /// <summary>
    /// Volatile so the poll loop's thread sees a stop request without taking the lock.
    /// </summary>
    private volatile bool _stopPollingRequested;
    private Task? _pollTask;
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Stays 0 until DisposeAsync swaps it to 1, so a second dispose call returns at once.
    /// </summary>
    private int _disposeGate;

    public LiveMultipartUploader(
        RecordingApiService api,
        RecordingApiService.MultipartUploadKind kind,
        string teamId,
        string recordingId,
        MainVideoMultipartInfo multipart,
        string filePath,
        string logLabel,
        // When true, part 1 is held back and uploaded only at finalize. Set false to stream
        // part 1 live like every other part. Each part is read fully into memory before uploading.
        bool holdBackFirstPart = true)
    {
        // With hold-back, the loop starts at offset 5 MiB and part 2, so the first 5 MiB are read
        // only at finalize and include any rewrite of the file start made before then.
        _holdBackFirstPart = holdBackFirstPart;
        _streamedByteOffset = holdBackFirstPart ? PartSizeBytes : 0;
        _nextPartNumber = holdBackFirstPart ? 2 : 1;
        _api = api;
        _kind = kind;
        _teamId = teamId;
        _recordingId = recordingId;
        _multipart = multipart;
        _filePath = filePath;
        _logLabel = string.IsNullOrWhiteSpace(logLabel) ? "LiveMultipart" : logLabel;
    }

    public void StartPolling()
    {
        // A second call is ignored instead of starting another loop that would race on the same
        // offsets.
        if (_pollTask is not null)
        {
            Logger.Warning("[{Label}] StartPolling called twice; ignoring", _logLabel);
            return;
        }

        _stopPollingRequested = false;
        // The token source must exist before Task.Run, because PollLoopAsync reads its token once
        // at start.
        _pollCts = new CancellationTokenSource();
        _pollTask = Task.Run(PollLoopAsync);
        Logger.Info("[{Label}] Started polling upload_id={UploadId} file={File}",
            _logLabel, _multipart.UploadId, Path.GetFileName(_filePath));
    }

    /// <summary>
    /// Signal poll loop to stop and wait. Does not cancel in-flight uploads; fast-path
    /// for the clean-stop flow where we're about to do additional uploads in finalize.
    /// </summary>
    public async Task StopPollingAndWaitAsync()
    {
        if (_pollTask is null) return;

        // The token is not cancelled here, so the loop exits after its current cycle, or after its
        // pending delay of up to 30 s, because that delay only ends early on cancellation.
        _stopPollingRequested = true;

        var pollTask = _pollTask;
        try
        {
            await pollTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning("[{Label}] Poll task ended with: {Message}", _logLabel, ex.Message);
        }
        finally
        {
            // Clears the handle only if no new loop replaced it during the await, so StartPolling
            // can run again afterwards.
            if (ReferenceEquals(_pollTask, pollTask))
                _pollTask = null;
        }
    }

    /// <summary>
    /// Abort the polling loop as much as possible (used for the error path / user cancel).
    /// In-flight file reads or Part URL requests stop at the next cancellation checkpoint.
    /// </summary>
    public async Task CancelPollingAndWaitAsync()
    {
        if (_pollTask is null) return;

        _stopPollingRequested = true;
        // Cancelling aborts the cycle in flight; state advances only after a whole cycle succeeds,
        // so the parts of an aborted cycle are left for finalize to upload.
        _pollCts?.Cancel();

        var pollTask = _pollTask;
        try
        {
            await pollTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* expected */ }
        catch (Exception ex)
        {
            Logger.Warning("[{Label}] Poll task cancelled with: {Message}", _logLabel, ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_pollTask, pollTask))
                _pollTask = null;
        }
    }

    /// <summary>
    /// Stop the poll loop, upload the held-back reserve part 1 (when used) and all un-streamed
    /// tail bytes, then call CompleteMultipartUpload.
    /// Returns the result of the complete-multipart call.
    /// </summary>
    public async Task<string> FinalizeAndCompleteMultipartAsync(
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Cancelling rather than only stopping drops any live part upload in progress; finalize
        // redoes that range from the snapshot below instead of waiting for it.
        await CancelPollingAndWaitAsync().ConfigureAwait(false);
        _pollCts?.Dispose();
        _pollCts = null;

        if (!File.Exists(_filePath))
            throw new FileNotFoundException($"[{_logLabel}] file not found for multipart finalize", _filePath);

        // The size is taken once here, so bytes appended after this point are not uploaded.
        var totalSize = new FileInfo(_filePath).Length;
        if (totalSize <= 0) throw new IOException($"[{_logLabel}] file is empty");
        if (totalSize > MaxFileSizeBytes)
            throw new IOException($"[{_logLabel}] file exceeds max size ({totalSize} bytes)");

        long offset;
        int nextPart;
        List<RecordingApiService.MultipartUploadedPart> aggregated;
        // The snapshot stays valid afterwards, because the loop has ended and nothing else writes
        // these fields.
        lock (_stateLock)
        {
            offset = _streamedByteOffset;
            nextPart = _nextPartNumber;
            aggregated = _streamedParts.ToList();
        }

        // A file under 5 MiB with nothing streamed is uploaded as a single part 1 of any size; the
        // int cast cannot overflow because the size is below 5 MiB.
        if (totalSize < PartSizeBytes && aggregated.Count == 0)
        {
            Logger.Info("[{Label}] single-part finalize size={Size}", _logLabel, totalSize);
            var singlePartUrl = (await _api.RequestMultipartPartUrlsAsync(
                    _kind, _teamId, _recordingId, _multipart.UploadId, _multipart.S3Key, [1], cancellationToken)
                .ConfigureAwait(false)).FirstOrDefault()
                ?? throw new InvalidOperationException($"[{_logLabel}] no presigned URL for part 1");
            var etag = await UploadPartFromFileWithRetryAsync(
                partNumber: 1,
                offset: 0,
                length: (int)totalSize,
                initialPresignedUrl: singlePartUrl.UploadUrl,
                cancellationToken).ConfigureAwait(false);
            var singleParts = new List<RecordingApiService.MultipartUploadedPart>
            {
                new() { PartNumber = 1, Etag = etag },
            };
            progress?.Report(1.0);
            return await _api.CompleteMultipartUploadAsync(
                _kind, _teamId, _recordingId, _multipart.UploadId, _multipart.S3Key,
                    singleParts, cancellationToken)
                .ConfigureAwait(false);
        }

        // A held-back part 1 is always planned as the full first 5 MiB.
        var chunks = new List<PartChunk>();
        if (_holdBackFirstPart)
            chunks.Add(new PartChunk(PartNumber: 1, Offset: 0, Length: PartSizeBytes));

        // Remaining full parts
        long cursor = offset;
        int partNumber = nextPart;
        // Example: with hold-back, a 23 MiB file and parts 2–3 streamed give offset 15 MiB and
        // next part 4. This loop adds part 4 at 15 MiB, the tail step adds part 5 at 20 MiB with 3
        // MiB, and part 1 was added above.
        while (totalSize - cursor >= PartSizeBytes)
        {
            chunks.Add(new PartChunk(partNumber, cursor, PartSizeBytes));
            cursor += PartSizeBytes;
            partNumber++;
        }

        // Tail part (any size, may be < PartSizeBytes since it's the last part)
        var tailLength = (int)(totalSize - cursor);
        if (tailLength > 0)
        {
            chunks.Add(new PartChunk(partNumber, cursor, tailLength));
            partNumber++;
        }

        // The last chunk has the highest part number, so checking it alone enforces the
        // 10,000-part limit.
        if (chunks.Count > 0 && chunks[^1].PartNumber > MaxPartNumber)
            throw new InvalidOperationException($"[{_logLabel}] exceeds S3 max part count");

        Logger.Info("[{Label}] finalize uploading {Count} parts (held-back part 1: {HoldBack}), totalSize={Size}, streamedOffset={StreamedOffset}",
            _logLabel, chunks.Count, _holdBackFirstPart, totalSize, offset);

        // All URLs are fetched up front in batches; if any is missing, FetchPartUrlsAsync throws
        // before a single part is uploaded.
        var urlByPart = await FetchPartUrlsAsync(chunks.Select(c => c.PartNumber).ToList(), cancellationToken).ConfigureAwait(false);

        var totalFinalizeBytes = chunks.Sum(c => (long)c.Length);
        var uploadedBytes = 0L;

        // Each result goes into its chunk's index slot, so the order in which parts complete does
        // not matter.
        var uploadedParts = new RecordingApiService.MultipartUploadedPart[chunks.Count];
        // A degree of 1 uploads one part at a time; the first part that exhausts its retries or
        // fails permanently ends the whole call.
        await Parallel.ForEachAsync(Enumerable.Range(0, chunks.Count), new ParallelOptions
        {
            MaxDegreeOfParallelism = FinalizeMaxConcurrentParts,
            CancellationToken = cancellationToken,
        }, async (index, token) =>
        {
            var chunk = chunks[index];
            if (!urlByPart.TryGetValue(chunk.PartNumber, out var item))
                throw new InvalidOperationException($"[{_logLabel}] missing URL for part {chunk.PartNumber}");

            var etag = await UploadPartFromFileWithRetryAsync(
                chunk.PartNumber, chunk.Offset, chunk.Length, item.UploadUrl, token)
                .ConfigureAwait(false);
            uploadedParts[index] = new RecordingApiService.MultipartUploadedPart
            {
                PartNumber = chunk.PartNumber,
                Etag = etag,
            };

            // Per-part byte counter drives finalize progress.
            if (progress is not null && totalFinalizeBytes > 0)
            {
                // Example: chunks of 5, 5 and 3 MiB total 13 MiB, so after the first part progress
                // reports 5/13 ≈ 0.38.
                var done = Interlocked.Add(ref uploadedBytes, chunk.Length);
                progress.Report(Math.Min(1.0, done / (double)totalFinalizeBytes));
            }
        }).ConfigureAwait(false);

        // Streamed and newly uploaded parts together must form 1..N; with hold-back, the new part
        // 1 fills the gap in front of streamed parts 2 onward.
        aggregated.AddRange(uploadedParts);

        var sorted = aggregated.OrderBy(p => p.PartNumber).ToList();
        // Blocks the complete call if any part number is missing or repeated.
        ValidateContiguousParts(sorted);

        progress?.Report(1.0);

        Logger.Info("[{Label}] completing multipart parts={Count} totalSize={Size} recordingId={Id}",
            _logLabel, sorted.Count, totalSize, _recordingId);
        return await _api.CompleteMultipartUploadAsync(
            _kind, _teamId, _recordingId, _multipart.UploadId, _multipart.S3Key,
            sorted, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; disposal just stops the loop gracefully and lets a cycle
        // already in flight finish.
        if (Interlocked.Exchange(ref _disposeGate, 1) != 0) return;
        await StopPollingAndWaitAsync().ConfigureAwait(false);
    }

    // ---------- Poll loop ----------

    private async Task PollLoopAsync()
    {
        var consecutiveFailures = 0;
        // Read once; StartPolling creates the source before it starts the loop.
        var ct = _pollCts?.Token ?? CancellationToken.None;

        while (!_stopPollingRequested)
        {
            try
            {
                await UploadSealableFullPartsAsync(ct).ConfigureAwait(false);
                consecutiveFailures = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A failed cycle leaves the offset unchanged, so the next cycle retries the same
                // parts, and anything still missing is uploaded at finalize.
                consecutiveFailures++;
                Logger.Warning("[{Label}] poll cycle failed ({Attempt} in a row, warns from {Max}): {Message}",
                    _logLabel, consecutiveFailures, MaxConsecutivePollFailures, ex.Message);
                // Keep looping; finalize will retry the stuck parts.
            }

            if (_stopPollingRequested) break;

            // The delay doubles per consecutive failure from 200 ms: 400 ms after 1, 1.6 s after
            // 3, 25.6 s after 7. From 8 failures on it would be 51.2 s and is capped at 30 s.
            // Capping the shift at 8 keeps the product from overflowing.
            var delayMs = consecutiveFailures == 0
                ? PollIntervalMs
                : Math.Min(MaxPollBackoffMs, PollIntervalMs * (1 << Math.Min(consecutiveFailures, 8)));

            try
            {
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }

        Logger.Info("[{Label}] polling loop ended recordingId={Id}", _logLabel, _recordingId);
    }

    private async Task UploadSealableFullPartsAsync(CancellationToken ct)
    {
        long offset;
        int nextPart;
        lock (_stateLock)
        {
            // Takes the snapshot under the lock; all file and network work below runs outside it.
            offset = _streamedByteOffset;
            nextPart = _nextPartNumber;
        }

        // A missing or unmeasurable file just skips this cycle and is not counted as a failure.
        if (!File.Exists(_filePath)) return;
        long totalSize;
        try { totalSize = new FileInfo(_filePath).Length; }
        catch { return; }

        // Example: with hold-back, a 17 MiB file and offset 5 MiB leave 12 MiB sealable. That
        // gives two full parts, 2 and 3 at 5 and 10 MiB, and the last 2 MiB wait for more data or
        // for finalize.
        var sealable = totalSize - offset;
        if (sealable < PartSizeBytes) return;

        var fullPartCount = (int)(sealable / PartSizeBytes);
        if (fullPartCount == 0) return;
        // A cycle whose last part number would pass 10,000 throws instead, and the loop counts it
        // as a failed cycle.
        if (nextPart + fullPartCount - 1 > MaxPartNumber)
            throw new InvalidOperationException($"[{_logLabel}] exceeds S3 max part count");

        // Live parts are always exactly 5 MiB; only finalize produces a shorter tail part.
        var chunks = new List<PartChunk>(fullPartCount);
        for (var i = 0; i < fullPartCount; i++)
            chunks.Add(new PartChunk(
                PartNumber: nextPart + i,
                Offset: offset + (long)i * PartSizeBytes,
                Length: PartSizeBytes));

        var urlByPart = await FetchPartUrlsAsync(chunks.Select(c => c.PartNumber).ToList(), ct).ConfigureAwait(false);

        // Live-poll parts upload with very small concurrency, ordered back by part number before state update.
        var uploadedParts = new RecordingApiService.MultipartUploadedPart[chunks.Count];
        // Any part failure aborts the cycle before the state update below, so that cycle's
        // successful parts are uploaded again later.
        await Parallel.ForEachAsync(Enumerable.Range(0, chunks.Count), new ParallelOptions
        {
            MaxDegreeOfParallelism = LivePollMaxConcurrentParts,
            CancellationToken = ct,
        }, async (index, token) =>
        {
            var chunk = chunks[index];
            if (!urlByPart.TryGetValue(chunk.PartNumber, out var item))
                throw new InvalidOperationException($"[{_logLabel}] missing URL for part {chunk.PartNumber}");

            var etag = await UploadPartFromFileWithRetryAsync(
                chunk.PartNumber, chunk.Offset, chunk.Length, item.UploadUrl, token)
                .ConfigureAwait(false);
            uploadedParts[index] = new RecordingApiService.MultipartUploadedPart
            {
                PartNumber = chunk.PartNumber,
                Etag = etag,
            };
        }).ConfigureAwait(false);

        var sortedUploadedParts = uploadedParts.OrderBy(p => p.PartNumber).ToList();
        lock (_stateLock)
        {
            // State advances one whole cycle at a time, which keeps the offset, the next part
            // number and the recorded parts consistent with each other.
            _streamedByteOffset += fullPartCount * (long)PartSizeBytes;
            _nextPartNumber += fullPartCount;
            _streamedParts.AddRange(sortedUploadedParts);
            _streamedParts.Sort((a, b) => a.PartNumber.CompareTo(b.PartNumber));
            Logger.Info("[{Label}] streamed {Count} part(s) parts {First}-{Last}, {Bytes} bytes on S3",
                _logLabel, fullPartCount, sortedUploadedParts.First().PartNumber,
                sortedUploadedParts.Last().PartNumber, _streamedByteOffset);
        }
    }

    private async Task<Dictionary<int, RecordingApiService.MainVideoPartUrlItem>> FetchPartUrlsAsync(
        IReadOnlyList<int> partNumbers, CancellationToken ct)
    {
        var result = new Dictionary<int, RecordingApiService.MainVideoPartUrlItem>(partNumbers.Count);
        // Requests at most 100 part numbers per call; for example, 250 parts become requests of
        // 100, 100 and 50.
        for (var i = 0; i < partNumbers.Count; i += PartUrlBatchSize)
        {
            var batch = partNumbers.Skip(i).Take(PartUrlBatchSize).ToList();
            var urls = await _api.RequestMultipartPartUrlsAsync(_kind, _teamId, _recordingId, _multipart.UploadId, _multipart.S3Key, batch, ct)
                .ConfigureAwait(false);
            // Keyed by the part number the API returns, so a repeated number overwrites its entry
            // instead of adding one.
            foreach (var u in urls) result[u.PartNumber] = u;
        }

        // If there are fewer distinct URLs than requested numbers, the call fails instead of
        // leaving a part with no URL.
        if (result.Count != partNumbers.Count)
            throw new InvalidOperationException($"[{_logLabel}] part URL count mismatch (expected {partNumbers.Count} got {result.Count})");

        return result;
    }

    private async Task<string> UploadPartFromFileWithRetryAsync(
        int partNumber, long offset, int length, string initialPresignedUrl, CancellationToken ct)
    {
        var presignedUrl = initialPresignedUrl;
        var backoffMs = InitialBackoffMs;
        // The range is read once before any attempt, and a read failure here is not retried but
        // goes straight to the caller.
        var data = await ReadFileRangeAsync(_filePath, offset, length, ct).ConfigureAwait(false);
        for (var attempt = 1; attempt <= PartUploadMaxAttempts; attempt++)
        {
            try
            {
                // The returned string is used as this part's ETag.
                return await _api.PutPresignedBytesAsync(presignedUrl, data, _multipart.ContentType, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (attempt < PartUploadMaxAttempts && IsTransientUploadFailure(ex))
            {
                Logger.Warning("[{Label}] part {Part} upload attempt {Attempt}/{Max} failed ({Bytes} bytes): {Message}",
                    _logLabel, partNumber, attempt, PartUploadMaxAttempts, length, ex.Message);

                try
                {
                    // Each retry first asks for a new presigned URL; if that request fails, the
                    // previous URL is reused.
                    var refreshed = await FetchPartUrlsAsync(new[] { partNumber }, ct).ConfigureAwait(false);
                    if (refreshed.TryGetValue(partNumber, out var item))
                        presignedUrl = item.UploadUrl;
                }
                catch (Exception refreshEx)
                {
                    Logger.Warning("[{Label}] could not refresh presigned URL for part {Part} before retry: {Message}",
                        _logLabel, partNumber, refreshEx.Message);
                }

                // Jitter ranges from 0 to 999 ms, because the backoff is at least 2 s and half of
                // it is at least 1,000; the first retry therefore waits 2,000–2,999 ms.
                var jitter = Random.Shared.Next(0, Math.Min(1_000, backoffMs / 2));
                var delayMs = backoffMs + jitter;
                try
                {
                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                backoffMs = Math.Min(backoffMs * 2, MaxBackoffMs);
            }
        }

        // Last attempt: let any exception propagate to the caller.
        return await _api.PutPresignedBytesAsync(presignedUrl, data, _multipart.ContentType, ct).ConfigureAwait(false);
    }

    private void ValidateContiguousParts(IReadOnlyList<RecordingApiService.MultipartUploadedPart> sorted)
    {
        // Example: [1, 2, 4] fails at index 2, and [1, 1, 2] fails at index 1.
        if (sorted.Count == 0)
            throw new InvalidOperationException($"[{_logLabel}] no parts were uploaded");
        for (var i = 0; i < sorted.Count; i++)
        {
            if (sorted[i].PartNumber != i + 1)
                throw new InvalidOperationException(
                    $"[{_logLabel}] part numbers not contiguous; index {i} has part {sorted[i].PartNumber}");
        }
    }

    private static async Task<byte[]> ReadFileRangeAsync(string path, long offset, int length, CancellationToken ct)
    {
        // Sharing Read, Write and Delete lets the range be read while another writer still has the
        // file open.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 64 * 1024, options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (offset > 0) fs.Seek(offset, SeekOrigin.Begin);

        var buffer = new byte[length];
        var total = 0;
        while (total < length)
        {
            var read = await fs.ReadAsync(buffer.AsMemory(total, length - total), ct).ConfigureAwait(false);
            // Hitting end of file before length bytes throws, rather than returning a partly
            // filled buffer for upload.
            if (read == 0) throw new IOException($"short read at offset {offset + total} (wanted {length}, got {total})");
            total += read;
        }
        return buffer;
    }

    /// <summary>Socket/IO/HTTP failures, 403, 408, 429 and non-4xx statuses are retryable; other 4xx are permanent.</summary>
    private static bool IsTransientUploadFailure(Exception ex)
    {
        // Walks the exception and then its inner exceptions; the first one that matches a rule
        // decides the result.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // Cancellation through a cancelled token is permanent; a TaskCanceledException whose
            // token was not cancelled, such as a request timeout, falls through to the retry rule
            // below.
            if (e is OperationCanceledException oce && oce.CancellationToken.IsCancellationRequested)
                return false;

            // For a 4xx status, only 429, 408 and 403 are retried, so 404, for example, is
            // permanent. A 5xx or status-less HttpRequestException reaches the next check and is
            // retried.
            if (e is HttpRequestException { StatusCode: { } status } && (int)status is >= 400 and < 500)
                return status is HttpStatusCode.TooManyRequests or HttpStatusCode.RequestTimeout
                    or HttpStatusCode.Forbidden;
            if (e is SocketException or IOException or HttpRequestException or TaskCanceledException)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Offset is long so it can point past 2 GiB; Length fits in an int because no part exceeds 5
    /// MiB.
    /// </summary>
    private readonly record struct PartChunk(int PartNumber, long Offset, int Length);
}
