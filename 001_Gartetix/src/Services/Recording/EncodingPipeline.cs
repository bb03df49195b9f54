using System.Collections.Concurrent;
using System.Diagnostics;
using Gartetix.Core.Models.Recording;
using Gartetix.Utilities;
using Gartetix.Windows.Core.Exceptions;

namespace Gartetix.Services.Recording;

/// <summary>
/// Owns the encoding subsystem used by RecordingManager.
/// RecordingManager remains responsible for orchestration and state, while this
/// type owns encoder/audio worker lifecycles and frame queue processing.
/// </summary>
public sealed class EncodingPipeline : IEncodingPipeline
{
    /// <summary>
    /// Per-stream bound counted by the atomic counters, queued frames only; the one being encoded
    /// is tracked apart as in flight. At 8 queued, the ninth frame offered is disposed and counted
    /// as dropped.
    /// </summary>
    private const int MaxQueuedFramesPerStream = 8;
    private const int QueueDrainPollDelayMs = 10;
    private const int DropLogIntervalSeconds = 5;
    /// <summary>
    /// Restart waits less than completion because pending frames were already cleared and only
    /// in-flight encodes remain.
    /// </summary>
    private static readonly TimeSpan RestartDrainTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long <see cref="CompleteAsync"/> will wait for the encode queues to drain on the
    /// happy path. Stopping waits out whatever is already queued instead of chopping the tail
    /// off the recording — a bounded wait, not a truncation.
    /// </summary>
    private static readonly TimeSpan CompleteDrainTimeout = TimeSpan.FromSeconds(15);

    private VideoEncoder? _videoEncoder;
    private VideoEncoder? _aiVideoEncoder;
    private AudioRecorder? _audioRecorder;

    private ConcurrentQueue<CapturedFrameData>? _mainFrameQueue;
    private ConcurrentQueue<CapturedFrameData>? _aiFrameQueue;
    private SemaphoreSlim? _mainFrameSignal;
    private SemaphoreSlim? _aiFrameSignal;
    private CancellationTokenSource? _frameQueueCts;
    private Task? _mainFrameWorkerTask;
    private Task? _aiFrameWorkerTask;

    private int _mainQueuedFrames;
    private int _aiQueuedFrames;
    private int _mainFramesInFlight;
    private int _aiFramesInFlight;
    private int _mainDroppedFrames;
    private int _aiDroppedFrames;
    private int _aiThrottledFrames;
    private long _lastMainDropLogTicks;
    private long _lastAiDropLogTicks;
    /// <summary>
    /// TimeSpan ticks per accepted AI frame, compared against QpcTimestamp differences. Example: AI
    /// target 4 fps gives 10,000,000 / 4 = 2,500,000 ticks between accepted frames.
    /// </summary>
    private long _aiMinFrameIntervalTicks;
    /// <summary>
    /// Zero means no AI frame accepted yet, so the next one always passes the throttle.
    /// </summary>
    private long _lastAcceptedAiFrameQpcTicks;
    /// <summary>
    /// Volatile because capture threads read it while pipeline operations set it.
    /// </summary>
    private volatile bool _frameIntakeClosed;
    private int _aiTargetFps = 4;

    public event EventHandler? FirstFrameReceived;
    public event EventHandler? AiFirstFrameReceived;
    public event EventHandler<EncoderTimingResetEventArgs>? EncoderTimingReset;
    public event EventHandler<RecordingManagerError>? DeviceLost;

    /// <summary>
    /// Wall-clock stamp of the main encoder's first valid frame. A fallback for
    /// when no main-track audio clock exists — see <see cref="RecordingTimelineMath"/>.
    /// </summary>
    public DateTime FirstFrameReceivedTime =>
        _videoEncoder?.FirstFrameReceivedTime ?? DateTime.UtcNow;

    /// <summary>
    /// The main encoder's first frame on the QPC timeline — the anchor every other timestamp
    /// is measured against, and the left edge of the Record baseline. Zero until the first
    /// frame lands.
    /// </summary>
    public long FirstFrameQpcTicks => _videoEncoder?.FirstFrameQpcTicks ?? 0;

