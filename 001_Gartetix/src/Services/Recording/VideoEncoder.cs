using Gartetix.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.MediaFoundation;
using SharpDX.Mathematics.Interop;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.Direct3D11.Resource;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Logger = Gartetix.Utilities.Logger;
using Gartetix.Core.Capture;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.Recording.Configuration;
using Gartetix.Services.Recording.Interop;
using Gartetix.Services.Recording.Management;
using Gartetix.Windows.Core.Exceptions;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Video encoder using SharpDX.MediaFoundation.SinkWriter
    /// Encodes captured frames to H.264 MP4 video with hardware acceleration
    /// </summary>
    public class VideoEncoder : IDisposable
    {
        private string _outputPath;
        private readonly string _streamName;
        private readonly int _targetFps;

        // D3D11 resources
        private Device _d3dDevice;
        private DeviceContext _deviceContext;
        private Texture2D _stagingTexture;

        // NV12 texture pool for GPU video processor output
        private NV12TexturePool _nv12TexturePool;

        // Video Processor for GPU-accelerated BGRA to NV12 conversion
        private VideoDevice _videoDevice;
        private VideoProcessor _videoProcessor;
        private VideoProcessorEnumerator _videoProcessorEnum;
        private VideoContext _videoContext;

        // Cached video processor views - performance optimization
        private readonly object _videoViewCacheLock = new object();
        private VideoProcessorInputView _cachedInputView;
        private IntPtr _cachedInputViewTexturePtr = IntPtr.Zero;
        private readonly Dictionary<IntPtr, VideoProcessorOutputView> _cachedOutputViews = new();

        // Media Foundation resources
        private SinkWriter _sinkWriter;
        private int _videoStreamIndex;
        private int _width;
        private int _height;
        private int _originalWidth;
        private int _originalHeight;
        private bool _isInitialized;
        private bool _isEncoding;
        private bool _isPaused;
        private bool _hasBegunWriting;
        // Switch to the software encoder after a run of hardware write failures only
        // while the output is still empty/young enough to start over silently
        // (initialization failures always fall back immediately)
        private static readonly TimeSpan EarlyFallbackMaxElapsed = TimeSpan.FromSeconds(5);
        private const int EarlyFallbackMaxFrames = 90;
        private const long EarlyFallbackMaxBytes = 5L * 1024 * 1024;
        private bool _softwareFallbackAttempted;
        private int _consecutiveWriteFailures;
        private int _consecutiveAnyWriteFailures;
        private int _writeFailureReported;
        private const int PersistentWriteFailureThreshold = 10;
        private bool _hardwareFailureDetailsLogged;

        // Serializes encoder re-initialization (software fallback and restart)
        private readonly SemaphoreSlim _encoderReinitLock = new SemaphoreSlim(1, 1);

        // Encoding state
        private long _frameCount;
        private long _lastSampleTime;
        private TimeSpan _totalPausedDuration = TimeSpan.Zero;
        private bool _useHardwareEncoder = true;
        private readonly object _lockObject = new object();
        // Separate lock for staging texture operations to avoid deadlock
        // Must be separate from _lockObject because Finalize() holds _lockObject while doing blocking operations
        private readonly object _stagingTextureLock = new object();

        // VFR statistics
        private DateTime _lastFrameReceivedTime = DateTime.MinValue;

        // Holds the QPC time at which Pause() began so Resume() can add the exact elapsed window to _totalPausedDuration
        private long _pauseStartQpcTicks;

        // Key frames are also forced every fragment interval so each fragment starts with a key frame
        private Interop.ICodecAPI _codecApi;
        private long _lastKeyFrameRequestQpcTicks;
        private static readonly long FragmentIntervalTicks = TimeSpan.FromSeconds(2).Ticks;
        // Idle screens produce no captured frames, so a recording's tail would be
        // whatever was last captured. Every heartbeat interval the held frame is
        // re-emitted with the current time so the container carries a real tail.
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
        private long _lastWrittenQpcTicks;
        private SharpDX.MediaFoundation.Sample _heldSample;
        private Texture2D _heldTexture;
        private long _heldSampleTime;

        /// <summary>
        /// QPC time at which stop was requested; the still-screen tail ends here.
        /// </summary>
        private long _stopQpcTicks;

        /// <summary>
        /// Frames accepted into the held-sample slot
        /// </summary>
        private long _acceptedFrames;

        private Timer _heartbeat;

        // Enhanced tracking with Windows capture data
        private DateTime _recordingStartTime;
        // First frame tracking - haven't written any frame yet
        private bool _hasReceivedFirstFrame;
        // The first accepted frame owns the zero point of video time
        private bool _hasAcceptedFirstFrame;
        // Completion owns SinkWriter teardown; capture must never overlap it.
        private bool _isFinalizing;
        // Track frames received from Windows capture (before encoding)
        private long _framesReceived;

        // Event to notify when first frame is received (for service state transitions)
        public event EventHandler FirstFrameReceived;

        /// <summary>
        /// Raised when the encoder restarts its media timeline at zero after a software fallback,
        /// so derived timing state can be reset at the same point.
        /// </summary>
        public event EventHandler<EncoderTimingResetEventArgs> EncoderTimingReset;

        // Raised on GPU device loss or persistent write failures
        public event EventHandler<RecordingManagerError> DeviceLost;

        public long FirstFrameQpcTicks => _firstFrameQpcTicks;

        /// <summary>
        /// Calendar time of the first accepted frame — where the media timeline meets
        /// the wall clock.
        /// </summary>
        public DateTime FirstFrameReceivedTime => _recordingStartTime;

        // QPC ticks of the FIRST frame actually accepted into the encoder.
        // VIDEO_TIME = _frameQpcTimestamp - _firstFrameQpcTicks - _totalPausedDuration.Ticks
        // This is the video's own time base (starts at 0).
        private long _firstFrameQpcTicks;

        // Device health check timer - checks every 5 seconds to detect device loss early
        private DateTime _lastDeviceHealthCheck = DateTime.MinValue;
        private const int DeviceHealthCheckIntervalSeconds = 5;

        // H.264 High profile constant (value 100)
        private const int H264ProfileHigh = 100;

        private RecordingConfiguration Config => ConfigurationManager.Instance.Configuration;

        private int TargetFps => Math.Max(1, _targetFps);
        private bool IsAiStream => string.Equals(_streamName, "ai", StringComparison.OrdinalIgnoreCase);

        // Public property to access the actual output file path
        public string OutputPath => _outputPath;

        public VideoEncoder(string outputPath, int? targetFps = null, string streamName = "video")
        {
            _outputPath = outputPath;
            _streamName = string.IsNullOrWhiteSpace(streamName) ? "video" : streamName;
            // The frame rate is at least 1, which keeps the nominal frame duration in the encoder
            // from dividing by zero.
            _targetFps = Math.Max(1, targetFps ?? ConfigurationManager.Instance.Configuration.Encoder.TargetFPS);
        }

        /// <summary>
        /// Initialize video encoder with D3D11 device and texture format
        /// </summary>
        public async Task InitializeAsync(int width, int height, Device d3dDevice)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException("Encoder already initialized");
            }

            _d3dDevice = d3dDevice;
            _deviceContext = d3dDevice.ImmediateContext;
            _originalWidth = width;
            _originalHeight = height;

            (width, height) = VideoEncoderDimensions.ScaleDownIfNeeded(width, height);

            // H.264 requires even dimensions; VideoProcessor CreateTexture2D requires legal multiples of 2.
            _width = VideoEncoderDimensions.AlignTo2(width);
            _height = VideoEncoderDimensions.AlignTo2(height);

            if (_width != width || _height != height)
            {
                Logger.Info($"[VIDEO_ENCODER] Aligning dimensions for H.264: {width}x{height} → {_width}x{_height} (even dimensions)");
            }

            // NV12 texture pool - reused across frames
            // Eliminates CreateTexture2D overhead per frame; capacity from Capture.NV12PoolSize
            _nv12TexturePool = new NV12TexturePool(_d3dDevice, _width, _height, Config.Capture.NV12PoolSize);

            // The video device and context come from the same D3D device as the capture textures,
            // so the conversion needs no copy between devices.
            _videoDevice = _d3dDevice.QueryInterface<VideoDevice>();
            _videoContext = _deviceContext.QueryInterface<VideoContext>();

            // Configure for progressive BGRA→NV12 conversion
            VideoProcessorContentDescription videoProcessorDesc = new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputWidth = _width,
                InputHeight = _height,
                OutputWidth = _width,
                OutputHeight = _height,
                Usage = VideoUsage.PlaybackNormal
            };

            _videoDevice.CreateVideoProcessorEnumerator(ref videoProcessorDesc, out _videoProcessorEnum);
            _videoDevice.CreateVideoProcessor(_videoProcessorEnum, 0, out _videoProcessor);

            // Configure video processor color spaces and rectangles
            ConfigureVideoProcessor();

            // Verify NV12 output format support
            VerifyNV12Support();

            Logger.Info("[VIDEO_ENCODER] GPU video processor initialized for BGRA→NV12 conversion (zero-copy path)");

            Logger.Info($"[VIDEO_ENCODER:{_streamName}] Initializing Media Foundation encoder for {_width}x{_height} @ {TargetFps}fps");

            // Initialize the encoder; a failed hardware initialization falls back to software for this session
            await InitializeEncoderWithOptionalHardwareFallbackAsync(logSystemInfo: true);
        }

        private async Task InitializeEncoderWithOptionalHardwareFallbackAsync(bool logSystemInfo)
        {
            var preferHardware = ResolveHardwareEncoderPreference();

            if (!preferHardware)
            {
                if (Gartetix.Utilities.Configuration.ForceSoftwareEncoder)
                {
                    Logger.Warning("[VIDEO_ENCODER] ForceSoftwareEncoder flag is set - initializing software encoder directly");
                }

                await InitializeMediaFoundationEncoderAsync(requestHardware: false, logSystemInfo: logSystemInfo, isFallback: false);
                return;
            }

            try
            {
                await InitializeMediaFoundationEncoderAsync(requestHardware: true, logSystemInfo: logSystemInfo, isFallback: false);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[VIDEO_ENCODER] Hardware encoder initialization failed - using software encoder for this session (preference not persisted)");
                DisposeSinkWriter(finalize: false);
                await InitializeMediaFoundationEncoderAsync(requestHardware: false, logSystemInfo: false, isFallback: true);
            }
        }

        private void ConfigureVideoProcessor()
        {
            if (_videoContext == null || _videoProcessor == null)
            {
                return;
            }

            try
            {
                // Set source and destination rectangles (full frame for both)
                RawRectangle sourceRect = new RawRectangle(0, 0, _width, _height);
                RawRectangle destRect = new RawRectangle(0, 0, _width, _height);

                _videoContext.VideoProcessorSetStreamSourceRect(_videoProcessor, 0, true, sourceRect);
                _videoContext.VideoProcessorSetStreamDestRect(_videoProcessor, 0, true, destRect);
                _videoContext.VideoProcessorSetOutputTargetRect(_videoProcessor, true, destRect);

                Logger.Debug("[VIDEO_ENCODER] Video processor configured (using default BT.709 color space)");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Failed to configure video processor - using defaults");
            }
        }

        private void VerifyNV12Support()
        {
            if (_videoProcessorEnum == null)
            {
                return;
            }

            try
            {
                // SharpDX doesn't provide direct format capability checking in the C# API;
                // if the format isn't supported, VideoProcessorBlt() will fail with an error
                var caps = _videoProcessorEnum.VideoProcessorCaps;
                Logger.Success("[VIDEO_ENCODER] NV12 output format assumed supported (video processor initialized successfully)");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Could not verify NV12 support");
            }
        }

        private SharpDX.MediaFoundation.MediaAttributes CreateSinkWriterAttributes(bool enableHardwareTransforms) {
            var attributes = new SharpDX.MediaFoundation.MediaAttributes(capacity: 5);
            attributes.Set(SharpDX.MediaFoundation.SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms.Guid, enableHardwareTransforms);
            attributes.Set(SharpDX.MediaFoundation.SinkWriterAttributeKeys.LowLatency.Guid, false);
            attributes.Set(MediaFoundationInterop.MF_SINK_WRITER_DISABLE_THROTTLING, true);

            // Write a fragmented MP4 so the file stays readable if the process ends mid-recording
            MediaFoundationInterop.ApplyFragmentedMp4(attributes);

            return attributes;
        }

        private void DisposeSinkWriter(bool finalize = false)
        {
            if (_sinkWriter == null)
            {
                return;
            }

            try
            {
                // Finalize runs only on a writer that has begun writing and is not already being
                // finalized elsewhere.
                if (finalize && _hasBegunWriting && !_isFinalizing)
                {
                    _sinkWriter.Finalize();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] SinkWriter finalize/dispose encountered an error");
            }
            finally
            {
                try
                {
                    _sinkWriter.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[VIDEO_ENCODER] Failed to dispose SinkWriter");
                }

                // These fields are cleared even when Dispose throws, so no later call sees a
                // disposed writer.
                _sinkWriter = null;
                _hasBegunWriting = false;
                _isInitialized = false;
            }
        }

        // Byte length of the partial output file, or long.MaxValue when that cannot be
        // established — an unknown length must never authorize an early fallback.
        private long OutputFileLength() {
            // A missing file counts as zero bytes.
            try { return File.Exists(_outputPath) ? new FileInfo(_outputPath).Length : 0L; }
            catch { return long.MaxValue; }
        }

        // Remove partial output before the SinkWriter is created again
        private void ResetOutputFile() {
            try {
                if (File.Exists(_outputPath)) {
                    File.Delete(_outputPath);
                    Logger.Warning("[VIDEO_ENCODER] Deleted partially written file before reinitialization: " + _outputPath);
                }
            } catch (Exception ex) {
                Logger.Error(ex, "[VIDEO_ENCODER] Failed to delete partial output file: " + _outputPath);
            }
        }

        private void AddH264Stream(bool highProfile, int avgBitrate, int peakBitrate, int gopFrames)
        {
            MediaType nv12InputType;
            using (var outMediaType = new SharpDX.MediaFoundation.MediaType())
            {
                outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.MajorType.Guid, SharpDX.MediaFoundation.MediaTypeGuids.Video);
                outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.Subtype.Guid, SharpDX.MediaFoundation.VideoFormatGuids.H264);
                outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.InterlaceMode.Guid, (int)SharpDX.MediaFoundation.VideoInterlaceMode.Progressive);
                // Frame size is packed as width in the high 32 bits and height in the low 32. The
                // cast to uint keeps the height from sign-extending into the width.
                outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.FrameSize.Guid, ((long)_width << 32) | (uint)_height);
                // The frame rate is packed as TargetFps over 1, for example 60/1.
                outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.FrameRate.Guid, ((long)TargetFps << 32) | 1L);
                outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.PixelAspectRatio.Guid, (1L << 32) | 1L);
                outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.AvgBitrate.Guid, avgBitrate);

                if (highProfile)
                {
                    outMediaType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.Mpeg2Profile.Guid, H264ProfileHigh);
                }

                // Peak bitrate (MF_MT_PEAK_BITRATE) is optional - skip if not supported
                try
                {
                    outMediaType.Set(CodecApiGuids.MF_MT_PEAK_BITRATE, peakBitrate);
                }
                catch
                {
                    // MF_MT_PEAK_BITRATE not supported on this system - continue without it
                }

                _sinkWriter.AddStream(outMediaType, out _videoStreamIndex);
            }

            Logger.Debug($"[VIDEO_ENCODER:{_streamName}] Output configured - H.264 {(highProfile ? "High" : "default profile")} {_width}x{_height} @ {TargetFps}fps, avg {avgBitrate/1_000_000}Mbps");

            nv12InputType = new SharpDX.MediaFoundation.MediaType();
            try
            {
                nv12InputType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.MajorType.Guid, SharpDX.MediaFoundation.MediaTypeGuids.Video);
                nv12InputType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.Subtype.Guid, SharpDX.MediaFoundation.VideoFormatGuids.NV12);
                nv12InputType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.InterlaceMode.Guid, (int)SharpDX.MediaFoundation.VideoInterlaceMode.Progressive);
                nv12InputType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.FrameSize.Guid, ((long)_width << 32) | (uint)_height);
                nv12InputType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.FrameRate.Guid, ((long)TargetFps << 32) | 1L);
                nv12InputType.Set(SharpDX.MediaFoundation.MediaTypeAttributeKeys.PixelAspectRatio.Guid, (1L << 32) | 1L);

                // Encoding parameters (GOP, bitrates) passed with the input type
                using (var encParams = EncoderPropertiesManager.CreateEncodingParameters(
                    gopFrames,
                    avgBitrate,
                    peakBitrate))
                {
                    try
                    {
                        // Encoding parameters go with the input type. If the encoder rejects them,
                        // a second attempt without them keeps the stream usable.
                        _sinkWriter.SetInputMediaType(_videoStreamIndex, nv12InputType, encParams);
                    }
                    catch (SharpDX.SharpDXException encEx)
                    {
                        Logger.Warning("[VIDEO_ENCODER:{Stream}] Encoder refused the encoding parameters (0x{Hr:X8}); creating it with its defaults", _streamName, encEx.ResultCode.Code);
                        _sinkWriter.SetInputMediaType(_videoStreamIndex, nv12InputType, null);
                    }
                }

                Logger.Debug("[VIDEO_ENCODER] Input type configured - NV12 (GPU-accelerated path)");
            }
            finally {
                nv12InputType?.Dispose();
            }
        }

        private async Task InitializeMediaFoundationEncoderAsync(bool requestHardware, bool logSystemInfo, bool isFallback)
        {
            try
            {
                // Initialize Media Foundation
                MediaFoundationManager.Instance.Startup();
                Logger.Debug("[VIDEO_ENCODER] Media Foundation initialized");

            using (var attributes = CreateSinkWriterAttributes(requestHardware))
            {
                // Create sink writer from URL with configured attributes
                _sinkWriter = SharpDX.MediaFoundation.MediaFactory.CreateSinkWriterFromURL(_outputPath, null, attributes);
                Logger.Debug("[VIDEO_ENCODER] SinkWriter created (" + (requestHardware ? "hardware" : "software") + " path)");

                if (logSystemInfo)
                {
                    VideoEncoderDiagnostics.LogSystemInfo(_d3dDevice);
                }

                // Bitrate from the configured profile (the AI stream uses its own calculation)
                var avgBitrate = IsAiStream
                    ? BitrateCalculator.CalculateAiInferenceBitrate(_width, _height)
                    : BitrateCalculator.CalculateBitrate(_width, _height, Config.Encoder.BitrateProfile, TargetFps);
                var peakBitrate = IsAiStream
                    ? BitrateCalculator.CalculateAiInferencePeakBitrate(avgBitrate)
                    : BitrateCalculator.CalculatePeakBitrate(avgBitrate, 1.5);

                // GOP length from configuration; the AI stream's GOP is at least one second of its frame rate
                int gopFrames = IsAiStream
                    ? Math.Max(Config.Encoder.AiTargetFPS, Config.Encoder.AiKeyframeIntervalFrames)
                    : Config.Encoder.KeyframeIntervalFrames;

                try
                {
                    AddH264Stream(highProfile: true, gopFrames: gopFrames, avgBitrate: avgBitrate, peakBitrate: peakBitrate);
                }
                catch (SharpDX.SharpDXException e)
                {
                    Logger.Warning("[VIDEO_ENCODER:{Stream}] H.264 High profile refused (0x{Hr:X8}); using the encoder's default profile", _streamName, e.ResultCode.Code);
                    DisposeSinkWriter(finalize: false);
                    ResetOutputFile();
                    _sinkWriter = SharpDX.MediaFoundation.MediaFactory.CreateSinkWriterFromURL(_outputPath, null, attributes);
                    AddH264Stream(highProfile: false, gopFrames: gopFrames, avgBitrate: avgBitrate, peakBitrate: peakBitrate);
                }

                // Rate control is applied after the stream exists and before BeginWriting.
                EncoderPropertiesManager.EnsureRateControl(_sinkWriter, _videoStreamIndex, _streamName, gopFrames, avgBitrate, peakBitrate);

                // Cache ICodecAPI for forcing key frames mid-stream
                _codecApi = EncoderPropertiesManager.TryGetCodecApi(_sinkWriter, _videoStreamIndex);
                _lastKeyFrameRequestQpcTicks = 0;

                Logger.Info($"[VIDEO_ENCODER] Encoder configured:");
                Logger.Info($"  - Mode: VFR (Variable Frame Rate)");
                Logger.Info($"  - Requested: GOP {gopFrames} frames, no B-frames, peak-constrained VBR avg={avgBitrate / 1000}kbps peak={peakBitrate / 1000}kbps (the encoder's own report is above)");
                Logger.Info($"  - Key frames: also forced every {FragmentIntervalTicks / TimeSpan.TicksPerSecond} s of wall-clock time (fragments)");
                Logger.Info($"  - Timestamps: QPC-based from Windows Graphics Capture");

                // Begin writing
                _sinkWriter.BeginWriting();
                _hasBegunWriting = true;
                _useHardwareEncoder = requestHardware;

                if (_useHardwareEncoder)
                {
                    VerifyHardwareEncoder();
                }
                else
                {
                    Logger.Warning("[VIDEO_ENCODER] Hardware acceleration disabled - using software encoder path");
                }

                Logger.Success($"[VIDEO_ENCODER] Media Foundation encoder {(isFallback ? "re" : "")}initialized successfully ({(_useHardwareEncoder ? "hardware" : "software")})");
                _isInitialized = true;
            }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Failed to initialize Media Foundation encoder");
                throw;
            }
            await Task.CompletedTask; // Async method compatibility
        }

        private bool ResolveHardwareEncoderPreference()
        {
            var preference = Config.Encoder.PreferHardwareEncoder;

            if (Gartetix.Utilities.Configuration.ForceSoftwareEncoder)
            {
                preference = false;
            }

            return preference;
        }

        private bool ShouldAttemptHardwareFallback()
        {
            if (!_useHardwareEncoder)
            {
                return false;
            }

            if (!Config.Encoder.AllowHardwareFallbackToSoftware)
            {
                return false;
            }

            if (_softwareFallbackAttempted)
            {
                return false;
            }

            // Switching re-initializes the encoder, which deletes the partial output file.
            // That is only acceptable while the output is still young and small.
            if (_frameCount > 0)
            {
                var withinEarlyWindow = _frameCount <= EarlyFallbackMaxFrames
                    && DateTime.UtcNow - _recordingStartTime <= EarlyFallbackMaxElapsed
                    && OutputFileLength() < EarlyFallbackMaxBytes;

                if (!withinEarlyWindow)
                {
                    return false;
                }
            }

            // The threshold is at least 1. A configured value of 0 or below still needs one E_FAIL
            // before falling back.
            var threshold = Math.Max(1, Config.Encoder.HardwareFailureThreshold);

            return _consecutiveWriteFailures >= threshold;
        }

        private async Task<bool> TrySwitchToSoftwareEncoderAsync()
        {
            if (!ShouldAttemptHardwareFallback())
            {
                return false;
            }

            // The flag is set before the reinitialization runs. A failed switch is therefore never
            // retried within this session; only a restart clears it.
            _softwareFallbackAttempted = true;
            Logger.Warning("[VIDEO_ENCODER] Attempting to switch to software encoder after repeated hardware failures...");

            // This lock keeps the switch from overlapping a restart. Both dispose and recreate
            // _sinkWriter.
            await _encoderReinitLock.WaitAsync();
            try
            {
                // Release the parked frame before the sink writer goes away
                DiscardHeldSample();
                DisposeSinkWriter(finalize: false);

                ResetOutputFile();

                await InitializeMediaFoundationEncoderAsync(requestHardware: false, logSystemInfo: false, isFallback: true);

                var restartStart = DateTime.UtcNow;

                // The software fallback is a new sink, so restart the media clock at zero
                lock (_lockObject)
                {
                    _isEncoding = true;
                    _frameCount = 0;
                    _lastSampleTime = 0;
                    _hasReceivedFirstFrame = false;
                    _hasAcceptedFirstFrame = false;
                    _firstFrameQpcTicks = 0;
                    _firstObservedFrameQpcTicks = 0;
                    _framesReceived = 0;
                    _startupFramesObserved = 0;
                    _startupFramesDiscarded = 0;
                    _consecutiveWriteFailures = 0;
                    _consecutiveAnyWriteFailures = 0;
                    _acceptedFrames = 0;
                    _heldSampleTime = 0;
                    _lastWrittenQpcTicks = 0;
                    _hardwareFailureDetailsLogged = false;
                    _isFinalizing = false;
                    _recordingStartTime = restartStart;
                    _totalPausedDuration = TimeSpan.Zero;
                }

                // Record the fallback unless software was already forced, in which case
                // only the time of the forced setting is updated
                if (!Gartetix.Utilities.Configuration.ForceSoftwareEncoder)
                {
                    Gartetix.Services.Recording.Management.EncoderPreferenceManager.RecordMidRecordingSoftwareFallback();
                }
                else
                {
                    Gartetix.Utilities.Configuration.ForceSoftwareEncoderSetAtUtc = DateTime.UtcNow;
                }

                // This is raised after the state reset, so listeners see the same start time as
                // _recordingStartTime.
                EncoderTimingReset?.Invoke(this, new EncoderTimingResetEventArgs(restartStart));

                Logger.Success("[VIDEO_ENCODER] Software encoder fallback activated successfully");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Software encoder fallback failed");
                return false;
            }
            finally
            {
                _encoderReinitLock.Release();
            }
        }

        private void VerifyHardwareEncoder()
        {
            try
            {
                // Note: Media Foundation will attempt to select hardware encoder if MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS is true
                // However, it may still fall back to software even if enabled
                // This logging helps diagnose which encoder is actually being used
                Logger.Info("[VIDEO_ENCODER] Hardware encoder requested (MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS enabled)");
                Logger.Warning("[VIDEO_ENCODER] NOTE: Media Foundation may fall back to software encoder if hardware is unavailable");
                Logger.Warning("[VIDEO_ENCODER] If encoding fails, this device may not have a working hardware H.264 encoder");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Could not verify hardware encoder selection");
            }
        }

        /// <summary>
        /// Start encoding (call before receiving frames)
        /// </summary>
        public void Start()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Encoder not initialized");
            }

            lock (_lockObject)
            {
                if (_isEncoding)
                {
                    Logger.Warning("Already encoding");
                    return;
                }

                Logger.Info("[VIDEO_ENCODER] Starting video encoding with VFR (Variable Frame Rate)");

                // Initialize Media Foundation state
                _isEncoding = true;
                _frameCount = 0;
                _lastSampleTime = 0;
                _totalPausedDuration = TimeSpan.Zero; // Reset from previous recording
                _hasReceivedFirstFrame = false;
                _hasAcceptedFirstFrame = false;
                _isFinalizing = false;
                // Reset statistics
                _framesReceived = 0;
                _lastFrameReceivedTime = DateTime.MinValue;
                _firstFrameQpcTicks = 0;
                _firstObservedFrameQpcTicks = 0;
                _startupFramesObserved = 0;
                _startupFramesDiscarded = 0;
                // _recordingStartTime will be set when first frame arrives

                // Verify encoder state
                if (!_isInitialized || _sinkWriter == null || !_hasBegunWriting)
                {
                    throw new InvalidOperationException("Encoder not properly initialized before Start()");
                }

                Logger.Debug("[VIDEO_ENCODER] VFR encoding started - frames will be written immediately when received");
                _stopQpcTicks = 0;
                _acceptedFrames = 0;
                if (_heartbeat == null)
                {
                    // The timer is created only once. CompleteAsync, CancelAsync and Dispose clear
                    // and dispose it.
                    _heartbeat = new Timer(_ => WriteHeartbeatFrame(), null, HeartbeatInterval, HeartbeatInterval);
                }
            }
        }

        // Staging texture is used to copy frames for CPU access
        private void EnsureStagingTexture(int processWidth, int processHeight)
        {
            if (_stagingTexture != null &&
                _stagingTexture.Description.Width == processWidth &&
                _stagingTexture.Description.Height == processHeight)
            {
                return;
            }

            _stagingTexture?.Dispose();

            var desc = new Texture2DDescription
            {
                Width = processWidth,
                Height = processHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.None
            };

            _stagingTexture = new Texture2D(_d3dDevice, desc);
        }

        // Startup black-frame gate state
        private long _firstObservedFrameQpcTicks;
        private int _startupFramesObserved;
        private int _startupFramesDiscarded;

        /// <summary>
        /// Samples an 8x8 grid of the startup frame to decide whether it is black.
        /// </summary>
        private unsafe (bool IsBlack, double AverageLuma, double BrightRatio) AnalyzeStartupFrame(Texture2D sourceTexture)
        {
            var sourceDesc = sourceTexture.Description;
            var sampleWidth = sourceDesc.Width;
            var sampleHeight = sourceDesc.Height;

            lock (_stagingTextureLock)
            {
                EnsureStagingTexture(sampleWidth, sampleHeight);
                if (_stagingTexture == null || _deviceContext == null)
                {
                    // If the frame cannot be inspected, it is reported as not black so the gate
                    // never drops it.
                    return (IsBlack: false, AverageLuma: 255, BrightRatio: 1);
                }

                // The texture is copied to a CPU-readable staging texture. The copy happens under
                // _stagingTextureLock, so a restart or Dispose cannot free that texture mid-map.
                _deviceContext.CopyResource(sourceTexture, _stagingTexture);
                var dataBox = _deviceContext.MapSubresource(_stagingTexture, 0, MapMode.Read, MapFlags.None);

                try
                {
                    var lumaThreshold = Math.Max(1, Config.Encoder.StartupBlackFrameLumaThreshold);
                    // A sample counts as bright at twice the luma threshold, or 8, whichever is
                    // larger. For a threshold of 10 that is 20.
                    var brightPixelThreshold = Math.Max(8, lumaThreshold * 2);
                    double totalLuma = 0;
                    int brightSamples = 0;
                    int sampleCount = 0;

                    var buffer = (byte*)dataBox.DataPointer;
                    for (int sy = 0; sy < 8; sy++)
                    {
                        // The eight samples are spread evenly from the first row to the last, for
                        // example rows 0, 153, ..., 1079 for a height of 1080. Math.Max keeps a
                        // 1-pixel height at row 0.
                        var y = sy * Math.Max(0, sampleHeight - 1) / 7;
                        for (int sx = 0; sx < 8; sx++)
                        {
                            var x = sx * Math.Max(0, sampleWidth - 1) / 7;
                            var pixel = buffer + (y * dataBox.RowPitch) + (x * 4);
                            byte blue = pixel[0];
                            byte green = pixel[1];
                            byte red = pixel[2];
                            // These are BT.709 luma weights applied to bytes in B, G, R order.
                            double luma = (0.0722 * blue) + (0.7152 * green) + (0.2126 * red);
                            totalLuma += luma;
                            if (luma >= brightPixelThreshold)
                            {
                                brightSamples++;
                            }
                            sampleCount++;
                        }
                    }

                    if (sampleCount == 0)
                    {
                        return (IsBlack: false, AverageLuma: 255, BrightRatio: 1);
                    }

                    var averageLuma = totalLuma / sampleCount;
                    var brightRatio = (double)brightSamples / sampleCount;
                    // A frame is black only when it is dark on average and no more than 10% of the
                    // 64 samples are bright.
                    var isBlack = averageLuma <= lumaThreshold && brightRatio <= 0.1;

                    return (IsBlack: isBlack, AverageLuma: averageLuma, BrightRatio: brightRatio);
                }
                finally
                {
                    _deviceContext.UnmapSubresource(_stagingTexture, 0);
                }
            }
        }

        private bool ShouldDropStartupFrame(CapturedFrameData frameData)
        {
            // Once a frame has been accepted, the gate is bypassed. Frames in the middle of a
            // recording are never analyzed or dropped.
            if (_hasAcceptedFirstFrame)
            {
                return false;
            }

            _startupFramesObserved++;
            // Zero means no frame has been seen yet. The warm-up window is measured from the first
            // frame seen, not the first one accepted.
            if (_firstObservedFrameQpcTicks == 0)
            {
                _firstObservedFrameQpcTicks = frameData.QpcTimestamp;
            }

            var elapsedMs = Math.Max(
                0,
                TimeSpan.FromTicks(frameData.QpcTimestamp - _firstObservedFrameQpcTicks).TotalMilliseconds);
            var inspection = AnalyzeStartupFrame(frameData.Texture);
            var shouldLogStartupDiagnostics = _startupFramesObserved <= Math.Max(1, Config.Encoder.StartupDiagnosticsFrameCount);

            if (shouldLogStartupDiagnostics)
            {
                Logger.Info(
                    "[VIDEO_ENCODER:{Stream}] Startup frame {FrameIndex}: qpc+{ElapsedMs:F1}ms, avgLuma={AverageLuma:F1}, brightRatio={BrightRatio:P0}, black={IsBlack}",
                    _streamName,
                    _startupFramesObserved,
                    elapsedMs,
                    inspection.AverageLuma,
                    inspection.BrightRatio,
                    inspection.IsBlack);
            }

            // Black frames are only dropped within the warm-up window and discard budget
            var warmupWindowOpen = elapsedMs < Math.Max(0, Config.Encoder.StartupWarmupMs);
            var discardBudgetAvailable = _startupFramesDiscarded < Math.Max(0, Config.Encoder.StartupMaxDiscardFrames);

            // A black frame is dropped only while the warm-up window is open and the discard
            // budget remains. After either runs out, even a black frame is accepted, so recording
            // always starts.
            if (inspection.IsBlack && warmupWindowOpen && discardBudgetAvailable)
            {
                _startupFramesDiscarded++;
                Logger.Warning(
                    "[VIDEO_ENCODER:{Stream}] Dropping startup frame {FrameIndex} because it appears black during warm-up ({ElapsedMs:F1}ms elapsed)",
                    _streamName,
                    _startupFramesObserved,
                    elapsedMs);
                return true;
            }

            // The accepted frame becomes the zero point of video time. _recordingStartTime is the
            // wall-clock time that pairs with it.
            _hasReceivedFirstFrame = true;
            _hasAcceptedFirstFrame = true;
            _recordingStartTime = DateTime.UtcNow;
            _firstFrameQpcTicks = frameData.QpcTimestamp;
            _lastSampleTime = 0;

            if (inspection.IsBlack)
            {
                Logger.Warning(
                    "[VIDEO_ENCODER:{Stream}] Accepting startup frame after warm-up safeguards ({Discarded} discarded, {ElapsedMs:F1}ms elapsed)",
                    _streamName,
                    _startupFramesDiscarded,
                    elapsedMs);
            }
            else
            {
                Logger.Info(
                    "[VIDEO_ENCODER:{Stream}] Accepted first frame after startup gate ({Discarded} discarded, {ElapsedMs:F1}ms elapsed)",
                    _streamName,
                    _startupFramesDiscarded,
                    elapsedMs);
            }

            Logger.Debug($"[VIDEO_ENCODER:{_streamName}] First accepted frame QPC timestamp: {_firstFrameQpcTicks}");
            FirstFrameReceived?.Invoke(this, EventArgs.Empty);
            return false;
        }

        /// <summary>
        /// Encode a frame from Windows.Graphics.Capture (direct GPU texture, no CPU conversion)
        /// The frame data is always disposed before returning.
        /// </summary>
        public async Task EncodeFrameAsync(CapturedFrameData frameData)
        {
            try
            {
                // Only encode if actively recording (not paused)
                if (!_isEncoding || _isPaused || _isFinalizing || _sinkWriter == null)
                {
                    return;
                }

                Interlocked.Increment(ref _framesReceived);
                _lastFrameReceivedTime = DateTime.UtcNow;

                // Proactive device health check every 5 seconds
                // This detects device loss much faster than waiting for WriteSample to fail
                var timeSinceLastCheck = DateTime.UtcNow - _lastDeviceHealthCheck;
                if (timeSinceLastCheck.TotalSeconds > DeviceHealthCheckIntervalSeconds)
                {
                    _lastDeviceHealthCheck = DateTime.UtcNow;

                    if (CheckDeviceLost())
                    {
                        Logger.Warning("[VIDEO_ENCODER] Device loss detected during health check - stopping encoding");
                        return;
                    }
                }

                if (ShouldDropStartupFrame(frameData))
                {
                    return;
                }

                long frameQpcTicks = frameData.QpcTimestamp;

                // Video time is the capture timestamp minus the first accepted frame's timestamp
                // minus all paused time. For example, a frame captured 3 s after the first frame,
                // with 1 s of pause, lands at 2 s (20,000,000 ticks).
                long videoTime = frameQpcTicks - _firstFrameQpcTicks - _totalPausedDuration.Ticks;

                // Only the first accepted frame is forced to zero; later frames keep their
                // measured offset.
                if (_acceptedFrames == 0)
                {
                    // The first accepted frame must anchor the video timeline at zero
                    if (videoTime != 0)
                    {
                        Logger.Warning($"[VIDEO_ENCODER] First frame should have sampleTime=0, but got {videoTime}. Resetting to 0.");
                        videoTime = 0;
                    }
                }

                // A capture timestamp can run backwards. When it does, the frame is placed 1 ms
                // after the last one so sample times stay increasing.
                if (_acceptedFrames > 0 && videoTime < _lastSampleTime)
                {
                    // Defense-in-depth - clamp to last + min duration
                    videoTime = _lastSampleTime + TimeSpan.TicksPerMillisecond;
                }

                // Nominal frame duration (e.g. 166,666 ticks for 60fps)
                long sampleDuration = TimeSpan.TicksPerSecond / TargetFps;

                // Acquire NV12 texture from pool
                Texture2D nv12Texture = null;
                SharpDX.MediaFoundation.Sample sample = null;

                try
                {
                    // Try to get NV12 texture from pool (fast path - no CreateTexture2D overhead)
                    nv12Texture = _nv12TexturePool?.AcquireTexture();
                    if (nv12Texture == null)
                    {
                        Logger.Warning("[VIDEO_ENCODER] Could not acquire NV12 texture from pool");
                        return;
                    }

                    try
                    {
                        ConvertBGRAToNV12(frameData.Texture, nv12Texture);
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        // Invalid operation = device likely lost or resources invalid
                        Logger.Error(ex, "[VIDEO_ENCODER] Device lost during BGRA→NV12 conversion - stopping encoding");

                        // Setting _isFinalizing stops the capture path and the heartbeat from
                        // touching the writer after the GPU is gone.
                        lock (_lockObject)
                        {
                            _isEncoding = false;
                            _isFinalizing = true;
                        }

                        // Report the GPU loss at most once
                        if (Interlocked.Exchange(ref _writeFailureReported, 1) == 0)
                        {
                            DeviceLost?.Invoke(this, RecordingManagerError.GpuDeviceLost());
                        }
                        return;
                    }

                    sample = CreateMFSampleFromNV12Texture(nv12Texture);
                    if (sample == null)
                    {
                        Logger.Error("[VIDEO_ENCODER] CreateMFSampleFromNV12Texture returned null");
                        // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                        return;
                    }

                    // Hold the lock for the entire write operation to prevent Finalize() from racing
                    SharpDXException sharpDxException = null;
                    // shouldFallback is set only inside the lock and acted on after it is
                    // released.
                    bool shouldFallback = false;
                    lock (_lockObject)
                    {
                        // Triple-check SinkWriter state inside lock - it might have been finalized
                        if (_sinkWriter == null)
                        {
                            Logger.Error("[VIDEO_ENCODER] Cannot write sample - SinkWriter is null");
                            // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                            return;
                        }

                        // Check if finalization began after our initial check
                        if (_isFinalizing)
                        {
                            Logger.Warning("[VIDEO_ENCODER] Cannot write sample - encoder is finalizing");
                            // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                            return;
                        }

                        // Verify encoder is still initialized and in proper state
                        if (!_hasBegunWriting)
                        {
                            Logger.Error("[VIDEO_ENCODER] Cannot write sample - BeginWriting was not called");
                            // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                            return;
                        }
                        if (_isInitialized == false)
                        {
                            Logger.Error("[VIDEO_ENCODER] Cannot write sample - encoder not initialized");
                            // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                            return;
                        }

                        // Validate timestamps before writing - invalid timestamps can cause E_FAIL
                        if (videoTime < 0)
                        {
                            Logger.Error($"[VIDEO_ENCODER] Invalid sample time: {videoTime} (must be >= 0)");
                            // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                            return;
                        }
                        if (sampleDuration <= 0)
                        {
                            Logger.Error($"[VIDEO_ENCODER] Invalid sample duration: {sampleDuration} (must be > 0)");
                            // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                            return;
                        }

                        // The buffer count is read before WriteSample so the failure log can
                        // report it.
                        var bufferCountBeforeWrite = sample.BufferCount;
                        if (bufferCountBeforeWrite == 0)
                        {
                            Logger.Error("[VIDEO_ENCODER] Sample has no buffers - cannot write");
                            // IMPORTANT: Don't dispose texture here - it's in pool and will be released in finally
                            return;
                        }

                        // A frame time must not fall at or before the previous one. A repeat is
                        // pushed 1 ms later so the held duration stays positive.
                        if (_acceptedFrames > 0 && videoTime <= _lastSampleTime)
                        {
                            // Increment by minimum duration
                            videoTime = _lastSampleTime + TimeSpan.TicksPerMillisecond;
                        }

                        // A variable-rate frame's duration is only known once the next frame arrives.
                        // Hold this frame and its texture, and write the previously held one.
                        sample.SampleTime = videoTime;

                        // Each new frame takes the held slot, and the frame that was held before
                        // is the one written. Its duration is the gap up to this frame's time, so
                        // a variable-rate frame gets its true length.
                        var heldSample = _heldSample;
                        var heldTexture = _heldTexture;
                        var heldSampleTime = _heldSampleTime;
                        _heldSample = sample;
                        _heldTexture = nv12Texture;
                        _heldSampleTime = videoTime;
                        _lastSampleTime = videoTime;
                        _acceptedFrames++;
                        _lastWrittenQpcTicks = Math.Max(frameQpcTicks, _lastWrittenQpcTicks);
                        // From here on, sample and nv12Texture refer to the previously held frame.
                        // The outer finally therefore disposes and releases the written frame, not
                        // the one just parked.
                        sample = heldSample;
                        nv12Texture = heldTexture;

                        // The first accepted frame only fills the slot; nothing is written until a
                        // second frame or the tail gives it a duration.
                        if (heldSample == null)
                        {
                            return;
                        }

                        videoTime = heldSampleTime;
                        // _heldSampleTime now holds the new frame's time, so this is new minus
                        // previous. For example, frames at 0 and 50 ms give the first one 500,000
                        // ticks. The floor of 1 ms keeps a duration from being zero or negative.
                        sampleDuration = Math.Max(TimeSpan.TicksPerMillisecond, _heldSampleTime - heldSampleTime);
                        heldSample.SampleDuration = sampleDuration;

                        // Log first 5 frames with full details for debugging
                        if (_frameCount < 5)
                        {
                            Logger.Debug($"[VIDEO_ENCODER:{_streamName}] Frame {_frameCount + 1}: Time={videoTime}, Duration={sampleDuration}, ExpectedDuration={TimeSpan.TicksPerSecond / TargetFps}");
                        }

                        try
                        {
                            // The key frame request goes out before the write so the encoder can
                            // apply it to this sample.
                            RequestKeyFrameIfDue(frameQpcTicks);
                            if (heldSample != null) _sinkWriter.WriteSample(_videoStreamIndex, heldSample);
                            _frameCount++;
                            _consecutiveAnyWriteFailures = 0;
                            _consecutiveWriteFailures = 0;
                            _hardwareFailureDetailsLogged = false;
                        }
                        catch (SharpDXException ex)
                        {
                            // Capture SharpDXException to handle fallback switch outside the lock
                            sharpDxException = ex;
                            _consecutiveAnyWriteFailures++;

                            Logger.Error($"[VIDEO_ENCODER] WriteSample failed: HRESULT=0x{ex.ResultCode.Code:X8}, Message={ex.Message}");
                            Logger.Error($"[VIDEO_ENCODER] Sample details: Time={videoTime}, Duration={sampleDuration}, BufferCount={bufferCountBeforeWrite}, StreamIndex={_videoStreamIndex}");
                            Logger.Error($"[VIDEO_ENCODER] Encoder state: Initialized={_isInitialized}, Encoding={_isEncoding}, BegunWriting={_hasBegunWriting}, Finalizing={_isFinalizing}");
                            Logger.Error($"[VIDEO_ENCODER] Last successful sample time: {_lastSampleTime}, Frame count: {_frameCount}");

                            // Only E_FAIL counts toward the hardware fallback. Other HRESULTs
                            // reset that counter but still count toward the persistent-failure
                            // report.
                            if (ex.ResultCode.Code == unchecked((int)0x80004005)) // E_FAIL
                            {
                                _consecutiveWriteFailures++;

                                // Log detailed info only on first E_FAIL or after fallback switch
                                if (!_hardwareFailureDetailsLogged)
                                {
                                    Logger.Error("[VIDEO_ENCODER] E_FAIL error - possible causes:");
                                    Logger.Error("  1. Hardware encoder not available or broken on this device");
                                    Logger.Error("  2. Encoder not properly initialized");
                                    Logger.Error("  3. Sample format mismatch");
                                    Logger.Error("  4. Invalid timestamps (sampleTime or duration)");
                                    Logger.Error("  5. Encoder in invalid state");
                                    Logger.Error("  6. Device lost or driver issue");
                                    Logger.Error($"  7. Consecutive failures: {_consecutiveWriteFailures}");
                                    _hardwareFailureDetailsLogged = true;
                                }
                                else
                                {
                                    var encoderType = _useHardwareEncoder ? "hardware" : "software";
                                    Logger.Error($"[VIDEO_ENCODER] E_FAIL persists (count={_consecutiveWriteFailures}) - {encoderType} encoder still failing");
                                }

                                // After multiple consecutive failures, log comprehensive warning
                                if (_consecutiveWriteFailures >= 3)
                                {
                                    Logger.Error("[VIDEO_ENCODER] ⚠️ MULTIPLE CONSECUTIVE FAILURES - This device may have a broken hardware encoder");
                                    Logger.Error("[VIDEO_ENCODER] ⚠️ This is a device-specific issue - hardware encoder may not be working properly");
                                    Logger.Error("[VIDEO_ENCODER] ⚠️ Device GPU information was logged at initialization - check logs for GPU details");
                                    Logger.Error("[VIDEO_ENCODER] ⚠️ Recommendation: Update graphics drivers or contact support with GPU information");
                                    Logger.Error($"[VIDEO_ENCODER] Current state: Frames written={_frameCount}, Frames received={_framesReceived}, Hardware encoder={_useHardwareEncoder}");
                                }

                                // On very first frame failure, this indicates hardware encoder isn't working at all
                                if (_consecutiveWriteFailures >= 3 && _frameCount == 0)
                                {
                                    Logger.Error("[VIDEO_ENCODER] ⚠️ CRITICAL: Hardware encoder failing from first frame - device likely incompatible");
                                }

                                // If we got some frames then started failing, it's likely a resource exhaustion
                                if (_consecutiveWriteFailures >= 3 && _frameCount > 0 && _frameCount <= 5)
                                {
                                    Logger.Error($"[VIDEO_ENCODER] ⚠️ CRITICAL: Hardware encoder accepted {_frameCount} frames then started failing");
                                    Logger.Error("[VIDEO_ENCODER] ⚠️ This is a known pattern: hardware encoder initializes but fails during encoding");
                                    Logger.Error("[VIDEO_ENCODER] ⚠️ Possible solutions:");
                                    Logger.Error("[VIDEO_ENCODER]   1. Update graphics drivers to latest version");
                                    Logger.Error("[VIDEO_ENCODER]   2. Check if hardware encoder supports this resolution/format");
                                    Logger.Error("[VIDEO_ENCODER]   3. This device may require software encoder fallback");
                                }

                                // Verify timestamps are valid
                                if (videoTime < 0)
                                {
                                    Logger.Error($"[VIDEO_ENCODER] Invalid sampleTime: {videoTime} (negative)");
                                }
                                if (sampleDuration <= 0 || sampleDuration > TimeSpan.TicksPerSecond) // Sanity check: duration should be reasonable
                                {
                                    Logger.Error($"[VIDEO_ENCODER] Suspicious sampleDuration: {sampleDuration} (expected ~166,667 for 60fps)");
                                }
                                if (_frameCount == 0)
                                {
                                    // First frame should have time = 0
                                    if (videoTime != 0)
                                    {
                                        Logger.Error($"[VIDEO_ENCODER] First frame should have sampleTime=0, but got {videoTime}");
                                    }
                                }

                                // This is only decided inside the lock. The switch itself runs
                                // after the lock is released, because reinitialization waits on
                                // other locks and deletes the file.
                                shouldFallback = ShouldAttemptHardwareFallback();
                            }
                            else
                            {
                                // Non-E_FAIL errors do not count towards the hardware fallback
                                _consecutiveWriteFailures = 0;
                                _hardwareFailureDetailsLogged = false;
                            }
                        }
                    }

                    // Switch to software encoder outside the lock to avoid deadlock during reinitialization
                    if (sharpDxException != null)
                    {
                        // This is reported at most once per file, and only after frames were
                        // written. A file that never got a frame is handled by the fallback or by
                        // the caller.
                        ReportPersistentWriteFailureIfNeeded();

                        // This rethrow reaches the outer catch, which checks for device loss and
                        // logs. Frame data is still disposed in the final finally.
                        if (!shouldFallback)
                        {
                            // Not switching - rethrow to continue normal error handling
                            throw sharpDxException;
                        }

                        // Attempt fallback (this may take time to reinitialize)
                        var fallbackSucceeded = await TrySwitchToSoftwareEncoderAsync();
                        if (fallbackSucceeded)
                        {
                            // Fallback succeeded - this frame is skipped but recording continues
                            Logger.Warning("[VIDEO_ENCODER] Software encoder fallback activated - dropping current frame during transition");
                            return; // Skip this frame, but encoder is now using software path
                        }

                        // Fallback failed - rethrow original error
                        throw sharpDxException;
                    }
                }
                finally
                {
                    // Dispose sample (contains buffers)
                    try { sample?.Dispose(); } catch (Exception ex)
                    {
                        Logger.Error(ex, "[VIDEO_ENCODER] Error disposing sample");
                    }

                    // CRITICAL: ALWAYS release NV12 texture back to pool, regardless of success/failure
                    if (nv12Texture != null)
                    {
                        try
                        {
                            _nv12TexturePool?.ReleaseTexture(nv12Texture);
                        }
                        catch (Exception ex)
                        {
                            // CRITICAL: Failed to release texture - this will cause pool exhaustion!
                            Logger.Error(ex, "[VIDEO_ENCODER] CRITICAL: Failed to release texture to pool!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Don't spam logs if we're already shutting down
                if (!_isFinalizing)
                {
                    // Check if this is a device-related error before logging
                    CheckDeviceLost(ex);
                    Logger.Error(ex, "[VIDEO_ENCODER] Error encoding frame");
                }
            }
            finally
            {
                // Every capture callback releases its frame exactly once.
                frameData.Dispose();
            }

            await Task.CompletedTask; // Async method compatibility
        }

        /// <summary>
        /// Convert BGRA texture to NV12 using GPU video processor
        /// </summary>
        private void ConvertBGRAToNV12(Texture2D bgraTexture, Texture2D nv12Texture)
        {
            if (_videoContext == null || _videoProcessor == null || _videoDevice == null || _videoProcessorEnum == null)
            {
                throw new InvalidOperationException("Video processor not initialized");
            }

            // CRITICAL: Check device validity BEFORE attempting conversion
            // This catches device lost scenarios early (driver updates, sleep/wake, GPU resets)
            try
            {
                if (_d3dDevice != null)
                {
                    // The removal reason is checked before any video processor call, so a lost
                    // device shows up as an InvalidOperationException. EncodeFrameAsync treats
                    // that as GPU loss.
                    Result deviceRemovedReason = _d3dDevice.DeviceRemovedReason;
                    if (deviceRemovedReason != Result.Ok)
                    {
                        Logger.Error($"[VIDEO_ENCODER] D3D device lost before conversion: {deviceRemovedReason} (0x{deviceRemovedReason.Code:X8})");
                        throw new InvalidOperationException($"D3D device lost: {deviceRemovedReason}");
                    }
                }
            }
            catch (SharpDXException ex)
            {
                Logger.Error($"[VIDEO_ENCODER] Failed to check device status: {ex.Message}");
                throw new InvalidOperationException("Cannot perform GPU conversion - device invalid", ex);
            }

            var inputDesc = bgraTexture.Description;
            var outputDesc = nv12Texture.Description;

            // The source rectangle comes from the captured texture and the destination from the
            // NV12 texture. A frame of a different size is scaled by the processor instead of
            // clipped.
            var sourceRect = new RawRectangle(0, 0, inputDesc.Width, inputDesc.Height);
            var destRect = new RawRectangle(0, 0, outputDesc.Width, outputDesc.Height);

            try
            {
                _videoContext.VideoProcessorSetStreamSourceRect(_videoProcessor, 0, true, sourceRect);
                _videoContext.VideoProcessorSetStreamDestRect(_videoProcessor, 0, true, destRect);
                _videoContext.VideoProcessorSetOutputTargetRect(_videoProcessor, true, destRect);
            }
            catch (SharpDXException ex)
            {
                Logger.Error($"[VIDEO_ENCODER] Failed to set video processor rectangles: HRESULT=0x{ex.ResultCode.Code:X8}");
                CheckDeviceLost(ex);
                throw;
            }

            // Get cached input view (BGRA) or create if texture changed
            VideoProcessorInputView inputView;
            try
            {
                inputView = GetOrCreateInputView(bgraTexture);
            }
            catch (SharpDXException ex)
            {
                Logger.Error($"[VIDEO_ENCODER] Failed to create video processor input view: HRESULT=0x{ex.ResultCode.Code:X8}");
                Logger.Error($"[VIDEO_ENCODER] This typically indicates GPU device loss or driver reset");
                CheckDeviceLost(ex);
                throw;
            }

            // Get cached output view (NV12) or create if texture changed
            VideoProcessorOutputView outputView;
            try
            {
                outputView = GetOrCreateOutputView(nv12Texture);
            }
            catch (SharpDXException ex)
            {
                Logger.Error($"[VIDEO_ENCODER] Failed to create video processor output view: HRESULT=0x{ex.ResultCode.Code:X8}");
                Logger.Error($"[VIDEO_ENCODER] This typically indicates GPU device loss or driver reset");
                CheckDeviceLost(ex);
                throw;
            }

            // Setup stream
            var stream = new VideoProcessorStream
            {
                Enable = new RawBool(true),
                OutputIndex = 0,
                InputFrameOrField = 0,
                PastFrames = 0,
                FutureFrames = 0,
                PInputSurface = inputView.NativePointer
            };

            var streams = new[] { stream };

            // Execute BGRA to NV12 conversion with explicit frame count
            try
            {
                _videoContext.VideoProcessorBlt(_videoProcessor, outputView, 0, 1, streams);

                // VideoProcessorBlt() is queued on the GPU; no immediate sync is done here
            }
            catch (SharpDXException ex)
            {
                Logger.Error($"[VIDEO_ENCODER] VideoProcessorBlt failed: HRESULT=0x{ex.ResultCode.Code:X8}");
                Logger.Error($"[VIDEO_ENCODER] Input: {inputDesc.Format} {inputDesc.Width}x{inputDesc.Height}");
                Logger.Error($"[VIDEO_ENCODER] Output: {outputDesc.Format} {outputDesc.Width}x{outputDesc.Height}");
                CheckDeviceLost(ex);
                throw;
            }
        }

        /// <summary>
        /// Create Media Foundation sample from NV12 texture
        /// NV12 is native GPU format from video processor output - zero conversion overhead
        /// </summary>
        private SharpDX.MediaFoundation.Sample CreateMFSampleFromNV12Texture(Texture2D nv12Texture)
        {
            try
            {
                var sample = SharpDX.MediaFoundation.MediaFactory.CreateSample();

                // Create DXGI surface buffer from NV12 texture
                Guid texture2DIid = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

                SharpDX.MediaFoundation.MediaBuffer mfBuffer;
                SharpDX.MediaFoundation.MediaFactory.CreateDXGISurfaceBuffer(
                    texture2DIid,           // IID of ID3D11Texture2D
                    nv12Texture,              // The NV12 texture
                    0,                        // Subresource index
                    false,                    // bottomUpWhenLinear
                    out mfBuffer              // Output buffer
                );

                // Set buffer length to standard NV12 size
                int bufferSize = (_width * _height) + (_width * _height / 2);
                mfBuffer.CurrentLength = bufferSize;

                // Add buffer to sample
                sample.AddBuffer(mfBuffer);
                // Once added, the buffer is referenced by the sample; this only drops the local
                // reference.
                mfBuffer.Dispose(); // Buffer added to sample, dispose our reference

                // Sample time and duration are set by the caller
                return sample;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Failed to create MF sample from NV12 texture");
                return null;
            }
        }

        /// <summary>
        /// CPU path: copies a D3D surface into a BGRA MediaFoundation sample
        /// </summary>
        private SharpDX.MediaFoundation.Sample CreateSampleFromSurfaceSync(Texture2D sourceTexture)
        {
            try
            {
                // Get texture dimensions
                var desc = sourceTexture.Description;
                // CopyResource requires identical source/destination dimensions.
                var sampleWidth = desc.Width;
                var sampleHeight = desc.Height;

                // Copy to staging texture for CPU access
                lock (_stagingTextureLock)
                {
                    EnsureStagingTexture(sampleWidth, sampleHeight);
                    if (_stagingTexture == null || _isFinalizing)
                    {
                        Logger.Warning("[VIDEO_ENCODER] Staging texture disposed during encoding - skipping frame");
                        return null;
                    }
                    _deviceContext?.CopyResource(sourceTexture, _stagingTexture);
                }

                // Check again after copy in case Dispose ran concurrently
                if (_stagingTexture == null || _isFinalizing)
                {
                    Logger.Warning("[VIDEO_ENCODER] Staging texture disposed before mapping - skipping frame");
                    return null;
                }

                var dataBox = _deviceContext.MapSubresource(_stagingTexture, 0, MapMode.Read, MapFlags.None);

                try
                {
                    if (dataBox.DataPointer == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Failed to map texture - null pointer");
                    }

                    // BGRA buffer at the encoder size
                    int bytesPerPixel = 4;
                    int pitch = _width * bytesPerPixel;
                    int bufferSize = pitch * _height;

                    // Create MediaFoundation sample
                    var sample = SharpDX.MediaFoundation.MediaFactory.CreateSample();

                    var buffer = SharpDX.MediaFoundation.MediaFactory.CreateMemoryBuffer(bufferSize);

                    // Lock buffer for writing
                    var bufferData = buffer.Lock(out int maxLength, out int currentLength);
                    try
                    {
                        // A source larger than the encoder size is downsampled. A source equal or
                        // smaller is copied row by row.
                        if (sampleWidth > _width || sampleHeight > _height)
                        {
                            VideoEncoderCpuConversion.DownsampleTexture(
                                dataBox.DataPointer,
                                sampleWidth,
                                sampleHeight,
                                dataBox.RowPitch,
                                bufferData,
                                _width,
                                _height);
                        }
                        else
                        {
                            // Copy BGRA rows with vertical flip; a smaller source leaves the rest cleared
                            unsafe
                            {
                                byte* src = (byte*)dataBox.DataPointer;
                                byte* dst = (byte*)bufferData;
                                int copyWidth = Math.Min(_width, sampleWidth);
                                int copyHeight = Math.Min(_height, sampleHeight);
                                int rowBytes = copyWidth * 4;
                                // A smaller source fills only part of the buffer, so the whole
                                // buffer is cleared first to keep the uncovered area zeroed.
                                if (copyWidth < _width || copyHeight < _height)
                                {
                                    new Span<byte>((void*)bufferData, bufferSize).Clear();
                                }

                                System.Threading.Tasks.Parallel.For(
                                    0,
                                    copyHeight,
                                    new System.Threading.Tasks.ParallelOptions
                                    {
                                        MaxDegreeOfParallelism = Environment.ProcessorCount
                                    },
                                    row =>
                                    {
                                        // Rows are written bottom-up, so source row 0 lands in the
                                        // last row of the output.
                                        int dstRow = _height - 1 - row;
                                        byte* srcRow = src + (row * dataBox.RowPitch);
                                        byte* dstRowStart = dst + (dstRow * pitch);
                                        System.Buffer.MemoryCopy(srcRow, dstRowStart, rowBytes, rowBytes);
                                    });
                            }
                        }

                        buffer.CurrentLength = bufferSize;
                    }
                    finally
                    {
                        buffer.Unlock();
                    }

                    // Add buffer to sample
                    sample.AddBuffer(buffer);
                    buffer.Dispose();

                    return sample;
                }
                finally
                {
                    _deviceContext.UnmapSubresource(_stagingTexture, 0);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Fallback CPU path failed");
                return null;
            }
        }

        // Current QPC time in 100ns ticks
        private static long QpcNowTicks()
        {
            // This converts Stopwatch ticks to 100 ns units, the same unit as TimeSpan and the
            // capture QPC timestamps. For example, with a 10 MHz frequency the ratio is 1.
            return (long)Math.Round(System.Diagnostics.Stopwatch.GetTimestamp() * 1e7 / System.Diagnostics.Stopwatch.Frequency);
        }

        /// <summary>
        /// Records the stop time once; frames and the still-screen tail end there.
        /// </summary>
        public void MarkStopRequested()
        {
            // Only the first stop request counts. Later calls leave the recorded time unchanged,
            // so the tail end does not move.
            Interlocked.CompareExchange(ref _stopQpcTicks, QpcNowTicks(), 0L);
        }

        private void RequestKeyFrameIfDue(long nowQpcTicks)
        {
            // At most one key frame request is made per fragment interval (2 s of QPC time). Each
            // fragment then starts on a key frame, as long as the encoder accepts the requests.
            if (_codecApi == null || nowQpcTicks - _lastKeyFrameRequestQpcTicks < FragmentIntervalTicks)
            {
                return;
            }

            _lastKeyFrameRequestQpcTicks = nowQpcTicks;
            if (!EncoderPropertiesManager.ForceKeyFrame(_codecApi))
            {
                Logger.Warning("[VIDEO_ENCODER:{Stream}] Encoder refused a key frame request; fragments follow its own GOP", _streamName);
                // After a refusal no further requests are made, and the encoder's own GOP decides
                // where key frames fall.
                _codecApi = null;
            }
        }

        /// <summary>
        /// Writes the held sample with its duration ending at endTime.
        /// </summary>
        private bool WriteHeldSample(long endTime, long nowQpcTicks, bool keepTexture) {
            // The held sample is cleared before writing. If WriteSample throws, the finally still
            // disposes it, and nothing stays held that refers to a disposed sample.
            var sample = _heldSample;
            if (sample == null || _sinkWriter == null || !_hasBegunWriting) {
                return false;
            }

            _heldSample = null;
            var texture = _heldTexture;
            if (!keepTexture) {
                _heldTexture = null;
            }

            try {
                // The duration runs from the held frame's own time to endTime, with a floor of 1
                // ms.
                sample.SampleDuration = Math.Max(TimeSpan.TicksPerMillisecond, endTime - _heldSampleTime);
                // A static screen delivers no frames, so key frames are also requested here
                RequestKeyFrameIfDue(nowQpcTicks);
                _sinkWriter.WriteSample(_videoStreamIndex, sample);
                _frameCount++;
                return true;
            } finally {
                sample.Dispose();
                if (!keepTexture && texture != null) {
                    _nv12TexturePool?.ReleaseTexture(texture);
                }
            }
        }

        /// <summary>
        /// Drop the parked frame without writing it, so its sample and
        /// pooled D3D texture are never leaked
        /// </summary>
        private void DiscardHeldSample() {
            lock (_lockObject) {
                // Errors during release are swallowed so teardown continues past a disposed pool
                // or sample.
                try { _heldSample?.Dispose(); } catch { }
                if (_heldTexture != null) {
                    try { _nv12TexturePool?.ReleaseTexture(_heldTexture); } catch { }
                }
                _heldSample = null;
                _heldTexture = null;
            }
        }

        private void WriteHeartbeatFrame()
        {
            try {
                lock (_lockObject) {
                    // _firstFrameQpcTicks being zero means no frame has been accepted yet, so
                    // there is no time base to compute from.
                    if (!_isEncoding || _isPaused || _isFinalizing || _heldSample == null || _heldTexture == null || _firstFrameQpcTicks == 0) {
                        return;
                    }

                    var nowQpcTicks = QpcNowTicks();
                    // The heartbeat fires only after a full interval with no written frame. While
                    // capture keeps delivering frames, _lastWrittenQpcTicks stays recent and the
                    // timer does nothing.
                    if (nowQpcTicks - _lastWrittenQpcTicks < HeartbeatInterval.Ticks) {
                        return;
                    }

                    var videoTime = nowQpcTicks - _firstFrameQpcTicks - _totalPausedDuration.Ticks;
                    // The heartbeat only writes when wall time has moved past the held frame.
                    // Otherwise it would write a zero or negative duration.
                    if (videoTime <= _heldSampleTime) {
                        return;
                    }

                    // The written sample is disposed, so a fresh sample wraps the held texture
                    var replacement = CreateMFSampleFromNV12Texture(_heldTexture);
                    if (replacement == null) {
                        return;
                    }

                    replacement.SampleTime = videoTime;
                    // keepTexture is true because the replacement sample still refers to
                    // _heldTexture. Releasing it to the pool here would let a new frame overwrite
                    // the pixels of the held frame.
                    WriteHeldSample(videoTime, nowQpcTicks, keepTexture: true);
                    _heldSample = replacement;
                    _heldSampleTime = videoTime;
                    _lastSampleTime = videoTime;
                    _acceptedFrames++;
                    _lastWrittenQpcTicks = nowQpcTicks;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("[VIDEO_ENCODER:{Stream}] Heartbeat frame failed: {Message}", _streamName, ex.Message);
            }
        }

        private void WriteStillScreenTail() {
            try {
                if (_heldSample == null || _firstFrameQpcTicks == 0) {
                    return;
                }

                // Extend the held frame to the stop time — or to the pause start during a pause
                long stopTicks = _stopQpcTicks != 0 ? _stopQpcTicks : QpcNowTicks();
                // While paused, the tail ends where the pause began, so paused time never shows up
                // in the video.
                if (_isPaused && _pauseStartQpcTicks != 0) {
                    stopTicks = Math.Min(stopTicks, _pauseStartQpcTicks);
                }

                // The held frame keeps at least one frame duration
                var frameDuration = TimeSpan.TicksPerSecond / TargetFps;
                // The held frame is stretched to the stop time, but it always gets at least one
                // nominal frame duration. At 30 fps that floor is 333,333 ticks.
                var holdTimestamp = Math.Max(
                    stopTicks - _firstFrameQpcTicks - _totalPausedDuration.Ticks,
                    _heldSampleTime + frameDuration);
                var extension = holdTimestamp - _heldSampleTime;
                if (WriteHeldSample(holdTimestamp, stopTicks, keepTexture: false)) {
                    _lastSampleTime = holdTimestamp;
                    if (extension > 2 * frameDuration) {
                        Logger.Info("[VIDEO_ENCODER:{Stream}] Kept {Seconds:0.00} s of unchanged screen at the end", _streamName, extension / (double)TimeSpan.TicksPerSecond);
                    }
                }
            } catch (Exception ex) {
                Logger.Warning("[VIDEO_ENCODER:{Stream}] Could not write the last frame: {Message}", _streamName, ex.Message);
            }
        }

        /// <summary>
        /// Pause encoding (temporarily stop writing frames, preserve duration)
        /// </summary>
        public void Pause()
        {
            if (!_isEncoding)
            {
                return;
            }

            if (_isPaused)
            {
                Logger.Warning("[VIDEO_ENCODER] Already paused");
                return;
            }

            // The pause start is taken from the same QPC clock as frame timestamps, so Resume
            // subtracts exactly the paused window.
            lock (_lockObject)
            {
                Logger.Info("[VIDEO_ENCODER] Pausing video encoding");
                _isPaused = true;
                _pauseStartQpcTicks = QpcNowTicks();
            }
        }

        /// <summary>
        /// Resume encoding (add the paused duration to the total paused time)
        /// </summary>
        public void Resume()
        {
            if (!_isEncoding)
            {
                return;
            }

            if (!_isPaused)
            {
                Logger.Warning("[VIDEO_ENCODER] Not paused");
                return;
            }

            lock (_lockObject)
            {
                Logger.Info("[VIDEO_ENCODER] Resuming video encoding");

                // Calculate how long we were paused from the QPC clock
                TimeSpan pausedDuration =
                    TimeSpan.FromTicks(Math.Max(0L, QpcNowTicks() - _pauseStartQpcTicks));

                // Add paused time to total
                _totalPausedDuration += pausedDuration;

                _isPaused = false;
                Logger.Info($"[VIDEO_ENCODER] Resumed with pause duration: {pausedDuration.TotalMilliseconds}ms");
            }
        }

        /// <summary>
        /// Get total time that was paused during recording
        /// </summary>
        public TimeSpan GetPauseDuration()
        {
            return _totalPausedDuration;
        }

        /// <summary>
        /// Get calculated video duration from frames
        /// </summary>
        public TimeSpan GetVideoDuration()
        {
            // Duration is the time of the last frame placed on the timeline, not that time plus
            // its own length.
            if (_lastSampleTime > 0)
            {
                return TimeSpan.FromTicks(_lastSampleTime);
            }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Builds the path of the new output file in the same folder, named after the stream and restart time.
        /// </summary>
        private string BuildRestartOutputPath()
        {
            return Path.Combine(
                Path.GetDirectoryName(_outputPath) ?? string.Empty,
                RestartFileName(_streamName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }

        internal static string RestartFileName(string streamName, long unixMilliseconds)
        {
            var family = string.IsNullOrWhiteSpace(streamName) ||
                string.Equals(streamName, "main", StringComparison.OrdinalIgnoreCase)
                    ? "video"
                    : streamName;

            // The name holds the stream family, the Unix milliseconds and a GUID, so two restarts
            // in the same millisecond still get distinct names. The stream "main" or a blank name
            // maps to the "video" family.
            return $"{family}-restarted-{unixMilliseconds}-{Guid.NewGuid():N}.mp4";
        }

        private void ResetSessionStateAfterRestart(DateTime newStartTime) {
            // Encoder restart creates a new output file, so reset all frame tracking
            _frameCount = 0;
            _lastSampleTime = 0;
            _totalPausedDuration = TimeSpan.Zero;
            _pauseStartQpcTicks = 0;
            _isPaused = false;
            _stopQpcTicks = 0;
            _lastWrittenQpcTicks = 0;
            _acceptedFrames = 0;

            // Reset first frame tracking - recording is continuing
            _hasReceivedFirstFrame = false;
            _hasAcceptedFirstFrame = false;
            _recordingStartTime = newStartTime;

            // Reset statistics
            _framesReceived = 0;
            _lastFrameReceivedTime = DateTime.MinValue;
            _firstFrameQpcTicks = 0;
            _firstObservedFrameQpcTicks = 0;
            _startupFramesObserved = 0;
            _startupFramesDiscarded = 0;
            // The software fallback is re-armed for the new file.
            _softwareFallbackAttempted = false;
            _consecutiveWriteFailures = 0;
            _hardwareFailureDetailsLogged = false;
            _isEncoding = true;
        }

        /// <summary>
        /// Restart encoding when needed - creates new encoder output with fresh timestamps
        /// This is triggered when monitor resize is detected or session reset is needed
        /// </summary>
        public async Task RestartAsync()
        {
            // A restart starts a new file, so failure reporting is re-armed
            Interlocked.Exchange(ref _writeFailureReported, 0);
            _consecutiveAnyWriteFailures = 0;

            if (!_isEncoding)
            {
                throw new InvalidOperationException("Not encoding");
            }

            Logger.Info("[VIDEO_ENCODER] Restarting video encoding");

            await _encoderReinitLock.WaitAsync();
            try
            {
                // _isFinalizing is set before the lock is taken, so capture calls that arrive
                // meanwhile return early instead of waiting on a writer that is about to close.
                _isFinalizing = true;

                // Finalize current video properly - with proper synchronization
                lock (_lockObject)
                {
                    if (_sinkWriter != null)
                    {
                        // The held frame is written before Finalize so the old file keeps its last
                        // frame up to the stop or pause time.
                        WriteStillScreenTail();

                        // A file with no written frames is not finalized before disposal.
                        if (_frameCount > 0 && _hasBegunWriting)
                        {
                            try
                            {
                                _sinkWriter.Finalize();
                                Logger.Debug("[VIDEO_ENCODER] Current video finalized for restart");
                            }
                            catch (Exception ex)
                            {
                                Logger.Warning(ex, "[VIDEO_ENCODER] Finalize during restart failed - continuing with new file");
                            }
                        }

                        try { _sinkWriter.Dispose(); } catch (Exception ex)
                        {
                            Logger.Error(ex, "[VIDEO_ENCODER] Failed to dispose SinkWriter during restart");
                        }
                        _sinkWriter = null;
                        _hasBegunWriting = false;
                        _isInitialized = false;
                        // Don't touch _isEncoding here - keep it true during restart
                    }

                    // Dispose staging texture - needed because dimensions might have changed
                    // Synchronize access with the staging texture users
                    lock (_stagingTextureLock)
                    {
                        _stagingTexture?.Dispose();
                        _stagingTexture = null;
                    }

                    // Invalidate cached video processor views so the next write
                    // always creates views for the currently encoded surfaces
                    ClearCachedVideoProcessorViews();
                }

                // New video file starts its timestamp base at zero again.
                _outputPath = BuildRestartOutputPath();
                Logger.Info("[VIDEO_ENCODER] Creating new video file: {Path}", _outputPath);

                var preferHardwareForRestart = ResolveHardwareEncoderPreference();

                if (!preferHardwareForRestart && Gartetix.Utilities.Configuration.ForceSoftwareEncoder)
                {
                    Logger.Info("[VIDEO_ENCODER] Using software encoder for restart (ForceSoftwareEncoder flag)");
                }

                await InitializeEncoderWithOptionalHardwareFallbackAsync(logSystemInfo: false);

                // Reset state for new recording session (encoding already continuing)
                var newStartTime = DateTime.UtcNow;
                lock (_lockObject)
                {
                    ResetSessionStateAfterRestart(newStartTime);
                    // _isFinalizing is cleared only after the state reset, under the same lock, so
                    // the first frame into the new file goes through the startup gate.
                    _isFinalizing = false;  // Reset before releasing lock
                }

                Logger.Success("[VIDEO_ENCODER] Video encoding restarted successfully with file: {FileName}",
                    Path.GetFileName(_outputPath));
            }
            catch (Exception ex)
            {
                // When a restart fails, _isFinalizing is cleared but _sinkWriter stays null, and
                // EncodeFrameAsync returns early on that.
                _isFinalizing = false;
                Logger.Error(ex, "[VIDEO_ENCODER] Failed to restart video encoding");
                throw;
            }
            finally
            {
                _encoderReinitLock.Release();
            }
        }

        /// <summary>
        /// Check if the D3D11 device has been lost (driver update, sleep/wake, GPU reset)
        /// </summary>
        private bool CheckDeviceLost(Exception ex = null)
        {
            try
            {
                // GPU hangs and TDR (Timeout Detection and Recovery) are detected through DeviceRemovedReason
                if (_d3dDevice == null)
                {
                    // No device to check
                    return false;
                }

                // Check DeviceRemovedReason before making any other device calls
                Result deviceRemovedReason = _d3dDevice.DeviceRemovedReason;

                if (deviceRemovedReason != Result.Ok)
                {
                    Logger.Error($"[VIDEO_ENCODER] D3D device lost: {deviceRemovedReason} (0x{deviceRemovedReason.Code:X8})");
                    Logger.Error("[VIDEO_ENCODER] Possible causes: driver update, sleep/wake, GPU reset, or TDR (GPU timeout)");
                    Logger.Error("[VIDEO_ENCODER] Common with GPU-intensive apps (Photoshop, games, etc.)");
                    Logger.Error("[VIDEO_ENCODER] Recording should be stopped and restarted");

                    // Mark encoding as stopped
                    lock (_lockObject)
                    {
                        // The encoder stops under the lock, so the heartbeat and writes see the
                        // change at once.
                        _isEncoding = false;
                        _isFinalizing = true;
                    }

                    // Notify subscribers about device loss
                    DeviceLost?.Invoke(this, RecordingManagerError.GpuDeviceLost());

                    return true;
                }

                return false;
            }
            catch (Exception ex2)
            {
                // Error checking device status - not treated as lost
                Logger.Error(ex2, "[VIDEO_ENCODER] Error checking device lost status");
                return false;
            }
        }

        private void ReportPersistentWriteFailureIfNeeded()
        {
            // A file with no written frames, or one being finalized, is never reported here.
            if (_frameCount == 0
                || _consecutiveAnyWriteFailures < PersistentWriteFailureThreshold
                || _isFinalizing)
            {
                return;
            }

            // Once either failure path has fired, this report is skipped until RestartAsync
            // re-arms it.
            if (Interlocked.Exchange(ref _writeFailureReported, 1) == 0)
            {
                Logger.Error("[VIDEO_ENCODER:{Stream}] {Count} writes in a row failed after {Frames} frames; stopping and keeping the recording", _streamName, _consecutiveAnyWriteFailures, _frameCount);
                DeviceLost?.Invoke(this, RecordingManagerError.RecordingFailed("Writing the video failed repeatedly"));
            }
        }

        /// <summary>
        /// Complete encoding (finalize video); a recording with 0 frames leaves no file
        /// </summary>
        public async Task CompleteAsync()
        {
            // Completing twice, or after Cancel, returns here without touching the file.
            if (!_isEncoding && _sinkWriter == null)
            {
                Logger.Warning("[VIDEO_ENCODER] Complete called with no open writer; nothing to finalize");
                return;
            }

            Logger.Info("[VIDEO_ENCODER] Finalizing video encoding (VFR mode)...");
            // The stop time is fixed before finalizing, so the tail ends at the stop request
            // rather than when finalization happens to run.
            MarkStopRequested();
            _isFinalizing = true;
            // Interlocked.Exchange disposes the timer only once even if Cancel or Dispose run at
            // the same time.
            Interlocked.Exchange(ref _heartbeat, null)?.Dispose();

            // Log detailed statistics if we have frames
            if (_hasReceivedFirstFrame)
            {
                var videoDuration = GetVideoDuration();
                var totalElapsed = DateTime.UtcNow - _recordingStartTime - _totalPausedDuration;
                var windowsCaptureRate = totalElapsed.TotalSeconds > 0
                    ? _framesReceived / totalElapsed.TotalSeconds
                    : 0;
                var actualVideoFps = videoDuration.TotalSeconds > 0
                    ? _frameCount / videoDuration.TotalSeconds
                    : 0;

                Logger.Info($"[VIDEO_ENCODER] Recording Statistics (VFR mode):");
                Logger.Info($"  - Frames received from Windows capture: {_framesReceived}");
                Logger.Info($"  - Frames written to video: {_frameCount}");
                Logger.Info($"  - Video duration: {videoDuration.TotalSeconds:F2}s");
                Logger.Info($"  - Average video FPS: {actualVideoFps:F1}");
                Logger.Info($"  - Windows capture rate: {windowsCaptureRate:F1} FPS");
                Logger.Success("[VIDEO_ENCODER] VFR encoding complete - variable frame rate preserved");
            }
            else
            {
                Logger.Warning("[VIDEO_ENCODER] No frames were received during recording");
            }

            // Complete encoding
            try
            {
                lock (_lockObject)
                {
                    _isEncoding = false;
                    // The tail is written inside the lock before _frameCount is checked. A
                    // recording with a single accepted frame then counts one written frame and is
                    // finalized, not deleted.
                    WriteStillScreenTail();

                    // IMPORTANT: Handle 0 frames case
                    if (_frameCount == 0)
                    {
                        Logger.Warning("[VIDEO_ENCODER] No frames were captured - creating placeholder MP4");
                        // No Finalize is called here, so the writer is discarded without
                        // completing the file.
                        _sinkWriter?.Dispose();
                        _sinkWriter = null;
                    }
                    else
                    {
                        // Finalize sink writer with normal frames
                        Logger.Info($"[VIDEO_ENCODER] Finalizing {_frameCount} frames to disk...");
                        if (_sinkWriter != null)
                        {
                            try
                            {
                                _sinkWriter.Finalize();
                                Logger.Debug("[VIDEO_ENCODER] SinkWriter finalized successfully");
                            }
                            catch (Exception sinkEx)
                            {
                                Logger.Error(sinkEx, "[VIDEO_ENCODER] SinkWriter finalize failed - output file may be incomplete");
                            }
                        }
                    }
                }

                if (_frameCount == 0)
                {
                    await CreatePlaceholderMp4Async();
                }

                var duration = GetVideoDuration();
                Logger.Success($"[VIDEO_ENCODER] Video encoding complete: {_frameCount} frames, {duration.TotalSeconds:F2}s duration (VFR)");

                // Check output file
                if (File.Exists(_outputPath))
                {
                    var fileInfo = new FileInfo(_outputPath);
                    Logger.Success($"[VIDEO_ENCODER] Output file created: {fileInfo.Length:N0} bytes");
                }
                else
                {
                    Logger.Error("[VIDEO_ENCODER] Output file was not created!");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Error finalizing video");
                throw;
            }
            await Task.CompletedTask; // Async method compatibility
        }

        private async Task CreatePlaceholderMp4Async()
        {
            // For 0 frames, no placeholder video is created
            // An empty/0-frame video is useless and should not be saved to user library
            if (File.Exists(_outputPath))
            {
                try
                {
                    File.Delete(_outputPath);
                    Logger.Info("[VIDEO_ENCODER] Deleted empty video file (no frames captured)");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[VIDEO_ENCODER] Could not delete empty video file");
                }
            }

            Logger.Warning("[VIDEO_ENCODER] No frames captured - no video file created");

            await Task.CompletedTask; // Async method compatibility
        }

        /// <summary>
        /// Cancel encoding (discard video)
        /// </summary>
        public async Task CancelAsync()
        {
            Logger.Info("[VIDEO_ENCODER] Cancelling video encoding");

            // The flags are set under the lock so a write in progress finishes before the writer
            // is disposed below.
            lock (_lockObject)
            {
                _isFinalizing = true;
                _isEncoding = false;
                _isPaused = false;
            }

            Interlocked.Exchange(ref _heartbeat, null)?.Dispose();
            DiscardHeldSample();

            // Dispose sink writer without finalizing (discard video)
            try
            {
                _sinkWriter?.Dispose();
                _sinkWriter = null;
                _hasBegunWriting = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Error disposing sink writer during cancel");
            }

            // Delete partial video file
            if (File.Exists(_outputPath))
            {
                try
                {
                    File.Delete(_outputPath);
                    Logger.Info("[VIDEO_ENCODER] Deleted partial video file during cancel");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[VIDEO_ENCODER] Could not delete partial video file during cancel");
                }
            }
            await Task.CompletedTask; // Async method compatibility
        }

        /// <summary>
        /// Get cached video processor input view or create new one if texture changed
        /// Thread-safe: Uses lock to protect cached views
        /// </summary>
        private VideoProcessorInputView GetOrCreateInputView(Texture2D sourceTexture)
        {
            if (_videoDevice == null || _videoProcessorEnum == null)
            {
                throw new InvalidOperationException("Video processor is not initialized");
            }

            // Get texture pointer for comparison (identifies texture uniquely)
            var texturePtr = sourceTexture.NativePointer;

            lock (_videoViewCacheLock)
            {
                // Check if we already have a cached input view for this exact texture
                if (_cachedInputView != null && _cachedInputViewTexturePtr == texturePtr)
                {
                    // Cache hit - reuse existing view (fast path)
                    return _cachedInputView;
                }

                // Cache miss - texture changed or first frame, create new input view
                // Relying on GC for old view is dangerous for native D3D resources
                _cachedInputView?.Dispose();

                var inputViewDesc = new VideoProcessorInputViewDescription
                {
                    FourCC = 0,
                    Dimension = VpivDimension.Texture2D,
                    Texture2D = new Texture2DVpiv
                    {
                        MipSlice = 0,
                        ArraySlice = 0
                    }
                };

                _videoDevice.CreateVideoProcessorInputView(
                    sourceTexture,
                    _videoProcessorEnum,
                    inputViewDesc,
                    out VideoProcessorInputView newInputView);

                // Cache the new input view for next frame
                _cachedInputView = newInputView;
                _cachedInputViewTexturePtr = texturePtr;

                return newInputView;
            }
        }

        /// <summary>
        /// Get cached video processor output view or create new one if texture changed
        /// Thread-safe: Uses lock to protect cached views dictionary
        /// </summary>
        private VideoProcessorOutputView GetOrCreateOutputView(Texture2D nv12Texture)
        {
            if (_videoDevice == null || _videoProcessorEnum == null)
            {
                throw new InvalidOperationException("Video processor is not initialized");
            }

            // Get texture pointer for dictionary key
            var texturePtr = nv12Texture.NativePointer;

            lock (_videoViewCacheLock)
            {
                // Check if we already have a cached output view for this texture
                if (_cachedOutputViews.TryGetValue(texturePtr, out var cachedView))
                {
                    // Cache hit - reuse existing view (fast path)
                    return cachedView;
                }

                // Cache miss - create new output view and add to dictionary
                var outputViewDesc = new VideoProcessorOutputViewDescription
                {
                    Dimension = VpovDimension.Texture2D,
                    Texture2D = new Texture2DVpov
                    {
                        MipSlice = 0
                    }
                };

                _videoDevice.CreateVideoProcessorOutputView(
                    nv12Texture,
                    _videoProcessorEnum,
                    outputViewDesc,
                    out VideoProcessorOutputView newOutputView);

                // Cache the new output view for next frame
                _cachedOutputViews[texturePtr] = newOutputView;

                return newOutputView;
            }
        }

        private void ClearCachedVideoProcessorViews()
        {
            lock (_videoViewCacheLock)
            {
                _cachedInputView?.Dispose();
                _cachedInputView = null;
                _cachedInputViewTexturePtr = IntPtr.Zero;

                foreach (var view in _cachedOutputViews.Values)
                {
                    view.Dispose();
                }

                _cachedOutputViews.Clear();
            }
        }

        /// <summary>
        /// Dispose encoder resources
        /// </summary>
        public void Dispose()
        {
            Logger.Info("[VIDEO_ENCODER] Disposing VideoEncoder");

            // Cancel encoding
            _isFinalizing = true;
            _isEncoding = false;
            Interlocked.Exchange(ref _heartbeat, null)?.Dispose();
            DiscardHeldSample();

            // Dispose sink writer without finalizing
            try
            {
                _sinkWriter?.Dispose();
                _sinkWriter = null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Error disposing sink writer");
            }

            // Dispose staging texture and NV12 pool with proper synchronization
            lock (_stagingTextureLock)
            {
                try
                {
                    _stagingTexture?.Dispose();
                    _stagingTexture = null;

                    // Clean up NV12 texture pool to free GPU memory
                    _nv12TexturePool?.Dispose();
                    _nv12TexturePool = null;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[VIDEO_ENCODER] Error disposing textures");
                }
            }

            // Clean up GPU video processing resources
            try
            {
                // Dispose cached views first (these depend on other resources)
                ClearCachedVideoProcessorViews();

                _videoProcessor?.Dispose();
                _videoProcessor = null;

                _videoProcessorEnum?.Dispose();
                _videoProcessorEnum = null;

                _videoContext?.Dispose();
                _videoContext = null;

                _videoDevice?.Dispose();
                _videoDevice = null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Error disposing video processor");
            }

            // Shutdown Media Foundation (ref-counted - only actually shuts down when
            // all active SinkWriters are disposed). This allows multiple encoders to run concurrently.
            try
            {
                // Media Foundation shutdown is reference counted, per the comment above, matching
                // Startup in InitializeMediaFoundationEncoderAsync.
                MediaFoundationManager.Instance.Shutdown();
                Logger.Debug("[VIDEO_ENCODER] Media Foundation shutdown (ref-counted)");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Error shutting down Media Foundation");
            }
        }
    }
}
