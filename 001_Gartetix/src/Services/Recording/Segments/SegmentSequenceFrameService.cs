/*
 * Renders one still frame per entry in the sequence manifest that SequenceManifestBuilder builds
 * from the event segments. Each frame comes from the recorded video and is paired with the cursor
 * position at its timestamp. Frames are probed in parallel from a small pool of video sources,
 * with the pool size limiting how many run at once. A sequential pass then fills black or failed
 * frames with the last good frame, or with a generated placeholder image. Cursor positions come
 * from a binary search over the normalized events, with short-gap interpolation between
 * neighbours. The segments are returned as passed in, and every opened source is disposed in the
 * finally block.
 */
using Gartetix.Core.Models.Recording;
using Gartetix.Core.Models.Events;
using Gartetix.Services.Recording.Diagnostics;
using Gartetix.Utilities;
using BmpPixelFormat = System.Drawing.Imaging.PixelFormat;
using BmpRectangle = System.Drawing.Rectangle;
using WinGraphicsColor = System.Drawing.Color;
using WinGraphicsFont = System.Drawing.Font;
using WinGraphicsGraphics = System.Drawing.Graphics;
using WinGraphicsImaging = System.Drawing.Imaging;
using WinGraphicsPointF = System.Drawing.PointF;
using WinGraphicsSolidBrush = System.Drawing.SolidBrush;
using WinGraphicsUnit = System.Drawing.GraphicsUnit;
using WinStreamsDataReader = Windows.Storage.Streams.DataReader;

namespace Gartetix.Services.Recording.Segments;

public class SegmentSequenceFrameService
{
    /// <summary>
    /// Upper bound on parallel workers. Each worker holds its own open video source.
    /// </summary>
    private const int MaxConcurrentFrameRenders = 12;
    private const int MaxRenderRetries = 3;
    private const int RenderRetryDelayMs = 250;
    private const float SequenceFrameJpegQuality = 0.6f;
    /// <summary>
    /// Average-luma cutoff used twice: by the probe to reject black frames, and by the sequential
    /// pass to decide which frames may later be reused as the last good frame.
    /// </summary>
    private const double SequenceFrameBlackLumaThreshold = 8.0;
    /// <summary>
    /// Neighbouring cursor events further apart than this are not interpolated; the earlier
    /// position is held instead.
    /// </summary>
    private const int CursorInterpolationMaxGapMs = 125;

