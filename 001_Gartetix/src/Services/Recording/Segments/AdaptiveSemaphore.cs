/*
 * Lets callers wait for a permit and have permits handed out again when they are released or the
 * limit changes. A one-permit SemaphoreSlim serialises every read and write of the in-flight
 * count, the limit and the waiter queue. AcquireAsync either takes a permit at once or parks a
 * TaskCompletionSource in FIFO order. Release and UpdateLimit queue their work without awaiting it
 * and then wake waiters while capacity remains.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Gartetix.Services.Recording.Segments;

/// <summary>
/// Counting semaphore whose permit limit can be raised or lowered while tasks are queued.
/// </summary>
internal sealed class AdaptiveSemaphore
{
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly Queue<TaskCompletionSource<bool>> _waiters = new();

    private int _limit;
    private int _inFlight;

    public AdaptiveSemaphore(int limit)
    {
        _limit = Math.Max(1, limit);
    }

    public async Task AcquireAsync(CancellationToken ct)
    {
        TaskCompletionSource<bool>? waiter = null;
        CancellationTokenRegistration registration;
        await _mutex.WaitAsync(ct);
        try
        {
            if (_inFlight < _limit)
            {
                _inFlight++;
                return;
            }

            // Asynchronous continuations keep the woken caller from running inline inside
            // FlushWaiters while the mutex is still held.
            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Enqueue(waiter);
        }
        finally
        {
            _mutex.Release();
        }

        // A cancelled waiter stays in the queue; FlushWaiters later fails TrySetResult on it and
        // skips it without counting a permit.
        registration = ct.Register(() => waiter.TrySetCanceled(ct));
        try
        {
            await waiter.Task;
        }
        finally
        {
            registration.Dispose();
        }
    }

    public void Release()
    {
        _ = ReleaseInternalAsync();
    }

    public void UpdateLimit(int newLimit)
    {
        _ = UpdateLimitInternalAsync(newLimit);
    }

    private async Task ReleaseInternalAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            _inFlight = Math.Max(0, _inFlight - 1);
            FlushWaiters();
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task UpdateLimitInternalAsync(int newLimit)
    {
        await _mutex.WaitAsync();
        try
        {
            // Lowering the limit revokes nothing; in-flight holders drain through Release until
            // the count drops below the new limit.
            _limit = Math.Max(1, newLimit);
            FlushWaiters();
        }
        finally
        {
            _mutex.Release();
        }
    }

    private void FlushWaiters()
    {
        while (_inFlight < _limit && _waiters.Count > 0)
        {
            var waiter = _waiters.Dequeue();
            if (waiter.TrySetResult(true))
            {
                _inFlight++;
            }
        }
    }
}
