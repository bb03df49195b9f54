/*
 * One device entry from the GStreamer monitor, before CaptureDeviceRules filters it.
 */
namespace Gartetix.Capture.Devices;

using System.Collections.Generic;

public sealed record MonitoredDevice(string Class, string Name, IReadOnlyDictionary<string, string> Properties, string? InternalName = null);