    public async Task<(List<EventSegment> Segments, List<SequenceFrameRender> Frames)> AttachSequenceFramesAsync(
        List<EventSegment> segments,
        List<TrackedEventData> normalizedEvents,
        string recordingId,
        string videoPath,
        int? videoDurationMsOverride = null,
        int sourceVideoStartOffsetMs = 0,
        (int Width, int Height)? targetFrameSizeOverride = null,
        IProgress<(double Percent, string Status)>? progress = null,
        CancellationToken ct = default)
    {
        // Empty input returns at once without opening the video.
        if (segments.Count == 0)
            return (segments, new List<SequenceFrameRender>());

        var manifest = SequenceManifestBuilder.Build(segments);
        var totalFrames = manifest.Frames.Count;
        if (totalFrames == 0)
            return (segments, new List<SequenceFrameRender>());

        var sources = new List<VideoProbeSource>();
        try
        {
            // The primary source must open or the whole call throws. Extra sources opened later
            // are optional.
            var primarySource = await VideoContentHealthValidator.TryOpenAsync(videoPath, ct)
                ?? throw new Exception($"Could not open sequence frame source video: {videoPath}");
            sources.Add(primarySource);

            // The override only changes the timeline used to validate and clamp manifest
            // timestamps. referenceDurationMs stays the primary source's real length and is used
            // for seeking.
            var timelineDurationMs = videoDurationMsOverride ?? primarySource.DurationMs;
            // Throws before any frame is extracted if a timestamp falls outside the timeline or
            // the timestamps go backwards.
            ValidateManifest(manifest, timelineDurationMs);
            var (targetWidth, targetHeight) = targetFrameSizeOverride ?? (primarySource.Width, primarySource.Height);
            var referenceDurationMs = primarySource.DurationMs;

            // Worker count is the smallest of 12, the frame count and the processor count, and at
            // least 1. For example, 5 frames on a 16-core machine gives min(12, min(5, 16)) = 5
            // sources.
            var maxConcurrency = Math.Max(1, Math.Min(MaxConcurrentFrameRenders, Math.Min(totalFrames, Environment.ProcessorCount)));
            // Starts at 1 because the primary source is already in the list. If an extra source
            // fails to open, the loop stops and fewer workers are used.
            for (var si = 1; si < maxConcurrency; si++)
            {
                var src = await VideoContentHealthValidator.TryOpenAsync(videoPath, ct);
                if (src == null) break;
                sources.Add(src);
            }

            Logger.Info("SegmentSequenceFrameService: extracting {Count} frames with {Workers} parallel workers",
                totalFrames, sources.Count);

            // The bounded channel is a borrow/return pool. Its capacity equals the number of
            // sources, so returning a source with TryWrite always has room.
            var sourcePool = System.Threading.Channels.Channel.CreateBounded<VideoProbeSource>(sources.Count);
            foreach (var s in sources)
                await sourcePool.Writer.WriteAsync(s, ct);

            // Results are stored by manifest index, so the order in which the parallel tasks
            // finish does not affect the output order.
            var frameResults = new (byte[] Data, double? Luma)[totalFrames];
            var completedCount = 0;

            // A task is created for every frame at once. Real concurrency is limited by the
            // ReadAsync on the pool, which waits until a source is returned.
            var tasks = Enumerable.Range(0, totalFrames).Select(async i =>
            {
                ct.ThrowIfCancellationRequested();
                var frame = manifest.Frames[i];
                var timestampMs = NormalizeTimestamp(frame.TimestampMs, timelineDurationMs);
                // Shifts timeline time into source-video time. For example, with a frame at 3000
                // ms and an offset of 1000 ms, the seek target is 2000 ms, clamped to the source's
                // duration. A negative offset is treated as 0.
                var primaryTimestampMs = NormalizeTimestamp(timestampMs - Math.Max(0, sourceVideoStartOffsetMs), referenceDurationMs);

                var borrowed = await sourcePool.Reader.ReadAsync(ct);
                try
                {
                    var probed = await VideoContentHealthValidator.TryFindNonBlackFrameAsync(
                        borrowed, primaryTimestampMs, targetWidth, targetHeight,
                        VideoContentHealthValidator.DefaultNearbyProbeOffsetsMs,
                        SequenceFrameBlackLumaThreshold, ct);
                    byte[] frameData;
                    if (probed != null)
                    {
                        // If the probe had to move to a nearby timestamp to find a non-black
                        // frame, this is counted as a probe recovery.
                        if (probed.TimestampMs != primaryTimestampMs)
                            RecordingRecoveryMetrics.IncrementAiProbeRecoveries(recordingId);
                        frameData = probed.JpegData;
                    }
                    else
                    {
                        // An empty array marks a frame with no usable probe result. The sequential
                        // pass later replaces it.
                        frameData = Array.Empty<byte>();
                    }
                    var luma = frameData.Length > 0 ? await VideoContentHealthValidator.ComputeAverageLumaAsync(frameData) : (double?)null;
                    frameResults[i] = (frameData, luma);
                }
                finally
                {
                    // Returned in finally so that a failed or cancelled probe still gives its
                    // source back; otherwise later tasks would wait forever.
                    sourcePool.Writer.TryWrite(borrowed);
                }

                // Interlocked is needed because tasks finish concurrently. Progress is reported as
                // a fraction from 0 to 1.
                var current = Interlocked.Increment(ref completedCount);
                progress?.Report(((double)current / totalFrames, "Extracting sequence frames..."));
            });

            await Task.WhenAll(tasks);

            // Sequential pass for last-good-frame reuse (all frame bytes are already in memory)
            byte[]? lastGoodFrame = null;
            // This pass must run in manifest order because lastGoodFrame carries forward from
            // earlier frames to later ones.
            var frames = new List<SequenceFrameRender>(totalFrames);

            for (var i = 0; i < totalFrames; i++)
            {
                var (bytes, luma) = frameResults[i];
                var frame = manifest.Frames[i];
                var timestampMs = NormalizeTimestamp(frame.TimestampMs, timelineDurationMs);

                byte[] outputData;
                if (bytes.Length > 0)
                {
                    outputData = bytes;
                    // Luma is null only when there are no bytes. A frame at or below the threshold
                    // is still output, but it never becomes the reuse source.
                    if (luma > SequenceFrameBlackLumaThreshold)
                        lastGoodFrame = bytes;
                }
                else if (lastGoodFrame is { Length: > 0 })
                {
                    RecordingRecoveryMetrics.IncrementAiLastGoodReuses(recordingId);
                    Logger.Warning("SegmentSequenceFrameService: reusing last good AI frame because current AI frame probes were black");
                    outputData = lastGoodFrame;
                }
                else
                {
                    RecordingRecoveryMetrics.IncrementAiPlaceholderFrames(recordingId);
                    Logger.Warning("SegmentSequenceFrameService: AI source probes were black and no prior AI frame was usable, generating placeholder frame");
                    outputData = CreatePlaceholderFrame(targetWidth, targetHeight);
                }

                // Cursor lookup uses the timeline-normalized timestamp, not the source-shifted
                // one.
                var cursor = GetCursorPositionAt(normalizedEvents, timestampMs);
                frames.Add(new SequenceFrameRender
                {
                    TimestampMs = timestampMs,
                    JpegData = outputData,
                    EventOrder = frame.EventOrder,
                    EventType = frame.EventType,
                    SequenceType = frame.Type,
                    CursorX = cursor?.X,
                    CursorY = cursor?.Y
                });
            }

            Logger.Info("SegmentSequenceFrameService: Rendered {Count} sequence frames", frames.Count);
            return (segments, frames);
        }
        finally
        {
            foreach (var src in sources)
                src.Dispose();
        }
    }

