/*
 * Holds the scanned microphones and cameras and whether a speaker was seen, with Empty meaning no
 * devices.
 */
namespace Gartetix.Capture.Devices;

using System.Collections.Generic;

public sealed record CaptureDeviceList(IReadOnlyList<CaptureDevice> Microphones, IReadOnlyList<CaptureDevice> Cameras, bool HasSpeakers)
{
    public static readonly CaptureDeviceList Empty = new([], [], false);
}