    /// <summary>
    /// Wall-clock clock-zero of the AI track: its own first frame when it has produced one,
    /// otherwise the main encoder's — the same fallback ResolveAiArtifactForJournal uses when
    /// the AI track ends up unusable. Feeding the main value to an AI track that DID encode is
    /// what turned into a seven-hour timestamp: Effects stamps every gesture and capture
    /// relative to this, and AI frames are timestamped on this clock, so surfing mixed the two
    /// and lost by the whole gap in baseline.
    /// </summary>
    public DateTime AiFirstFrameReceivedTime =>
        _aiVideoEncoder?.FirstFrameReceivedTime ?? FirstFrameReceivedTime;

    /// <summary>
    /// The AI encoder's own first frame on the QPC timeline, when it produced one.
    ///
    /// Gestures, captures, and recorder tracking are stamped against this clock, so a pass must
    /// start at AI frame N, not at main frame N — the two encoders start seconds apart and are
    /// not paced together, so the same index names a different frame in each. Lining an AI
    /// frame up against a main-clock moment showed the wrong screen. Zero when the track never
    /// produced a frame, in which case the main encoder's clock is the only one there is.
    /// </summary>
    public long AiFirstFrameQpcTicks => _aiVideoEncoder?.FirstFrameQpcTicks ?? 0;
    public TimeSpan VideoDuration => _videoEncoder?.GetVideoDuration() ?? TimeSpan.Zero;
    public TimeSpan PauseDuration => _videoEncoder?.GetPauseDuration() ?? TimeSpan.Zero;
    // Is a microphone track being written — what actually gates the `MicAudioRetained`
    // artifact. Asks whether the track ITSELF started: gating on the microphone *id* once
    // reported a second recorder's output that could not have existed, and could label a run
    // that stopped at its first toast as having two recorders.
    public bool IsAudioRecording => _audioRecorder?.IsRecording == true;
    /// <summary>
    /// True once the microphone device vanished mid-recording (surprise unplug, driver fault).
    /// The recording survives — the desktop track runs to its next pause — so callers use this
    /// to show the dedicated microphone-stopped toast rather than the generic device-disconnected
    /// pause toast. Cleared when the next recording initializes.
    /// </summary>
    public event EventHandler? MicrophoneLost;

    // Mirrors IsAudioRecording: only meaningful once a microphone track was written. The
    // collector reads it at a parity gate, i.e. while the tracks are idle.
    public bool MicrophoneWasLost => _audioRecorder?.IsLost == true;

    /// <summary>
    /// Where the microphone track belongs on the video timeline, in ms, resolved once at the
    /// stop moment from two clock readings taken back to back (<see cref="RecordingTimelineMath"/>).
    /// Null when no usable reading exists — then the clip is placed by its neighbour's overlap,
    /// which <c>ClipTimingPolicy</c> decides from the media rather than from this.
    /// </summary>
    public int? MicrophoneOffsetMs => RecordingTimelineMath.MicrophoneOffsetMs(
        _audioRecorder?.IsRecording == true ? _audioRecorder.StartedQpcTicks : 0,
        _videoEncoder?.FirstFrameQpcTicks ?? 0);

    /// <summary>
    /// Empty string rather than null when the track does not exist.
    /// </summary>
    public string MainVideoOutputPath => _videoEncoder?.OutputPath ?? string.Empty;
    public string AiVideoOutputPath => _aiVideoEncoder?.OutputPath ?? string.Empty;
    public string MicrophoneAudioOutputPath => _audioRecorder?.ActiveMicrophoneOutputPath ?? string.Empty;