    /// <summary>
    /// Applies the same priority as the two passes above, for a single frame in one call: probed
    /// frame first, then the last good frame, then a placeholder. It updates the matching recovery
    /// counters.
    /// </summary>
    private static async Task<byte[]> ResolveFrameDataAsync(
        string recordingId,
        VideoProbeSource primarySource,
        int primaryTimestampMs,
        int targetWidth,
        int targetHeight,
        byte[]? lastGoodFrame,
        CancellationToken ct)
    {
        var probed = await VideoContentHealthValidator.TryFindNonBlackFrameAsync(
            primarySource,
            primaryTimestampMs,
            targetWidth,
            targetHeight,
            VideoContentHealthValidator.DefaultNearbyProbeOffsetsMs,
            SequenceFrameBlackLumaThreshold,
            ct);
        if (probed != null)
        {
            if (probed.TimestampMs != primaryTimestampMs)
                RecordingRecoveryMetrics.IncrementAiProbeRecoveries(recordingId);

            return probed.JpegData;
        }

        if (lastGoodFrame is { Length: > 0 })
        {
            RecordingRecoveryMetrics.IncrementAiLastGoodReuses(recordingId);
            Logger.Warning("SegmentSequenceFrameService: reusing last good AI frame because current AI frame probes were black");
            return lastGoodFrame;
        }

        RecordingRecoveryMetrics.IncrementAiPlaceholderFrames(recordingId);
        Logger.Warning("SegmentSequenceFrameService: AI source probes were black and no prior AI frame was usable, generating placeholder frame");
        return CreatePlaceholderFrame(targetWidth, targetHeight);
    }

    /// <summary>
    /// Returns the cursor position at a timestamp. It needs events sorted by ascending Timestamp
    /// for the binary search. Returns null when there are no events, or when the first event comes
    /// after the timestamp.
    /// </summary>
    private static (int X, int Y)? GetCursorPositionAt(List<TrackedEventData> events, int timestampMs)
    {
        if (events.Count == 0) return null;

        // Binary search for the first event >= requested timestamp.
        int index = -1;
        int left = 0, right = events.Count - 1;

        while (left <= right)
        {
            int mid = left + (right - left) / 2;
            if (events[mid].Timestamp < timestampMs)
            {
                left = mid + 1;
            }
            else
            {
                index = mid;
                right = mid - 1;
            }
        }

        // If no event found after or at this timestamp, return the last known event
        if (index == -1) return (events[^1].X, events[^1].Y);

        // If index 0 was found, it's the first event at or after timestampMs
        if (index == 0)
        {
            // If the first event is exactly at timestampMs, return it.
            // Otherwise, if it's after, we can't interpolate backwards, so return null.
            return events[0].Timestamp == timestampMs ? (events[0].X, events[0].Y) : null;
        }

        // index is the first event at or after the timestamp, so prevEvent is the last one before
        // it.
        var prevEvent = events[index - 1];
        var nextEvent = events[index];

        // Two events with the same timestamp would divide by zero below, so the earlier position
        // is held.
        if (prevEvent.Timestamp == timestampMs || nextEvent.Timestamp <= prevEvent.Timestamp)
            return (prevEvent.X, prevEvent.Y);

        // Gaps that are too short, too long or next to a pause marker hold the earlier position
        // instead of blending.
        if (!ShouldInterpolateCursor(prevEvent, nextEvent))
            return (prevEvent.X, prevEvent.Y);

        // Interpolate
        var t = (double)(timestampMs - prevEvent.Timestamp) / (nextEvent.Timestamp - prevEvent.Timestamp);
        t = Math.Clamp(t, 0, 1);

        var x = (int)Math.Round(prevEvent.X + (nextEvent.X - prevEvent.X) * t);
        var y = (int)Math.Round(prevEvent.Y + (nextEvent.Y - prevEvent.Y) * t);

        return (x, y);
    }

    private static bool ShouldInterpolateCursor(TrackedEventData previous, TrackedEventData next)
    {
        // A gap of 0 or 1 ms, or more than 125 ms, disables interpolation.
        var gapMs = next.Timestamp - previous.Timestamp;
        if (gapMs <= 1 || gapMs > CursorInterpolationMaxGapMs)
            return false;

        if (IsPauseMarker(previous) || IsPauseMarker(next))
            return false;

        return true;
    }

