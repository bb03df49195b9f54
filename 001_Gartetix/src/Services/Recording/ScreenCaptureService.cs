using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharpDX.Direct3D11;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.Recording.Configuration;
using Gartetix.Services.Recording.Interop;
using Gartetix.Utilities;
using WinRT;

namespace Gartetix.Services.Recording;

/// <summary>
/// Screen capture service using Windows.Graphics.Capture API
/// Captures display or window content into a pool of reusable GPU textures
/// </summary>
public class ScreenCaptureService : IDisposable
{
    private readonly object _lockObject = new();
    private GraphicsCaptureSession? _session;
    private Direct3D11CaptureFramePool? _framePool;
    private IDirect3DDevice? _device;
    private Device? _d3dDevice;
    private DeviceContext? _deviceContext;

    private bool _isCapturing;
    private bool _isPaused;
    private bool _isCursorCaptureEnabled;
    private int _captureWidth;
    private int _captureHeight;
    private Rectangle? _cropArea;
    private GraphicsCaptureItem? _captureItem;
    private SizeInt32 _currentSize;

    // Performance monitoring
    private long _totalFramesArrived = 0;
    private TimeSpan _captureStartQpc = TimeSpan.Zero;
    private TimeSpan _lastFrameQpc = TimeSpan.Zero;
    private DateTime _lastLowFpsWarning = DateTime.MinValue;

    // Pre-allocated texture pool for crop operations (avoids per-frame allocation)
    private readonly List<PooledCaptureTexture> _captureTexturePool = [];
    private readonly object _texturePoolLock = new();
    // Textures from a rebuilt pool that a consumer still holds; disposed when released
    private readonly List<Texture2D> _retiredCaptureTextures = [];

    private RecordingConfiguration Config => ConfigurationManager.Instance.Configuration;

    // =========================================================================
    // PRIVATE: Helpers
    // =========================================================================