    public async Task InitializeAsync(EncodingPipelineInitializeRequest request)
    {
        // Tears down any earlier session first, so calling this twice never leaves two sets of
        // workers, queues or encoder subscriptions alive.
        Dispose();

        _videoEncoder = new VideoEncoder(request.VideoPath, request.TargetFps, "main");
        await _videoEncoder.InitializeAsync(request.MainWidth, request.MainHeight, request.MainDevice);
        _videoEncoder.FirstFrameReceived += HandleFirstFrameReceived;
        _videoEncoder.EncoderTimingReset += HandleEncoderTimingReset;
        _videoEncoder.DeviceLost += HandleDeviceLost;

        _aiVideoEncoder = new VideoEncoder(request.AiSourceVideoPath, request.AiTargetFps, "ai");
        await _aiVideoEncoder.InitializeAsync(request.AiWidth, request.AiHeight, request.AiDevice);
        _aiVideoEncoder.FirstFrameReceived += HandleAiFirstFrameReceived;
        // Clamped to at least 1 so the interval division below never divides by zero or goes
        // negative.
        _aiTargetFps = Math.Max(1, request.AiTargetFps);
        // Example: a request of 0 fps becomes 1 fps, giving a 10,000,000-tick minimum interval.
        _aiMinFrameIntervalTicks = TimeSpan.TicksPerSecond / _aiTargetFps;
        _lastAcceptedAiFrameQpcTicks = 0;
        _aiThrottledFrames = 0;

        _audioRecorder = new AudioRecorder(request.AudioPath, request.MicrophoneAudioPath);
        // The lambda is never unsubscribed; the recorder is disposed and dropped in Dispose.
        _audioRecorder.Lost += (_, _) => MicrophoneLost?.Invoke(this, EventArgs.Empty);

        // Queues and workers start last, after all three tracks exist, because the workers read
        // the encoders through accessors.
        InitializeFrameQueues();
    }

    public void StartEncoders()
    {
        _videoEncoder?.Start();
        _aiVideoEncoder?.Start();
    }

