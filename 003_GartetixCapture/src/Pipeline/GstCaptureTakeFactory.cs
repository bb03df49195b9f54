using System.Runtime.Versioning;
using Gartetix.Capture.Engine;
using Gartetix.Utilities;

namespace Gartetix.Capture.Pipeline;

[SupportedOSPlatform("linux")]
public sealed class GstCaptureTakeFactory : ICaptureTakeFactory
{
    /// <summary>The screen stream with the frame size that its source really delivers. The
    /// size is probed for up to three seconds on a worker thread.</summary>
    public Task<ScreenStream> ResolveFrameSizeAsync(ScreenStream stream, CancellationToken cancellationToken)
    {
        // A test pattern's declared size is used as is, without probing.
        if (stream.IsTestPattern)
        {
            return Task.FromResult(stream);
        }

        // The size that makes it into the files is the source's *real* buffer size, which is not
        // always the portal's logical one.
        return Task.Run(() =>
        {
            // The probe blocks for up to three seconds, which is why it runs inside Task.Run.
            var frame = GstRuntime.ProbeFrame(stream.PipeWireFd, stream.NodeId, TimeSpan.FromSeconds(3));
            if (frame is not var (w, h, probedCrop))
            {
                // With no probed frame, the portal's size is kept unchanged.
                Logger.Warning("[CAPTURE] Frame size unknown (no frame within 3 s); using the portal's {W}x{H}",
                    stream.FrameWidth, stream.FrameHeight);
                return stream;
            }

            var resolved = FrameCrop.Apply(stream, w, h, probedCrop);
            Logger.Info("[CAPTURE] Frames are {W}x{H} (portal: {LW}x{LH} logical); recorded {RW}x{RH}{Crop}",
                w, h, stream.LogicalWidth, stream.LogicalHeight, resolved.FrameWidth, resolved.FrameHeight,
                resolved.Crop is { } crop
                    ? $" (window at {crop.X},{crop.Y})"
                    : probedCrop is var (x, y, cw, cr) ? $" (crop {x},{y} {cw}x{cr} not used)" : string.Empty);
            return resolved;
        }, cancellationToken);
    }

    /// <summary>
    /// Each spec gets a new take. Nothing is shared between takes here.
    /// </summary>
    public ICaptureTake Create(TakeSpec spec) => new GstCaptureTake(spec);
}
