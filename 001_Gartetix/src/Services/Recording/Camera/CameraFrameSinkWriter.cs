/*
 * Encodes camera frames into an H.264 MP4 through a Media Foundation SinkWriter, with a bounded
 * queue and one background drain thread between the capture side and the encoder. Initialize must
 * run first: it sets the BGRA input and H.264 output types, starts writing and launches the
 * thread. SubmitFrame enqueues frames or drops them, and DrainLoop turns capture timestamps, minus
 * paused time, into strictly rising sample times. Writes happen under _writeLock, which Complete
 * and Dispose also take before tearing the writer down. Complete closes the queue, waits for
 * draining, finalizes, and returns the path only for a non-empty file with frames.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Gartetix.Services.Recording.Interop;
using Gartetix.Utilities;
using SharpDX.MediaFoundation;

namespace Gartetix.Services.Recording.Camera;

/// <summary>
/// Encodes camera BGRA frames to H.264 MP4 using MF SinkWriter with presentation timestamps.
/// </summary>
internal sealed class CameraFrameSinkWriter : IDisposable
{
    /// <summary>
    /// Queue capacity; once six frames are waiting, TryAdd fails and the new frame is dropped
    /// instead of blocking the caller.
    /// </summary>
    private const int BoundedQueueSize = 6;

    private readonly string _outputPath;
    private readonly int _fps;
    private readonly BlockingCollection<PendingFrame> _queue = new(new ConcurrentQueue<PendingFrame>(), BoundedQueueSize);

    private SinkWriter? _sinkWriter;
    private int _streamIndex;
    private int _width;
    private int _height;

    private Thread? _drainThread;
    /// <summary>
    /// Volatile because these flags are set and read across the submitting thread, the drain thread
    /// and the thread calling Complete or Dispose.
    /// </summary>
    private volatile bool _faulted;
    private volatile bool _finalizing;
    /// <summary>
    /// Updated with Interlocked on the drain thread so HasWrittenFrames can read it from another
    /// thread.
    /// </summary>
    private long _frameCount;

    /// <summary>
    /// -1 means no frame has been written yet; the first frame's timestamp becomes sample time 0.
    /// </summary>
    private long _firstTimestampTicks = -1;
    private long _lastSampleTime = -1;
    private long _pauseStartTicks = -1;
    /// <summary>
    /// Sum of all paused spans, subtracted from every later frame timestamp so pauses leave no gap
    /// in the output.
    /// </summary>
    private long _pausedAccumTicks;
    private volatile bool _isPaused;

    private readonly object _writeLock = new();

    public CameraFrameSinkWriter(string outputPath, int fps)
    {
        _outputPath = outputPath;
        // Keeps the rate usable for the frame-duration division, e.g. 0 becomes 1 and 240 becomes
        // 120.
        _fps = Math.Clamp(fps, 1, 120);
    }

    public bool HasWrittenFrames => Interlocked.Read(ref _frameCount) > 0;

    public bool IsFaulted => _faulted;

    /// <summary>
    /// Configures an H.264 output stream with a BGRA input stream at the given frame size.
    /// </summary>
    public void Initialize(int width, int height)
    {
        // Clears the lowest bit so the encoder gets even dimensions, e.g. 641 becomes 640; a width
        // of 1 becomes 0 and is rejected below.
        _width = AlignTo2(width);
        _height = AlignTo2(height);

        if (_width <= 0 || _height <= 0)
        {
            throw new InvalidOperationException($"Invalid camera frame size {width}x{height}");
        }

        // Balanced by Shutdown either in the catch below or in DisposeSinkWriterLocked once the
        // writer is released.
        MediaFoundationManager.Instance.Startup();

        try
        {
            using var sinkAttributes = new MediaAttributes(4);
            sinkAttributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms.Guid, true);
            sinkAttributes.Set(SinkWriterAttributeKeys.LowLatency.Guid, false);
            MediaFoundationInterop.ApplyFragmentedMp4(sinkAttributes);

            _sinkWriter = MediaFactory.CreateSinkWriterFromURL(_outputPath, null, sinkAttributes);

            using (var outputMediaType = new MediaType())
            {
                outputMediaType.Set(MediaTypeAttributeKeys.MajorType.Guid, MediaTypeGuids.Video);
                outputMediaType.Set(MediaTypeAttributeKeys.Subtype.Guid, VideoFormatGuids.H264);
                outputMediaType.Set(MediaTypeAttributeKeys.InterlaceMode.Guid, (int)VideoInterlaceMode.Progressive);
                // Width goes in the high 32 bits and height in the low 32, e.g. 1280x720 packs as
                // (1280 << 32) | 720; frame rate below is packed as fps/1.
                outputMediaType.Set(MediaTypeAttributeKeys.FrameSize.Guid, ((long)_width << 32) | (uint)_height);
                outputMediaType.Set(MediaTypeAttributeKeys.FrameRate.Guid, ((long)_fps << 32) | 1L);
                outputMediaType.Set(MediaTypeAttributeKeys.PixelAspectRatio.Guid, 0x0000_0001_0000_0001L);
                outputMediaType.Set(MediaTypeAttributeKeys.AvgBitrate.Guid, CalculateBitrate());

                _sinkWriter.AddStream(outputMediaType, out _streamIndex);
            }

            using (var inputMediaType = new MediaType())
            {
                inputMediaType.Set(MediaTypeAttributeKeys.MajorType.Guid, MediaTypeGuids.Video);
                inputMediaType.Set(MediaTypeAttributeKeys.Subtype.Guid, VideoFormatGuids.Rgb32);
                inputMediaType.Set(MediaTypeAttributeKeys.InterlaceMode.Guid, (int)VideoInterlaceMode.Progressive);
                inputMediaType.Set(MediaTypeAttributeKeys.FrameSize.Guid, ((long)_width << 32) | (uint)_height);
                inputMediaType.Set(MediaTypeAttributeKeys.FrameRate.Guid, ((long)_fps << 32) | 1L);
                inputMediaType.Set(MediaTypeAttributeKeys.PixelAspectRatio.Guid, 0x0000_0001_0000_0001L);
                // Four bytes per BGRA pixel with rows packed back to back, e.g. 1280 wide gives a
                // stride of 5120.
                inputMediaType.Set(MediaTypeAttributeKeys.DefaultStride.Guid, _width * 4);

                _sinkWriter.SetInputMediaType(_streamIndex, inputMediaType, null);
            }

            // Both media types have to be set before BeginWriting; samples can only be written
            // after it.
            _sinkWriter.BeginWriting();
        }
        catch
        {
            // Releases a partly built writer, nulls it so SubmitFrame ignores later frames, and
            // pairs the earlier Startup before rethrowing.
            try
            {
                _sinkWriter?.Dispose();
            }
            catch
            {
                // ignored
            }

            _sinkWriter = null;
            MediaFoundationManager.Instance.Shutdown();
            throw;
        }

        // A background thread, so it does not keep the process alive if Complete or Dispose is
        // never called.
        _drainThread = new Thread(DrainLoop)
        {
            IsBackground = true,
            Name = "CameraFrameSinkWriter"
        };
        _drainThread.Start();

        Logger.Info("[CAMERA_ENC] SinkWriter ready ({Width}x{Height} @ {Fps}fps) -> {Path}",
            _width, _height, _fps, _outputPath);
    }

    public void SubmitFrame(byte[] bgra, int width, int height, long timestampTicks)
    {
        // Frames are dropped silently while paused, stopping, faulted or before Initialize
        // succeeded.
        if (_faulted || _finalizing || _sinkWriter == null || _isPaused)
        {
            return;
        }

        if (width != _width || height != _height)
        {
            // Dimension change during recording not supported.
            return;
        }

        // Bytes of one frame, e.g. 1280x720 gives 3,686,400; larger arrays are accepted and only
        // this prefix is written.
        var frameBytes = _width * _height * 4;
        if (bgra.Length < frameBytes)
        {
            return;
        }

        try
        {
            // The array is queued by reference and copied later on the drain thread; a false
            // result when the queue is full is ignored, dropping the frame.
            _queue.TryAdd(new PendingFrame(bgra, frameBytes, timestampTicks));
        }
        catch (InvalidOperationException)
        {
            // Collection marked complete (stopping); drop the frame.
        }
    }

    public void Pause()
    {
        if (_isPaused)
        {
            return;
        }

        _isPaused = true;
        _pauseStartTicks = DateTime.UtcNow.Ticks;
    }

    public void Resume()
    {
        if (!_isPaused)
        {
            return;
        }

        // Adds the paused span to the total that WritePending subtracts from later timestamps.
        if (_pauseStartTicks >= 0)
        {
            _pausedAccumTicks += DateTime.UtcNow.Ticks - _pauseStartTicks;
            _pauseStartTicks = -1;
        }

        _isPaused = false;
    }

    public string? Complete()
    {
        // Setting _finalizing first stops SubmitFrame, and CompleteAdding lets the drain loop
        // finish the queued frames and exit.
        _finalizing = true;
        _queue.CompleteAdding();

        try
        {
            // Waits at most 10 s; if the drain thread is still writing, the lock below waits for
            // the current sample, and afterwards WritePending finds a null writer.
            _drainThread?.Join(TimeSpan.FromSeconds(10));
        }
        catch
        {
            // ignored
        }

        lock (_writeLock)
        {
            try
            {
                // Finalize runs only when at least one sample was written and no error occurred.
                if (_sinkWriter != null && _frameCount > 0 && !_faulted)
                {
                    _sinkWriter.Finalize();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("[CAMERA_ENC] Finalize failed: {Message}", ex.Message);
                _faulted = true;
            }
            finally
            {
                DisposeSinkWriterLocked();
            }
        }

        // A faulted or empty recording leaves no file behind and yields null.
        if (_faulted || _frameCount == 0)
        {
            SafeDeleteOutput();
            return null;
        }

        if (!File.Exists(_outputPath) || new FileInfo(_outputPath).Length <= 0)
        {
            return null;
        }

        return _outputPath;
    }

    private void DrainLoop()
    {
        try
        {
            // The enumeration ends once adding is complete and the queue is empty; any exception
            // escaping a write marks the writer faulted.
            foreach (var frame in _queue.GetConsumingEnumerable())
            {
                WritePending(frame);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[CAMERA_ENC] Drain loop stopped: {Message}", ex.Message);
            _faulted = true;
        }
    }

    private void WritePending(in PendingFrame frame)
    {
        // After a fault the remaining queued frames are still consumed but discarded.
        if (_faulted)
        {
            return;
        }

        long sampleTime;
        if (_firstTimestampTicks < 0)
        {
            _firstTimestampTicks = frame.TimestampTicks;
            sampleTime = 0;
        }
        else
        {
            // Sample times use the same units as the capture timestamps, rebased to the first
            // frame and shifted back by total paused time.
            sampleTime = frame.TimestampTicks - _firstTimestampTicks - _pausedAccumTicks;
        }

        if (sampleTime < 0)
        {
            // At 30 fps the fallback step is 10,000,000 / 30 = 333,333 ticks after the last
            // sample.
            sampleTime = _lastSampleTime + (10_000_000L / _fps);
        }

        // Keeps sample times strictly rising, e.g. last 333,333 and computed 300,000 becomes
        // 666,666.
        if (_lastSampleTime >= 0 && sampleTime <= _lastSampleTime)
        {
            sampleTime = _lastSampleTime + (10_000_000L / _fps);
        }

        // Duration is the gap to the previous sample, or one nominal frame for the first sample.
        var sampleDuration = _lastSampleTime < 0
            ? (10_000_000L / _fps)
            : sampleTime - _lastSampleTime;
        if (sampleDuration <= 0)
        {
            sampleDuration = 10_000_000L / _fps;
        }

        // Serializes the write with Complete and Dispose, which dispose the writer under the same
        // lock.
        lock (_writeLock)
        {
            if (_sinkWriter == null)
            {
                return;
            }

            Sample? sample = null;
            MediaBuffer? buffer = null;

            try
            {
                // The frame bytes are copied into a Media Foundation buffer, so the managed array
                // is not used after this call returns.
                buffer = MediaFactory.CreateMemoryBuffer(frame.Length);
                var dataPointer = buffer.Lock(out _, out _);
                Marshal.Copy(frame.Buffer, 0, dataPointer, frame.Length);
                buffer.Unlock();
                buffer.CurrentLength = frame.Length;

                sample = MediaFactory.CreateSample();
                sample.AddBuffer(buffer);
                sample.SampleTime = sampleTime;
                sample.SampleDuration = sampleDuration;

                _sinkWriter.WriteSample(_streamIndex, sample);
                _lastSampleTime = sampleTime;
                // Counted only after WriteSample succeeds, so Complete finalizes only when real
                // samples exist.
                Interlocked.Increment(ref _frameCount);
            }
            catch (Exception ex)
            {
                Logger.Warning("[CAMERA_ENC] WriteSample failed; stopping camera encode: {Message}", ex.Message);
                _faulted = true;
            }
            finally
            {
                buffer?.Dispose();
                sample?.Dispose();
            }
        }
    }

    /// <summary>
    /// Caller must hold _writeLock; the null check makes repeated calls harmless and ensures
    /// Shutdown runs once per writer.
    /// </summary>
    private void DisposeSinkWriterLocked()
    {
        if (_sinkWriter == null)
        {
            return;
        }

        try
        {
            _sinkWriter.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Warning("[CAMERA_ENC] SinkWriter dispose error: {Message}", ex.Message);
        }
        finally
        {
            _sinkWriter = null;
            MediaFoundationManager.Instance.Shutdown();
        }
    }

    private void SafeDeleteOutput()
    {
        try
        {
            if (File.Exists(_outputPath))
            {
                File.Delete(_outputPath);
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// At 0.07 bits per pixel per frame, 1280x720 at 30 fps gives 1,935,360; 640x480 at 30 fps
    /// gives 645,120 and is raised to the 1,500,000 floor.
    /// </summary>
    private int CalculateBitrate()
    {
        var bitsPerPixelPerFrame = 0.07;
        return (int)Math.Clamp(
            (long)((double)(_width * _height) * _fps * bitsPerPixelPerFrame),
            1_500_000L,
            12_000_000L);
    }

    private static int AlignTo2(int value) => value & ~1;

    public void Dispose()
    {
        // If Complete already ran, the queue is already closed and the join is skipped; otherwise
        // the thread gets 3 s before the writer is released without Finalize.
        if (!_finalizing)
        {
            _finalizing = true;
            try
            {
                _queue.CompleteAdding();
            }
            catch
            {
                // ignored
            }

            try
            {
                _drainThread?.Join(TimeSpan.FromSeconds(3));
            }
            catch
            {
                // ignored
            }
        }

        lock (_writeLock)
        {
            DisposeSinkWriterLocked();
        }

        // The queue is disposed last, after the drain thread has been given time to stop taking
        // from it.
        _queue.Dispose();
    }

    private readonly struct PendingFrame
    {
        public PendingFrame(byte[] buffer, int length, long timestampTicks)
        {
            Buffer = buffer;
            Length = length;
            TimestampTicks = timestampTicks;
        }

        public byte[] Buffer { get; }
        public int Length { get; }
        public long TimestampTicks { get; }
    }
}