    public async Task StartAudioAsync(string? selectedMicrophoneId, bool hasMicrophonePermission)
    {
        if (_audioRecorder == null)
        {
            return;
        }

        // Don't record silence when there's no microphone to capture.
        if (string.IsNullOrWhiteSpace(selectedMicrophoneId) || !hasMicrophonePermission)
        {
            Logger.Info("[ENCODING_PIPELINE] Audio recording skipped");
            return;
        }

        // Microphone failures are logged and swallowed so the video tracks still record without
        // audio.
        try
        {
            await _audioRecorder.InitializeAsync(selectedMicrophoneId);
            await _audioRecorder.StartAsync();
        }
        catch (UnauthorizedAccessException ex)
        {
            Logger.Warning("[ENCODING_PIPELINE] Microphone permission denied during initialization: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            Logger.Warning("[ENCODING_PIPELINE] Audio initialization failed: {Message}", ex.Message);
        }
    }

    public async Task PauseAsync()
    {
        // Audio pauses before video; only a recorder that actually started is touched.
        if (_audioRecorder?.IsRecording == true)
        {
            await _audioRecorder.PauseAsync();
        }
        _videoEncoder?.Pause();
        _aiVideoEncoder?.Pause();
    }

    public async Task ResumeAsync()
    {
        if (_audioRecorder?.IsRecording == true)
        {
            await _audioRecorder.ResumeAsync();
        }
        _videoEncoder?.Resume();
        _aiVideoEncoder?.Resume();
    }

    public async Task RestartAsync()
    {
        // Closing intake first stops capture threads refilling the queues while they are being
        // emptied.
        _frameIntakeClosed = true;
        try
        {
            // Restart discards pending frames instead of encoding them, then waits only for the
            // frames already in flight.
            ClearPendingFrameQueues();
            await DrainFrameQueuesAsync(RestartDrainTimeout, "restart");
            LogQueueMetrics("restart");

            if (_videoEncoder != null)
            {
                await _videoEncoder.RestartAsync();
            }
            if (_aiVideoEncoder != null)
            {
                await _aiVideoEncoder.RestartAsync();
            }

            // Lets the first frame after restart through the AI throttle regardless of its
            // timestamp.
            _lastAcceptedAiFrameQpcTicks = 0;

            if (_audioRecorder?.IsRecording == true)
            {
                await _audioRecorder.RestartAsync();
            }
        }
        finally
        {
            // Intake reopens even if an encoder or audio restart throws.
            _frameIntakeClosed = false;
        }
    }

    public void MarkStopRequested()
    {
        _videoEncoder?.MarkStopRequested();
        _aiVideoEncoder?.MarkStopRequested();
    }

    public async Task<IReadOnlyList<string>> CompleteAsync()
    {
        var problems = new List<string>();
        // Intake stays closed after completion; only InitializeAsync or RestartAsync reopen it.
        _frameIntakeClosed = true;
        try
        {
            // Let the frames already queued reach the encoders before sinking.
            await DrainFrameQueuesAsync(CompleteDrainTimeout, "complete");
            LogQueueMetrics("complete");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[PIPELINE] Draining frame queues failed; finalizing what was written");
        }

        // One track failing to sink its file must not take the others down with it: finalizing
        // every file in turn, returning what did finish, and reporting the rest beats this
        // unwinding past the remaining tracks and orphaning their sinks.
        if (_videoEncoder != null)
        {
            await SinkTrackAsync("main video", _videoEncoder.CompleteAsync, problems);
        }
        if (_aiVideoEncoder != null)
        {
            await SinkTrackAsync("AI video", _aiVideoEncoder.CompleteAsync, problems);
        }
        // The microphone is only sunk when it started, matching IsAudioRecording.
        if (_audioRecorder?.IsRecording == true)
        {
            await SinkTrackAsync("microphone", _audioRecorder.CompleteAsync, problems);
        }
        // Empty list means every existing track finished; otherwise it names the tracks that
        // failed.
        return problems;
    }

    public async Task CancelAsync()
    {
        // Pending frames are discarded before the encoders cancel; intake is not closed here, so
        // capture can still enqueue.
        ClearPendingFrameQueues();
        LogQueueMetrics("cancel");

        if (_videoEncoder != null)
        {
            await _videoEncoder.CancelAsync();
        }
        if (_aiVideoEncoder != null)
        {
            await _aiVideoEncoder.CancelAsync();
        }
        if (_audioRecorder?.IsRecording == true)
        {
            await _audioRecorder.CancelAsync();
        }
    }

    public Task EncodeMainFrameAsync(CapturedFrameData frameData)
    {
        var queue = _mainFrameQueue;
        var signal = _mainFrameSignal;
        // When the pipeline is not initialized or already disposed, the frame is still disposed,
        // since ownership passed to this call.
        if (queue == null || signal == null || _videoEncoder == null)
        {
            frameData.Dispose();
            return Task.CompletedTask;
        }

        TryEnqueueFrame(
            queue,
            signal,
            frameData,
            ref _mainQueuedFrames,
            ref _mainDroppedFrames,
            ref _lastMainDropLogTicks,
            "main"
        );
        // Returns at once; encoding happens on the worker, so completion does not mean the frame
        // was written.
        return Task.CompletedTask;
    }

    public Task EncodeAiFrameAsync(CapturedFrameData frameData)
    {
        var queue = _aiFrameQueue;
        var signal = _aiFrameSignal;
        if (queue == null || signal == null || _aiVideoEncoder == null)
        {
            frameData.Dispose();
            return Task.CompletedTask;
        }

        // Cap at the track's own rate before anything is copied or shrunk, so throttling is
        // about how much work is done and not only about how much of it is kept.
        if (_lastAcceptedAiFrameQpcTicks > 0
            && (frameData.QpcTimestamp - _lastAcceptedAiFrameQpcTicks) < _aiMinFrameIntervalTicks)
        {
            frameData.Dispose();
            Interlocked.Increment(ref _aiThrottledFrames);
            return Task.CompletedTask;
        }
        // Set before enqueueing, so a frame later dropped for a full queue or closed intake still
        // advances the throttle.
        _lastAcceptedAiFrameQpcTicks = frameData.QpcTimestamp;

        TryEnqueueFrame(
            queue,
            signal,
            frameData,
            ref _aiQueuedFrames,
            ref _aiDroppedFrames,
            ref _lastAiDropLogTicks,
            "ai"
        );
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Runs the async shutdown on the thread pool and blocks on it, so a captured
        // synchronization context is not needed for the workers to finish.
        Task.Run(() => ShutdownFrameQueuesAsync(disposePendingFrames: true))
            .GetAwaiter()
            .GetResult();

        // Handlers are removed before disposal so a late event from a dying encoder never reaches
        // subscribers.
        if (_videoEncoder != null)
        {
            _videoEncoder.FirstFrameReceived -= HandleFirstFrameReceived;
            _videoEncoder.EncoderTimingReset -= HandleEncoderTimingReset;
            _videoEncoder.DeviceLost -= HandleDeviceLost;
            _videoEncoder.Dispose();
            _videoEncoder = null;
        }
        if (_aiVideoEncoder != null)
        {
            _aiVideoEncoder.FirstFrameReceived -= HandleAiFirstFrameReceived;
            _aiVideoEncoder.Dispose();
            _aiVideoEncoder = null;
        }
        _audioRecorder?.Dispose();
        _audioRecorder = null;
    }

    private void HandleFirstFrameReceived(object? sender, EventArgs e)
    {
        FirstFrameReceived?.Invoke(this, EventArgs.Empty);
    }

    private void HandleAiFirstFrameReceived(object? sender, EventArgs e)
    {
        AiFirstFrameReceived?.Invoke(this, EventArgs.Empty);
    }

    private void HandleEncoderTimingReset(object? sender, EncoderTimingResetEventArgs e)
    {
        EncoderTimingReset?.Invoke(this, e);
    }

    private void HandleDeviceLost(object? sender, RecordingManagerError error)
    {
        DeviceLost?.Invoke(this, error);
    }

    private void InitializeFrameQueues()
    {
        _frameQueueCts = new CancellationTokenSource();
        _frameIntakeClosed = false;
        _mainFrameQueue = new ConcurrentQueue<CapturedFrameData>();
        _aiFrameQueue = new ConcurrentQueue<CapturedFrameData>();
        _mainFrameSignal = new SemaphoreSlim(0);
        _aiFrameSignal = new SemaphoreSlim(0);

        _mainQueuedFrames = 0;
        _aiQueuedFrames = 0;
        _mainFramesInFlight = 0;
        _aiFramesInFlight = 0;
        _mainDroppedFrames = 0;
        _aiDroppedFrames = 0;
        _aiThrottledFrames = 0;
        _lastMainDropLogTicks = 0;
        _lastAiDropLogTicks = 0;

        // Workers capture this session's queue, signal and token as locals, so a later
        // re-initialize does not redirect old workers to new queues.
        var token = _frameQueueCts.Token;
        var mainQueue = _mainFrameQueue;
        var aiQueue = _aiFrameQueue;
        var mainSignal = _mainFrameSignal;
        var aiSignal = _aiFrameSignal;

        _mainFrameWorkerTask = Task.Run(
            () => ProcessFrameQueueAsync(
                streamName: "main",
                encoderAccessor: () => _videoEncoder,
                queue: mainQueue,
                signal: mainSignal,
                cancellationToken: token,
                markInFlight: () => Interlocked.Increment(ref _mainFramesInFlight),
                clearInFlight: () => Interlocked.Decrement(ref _mainFramesInFlight),
                decrementQueuedCount: () => Interlocked.Decrement(ref _mainQueuedFrames))
        );

        _aiFrameWorkerTask = Task.Run(
            () => ProcessFrameQueueAsync(
                streamName: "ai",
                encoderAccessor: () => _aiVideoEncoder,
                queue: aiQueue,
                signal: aiSignal,
                cancellationToken: token,
                markInFlight: () => Interlocked.Increment(ref _aiFramesInFlight),
                clearInFlight: () => Interlocked.Decrement(ref _aiFramesInFlight),
                decrementQueuedCount: () => Interlocked.Decrement(ref _aiQueuedFrames))
        );
    }

    private static async Task ProcessFrameQueueAsync(
        string streamName,
        Func<VideoEncoder?> encoderAccessor,
        ConcurrentQueue<CapturedFrameData> queue,
        SemaphoreSlim signal,
        CancellationToken cancellationToken,
        Action markInFlight,
        Action clearInFlight,
        Action decrementQueuedCount)
    {
        try
        {
            while (true)
            {
                // One signal release is made per enqueue, but the inner loop drains everything;
                // extra releases only cause an empty pass.
                await signal.WaitAsync(cancellationToken).ConfigureAwait(false);

                while (queue.TryDequeue(out var frameData))
                {
                    // The queued count drops before in flight rises; the drain checks both, so a
                    // frame never counts as zero in both.
                    decrementQueuedCount();
                    markInFlight();

                    try
                    {
                        var encoder = encoderAccessor();
                        if (encoder == null)
                        {
                            frameData.Dispose();
                            continue;
                        }

                        await encoder.EncodeFrameAsync(frameData).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        frameData.Dispose();
                        // Rethrown so cancellation ends the worker; other failures only skip this
                        // frame.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed encode does not stop the worker; later frames keep flowing.
                        frameData.Dispose();
                        Logger.Error(ex, "[ENCODING_PIPELINE] {Stream} frame worker failed while encoding queued frame", streamName);
                    }
                    finally
                    {
                        clearInFlight();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Logger.Debug("[ENCODING_PIPELINE] {Stream} frame worker stopped", streamName);
        }
    }

    private void TryEnqueueFrame(
        ConcurrentQueue<CapturedFrameData> queue,
        SemaphoreSlim signal,
        CapturedFrameData frameData,
        ref int queuedFrames,
        ref int droppedFrames,
        ref long lastDropLogTicks,
        string streamName)
    {
        // Between the pause and the resume the encoder has no files: accepting the frame would
        // push its own video timestamp past the audio already written, which surfaces as
        // negative PTS and an unplayable clip.
        if (_frameIntakeClosed)
        {
            frameData.Dispose();
            return;
        }

        // ConcurrentQueue<T> doesn't track its own count (Count locks every segment head), so
        // admission runs off an atomic counter instead — the same pattern the worker already
        // uses for drains.
        if (Interlocked.Increment(ref queuedFrames) > MaxQueuedFramesPerStream)
        {
            Interlocked.Decrement(ref queuedFrames);
            frameData.Dispose();

            var dropped = Interlocked.Increment(ref droppedFrames);
            MaybeLogDroppedFrame(streamName, dropped, ref lastDropLogTicks);
            return;
        }

        // Released after enqueue so the woken worker always finds the frame.
        queue.Enqueue(frameData);
        signal.Release();
    }

    private static void MaybeLogDroppedFrame(string streamName, int droppedFrames, ref long lastDropLogTicks)
    {
        // Wall-clock ticks, separate from the QPC frame timestamps.
        var nowTicks = DateTime.UtcNow.Ticks;

        var lastTicks = Interlocked.Read(ref lastDropLogTicks);
        if (nowTicks - lastTicks < TimeSpan.FromSeconds(DropLogIntervalSeconds).Ticks)
        {
            return;
        }

        // Only the thread that wins the exchange logs, so concurrent drops produce one warning per
        // 5-second window.
        var previous = Interlocked.CompareExchange(ref lastDropLogTicks, nowTicks, lastTicks);
        if (previous != lastTicks)
        {
            return;
        }

        Logger.Warning(
            "[ENCODING_PIPELINE] Dropping {Stream} frame because encoder queue is full (dropped so far: {DroppedFrames})",
            streamName,
            droppedFrames
        );
    }

    private async Task DrainFrameQueuesAsync(TimeSpan timeout, string operation)
    {
        var stopwatch = Stopwatch.StartNew();

        // CompareExchange with equal values is used as an atomic read of the ints.
        while (Interlocked.CompareExchange(ref _mainQueuedFrames, 0, 0) > 0
               || Interlocked.CompareExchange(ref _aiQueuedFrames, 0, 0) > 0
               || Interlocked.CompareExchange(ref _mainFramesInFlight, 0, 0) > 0
               || Interlocked.CompareExchange(ref _aiFramesInFlight, 0, 0) > 0)
        {
            if (stopwatch.Elapsed >= timeout)
            {
                Logger.Warning(
                    "[ENCODING_PIPELINE] Frame queues did not drain within {TimeoutSeconds}s before {Operation} (main_queued={MainQueued}, ai_queued={AiQueued}, main_in_flight={MainInFlight}, ai_in_flight={AiInFlight}); continuing",
                    timeout.TotalSeconds,
                    operation,
                    Interlocked.CompareExchange(ref _mainQueuedFrames, 0, 0),
                    Interlocked.CompareExchange(ref _aiQueuedFrames, 0, 0),
                    Interlocked.CompareExchange(ref _mainFramesInFlight, 0, 0),
                    Interlocked.CompareExchange(ref _aiFramesInFlight, 0, 0));
                // Discard the leftovers so the worker cannot race the encoder's Dispose and
                // call WriteSample on a SinkWriter that no longer exists.
                ClearPendingFrameQueues();
                return;
            }

            await Task.Delay(QueueDrainPollDelayMs).ConfigureAwait(false);
        }
    }

    private void ClearPendingFrameQueues()
    {
        ClearPendingFrameQueue(_mainFrameQueue, ref _mainQueuedFrames);
        ClearPendingFrameQueue(_aiFrameQueue, ref _aiQueuedFrames);
    }

    private static void ClearPendingFrameQueue(ConcurrentQueue<CapturedFrameData>? queue, ref int queuedFrames)
    {
        if (queue == null)
        {
            return;
        }

        // Each removed frame lowers the counter, keeping it in step with the queue contents.
        while (queue.TryDequeue(out var frame))
        {
            Interlocked.Decrement(ref queuedFrames);
            frame.Dispose();
        }
    }

    private async Task ShutdownFrameQueuesAsync(bool disposePendingFrames)
    {
        if (disposePendingFrames)
        {
            ClearPendingFrameQueues();
        }

        var cts = _frameQueueCts;
        var mainSignal = _mainFrameSignal;
        var aiSignal = _aiFrameSignal;
        var mainWorker = _mainFrameWorkerTask;
        var aiWorker = _aiFrameWorkerTask;

        // Fields are cleared before waiting, so enqueue calls made meanwhile see null and dispose
        // their frames.
        _frameQueueCts = null;
        _mainFrameSignal = null;
        _aiFrameSignal = null;
        _mainFrameQueue = null;
        _aiFrameQueue = null;
        _mainFrameWorkerTask = null;
        _aiFrameWorkerTask = null;

        // No token source means the queues were never initialized or were already shut down,
        // making repeated Dispose harmless.
        if (cts == null)
        {
            return;
        }

        cts.Cancel();
        // Releasing the signals wakes workers even though WaitAsync already observes the token.
        mainSignal?.Release();
        aiSignal?.Release();

        try
        {
            await Task.WhenAll(mainWorker ?? Task.CompletedTask, aiWorker ?? Task.CompletedTask)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected on cancellation path.
        }
        finally
        {
            // Signals and token are disposed only after both workers ended, so no worker touches a
            // disposed semaphore.
            mainSignal?.Dispose();
            aiSignal?.Dispose();
            cts.Dispose();
        }
    }

    private static async Task SinkTrackAsync(
        string track, Func<Task> complete, ICollection<string> problems)
    {
        try
        {
            await complete();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[PIPELINE] Could not finish the {Track} track; keeping the others", track);
            // Failures are reported by track name instead of thrown, so the caller gets the list.
            problems.Add(track);
        }
    }

    private void LogQueueMetrics(string operation)
    {
        Logger.Info(
            "[ENCODING_PIPELINE] Queue metrics before {Operation}: main_dropped={MainDropped}, ai_dropped={AiDropped}, ai_throttled={AiThrottled}, main_queued={MainQueued}, ai_queued={AiQueued}",
            operation,
            Interlocked.CompareExchange(ref _mainDroppedFrames, 0, 0),
            Interlocked.CompareExchange(ref _aiDroppedFrames, 0, 0),
            Interlocked.CompareExchange(ref _aiThrottledFrames, 0, 0),
            Interlocked.CompareExchange(ref _mainQueuedFrames, 0, 0),
            Interlocked.CompareExchange(ref _aiQueuedFrames, 0, 0)
        );
    }
}
