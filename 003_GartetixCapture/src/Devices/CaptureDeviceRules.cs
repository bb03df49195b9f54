namespace Gartetix.Capture.Devices;

using System;
using System.Collections.Generic;
using System.Linq;

public static class CaptureDeviceRules
{
    /// <summary>
    /// Splits monitored devices into microphones and cameras, each deduplicated by id, and notes
    /// whether any non-ALSA speaker exists.
    /// </summary>
    public static CaptureDeviceList Select(IEnumerable<MonitoredDevice> devices)
    {
        var mics = new List<CaptureDevice>();
        var cams = new List<CaptureDevice>();
        var speakers = false;

        foreach (var device in devices)
        {
            var api = Prop(device, "device.api");

            if (device.Class.StartsWith("Audio/Source", StringComparison.Ordinal))
            {
                // Raw ALSA nodes claim exclusive access and block PipeWire, and monitor sources aren't microphones.
                if (api == "alsa" || Prop(device, "device.class") == "monitor")
                    continue;

                // Prop treats an empty value as missing, so an empty node.name also falls back to
                // InternalName.
                var id = Prop(device, "node.name") ?? device.InternalName;
                if (string.IsNullOrEmpty(id) || id.EndsWith(".monitor", StringComparison.Ordinal))
                    continue;

                Add(mics, new(id, Display(device, id), Prop(device, "is-default") == "true"));
            }
            else if (device.Class.StartsWith("Audio/Sink", StringComparison.Ordinal))
            {
                // Speakers are picked up by the portal in its own format, never by naming them in the pipeline.
                if (api != "alsa")
                    speakers = true;
            }
            else if (device.Class.StartsWith("Video/Source", StringComparison.Ordinal))
            {
                // The device node is the only stable cross-reference between GStreamer and PipeWire.
                var path = Prop(device, "device.path") ?? Prop(device, "api.v4l2.path");
                if (path is not null && path.StartsWith("/dev/video", StringComparison.Ordinal))
                    Add(cams, new(path, Display(device, path), false));
            }
        }

        // Nothing advertises itself as the default, so the first camera must have one or Preferred has nowhere to go.
        if (cams.Count > 0 && !cams.Any(d => d.IsDefault))
            cams[0] = cams[0] with { IsDefault = true };

        return new(mics, cams, speakers);
    }

    // PipeWire sometimes reports one device per port, so two Audio/Source nodes can share an id.
    static void Add(List<CaptureDevice> list, CaptureDevice device)
    {
        var existing = list.FindIndex(d => d.Id == device.Id);
        if (existing < 0)
        {
            list.Add(device);
            return;
        }

        // A duplicate only adds its default flag, and the first name seen for that id stays.
        if (device.IsDefault) list[existing] = list[existing] with { IsDefault = true };
    }

    /// <summary>
    /// Empty values count as absent, so the ?? chains move on to the next key.
    /// </summary>
    static string? Prop(MonitoredDevice device, string key) =>
        device.Properties.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

    static string Display(MonitoredDevice device, string id) =>
        device.Name.Length > 0 ? device.Name : Prop(device, "node.description") ?? Prop(device, "device.description") ?? id;

    // Maps a linear peak to dBFS, so -60 dBFS is silence and 0 dBFS is full.
    public static double LevelFromPeak(int peak)
    {
        // Zero or negative peaks read as silence, which keeps Log10 away from non-positive input.
        if (peak <= 0)
            return 0;

        // Peaks above short.MaxValue clip to 0 dBFS. For example, a peak of 3277 is about -20
        // dBFS, and (-20 + 60) / 60 gives about 0.67.
        var dbfs = 20 * Math.Log10(Math.Min(peak, short.MaxValue) / (double)short.MaxValue);
        // Anything quieter than -60 dBFS clamps to 0.
        return Math.Clamp((dbfs + 60) / 60, 0, 1);
    }
}
