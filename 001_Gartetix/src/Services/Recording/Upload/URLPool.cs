using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Services.API;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Upload
{
    /// <summary>
    /// Manages a pool of pre-allocated upload URLs.
    /// URLs are fetched in batches on demand when the pool runs empty.
    /// </summary>
    internal class URLPool
    {
        private readonly RecordingApiService _apiService;
        private readonly string _teamId;
        private readonly string _recordingId;
        private readonly RecordingApiService.BatchUploadType _uploadType;
        private readonly int _batchSize;
        private readonly int _prefetchThreshold;
        
        /// <summary>
        /// Only read or changed while holding the lock, since Queue is not thread-safe.
        /// </summary>
        private readonly Queue<RecordingApiService.UploadUrlInfo> _availableUrls = new();
        private readonly SemaphoreSlim _lock = new(1, 1);
        private bool _isFetching = false;

        public URLPool(
            RecordingApiService apiService,
            string teamId,
            string recordingId,
            RecordingApiService.BatchUploadType uploadType,
            int batchSize,
            int prefetchThreshold)
        {
            _apiService = apiService;
            _teamId = teamId;
            _recordingId = recordingId;
            _uploadType = uploadType;
            _batchSize = batchSize;
            _prefetchThreshold = prefetchThreshold;
        }

        public async Task<int> GetAvailableCountAsync()
        {
            await _lock.WaitAsync();
            try { return _availableUrls.Count; }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Holds the lock across the fetch, so concurrent callers queue behind one network request
        /// instead of each starting their own fetch.
        /// </summary>
        public async Task<RecordingApiService.UploadUrlInfo> AcquireAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                if (_availableUrls.Count == 0)
                {
                    // Synchronous block - fetch must complete before we return a URL
                    await FetchBatchInternalAsync(ct);
                }

                // A batch request that returns no URLs leaves the pool empty, so this throws
                // rather than dequeuing from an empty queue.
                if (_availableUrls.Count == 0)
                    throw new Exception("No upload URLs available");

                return _availableUrls.Dequeue();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Ensures at least a certain number of URLs are available, or blocks until they are.
        /// Useful for ensuring the first few segments are ready before starting the pipeline.
        /// </summary>
        public async Task EnsureAvailableAsync(int count, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                // Fetches at most one batch per call, so a count larger than the batch size can
                // still leave fewer than count URLs available.
                if (_availableUrls.Count < count && !_isFetching)
                {
                    await FetchBatchInternalAsync(ct);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        // URLs are not prefetched in the background; they are fetched on demand
        // in AcquireAsync when the pool is empty.

        private async Task FetchBatchInternalAsync(CancellationToken ct = default)
        {
            // Every caller holds the lock before getting here, so this flag only guards against
            // reentry on the same call path.
            if (_isFetching) return;
            _isFetching = true;

            try
            {
                Logger.Info($"URLPool: Fetching batch of {_batchSize} {_uploadType} URLs");
                
                // Enqueues whatever number the service returns, which may be fewer or more than
                // the batch size.
                var urls = await _apiService.RequestBatchUploadUrlsAsync(_teamId, _recordingId, _uploadType, _batchSize);
                
                foreach (var url in urls)
                {
                    _availableUrls.Enqueue(url);
                }
                Logger.Info($"URLPool: Now have {_availableUrls.Count} URLs available");
            }
            finally
            {
                // Cleared even when the request fails, so the next caller retries the fetch
                // instead of being blocked forever.
                _isFetching = false;
            }
        }
    }
}