    private void StartCaptureInternal(Func<GraphicsCaptureItem?> itemFactory, string sourceLabel)
    {
        // Enforce MTA: WinRT Direct3D11CaptureFramePool.CreateFreeThreaded and
        // Direct3D11CaptureFramePool.Recreate both AddRef free-threaded marshalers
        // that require CoIncrementMTAUsage. If the calling thread is STA
        // (e.g. MainWindow message pump), bounce to MTA before creating them.
        RunOnCaptureApartment(() =>
        {
            var captureItem = itemFactory()
                              ?? throw new InvalidOperationException(
                                  $"Failed to create GraphicsCaptureItem for {sourceLabel}");

            var baseSize = captureItem.Size;
            Logger.Info($"[SCREEN_CAPTURE] Created GraphicsCaptureItem: {captureItem.DisplayName}, Size: {baseSize.Width}x{baseSize.Height}");

            if (_cropArea.HasValue)
            {
                _captureWidth = _cropArea.Value.Width;
                _captureHeight = _cropArea.Value.Height;
                Logger.Info($"[SCREEN_CAPTURE] Output dimensions (cropped): {_captureWidth}x{_captureHeight}");
            }
            else
            {
                _captureWidth = baseSize.Width;
                _captureHeight = baseSize.Height;
                Logger.Info($"[SCREEN_CAPTURE] Output dimensions (full display): {_captureWidth}x{_captureHeight}");
            }

            _currentSize = baseSize;
            _captureItem = captureItem;
            // The handler is removed in Cleanup from the snapshot of _captureItem. The item must
            // be stored before it is subscribed so teardown can detach it.
            captureItem.Closed += OnCaptureItemClosed;

            Logger.Info($"[SCREEN_CAPTURE] Creating frame pool: {baseSize.Width}x{baseSize.Height}");
            // At least 2 buffers are used even if the configuration says fewer. This gives one
            // frame being processed while the next can arrive.
            var framePoolBufferCount = Math.Max(2, Config.Capture.FramePoolSize);
            var texturePoolSize = Math.Max(2, Config.Capture.TexturePoolSize);

            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _device!,
                DirectXPixelFormat.B8G8R8A8UIntNormalized,
                framePoolBufferCount,
                baseSize);

            // These match _captureWidth/_captureHeight above. Pooled textures must equal the
            // output size so the crop copy at offset 0,0 and the whole-resource copy both fit.
            var texWidth = _cropArea.HasValue ? _cropArea.Value.Width : baseSize.Width;
            var texHeight = _cropArea.HasValue ? _cropArea.Value.Height : baseSize.Height;

            CreateCaptureTexturePool(texWidth, texHeight, texturePoolSize);

            _session = _framePool.CreateCaptureSession(captureItem);

            // IsCursorCaptureEnabled exists only from build 19041. Setting it on older builds
            // would throw, so the cursor stays visible there.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            {
                _session.IsCursorCaptureEnabled = _isCursorCaptureEnabled;
                Logger.Info("[SCREEN_CAPTURE] Capture configured - cursor {State}",
                    _isCursorCaptureEnabled ? "enabled" : "disabled");
            }
            else
            {
                Logger.Info("[SCREEN_CAPTURE] Capture configured - cursor visibility toggle unavailable on Windows build {Build} (requires 19041); cursor will be captured.",
                    Environment.OSVersion.Version.Build);
            }

            _framePool.FrameArrived += OnFrameArrived;
            _isCapturing = true;
            // The once-only interruption guard is reset for each new session. That way a later
            // loss in this session can raise CaptureInterrupted again.
            Interlocked.Exchange(ref _interruptionRaised, 0);
            _totalFramesArrived = 0;
            _captureStartQpc = TimeSpan.Zero;
            _lastFrameQpc = TimeSpan.Zero;

            // Handlers and counters are set before StartCapture so the first FrameArrived sees a
            // consistent state.
            _session.StartCapture();
            Logger.Success($"[SCREEN_CAPTURE] Screen capture started successfully for: {captureItem.DisplayName}");
        });
    }

    private void OnCaptureItemClosed(GraphicsCaptureItem sender, object args)
    {
        Logger.Warning("[SCREEN_CAPTURE] Capture item closed (window/display removed)");
        // The flag is read before StopCapture clears it. A Closed event arriving after a normal
        // stop then raises no interruption.
        var wasCapturing = _isCapturing;
        StopCapture();
        if (wasCapturing)
        {
            RaiseInterrupted(CaptureInterruption.DisplayLost);
        }
    }

    // =========================================================================
    // PUBLIC: Screen Capture
    // =========================================================================

    /// <summary>
    /// Event raised when a frame is captured
    /// </summary>
    public event EventHandler<CapturedFrameData>? FrameReceived;

    /// <summary>
    /// Fires once if the capture source disappears or capture otherwise stops
    /// unexpectedly. The recording pipeline subscribes to this to tell viewers
    /// the broadcast went to a white screen, instead of leaving the last
    /// encoded frame to freeze forever.
    /// </summary>
    public event EventHandler<CaptureInterruption>? CaptureInterrupted;

    private void RaiseInterrupted(CaptureInterruption reason)
    {
        // Guarded via Interlocked so a display-close racing a capture failure
        // only raises the event once.
        if (Interlocked.Exchange(ref _interruptionRaised, 1) == 1) return;

        // Handler exceptions are logged and swallowed, because this runs on capture callback
        // threads where a throw would end frame handling.
        try
        {
            CaptureInterrupted?.Invoke(this, reason);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SCREEN_CAPTURE] Capture interruption handler failed");
        }
    }

    private int _interruptionRaised;

    /// <summary>
    /// Gets whether capture is currently active
    /// </summary>
    public bool IsCapturing => _isCapturing;

    /// <summary>
    /// Gets whether capture is currently paused
    /// </summary>
    public bool IsPaused => _isPaused;

    /// <summary>
    /// Gets the total number of frames that have arrived from Windows Graphics Capture
    /// </summary>
    public long TotalFramesArrived => Interlocked.Read(ref _totalFramesArrived);

    /// <summary>
    /// Sets whether cursor should be captured in screen capture
    /// </summary>
    /// <param name="enabled">True to enable cursor capture, false to disable the system cursor overlay</param>
    public void SetCursorCaptureEnabled(bool enabled)
    {
        // The value is read only in StartCaptureInternal. A change during capture takes effect at
        // the next start.
        _isCursorCaptureEnabled = enabled;
        // Note: This only applies before StartCapture() is called
        // Runtime cursor changes would require recreating the capture session
    }

    /// <summary>
    /// Gets the dimensions of captured frames (for encoder initialization)
    /// </summary>
    public (int Width, int Height) GetCaptureDimensions()
    {
        return (_captureWidth, _captureHeight);
    }

    /// <summary>
    /// Gets the Direct3D11 device for GPU operations (used by VideoProcessor and AudioMixer)
    /// </summary>
    public Device GetD3DDevice()
    {
        if (_d3dDevice == null)
            throw new InvalidOperationException("Device not initialized. Call InitializeDevice() first.");
        return _d3dDevice;
    }

    /// <summary>
    /// Creates this service's own D3D11 device (BGRA for capture, video support because the
    /// encoder converts to NV12 on the same device) and the WinRT device that capture draws into.
    /// </summary>
    public void InitializeDevice()
    {
        if (_device != null)
            return;

        _d3dDevice = new Device(SharpDX.Direct3D.DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport);
        _deviceContext = _d3dDevice.ImmediateContext;
        EnableMultithreadProtection(_d3dDevice);

        using var dxgiDevice = _d3dDevice.QueryInterface<SharpDX.DXGI.Device>();
        _device = CreateDirect3DDeviceFromDXGIDevice(dxgiDevice.NativePointer)
            ?? throw new InvalidOperationException("Could not create the Direct3D device for screen capture.");
        Logger.Info("[SCREEN_CAPTURE] D3D11 device created");
    }

    /// <summary>
    /// Enables multithread protection on the immediate context. Windows Graphics
    /// Capture's GPU copy (CopyResource/CopySubresourceRegion) is not contractually
    /// thread-safe against the encoder pool's NV12 videoprocessor blits on the
    /// shared context; without this, a device-removal on our context can cascade.
    /// </summary>
    private static void EnableMultithreadProtection(Device device)
    {
        var multithreadPointer = IntPtr.Zero;
        try
        {
            var iid = typeof(ID3D10Multithread).GUID;
            // QueryInterface adds a reference to multithreadPointer, which the finally block
            // releases. The RCW from GetObjectForIUnknown holds its own reference, freed by
            // ReleaseComObject.
            if (Marshal.QueryInterface(device.NativePointer, in iid, out multithreadPointer) != 0
                || multithreadPointer == IntPtr.Zero)
            {
                Logger.Warning("[SCREEN_CAPTURE] ID3D10Multithread unavailable; context calls are not serialized");
                return;
            }
            var multithread = (ID3D10Multithread?)Marshal.GetObjectForIUnknown(multithreadPointer);
            multithread!.SetMultithreadProtected(true);
            Marshal.ReleaseComObject(multithread);
            Logger.Info("[SCREEN_CAPTURE] D3D11 multithread protection on");
        }
        catch (Exception ex)
        {
            Logger.Warning("[SCREEN_CAPTURE] Could not turn on multithread protection: {Message}", ex.Message);
        }
        finally
        {
            if (multithreadPointer != IntPtr.Zero)
            {
                Marshal.Release(multithreadPointer);
            }
        }
    }

    /// <summary>
    /// Create IDirect3DDevice from IDXGIDevice using native Media Foundation interop
    /// </summary>
    private IDirect3DDevice? CreateDirect3DDeviceFromDXGIDevice(IntPtr dxgiDevicePtr)
    {
        try
        {
            // Use native CreateDirect3DDeviceFromDXGI (device interop no longer works in .NET 9)
            IntPtr direct3DDevicePtr = MediaFoundationInterop.CreateDirect3DDeviceFromDXGI(dxgiDevicePtr);
            
            if (direct3DDevicePtr == IntPtr.Zero)
            {
                Logger.Error("[SCREEN_CAPTURE] CreateDirect3DDeviceFromDXGI returned null pointer");
                return null;
            }

            // Convert native pointer to IDirect3DDevice using WinRT.Runtime marshaling
            var device = MarshalInterface<IDirect3DDevice>.FromAbi(direct3DDevicePtr);
            
            // Release the pointer - MarshalInterface creates an RCW that holds its own reference
            Marshal.Release(direct3DDevicePtr);
            
            Logger.Debug("[SCREEN_CAPTURE] Successfully created IDirect3DDevice from DXGI device");
            return device;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SCREEN_CAPTURE] Exception in CreateDirect3DDeviceFromDXGIDevice");
            return null;
        }
    }

    /// <summary>
    /// Set crop area for screen capture (must be called before StartCapture)
    /// </summary>
    /// <param name="cropArea">Crop rectangle in display coordinates, or null for full display</param>
    public void SetCropArea(Rectangle? cropArea)
    {
        _cropArea = cropArea;
        
        if (cropArea.HasValue)
        {
            Logger.Info($"[SCREEN_CAPTURE] Crop area set: {cropArea.Value.X},{cropArea.Value.Y} {cropArea.Value.Width}x{cropArea.Value.Height}");
            Logger.Info($"[SCREEN_CAPTURE] Texture pool will be created with crop dimensions: {cropArea.Value.Width}x{cropArea.Value.Height}");
        }
        else
        {
            Logger.Info($"[SCREEN_CAPTURE] Crop area cleared (full display capture)");
        }
    }

    /// <summary>
    /// Start capturing from a monitor/display
    /// </summary>
    /// <param name="hMonitor">Monitor handle from MonitorFromPoint or EnumDisplayMonitors</param>
    public void StartCaptureFromMonitor(IntPtr hMonitor)
    {
        if (_device == null)
            throw new InvalidOperationException("Device not initialized. Call InitializeDevice() first.");

        if (_isCapturing)
        {
            Logger.Warning("[SCREEN_CAPTURE] Capture already in progress");
            return;
        }

        Logger.Info($"[SCREEN_CAPTURE] Starting screen capture from monitor: 0x{hMonitor:X}");

        try
        {
            StartCaptureInternal(() => CaptureHelper.CreateItemForMonitor(hMonitor), $"monitor 0x{hMonitor:X}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SCREEN_CAPTURE] Failed to start screen capture from monitor");
            throw;
        }
    }

    /// <summary>
    /// Start capturing from a window
    /// </summary>
    /// <param name="hWnd">Window handle</param>
    public void StartCaptureFromWindow(IntPtr hWnd)
    {
        if (_device == null)
            throw new InvalidOperationException("Device not initialized. Call InitializeDevice() first.");

        if (_isCapturing)
        {
            Logger.Warning("[SCREEN_CAPTURE] Capture already in progress");
            return;
        }

        Logger.Info($"[SCREEN_CAPTURE] Starting screen capture from window: 0x{hWnd:X}");

        try
        {
            StartCaptureInternal(() => CaptureHelper.CreateItemForWindow(hWnd), $"window 0x{hWnd:X}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SCREEN_CAPTURE] Failed to start screen capture from window");
            throw;
        }
    }

    /// <summary>
    /// Stop screen capture
    /// </summary>
    public void StopCapture()
    {
        // The early return makes repeated stops (Closed handler, device loss, Dispose) harmless.
        // Without the lock, two threads can both pass this check, and the second one finds the
        // fields already cleared by Cleanup.
        if (!_isCapturing)
            return;

        lock (_lockObject)
        {
            Logger.Info("Stopping screen capture");

            // Log capture statistics
            if (_captureStartQpc != TimeSpan.Zero && _totalFramesArrived > 0)
            {
                TimeSpan duration = _lastFrameQpc - _captureStartQpc;
                // The duration runs from first to last frame timestamp. If only one frame arrived
                // it is zero, and the average comes out as infinity.
                double avgFps = _totalFramesArrived / duration.TotalSeconds;
                Logger.Info($"[SCREEN_CAPTURE] Statistics: {_totalFramesArrived} frames in {duration.TotalSeconds:F2}s (avg {avgFps:F1} FPS from Windows Graphics Capture)");

                if (avgFps < 15)
                {
                    Logger.Warning($"[SCREEN_CAPTURE] LOW CAPTURE RATE ({avgFps:F1} FPS) - Windows Graphics Capture may be throttling");
                }
            }

            // The flag is cleared before teardown so late FrameArrived callbacks return at their
            // first check.
            _isCapturing = false;

            // Unsubscribe from frame pool events
            try
            {
                if (_framePool != null)
                {
                    _framePool.FrameArrived -= OnFrameArrived;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error stopping capture session");
            }

            Cleanup();
            Logger.Success("Screen capture stopped");
        }
    }

    /// <summary>
    /// Pause screen capture (frames will be ignored while paused)
    /// </summary>
    public void Pause()
    {
        if (!_isCapturing)
        {
            Logger.Warning("Cannot pause - not capturing");
            return;
        }

        if (_isPaused)
        {
            Logger.Warning("Already paused");
            return;
        }

        lock (_lockObject)
        {
            Logger.Info("Pausing screen capture (frames will be ignored)");
            _isPaused = true;
        }
    }

    /// <summary>
    /// Resume screen capture if paused
    /// </summary>
    public void Resume()
    {
        if (!_isCapturing)
        {
            Logger.Warning("Cannot resume - not capturing");
            return;
        }

        if (!_isPaused)
        {
            Logger.Warning("Not paused");
            return;
        }

        lock (_lockObject)
        {
            Logger.Info("Resuming screen capture");
            _isPaused = false;
            Logger.Success("Screen capture resumed");
        }
    }

    // =========================================================================
    // PRIVATE: Cleanup
    // =========================================================================

    private void Cleanup()
    {
        // Snapshot and release references BEFORE any WinRT Dispose so a concurrent
        // StartCapture on another thread cannot get this session's session/pool passed through by reference
        Direct3D11CaptureFramePool? framePool = _framePool;
        // The fields are nulled on the calling thread while disposal may run later on the thread
        // pool. A new start can then assign fresh objects without them being disposed by this
        // teardown.
        GraphicsCaptureSession? session = _session;
        GraphicsCaptureItem? captureItem = _captureItem;
        _framePool = null;
        _session = null;
        _captureItem = null;
        _isPaused = false;

        // When not on MTA this is fire-and-forget, so the session and pool may still be alive when
        // Cleanup returns. The texture pool below is disposed right away regardless.
        RunCaptureTeardown(() =>
        {
            if (captureItem != null)
            {
                try { captureItem.Closed -= OnCaptureItemClosed; }
                catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Failed to detach capture item Closed handler: " + ex.Message); }
            }

            try { session?.Dispose(); }
            catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Failed to dispose capture session: " + ex.Message); }

            try { framePool?.Dispose(); }
            catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Failed to dispose frame pool: " + ex.Message); }
        });

        // Dispose texture pool
        lock (_texturePoolLock)
        {
            // Textures still marked InUse are disposed too. Any consumer still holding a frame's
            // Texture is left with a disposed object, and its ReleaseAction then finds no match.
            foreach (PooledCaptureTexture pooled in _captureTexturePool)
            {
                pooled.Texture?.Dispose();
            }
            _captureTexturePool.Clear();
        }
    }

    // =========================================================================
    // PRIVATE: Helpers
    // =========================================================================

    private static void RunOnCaptureApartment(Action action)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
        {
            action();
            return;
        }

        // Bounce to a fresh thread-pool thread (defaults to MTA in .NET).
        Task.Run(action).GetAwaiter().GetResult();
    }

    // Capture objects are torn down on an MTA thread. When Dispose runs on
    // another apartment (e.g. an STA UI thread), bounce to the MTA thread pool.
    private static void RunCaptureTeardown(Action action)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
        {
            try { action(); }
            catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Capture teardown error (ignored): " + ex.Message); }
            return;
        }
        Task.Run(() =>
        {
            try { action(); }
            catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Capture teardown error (ignored): " + ex.Message); }
        });
    }

    // =========================================================================
    // PRIVATE: Frame Handling
    // =========================================================================

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // OnFrameArrived can fire up to ~1s after StopCapture if the session catches the
        // next compositor tick. Dispose on a stale frame throws and the recording
        // catch-all masks it; guard early so the session actually stops.
        if (!_isCapturing)
            return;

        // Discard frame but MUST call TryGetNextFrame to prevent buffer exhaustion
        // This ensures Windows Graphics Capture continues receiving frames
        if (_isPaused)
        {
            // Frames taken while paused are not counted, so pause time is included in the FPS and
            // statistics durations.
            using var discardedFrame = sender.TryGetNextFrame();
            return; // Frame is disposed when 'using' block exits
        }

        try
        {
            // A null frame means the pool had nothing queued despite the event, so there is
            // nothing to count.
            using var frame = sender.TryGetNextFrame();
            if (frame == null)
                return;

            TimeSpan frameSystemRelativeTime = frame.SystemRelativeTime;

            // The first frame's SystemRelativeTime becomes the start point. Frame rates and
            // startup offsets are measured from it, not from the StartCapture call.
            if (_captureStartQpc == TimeSpan.Zero)
            {
                _captureStartQpc = frameSystemRelativeTime;
            }

            // Increment frame counter first so performance monitoring works
            long frameNum = Interlocked.Increment(ref _totalFramesArrived);

            // Track last frame time for statistics calculation
            _lastFrameQpc = frameSystemRelativeTime;

            // Log first frame timing (startup diagnostic)
            if (frameNum <= Math.Max(1, Config.Encoder.StartupDiagnosticsFrameCount))
            {
                double elapsedMs = _captureStartQpc != TimeSpan.Zero
                    ? Math.Max(0, (frameSystemRelativeTime - _captureStartQpc).TotalMilliseconds)
                    : 0;
                Logger.Info("[SCREEN_CAPTURE] Startup frame {FrameNum}: qpc+{ElapsedMs:F1}ms, size={Width}x{Height}",
                    frameNum, elapsedMs, frame.ContentSize.Width, frame.ContentSize.Height);
            }

            // Performance monitoring - log every 60 frames
            if (frameNum % 60 == 0)
            {
                TimeSpan elapsed = frameSystemRelativeTime - _captureStartQpc;
                // For example, frame 120 arriving 4 seconds after the first gives 30 FPS. Elapsed
                // can only be zero if 60 frames share one timestamp.
                double fps = frameNum / elapsed.TotalSeconds;
            Logger.Debug($"[SCREEN_CAPTURE] Frame rate: {fps:F1} FPS ({frameNum} frames in {elapsed.TotalSeconds:F1}s)");

                // Warning: If FPS drops below 5, something is very wrong
                if (fps < 5.0 && elapsed.TotalSeconds > 2.0)
                {
                    if ((DateTime.UtcNow - _lastLowFpsWarning).TotalSeconds > 10.0)
                    {
                        Logger.Warning($"[SCREEN_CAPTURE] Very low capture rate ({fps:F1} FPS) - window may be minimized or occluded. VFR encoder will preserve variable timing.");
                        _lastLowFpsWarning = DateTime.UtcNow;
                    }
                }
            }

            // Check for size change
            var contentSize = frame.ContentSize;
            // Zero-sized content can be reported, for example for a minimized window. Those frames
            // skip the resize so the pools are never rebuilt at 0x0.
            if (contentSize.Width > 0 && contentSize.Height > 0)
            {
                if (contentSize.Width != _currentSize.Width || contentSize.Height != _currentSize.Height)
                {
                    // The resize happens before this frame's texture is taken from the surface,
                    // but this frame was delivered at the old pool size. The new texture pool then
                    // has the new output size while this frame's surface still has the old one.
                    RecreateFramePool(contentSize);
                }
            }

            // Get texture from surface
            var surface = frame.Surface;
            var texture = GetTextureFromSurface(surface);

            if (texture == null)
                return;

            // Try texture pool FIRST, then do the copy.
            // DO NOT use the old per-frame texture fallback - creating hundreds of textures per second
            // exhausts GPU resources and causes device loss cascade.
            // Better to drop the frame than destabilize the encoder.
            PooledCaptureTexture? pooledTarget = TryAcquireCaptureTexture(frameNum);
            // A null here means every pooled texture is still held by a consumer that has not yet
            // run ReleaseAction. The source texture is disposed before returning so the frame pool
            // buffer is not kept alive by this reference.
            if (pooledTarget == null)
            {
                // Texture pool busy, drop this frame for GPU stability
                texture.Dispose();
                return;
            }

            Texture2D textureToProcess;

            try
            {
                // Copy crop region to pooled texture (NO DISPOSE - we reuse it every frame)
                if (_cropArea.HasValue && _deviceContext != null)
                {
                    Rectangle crop = _cropArea.Value;
                    // The crop rectangle is in source texture coordinates and must lie inside the
                    // current content size. Front 0 and Back 1 select the single depth slice of a
                    // 2D texture. For example, crop (100,50,1280,720) copies source pixels x
                    // 100..1379 and y 50..769 to the pooled texture origin.
                    ResourceRegion region = new()
                    {
                        Left = crop.X,
                        Top = crop.Y,
                        Front = 0,
                        Right = crop.X + crop.Width,
                        Bottom = crop.Y + crop.Height,
                        Back = 1
                    };
                    _deviceContext.CopySubresourceRegion(
                        texture,
                        0,
                        region,
                        pooledTarget.Texture,
                        0,
                        0, 0, 0
                    );
                    textureToProcess = pooledTarget.Texture;

                    // Log crop details on the first frame
                    if (frameNum == 1)
                    {
                        Logger.Info($"[SCREEN_CAPTURE] Cropping active: {crop.Width}x{crop.Height} from display position ({crop.X},{crop.Y})");
                    }
                }
                else
                {
                    // This path needs pooled textures sized exactly like the source, which holds
                    // because the pool is built from the content size when no crop is set. If
                    // _deviceContext is null, nothing is copied and the pooled texture goes out as
                    // it is.
                    _deviceContext?.CopyResource(texture, pooledTarget.Texture);
                    textureToProcess = pooledTarget.Texture;
                }
            }
            catch (SharpDX.SharpDXException gpuEx)
            {
                Logger.Error($"[SCREEN_CAPTURE] GPU copy failed: HRESULT=0x{gpuEx.ResultCode.Code:X8}");
                // The slot is returned before any early exit so a failed copy never leaks a pool
                // entry.
                ReleaseCaptureTexture(pooledTarget.Texture);

                // Check if device was removed (GPU crashed/overloaded)
                if (_d3dDevice != null)
                {
                    SharpDX.Result deviceStatus = _d3dDevice.DeviceRemovedReason;
                    if (deviceStatus != SharpDX.Result.Ok)
                    {
                        Logger.Error($"[SCREEN_CAPTURE] D3D device lost during capture: {deviceStatus} (0x{deviceStatus.Code:X8})");
                        Logger.Error($"[SCREEN_CAPTURE] GPU may be overloaded by other applications");
                        Logger.Error($"[SCREEN_CAPTURE] Stopping capture due to device loss");

                        // Dispose the source texture from Windows Graphics Capture
                        // (it's dead too but still activated/locked by our process)
                        texture.Dispose();

                        StopCapture();
                        RaiseInterrupted(CaptureInterruption.CaptureStopped);
                        return;
                    }
                }

                // Other HRESULT error: drop this frame
                texture.Dispose();
                return;
            }

            // Dispose the WinRT capture texture - we only use the pooled copy for encoding
            texture.Dispose();

            // Create frame data
            CapturedFrameData capturedFrame = new()
            {
                Texture = textureToProcess,
                Width = _captureWidth,
                Height = _captureHeight,
                IsNV12 = false,
                QpcTimestamp = frameSystemRelativeTime.Ticks,
                CaptureTimestamp = TimeSpan.FromTicks(DateTime.UtcNow.Ticks),
                OwnsTexture = false,
                ReleaseAction = () => ReleaseCaptureTexture(pooledTarget.Texture)
            };

            // Fire event
            FrameReceived?.Invoke(this, capturedFrame);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SCREEN_CAPTURE] Error processing captured frame");
        }
    }

    private void RecreateFramePool(SizeInt32 newSize)
    {
        try
        {
            _currentSize = newSize;

            if (_cropArea.HasValue)
            {
                _captureWidth = _cropArea.Value.Width;
                _captureHeight = _cropArea.Value.Height;
            }
            else
            {
                _captureWidth = newSize.Width;
                _captureHeight = newSize.Height;
            }

            // Recreate keeps the same pool object and its FrameArrived subscription, so no handler
            // needs to be reattached. Errors are only logged, leaving capture at the old size.
            _framePool?.Recreate(
                _device!,
                DirectXPixelFormat.B8G8R8A8UIntNormalized,
                Math.Max(2, Config.Capture.FramePoolSize),
                newSize);

            // Recreate texture pool with new target dimensions
            int texWidth = _cropArea.HasValue ? _cropArea.Value.Width : newSize.Width;
            int texHeight = _cropArea.HasValue ? _cropArea.Value.Height : newSize.Height;
            // Rebuilding disposes free pooled textures; ones the encoder still holds from earlier
            // frames are disposed when released.
            CreateCaptureTexturePool(texWidth, texHeight, Math.Max(2, Config.Capture.TexturePoolSize));

            Logger.Info($"[SCREEN_CAPTURE] Frame pool recreated for size change: {newSize.Width}x{newSize.Height} (output {_captureWidth}x{_captureHeight})");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SCREEN_CAPTURE] Failed to recreate frame pool");
        }
    }
    
    private void CreateCaptureTexturePool(int width, int height, int texturePoolSize)
    {
        lock (_texturePoolLock)
        {
            // Clear old pool
            foreach (PooledCaptureTexture pooled in _captureTexturePool)
            {
                if (pooled.InUse) _retiredCaptureTextures.Add(pooled.Texture);
                else pooled.Texture?.Dispose();
            }
            _captureTexturePool.Clear();

            // Create NEW textures with the requested dimensions
            Texture2DDescription desc = new()
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None
            };

            for (int i = 0; i < texturePoolSize; i++)
            {
                // Pool textures are created on _d3dDevice, the device whose context does the
                // copies, so source and destination share a device.
                var texture = new Texture2D(_d3dDevice, desc);
                _captureTexturePool.Add(new PooledCaptureTexture
                {
                    Texture = texture,
                    InUse = false
                });
            }

            Logger.Debug($"[SCREEN_CAPTURE] Created capture texture pool: {texturePoolSize} textures @ {width}x{height}");
        }
    }

    private PooledCaptureTexture? TryAcquireCaptureTexture(long frameNum)
    {
        // Acquire and release both run under _texturePoolLock, so the capture thread and whichever
        // thread runs a frame's ReleaseAction never hand out the same texture twice. The scan is
        // first-free, so with a pool of 3 and two frames still held by the encoder, the third
        // texture is returned.
        lock (_texturePoolLock)
        {
            PooledCaptureTexture? available = _captureTexturePool.FirstOrDefault(t => !t.InUse);
            if (available == null)
            {
                // Pool exhausted - all textures in use by encoder. Drop this frame rather than
                // creating unbounded per-frame textures, which can destabilize the GPU and
                // cascade into device removal (DXGI_ERROR_DEVICE_REMOVED cascade).
                Logger.Warning(
                    "[SCREEN_CAPTURE] Capture texture pool exhausted at frame {FrameNum} - dropping frame to protect encoder stability",
                    frameNum);
                return null;
            }

            available.InUse = true;
            return available;
        }
    }

    private void ReleaseCaptureTexture(Texture2D texture)
    {
        lock (_texturePoolLock)
        {
            // Textures are matched by reference. A texture from a pool that has since been rebuilt
            // is disposed here if it was retired while in use, and ignored otherwise.
            PooledCaptureTexture? pooled = _captureTexturePool.FirstOrDefault(t => t.Texture == texture);
            if (pooled != null)
            {
                pooled.InUse = false;
            }
            else if (_retiredCaptureTextures.Remove(texture))
            {
                texture.Dispose();
            }
        }
    }

    private Texture2D? GetTextureFromSurface(IDirect3DSurface surface)
    {
        try
        {
            // Query IDirect3DDxgiInterfaceAccess
            if (surface is not IWinRTObject winRtSurface)
                return null;

            // Use NativeObject instead of inspectable for WinRT objects
            IntPtr ptr = winRtSurface.NativeObject.ThisPtr;
            
            // Query the DXGI interface access from the native pointer
            var iid = typeof(IDirect3DDxgiInterfaceAccess).GUID;
            // The HRESULT is ignored. On failure interfaceAccessPtr is zero, GetObjectForIUnknown
            // throws, and the catch below returns null.
            Marshal.QueryInterface(ptr, in iid, out IntPtr interfaceAccessPtr);
            
            // Convert the pointer to a COM object
            if (Marshal.GetObjectForIUnknown(interfaceAccessPtr) is not IDirect3DDxgiInterfaceAccess access)
            {
                Marshal.Release(interfaceAccessPtr);
                return null;
            }

            try
            {
                // Get the texture using DXGI interface
                var textureIid = typeof(Texture2D).GUID;
                // GetInterface returns an added reference, which the Texture2D wrapper owns. The
                // caller disposes it once per frame.
                IntPtr texturePtr = access.GetInterface(ref textureIid);
                
                // Texture2D constructor takes ownership and handles COM reference internally
                return new Texture2D(texturePtr);
            }
            finally
            {
                // Release the access interface pointer
                Marshal.Release(interfaceAccessPtr);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[SCREEN_CAPTURE] Failed to get texture from surface");
            return null;
        }
    }

    // =========================================================================
    // PUBLIC: Dispose
    // =========================================================================

    /// <summary>
    /// Dispose all resources
    /// </summary>
    public void Dispose()
    {
        Logger.Info("Disposing ScreenCaptureService");
        // Capture objects and pooled textures are released before the device context and devices
        // they were created on.
        StopCapture();

        try { _deviceContext?.Dispose(); }
        catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Failed to dispose device context: " + ex.Message); }

        try { _d3dDevice?.Dispose(); }
        catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Failed to dispose D3D device: " + ex.Message); }

        try { _device?.Dispose(); }
        catch (Exception ex) { Logger.Warning("[SCREEN_CAPTURE] Failed to dispose Direct3D device: " + ex.Message); }

        Logger.Success("ScreenCaptureService disposed");
    }

    private sealed class PooledCaptureTexture
    {
        public required Texture2D Texture { get; init; }
        public bool InUse { get; set; }
    }
}
