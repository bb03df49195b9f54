/*
 * Holds a GStreamer pipeline, a natively allocated int for the peak and the current device name,
 * all guarded by one lock. Stop releases the first two and clears the name, and Dispose simply
 * calls Stop.
 */
namespace Gartetix.Capture.Devices;

using Gartetix.Capture.Pipeline;
using Gartetix.Utilities;
using Gstreamer = global::Gst;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

[SupportedOSPlatform("linux")]
public sealed unsafe class MicrophoneLevelMeter : IDisposable
{
    readonly object _sync = new();
    Gstreamer.Pipeline? _pipeline;

    // Where the peak lands.
    int* _peak;

    public string? Device
    {
        get { lock (_sync) return _device; }
    }
    string? _device;

    public void Stop()
    {
        lock (_sync) StopLocked();
    }

    void StopLocked()
    {
        if (_pipeline is not null)
        {
            // The pipeline goes to Null before it is disposed, so it stops streaming before its
            // handle is released.
            _pipeline.SetState(Gstreamer.State.Null);
            _pipeline.Dispose();
            _pipeline = null;
        }

        if (_peak != null)
        {
            NativeMemory.Free(_peak);
            _peak = null;
        }

        _device = null;
    }

    public void Dispose() => Stop();
}
