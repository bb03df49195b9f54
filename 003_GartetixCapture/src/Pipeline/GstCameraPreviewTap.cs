/*
 * Copies camera preview frames from a GStreamer appsink into managed arrays and publishes them to
 * a preview hub. The constructor looks up the sink on the runner by name and creates the pull
 * thread. Start launches that thread and attaches to the hub. Dispose detaches, sets the stop flag
 * and waits for the thread. Each sample is mapped for reading, copied into one of two alternating
 * arrays, unmapped and released before the next pull.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Gartetix.Capture.Engine;
using Gartetix.Utilities;

namespace Gartetix.Capture.Pipeline;

/// <summary>
/// The camera pipeline's preview branch. It pulls 640x360 frames (4 bytes per pixel) off a
/// valve-gated appsink on a thread of its own and publishes them to the hub. It only runs
/// while the take is running.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed partial class GstCameraPreviewTap : ICameraPreviewTap, IDisposable
{
    private const string GstApp = "libgstapp-1.0.so.0";
    private const string Gst = "libgstreamer-1.0.so.0";

    [LibraryImport(GstApp)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static partial bool gst_app_sink_is_eos(nint appsink);

    [LibraryImport(Gst)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static unsafe partial bool gst_buffer_map(nint buffer, void* info, int flags);

    [LibraryImport(GstApp)]
    private static partial nint gst_app_sink_try_pull_sample(nint appsink, ulong timeout);

    [LibraryImport(Gst)]
    private static partial nint gst_sample_get_buffer(nint sample);

    [LibraryImport(Gst)]
    private static unsafe partial void gst_buffer_unmap(nint buffer, void* info);

    [LibraryImport(Gst)]
    private static partial void gst_mini_object_unref(nint obj);

    private const int MapRead = 1;
    /// <summary>
    /// A stack block for GstMapInfo. The loop reads only the data pointer at offset 16 and the size
    /// at offset 24, both inside these 128 bytes.
    /// </summary>
    private const int MapInfoSize = 128;
    private const int PreviewWidth = 640;
    private const int PreviewHeight = 360;

    // GstMapInfo: memory 0, flags 8, data 16, size 24.
    private readonly GstPipelineRunner _runner;
    private readonly nint _sink;
    private readonly CameraPreviewHub _hub;
    private readonly Thread _thread;
    /// <summary>
    /// Frames alternate between two arrays, each allocated on first use. An array just published is
    /// written again only two frames later.
    /// </summary>
    private readonly byte[][] _buffers = new byte[2][];
    /// <summary>
    /// Volatile so that the pull thread sees the write made in Dispose.
    /// </summary>
    private volatile bool _stop;
    private int _next;

    public GstCameraPreviewTap(GstPipelineRunner runner, CameraPreviewHub hub)
    {
        _runner = runner;
        _hub = hub;
        _sink = runner.Handle("cam-preview");
        // A background thread, so it cannot keep the process alive if Dispose's one-second join
        // gives up.
        _thread = new Thread(Pull) { IsBackground = true, Name = "gartetix-camera-preview" };
    }

    public void Start()
    {
        _thread.Start();
        _hub.Attach(this);
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            // The valve takes the inverse of the flag: enabling the preview passes false.
            _runner.SetValve("cam-preview-valve", !enabled);
            Logger.Info("[CAPTURE] Camera preview {State}", enabled ? "on" : "off");
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning("[CAPTURE] Camera preview couldn't be switched: {Message}", ex.Message);
        }
    }

    private unsafe void Pull()
    {
        Span<byte> info = stackalloc byte[MapInfoSize];
        while (!_stop)
        {
            // The timeout is in nanoseconds. When no sample arrives, this bounds how long the loop
            // waits before it checks _stop again.
            var sample = gst_app_sink_try_pull_sample(_sink, 100_000_000); // 100 ms
            if (sample == 0)
            {
                // A null sample at end of stream ends the thread. Otherwise it was only a timeout.
                if (gst_app_sink_is_eos(_sink))
                {
                    return;
                }
                continue;
            }
            try
            {
                var buffer = gst_sample_get_buffer(sample);
                if (buffer == 0)
                {
                    // Every continue inside the try still runs the finally that unrefs the sample.
                    continue;
                }
                fixed (byte* p = info)
                {
                    if (!gst_buffer_map(buffer, p, MapRead))
                    {
                        continue;
                    }
                    try
                    {
                        var data = *(nint*)(p + 16);
                        var size = (long)(ulong)*(nuint*)(p + 24);
                        // 640 × 360 × 4 = 921,600 bytes. A shorter buffer is skipped. From a
                        // longer buffer only the first 921,600 bytes are copied.
                        if (size < PreviewWidth * PreviewHeight * 4)
                        {
                            continue;
                        }
                        var target = _buffers[_next] ??= new byte[PreviewWidth * PreviewHeight * 4];
                        // Flips 0 to 1 and back after each pick.
                        _next ^= 1;
                        new ReadOnlySpan<byte>((void*)data, target.Length).CopyTo(target);
                        _hub.Publish(this, new CameraFrame(PreviewWidth, PreviewHeight, PreviewWidth * 4, target));
                    }
                    finally
                    {
                        gst_buffer_unmap(buffer, p);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("[CAPTURE] Camera preview frame failed: {Message}", ex.Message);
            }
            finally
            {
                gst_mini_object_unref(sample);
            }
        }
    }

    public void Dispose()
    {
        _hub.Detach(this);
        _stop = true;
        if (_thread.IsAlive)
        {
            // The wait is capped at one second. If the thread is still pulling, Dispose returns
            // anyway.
            _thread.Join(TimeSpan.FromSeconds(1));
        }
    }
}
