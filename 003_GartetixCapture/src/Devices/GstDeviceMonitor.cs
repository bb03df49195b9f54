/*
 * Starts a GStreamer device monitor on the first Read and turns its current device list into a
 * CaptureDeviceList through CaptureDeviceRules.Select. One lock guards the native handle, so Read
 * and Dispose never touch it at the same time. If GStreamer fails to initialize, or the native
 * library or an entry point is missing, Read returns Empty instead of throwing.
 */
namespace Gartetix.Capture.Devices;

using Gartetix.Capture.Pipeline;
using Gartetix.Utilities;
using System;
using System.Linq;
using System.Runtime.Versioning;

[SupportedOSPlatform("linux")]
public sealed class GstDeviceMonitor : IDisposable
{
    readonly object _sync = new();
    nint _monitor;
    bool _started;

    // Lazy rather than at Start: the portal must win the get_user_media race, not inherit a Gst.init from us.
    public CaptureDeviceList Read()
    {
        lock (_sync)
        {
            try
            {
                if (!_started)
                {
                    // This is set before initializing, so a failed init or a missing library is
                    // never retried. Later calls find _monitor still zero and return Empty.
                    _started = true;
                    if (!GstRuntime.TryInitialize(out _))
                        return CaptureDeviceList.Empty;

                    _monitor = NativeGst.gst_device_monitor_new();
                    NativeGst.gst_device_monitor_add_filter(_monitor, "Audio/Source", 0);
                    NativeGst.gst_device_monitor_add_filter(_monitor, "Audio/Sink", 0);
                    NativeGst.gst_device_monitor_add_filter(_monitor, "Video/Source", 0);
                    // A failed start is only logged. The handle is kept and is still read below.
                    if (!NativeGst.gst_device_monitor_start(_monitor))
                        Logger.Warning("[DEVICES] The device monitor didn't start");
                }

                if (_monitor == 0)
                    return CaptureDeviceList.Empty;

                var raw = NativeGst.ReadDevices(_monitor)
                    .Select(d => new MonitoredDevice(d.Class, d.DisplayName, d.Properties, d.InternalName));

                return CaptureDeviceRules.Select(raw);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Logger.Warning("[DEVICES] Device monitor unavailable: {Message}", ex.Message);
                return CaptureDeviceList.Empty;
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Zero means the monitor was never created or was already released, so a second
            // Dispose does nothing and a Read after Dispose returns Empty.
            if (_monitor != 0)
            {
                NativeGst.gst_device_monitor_stop(_monitor);
                NativeGst.g_object_unref(_monitor);
                _monitor = 0;
            }
        }
    }
}