    private static bool IsPauseMarker(TrackedEventData evt)
    {
        return evt.EventType is "pause_start" or "pause_end" or "pause_play";
    }

    private static void ValidateManifest(SequenceManifest manifest, int durationMs)
    {
        // Starting at -1 lets the first frame at 0 ms pass the ordering check. Equal timestamps
        // are allowed; only a decrease throws.
        var previousTimestamp = -1;
        foreach (var frame in manifest.Frames)
        {
            if (frame.TimestampMs < 0 || frame.TimestampMs >= durationMs)
                throw new Exception($"Sequence frame timestamp out of bounds at {frame.TimestampMs}ms.");
            if (frame.TimestampMs < previousTimestamp)
                throw new Exception("Sequence frame timestamps are not ordered.");

            previousTimestamp = frame.TimestampMs;
        }
    }

    /// <summary>
    /// Clamps into [0, duration - 1]. For example, duration 5000 gives [0, 4999]. A duration of 0
    /// or less gives 0, so every timestamp becomes 0.
    /// </summary>
    private static int NormalizeTimestamp(int timestampMs, int durationMs)
    {
        var maxTimestamp = Math.Max(1, durationMs);
        return Math.Clamp(timestampMs, 0, Math.Max(0, maxTimestamp - 1));
    }

    private static byte[] CreatePlaceholderFrame(int width, int height)
    {
        // Forces at least a 2x2 image so that a zero or negative target size still produces a
        // valid JPEG.
        using var bitmap = new System.Drawing.Bitmap(Math.Max(2, width), Math.Max(2, height));
        using var graphics = WinGraphicsGraphics.FromImage(bitmap);
        graphics.Clear(WinGraphicsColor.FromArgb(24, 24, 24));

        using var accentBrush = new WinGraphicsSolidBrush(WinGraphicsColor.FromArgb(34, 197, 94));
        using var textBrush = new WinGraphicsSolidBrush(WinGraphicsColor.White);
        using var font = new WinGraphicsFont("Consolas", 24, System.Drawing.FontStyle.Bold, WinGraphicsUnit.Pixel);
        // Draws the top accent bar at 1/24 of the height but never under 12 px. For example, a
        // height of 720 gives 30 px and a height of 200 gives 12 px.
        graphics.FillRectangle(accentBrush, 0, 0, bitmap.Width, Math.Max(12, bitmap.Height / 24));
        graphics.DrawString("Frame recovery active", font, textBrush, new WinGraphicsPointF(32, bitmap.Height / 2f - 16));

        using var ms = new MemoryStream();
        // First throws if no JPEG encoder is registered. The placeholder uses quality 75, not
        // SequenceFrameJpegQuality.
        var jpgEncoder = WinGraphicsImaging.ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == WinGraphicsImaging.ImageFormat.Jpeg.Guid);
        using var encoderParameters = new WinGraphicsImaging.EncoderParameters(1);
        encoderParameters.Param[0] = new WinGraphicsImaging.EncoderParameter(WinGraphicsImaging.Encoder.Quality, 75L);
        bitmap.Save(ms, jpgEncoder, encoderParameters);
        return ms.ToArray();
    }

    /// <summary>
    /// Re-encodes an image stream as JPEG at SequenceFrameJpegQuality. It decodes to premultiplied
    /// BGRA8, encodes without an embedded thumbnail, then copies the output stream into a byte
    /// array.
    /// </summary>
    private static async Task<byte[]> ConvertThumbnailToJpegAsync(global::Windows.Storage.Streams.IRandomAccessStream thumbnailStream, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Rewinds first, because the decoder reads from the current stream position.
        thumbnailStream.Seek(0);
        var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(thumbnailStream);
        using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
            global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

        using var output = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            global::Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId,
            output);
        encoder.SetSoftwareBitmap(softwareBitmap);
        encoder.IsThumbnailGenerated = false;
        await encoder.BitmapProperties.SetPropertiesAsync(new global::Windows.Graphics.Imaging.BitmapPropertySet
        {
            { "ImageQuality", new global::Windows.Graphics.Imaging.BitmapTypedValue(SequenceFrameJpegQuality, global::Windows.Foundation.PropertyType.Single) }
        });
        await encoder.FlushAsync();

        // The output is rewound and read from offset 0 for its full size after the flush, so the
        // array holds the complete JPEG.
        output.Seek(0);
        using var reader = new WinStreamsDataReader(output.GetInputStreamAt(0));
        await reader.LoadAsync((uint)output.Size);
        var data = new byte[output.Size];
        reader.ReadBytes(data);
        return data;
    }
}
