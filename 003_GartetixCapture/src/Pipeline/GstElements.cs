using System.Runtime.Versioning;
using Gartetix.Capture.Encoding;
using Gartetix.Utilities;

namespace Gartetix.Capture.Pipeline;

[SupportedOSPlatform("linux")]
public static class GstElements
{
    /// <summary>True when the registry has the element registered and usable.</summary>
    public static bool Exists(string factoryName)
    {
        // If GStreamer cannot be loaded, every element reports as missing instead of throwing, so
        // the probe falls back to "none" everywhere.
        if (!GstRuntime.TryInitialize(out _))
            return false;

        using var factory = Gst.ElementFactory.Find(factoryName);
        return factory is not null;
    }

    /// <summary>
    /// Probes the registry once and logs what the daemon will use: the video encoders, the AAC encoder
    /// if any, and whether the cursor overlay is available.
    /// </summary>
    public static EncoderCapabilities Probe()
    {
        // Exists is the predicate, so each candidate the catalog considers is checked against the
        // registry.
        var capabilities = EncoderCatalog.Choose(Exists);

        // Logged once per probe, listing the chosen encoders by element name.
        Logger.Info("[CAPTURE] Encoders: video {Video}; AAC {Aac}; cursor overlay {Overlay}",
            capabilities.VideoEncoders.Count == 0 ? "none" : string.Join(", ", capabilities.VideoEncoders.Select(EncoderCatalog.ElementName)),
            capabilities.AacEncoder is { } aac ? EncoderCatalog.ElementName(aac) : "none",
            capabilities.CursorOverlay);

        return capabilities;
    }
}
