using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Gartetix.Capture.Encoding;
using Gartetix.Capture.Engine;
using Gartetix.Services.Recording;
using Gartetix.Utilities;

namespace Gartetix.Capture.Pipeline;

/// <summary>
/// One take as independent pipelines in one process, on one clock. The screen video has an
/// optional AI branch. The microphone carries its spoken derivative. The system audio and the
/// camera have pipelines of their own, and the camera pipeline also feeds the preview tap.
/// Each has its own sinks. A side pipeline that fails becomes a lost track. Only the video
/// pipeline can fail the take.
///
/// The video pipeline produces the main file and the optional AI file.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed partial class GstCaptureTake : ICaptureTake, IAsyncDisposable
{
    private readonly TakeSpec _spec;
    private GstPipelineRunner? _video;
    private GstPipelineRunner? _mic;
    private GstPipelineRunner? _system;
    private GstPipelineRunner? _camera;
    private GstCameraPreviewTap? _preview;
    private readonly List<GstPipelineRunner> _runners = [];
    private unsafe CursorState* _cursor;
    private unsafe AiBranchState* _ai;
    private unsafe long* _encoded;
    private readonly object _sync = new();
    private ulong _baseTime;
    private ulong? _pausedAt;
    private long _shiftNs;
    private bool _started;
    private bool _finished;
    private volatile bool _starting;
    private string? _startFailure;

    // Tracks lost so far: at build, at start or while running. Each one is reported only once.
    private readonly HashSet<RecordingTrack> _lostTracks = [];

    public GstCaptureTake(TakeSpec spec) => _spec = spec;

    public event EventHandler<TakeFault>? Faulted;

    public async Task<TakeStarted> StartAsync(TimeSpan firstFrameTimeout, CancellationToken cancellationToken)
    {
        if (!GstRuntime.TryInitialize(out var initError))
        {
            throw new CaptureStartException($"GStreamer is not available: {initError}");
        }

        // This is set before building, so any video error during the start goes to _startFailure
        // instead of faulting a take that isn't running yet.
        _starting = true;
        try
        {
            BuildVideo();
        }
        catch (Exception ex) when (ex is InvalidOperationException or GLib.GException)
        {
            throw new CaptureStartException(ex.Message, ex);
        }

        var lost = new List<RecordingTrack>();
        if (_spec.Microphone is not null && _spec.AacEncoder is { } mic)
        {
            if (_spec.Files.MicrophoneAudio is not null)
            {
                // One valve gates the raw sink AND the spoken sink, so a muted take has
                // neither microphone nor spoken audio.
                _mic = TryBuild(RecordingTrack.Microphone, "microphone",
                    PipelineDescriptions.Microphone(_spec.Microphone, mic, _spec.Files.MicrophoneAudio, _spec.Files.SpokenAudio),
                    "mic-valve", ["mic-sink", "spoken-sink"], lost);
            }
        }

        if (_spec.SystemAudio && _spec.AacEncoder is { } sys && _spec.Files.SystemAudio is not null)
        {
            _system = TryBuild(RecordingTrack.SystemAudio, "system-audio",
                PipelineDescriptions.SystemAudio(_spec.Screen.IsTestPattern ? "test" : string.Empty, sys,
                    _spec.Files.SystemAudio),
                "sys-valve", ["sys-sink"], lost);
        }

        if (_spec.Camera is not null && _spec.Files.CameraVideo is not null)
        {
            var preview = _spec.CameraPreview is not null;
            _camera = TryBuild(RecordingTrack.Camera, "camera",
                PipelineDescriptions.Camera(_spec.Camera, _spec.VideoEncoder, _spec.Files.CameraVideo, preview),
                "cam-valve", ["cam-sink"], lost, preview ? ["cam-preview-valve"] : null);
            if (_camera is not null && _spec.CameraPreview is { } hub)
            {
                _preview = new GstCameraPreviewTap(_camera, hub);
            }
        }

        // One clock and one base time for all of them, so that every track shares one timeline.
        var clock = GstRuntime.SystemClock;
        // The base time is taken once, after every pipeline is built, and passed to each of them.
        _baseTime = clock.GetTime();
        // This iterates over a copy, because LoseTrack removes failed runners from _runners.
        foreach (var runner in _runners.ToList())
        {
            try
            {
                runner.Start(clock, _baseTime);
            }
            catch (InvalidOperationException ex) when (runner != _video)
            {
                // A track must not be able to take the screen down. The video pipeline IS the
                // take; everything else degrades the recording instead of failing it.
                Logger.Warning("[CAPTURE] {Pipeline} didn't start: {Message}", runner.Name, ex.Message);
                LoseTrack(runner, lost);
            }
            catch (InvalidOperationException ex)
            {
                throw new CaptureStartException(ex.Message, ex);
            }
        }

        // Wait for the first *encoded* frame, not for a state change.
        var deadline = DateTime.UtcNow + firstFrameTimeout;
        // This polls every 20 ms. Cancelling the token throws out of Task.Delay, leaving the
        // pipelines to Abort or DisposeAsync.
        while (EncodedFrames() == 0)
        {
            // A recorded video error is checked before the deadline, so it is reported instead of
            // a plain timeout.
            if (_startFailure is not null)
            {
                throw new CaptureStartException(_startFailure);
            }
            if (DateTime.UtcNow > deadline)
            {
                throw new CaptureStartException($"no encoded frame within {firstFrameTimeout.TotalSeconds:0.#} s");
            }
            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }

        lock (_sync)
        {
            _started = true;
            _starting = false; // from now on a video error is a running fault, not a failed start.
            // This merges tracks lost asynchronously during the start by OnTrackMessage or
            // OnTrackEnded. Except keeps entries already in the list from being repeated.
            lost.AddRange(_lostTracks.Except(lost));
        }

        // The preview goes live once the take is up, not at construction.
        if (_camera is not null)
        {
            // The preview starts only if the camera pipeline survived the start.
            _preview?.Start();
        }

        // The timeline anchor is the main video's first buffer on the shared clock.
        var firstPtsNs = FirstPts(_video!);
        // A negative first PTS is clamped to 0. Nanoseconds become 100 ns ticks, e.g. base
        // 5,000,000,000 + first 40,000,000 = 5,040,000,000 ns, giving 50,400,000 ticks.
        var firstTakePts = _baseTime + (ulong)Math.Max(0, firstPtsNs);
        Logger.Info("[CAPTURE] Take started with {Encoder}: first frame at running time {Pts} ms ({Lag} ms before now); lost at start: {Lost}",
            _spec.VideoEncoder, firstPtsNs / 1_000_000,
            (long)(GstRuntime.Now() - firstTakePts) / 1_000_000,
            lost.Count == 0 ? "none" : string.Join(", ", lost));
        return new TakeStarted((long)(firstTakePts / 100), lost);
    }

    private static unsafe long FirstPts(GstPipelineRunner runner)
        => Volatile.Read(ref runner.Valve->FirstPtsNs);

    /// <summary>
    /// Builds a side pipeline (mic, system audio, camera). If the track cannot be built, it
    /// becomes a lost track and the take carries on.
    /// </summary>
    private GstPipelineRunner? TryBuild(RecordingTrack track, string name, string description,
        string valve, string[] sinks, List<RecordingTrack> lost, string[]? sideValves = null)
    {
        try
        {
            Logger.Debug("[CAPTURE] {Name} pipeline: {Description}", name, description);
            var runner = new GstPipelineRunner(name, description, valve, sinks, sideValves);
            runner.Message += m => OnTrackMessage(track, runner, m);
            runner.EndedBySource += r => OnTrackEnded(track, r);
            _runners.Add(runner);
            return runner;
        }
        catch (Exception ex) when (ex is InvalidOperationException or GLib.GException)
        {
            Logger.Warning("[CAPTURE] {Track} can't be recorded: {Message}", track, ex.Message);
            lost.Add(track);
            lock (_sync)
            {
                _lostTracks.Add(track);
            }
            return null;
        }
    }

    private void LoseTrack(GstPipelineRunner runner, List<RecordingTrack> lost)
    {
        // Any runner that is neither microphone nor camera counts as system audio. This is only
        // called for side runners.
        var track = runner == _mic ? RecordingTrack.Microphone
            : runner == _camera ? RecordingTrack.Camera
            : RecordingTrack.SystemAudio;
        lost.Add(track);
        lock (_sync)
        {
            _lostTracks.Add(track);
        }

        _runners.Remove(runner);
        if (runner == _camera)
        {
            // The tap pulls from the camera's sink, so it is stopped before that runner is
            // disposed.
            StopPreview();
        }
        runner.Dispose();
        if (runner == _mic)
        {
            _mic = null;
        }
        if (runner == _camera)
        {
            _camera = null;
        }
        if (runner == _system)
        {
            _system = null;
        }
    }

    /// <summary>
    /// An error from the video pipeline. An AI branch error drops that branch. Any other error
    /// fails the start while the take is starting, and otherwise faults the running take.
    /// </summary>
    private unsafe void OnVideoMessage(PipelineMessage m)
    {
        if (!m.IsError)
        {
            return;
        }

        // The AI branch is optional: when it breaks, it drops out and the take keeps going,
        // unless the spec says an AI error during the start fails the start.
        if (m.Element?.StartsWith("ai-", StringComparison.Ordinal) ?? false)
        {
            // Setting Drop also keeps CollectResult from reporting the AI file.
            Volatile.Write(ref _ai->Drop, 1);
            if (_starting && _spec.AiErrorFailsStart)
            {
                // ??= keeps the first AI error. A later non-AI error below overwrites it.
                _startFailure ??= $"{m.Element}: {m.Text}";
                return;
            }
            RaiseFault(new TakeFault(TakeFaultKind.AiVideoLost, null, $"{m.Element}: {m.Text}"));
            return;
        }

        if (_starting)
        {
            _startFailure = $"{m.Element}: {m.Text}";
            return;
        }

        // An error from the screen source means capture stopped. Any other element counts as an
        // encoding fault.
        var kind = m.Element == "v-src" ? TakeFaultKind.CaptureStopped : TakeFaultKind.Encoding;
        RaiseFault(new TakeFault(kind, null, $"{m.Element}: {m.Text} ({m.Debug})"));
    }

    private void OnTrackMessage(RecordingTrack track, GstPipelineRunner runner, PipelineMessage m)
    {
        if (!m.IsError)
        {
            return;
        }

        lock (_sync)
        {
            // Add returns false for a track already lost, whether at build, at start or earlier
            // while running.
            if (!_lostTracks.Add(track))
            {
                return; // one report per track.
            }
        }
        RaiseFault(new TakeFault(TakeFaultKind.TrackLost, track, $"{m.Element}: {m.Text}"));
    }

    /// <summary>
    /// A pipeline whose source ended while the take was running. It is reported as a lost
    /// track.
    /// </summary>
    private void OnTrackEnded(RecordingTrack track, GstPipelineRunner runner)
    {
        lock (_sync)
        {
            if (_finished || !_lostTracks.Add(track))
            {
                return; // ended on OUR request, or already reported.
            }
        }
        RaiseFault(new TakeFault(TakeFaultKind.TrackLost, track, "the source ended"));
    }

    /// <summary>
    /// The handler is invoked outside the lock. An exception from it is logged and doesn't reach
    /// the thread that raised the fault.
    /// </summary>
    private void RaiseFault(TakeFault fault)
    {
        lock (_sync)
        {
            if (_finished)
            {
                return; // late shutdown noise, after the sinks ended deliberately.
            }
        }
        Logger.Warning("[CAPTURE] Fault: {Kind} {Track} {Detail}", fault.Kind, fault.Track, fault.Detail);
        try
        {
            Faulted?.Invoke(this, fault);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[CAPTURE] Fault handler failed");
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            // Repeated Pause calls, or calls before start or after finish, do nothing.
            if (!_started || _finished || _pausedAt is not null)
            {
                return;
            }
            _pausedAt = GstRuntime.Now();
            foreach (var runner in _runners)
            {
                runner.SetDrop(true);
            }
        }
    }

    public unsafe TimeSpan Resume()
    {
        lock (_sync)
        {
            if (_pausedAt is not { } paused || _finished)
            {
                return TimeSpan.Zero;
            }
            // The gap is in nanoseconds on the runtime clock. Shifts add up over pauses, e.g. two
            // 2 s pauses give a 4,000,000,000 ns shift.
            var gap = (long)(GstRuntime.Now() - paused);
            _shiftNs += gap;
            _pausedAt = null;
            // Every valve gets the new shift before any drop is lifted, so no buffer passes with
            // the old shift.
            foreach (var runner in _runners)
            {
                Volatile.Write(ref runner.Valve->ShiftNs, _shiftNs);
            }
            foreach (var runner in _runners)
            {
                runner.SetDrop(false);
            }
            // Nanoseconds divided by 100 gives TimeSpan ticks.
            return TimeSpan.FromTicks(gap / 100);
        }
    }

    public async Task<TakeResult> FinishAsync(TimeSpan timeout)
    {
        List<GstPipelineRunner> runners;
        lock (_sync)
        {
            // Setting this first makes the end-of-stream events caused below count as requested,
            // not as lost tracks or faults.
            _finished = true;
            runners = _runners.ToList();
        }

        // Every pipeline gets its own end of stream and is waited for.
        foreach (var runner in runners)
        {
            try
            {
                // A failed send is only logged, so the remaining pipelines still get their end of
                // stream.
                runner.RequestEndOfStream();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[CAPTURE] {Pipeline}: end of stream couldn't be sent", runner.Name);
            }
        }
        await Task.WhenAll(runners.Select(r => r.WaitForEndOfStreamAsync(timeout))).ConfigureAwait(false);

        return CollectResult();
    }

    private unsafe TakeResult CollectResult()
    {
        var clean = new HashSet<TakeOutput>();
        CollectSink(_video, "main-sink", TakeOutput.MainVideo, clean);
        // The AI file is counted only if the branch was never dropped.
        if (Volatile.Read(ref _ai->Drop) == 0)
        {
            CollectSink(_video, "ai-sink", TakeOutput.AiVideo, clean);
        }
        CollectSink(_mic, "mic-sink", TakeOutput.MicrophoneAudio, clean);
        CollectSink(_mic, "spoken-sink", TakeOutput.SpokenAudio, clean);
        CollectSink(_system, "sys-sink", TakeOutput.SystemAudio, clean);
        CollectSink(_camera, "cam-sink", TakeOutput.CameraVideo, clean);

        // The microphone pipeline's own timeline start, on the shared clock.
        long? microphoneStart = null;
        if (_mic is not null)
        {
            var first = Volatile.Read(ref _mic.Valve->FirstPtsNs);
            // A negative value means the microphone pipeline saw no buffer, so the start stays
            // null.
            if (first >= 0)
            {
                microphoneStart = (long)((_baseTime + (ulong)first) / 100);
            }
        }

        if (_cursor is not null)
        {
            Logger.Info("[CAPTURE] Cursor metas seen: {Metas}, AI frames with the cursor drawn: {Drawn}",
                _cursor->Metas, _cursor->Drawn);
        }
        // Runners are disposed only after their valve and cursor state has been read.
        DisposeRunners();
        Logger.Info("[CAPTURE] Take finished; complete files: {Clean}", string.Join(", ", clean));
        return new TakeResult(clean, microphoneStart);
    }

    public void Abort()
    {
        lock (_sync)
        {
            _finished = true;
        }
        DisposeRunners();
    }

    public unsafe bool TryGetCursor(out CursorSample sample)
    {
        sample = default;
        lock (_sync)
        {
            var state = _cursor;
            if (state is null)
            {
                return false;
            }
            var pts = Volatile.Read(ref state->PtsNs);
            // A negative PTS means no cursor position has been seen yet.
            if (pts < 0)
            {
                return false;
            }
            // The lock keeps DisposeRunners from clearing _cursor while it is being read.
            sample = new CursorSample(state->X, state->Y, (long)((_baseTime + (ulong)pts) / 100));
            return true;
        }
    }

    /// <summary>
    /// The exchange makes sure the tap is disposed only once, whether from LoseTrack or
    /// DisposeRunners.
    /// </summary>
    private void StopPreview() => Interlocked.Exchange(ref _preview, null)?.Dispose();

    private unsafe void DisposeRunners()
    {
        StopPreview();
        List<GstPipelineRunner> runners;
        lock (_sync)
        {
            runners = _runners.ToList();
            _runners.Clear();
            // _cursor is cleared under the lock before the runners are disposed, so TryGetCursor
            // then returns false.
            _cursor = null;
        }
        foreach (var runner in runners)
        {
            runner.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Disposal sends no end of stream, and its files are not collected.
        Abort();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Adds the output when the runner exists and its sink finished its file cleanly.
    /// </summary>
    private static unsafe void CollectSink(GstPipelineRunner? runner, string sink, TakeOutput output,
        ISet<TakeOutput> clean)
    {
        if (runner is not null && runner.SinkFinished(sink))
        {
            clean.Add(output);
        }
    }
}
