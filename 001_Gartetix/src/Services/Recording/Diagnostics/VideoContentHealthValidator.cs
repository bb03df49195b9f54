/*
 * Decides whether a video shows real picture content by rendering frames through the Windows media
 * composition APIs and averaging their luma. A caller first opens a VideoProbeSource with
 * TryOpenAsync, which bundles the clip, composition, duration and size, and then reuses that
 * source across probes. Every probe clamps its timestamp to the clip, renders a thumbnail or JPEG,
 * decodes it to BGRA pixels and compares the average luma against a threshold. Open and render
 * failures are logged and returned as null, and callers treat null as a black or unusable frame.
 */
using System.IO;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Diagnostics;

/// <summary>
/// Verifies that rendered video frames contain real picture content instead of an
/// all-black frame. A video container can be structurally valid (decodable, correct
/// duration) while every frame is black. Black frames are only detectable by
/// decoding pixel data.
/// </summary>
public static class VideoContentHealthValidator
{
    /// <summary>
    /// Offset 0 comes first, then the offsets alternate outward, so the requested moment is tried
    /// before frames further away, with at most seven renders per search.
    /// </summary>
    public static readonly int[] DefaultNearbyProbeOffsetsMs = [0, -125, 125, -250, 250, -500, 500];
    /// <summary>
    /// The scale is 0-255, and a frame counts as non-black only when its average luma is strictly
    /// greater than this value, so an average of exactly 8.0 is black.
    /// </summary>
    public const double DefaultBlackFrameLumaThreshold = 8.0;
    /// <summary>
    /// A 64x64 render gives 4096 pixels, which is enough for an average and keeps decoding cheap.
    /// </summary>
    private const int ThumbnailSize = 64;

    /// <summary>
    /// Opens a probe over a rendered video file. Returns null when the video cannot be
    /// decoded or rendered by the Windows media pipeline - a video we cannot decode is
    /// treated by callers as suspect.
    /// </summary>
    public static async Task<VideoProbeSource?> TryOpenAsync(string videoPath, CancellationToken ct = default)
    {
        // A blank path or a missing file returns null here without logging.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return null;
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            var file = await StorageFile.GetFileFromPathAsync(videoPath);
            var properties = await file.Properties.GetVideoPropertiesAsync();
            var clip = await MediaClip.CreateFromFileAsync(file);
            var composition = new MediaComposition();
            composition.Clips.Add(clip);

            var durationMs = (int)Math.Round(clip.OriginalDuration.TotalMilliseconds);
            // Dimensions are floored at 2, so a reported width of 0 becomes 2.
            var width = Math.Max(2, (int)properties.Width);
            var height = Math.Max(2, (int)properties.Height);
            if (width <= 0 || height <= 0)
            {
                width = 1920;
                height = 1080;
            }

            // The caller owns the returned source and must dispose it, as the path-based luma
            // overload does.
            return new VideoProbeSource(videoPath, clip, composition, durationMs, width, height);
        }
        catch (Exception ex)
        {
            // Only the file name is logged, not the full path.
            Logger.Warning("VideoContentHealthValidator: failed to open {Path}: {Message}",
                Path.GetFileName(videoPath), ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Counts how many of the supplied timestamps decode to a non-black frame.
    /// </summary>
    public static async Task<int> CountNonBlackFramesAsync(
        VideoProbeSource source,
        IEnumerable<int> timestampsMs,
        double blackFrameLumaThreshold = DefaultBlackFrameLumaThreshold,
        CancellationToken ct = default)
    {
        var nonBlackCount = 0;
        // Distinct means repeated timestamps are probed once, so {0, 0, 500} costs two renders.
        // Clamping happens later, though, so two different out-of-range values can still hit the
        // same frame and be counted twice.
        foreach (var timestampMs in timestampsMs.Distinct())
        {
            ct.ThrowIfCancellationRequested();
            var luma = await TryGetAverageLumaAtAsync(source, timestampMs, ct);
            // A failed probe (null) is counted as black.
            if (luma.HasValue && luma.Value > blackFrameLumaThreshold)
            {
                nonBlackCount++;
            }
        }

        return nonBlackCount;
    }

    public static async Task<double?> TryGetAverageLumaAtAsync(string videoPath, int timestampMs, CancellationToken ct = default)
    {
        // This overload opens and disposes a whole source for one timestamp, so for many
        // timestamps, open once and pass the source instead.
        var source = await TryOpenAsync(videoPath, ct);
        try
        {
            return source is null ? null : await TryGetAverageLumaAtAsync(source, timestampMs, ct);
        }
        finally
        {
            source?.Dispose();
        }
    }

    public static async Task<double?> TryGetAverageLumaAtAsync(VideoProbeSource source, int timestampMs, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // NearestFrame renders the decoded frame closest to the clamped time rather than an
            // approximate keyframe.
            using var imageStream = await source.Composition.GetThumbnailAsync(
                TimeSpan.FromMilliseconds(NormalizeTimestamp(source, timestampMs)),
                ThumbnailSize,
                ThumbnailSize,
                VideoFramePrecision.NearestFrame);
            return await ComputeAverageLumaAsync(imageStream);
        }
        catch (Exception ex)
        {
            Logger.Warning("VideoContentHealthValidator: thumbnail probe failed for {Path}: {Message}",
                Path.GetFileName(source.Path), ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Renders a JPEG frame at the given timestamp, or null when the frame cannot be
    /// rendered (decode failure, cancellation).
    /// </summary>
    public static async Task<byte[]?> TryRenderFrameJpegAsync(
        VideoProbeSource source,
        int timestampMs,
        int targetWidth,
        int targetHeight,
        CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // Requested sizes below 2 are raised to 2 before rendering.
            using var imageStream = await source.Composition.GetThumbnailAsync(
                TimeSpan.FromMilliseconds(NormalizeTimestamp(source, timestampMs)),
                Math.Max(2, targetWidth),
                Math.Max(2, targetHeight),
                VideoFramePrecision.NearestFrame);
            return await ConvertThumbnailToJpegAsync(imageStream, ct);
        }
        catch (Exception ex)
        {
            Logger.Warning("VideoContentHealthValidator: frame render failed for {Path}: {Message}",
                Path.GetFileName(source.Path), ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Renders a frame near the target timestamp and returns the first frame that is
    /// not black, or null when no nearby frame decodes to non-black content.
    /// </summary>
    public static async Task<VideoFrameProbe?> TryFindNonBlackFrameAsync(
        VideoProbeSource source,
        int timestampMs,
        int targetWidth,
        int targetHeight,
        IReadOnlyList<int>? nearbyOffsetsMs = null,
        double blackFrameLumaThreshold = DefaultBlackFrameLumaThreshold,
        CancellationToken ct = default)
    {
        var offsets = nearbyOffsetsMs ?? DefaultNearbyProbeOffsetsMs;
        foreach (var offset in offsets)
        {
            ct.ThrowIfCancellationRequested();
            // The timestamp is clamped after the offset is added. For a request at 100 ms, offset
            // -125 gives -25, which clamps to 0, so the edges of the clip can render the same
            // frame more than once.
            var candidateTimestamp = NormalizeTimestamp(source, timestampMs + offset);
            var jpegData = await TryRenderFrameJpegAsync(source, candidateTimestamp, targetWidth, targetHeight, ct);
            if (jpegData is null || jpegData.Length == 0)
            {
                continue;
            }

            // Luma is measured on the encoded JPEG at the target size, not on the 64x64 thumbnail
            // path, so compression can shift the value slightly.
            var averageLuma = await ComputeAverageLumaAsync(jpegData);
            if (averageLuma.HasValue && averageLuma.Value > blackFrameLumaThreshold)
            {
                return new VideoFrameProbe
                {
                    TimestampMs = candidateTimestamp,
                    AverageLuma = averageLuma.Value,
                    JpegData = jpegData
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Timestamps are spread evenly from 0 to duration-1 inclusive. For 1000 ms and a count of 3,
    /// the last timestamp is 999, the ratios are 0, 0.5 and 1, and the result is 0, 500 (499.5
    /// rounds to even) and 999. A count of 1 yields the middle, 500, and a duration of 0 or less
    /// yields only 0.
    /// </summary>
    public static IEnumerable<int> BuildDistributedProbeTimestamps(int durationMs, int desiredCount)
    {
        var safeDuration = Math.Max(1, durationMs);
        var count = Math.Max(1, desiredCount);
        var lastTimestamp = Math.Max(0, safeDuration - 1);
        if (count == 1)
        {
            yield return Math.Min(lastTimestamp, safeDuration / 2);
            yield break;
        }

        for (var i = 0; i < count; i++)
        {
            var ratio = i / (double)(count - 1);
            yield return Math.Clamp((int)Math.Round(lastTimestamp * ratio), 0, lastTimestamp);
        }
    }

    public static int NormalizeTimestamp(VideoProbeSource source, int timestampMs)
    {
        // The result always lies in [0, duration-1]. A duration of 0 or less pins every timestamp
        // to 0.
        return Math.Clamp(timestampMs, 0, Math.Max(0, source.DurationMs - 1));
    }

    /// <summary>
    /// Average perceptual luma (0-255) of a rendered JPEG frame.
    /// </summary>
    public static async Task<double?> ComputeAverageLumaAsync(byte[] jpegData)
    {
        // BitmapDecoder reads from a random-access stream, so the JPEG bytes are first copied into
        // an in-memory stream.
        using var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new global::Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(jpegData);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the writer's disposal from closing the stream that is decoded next.
            writer.DetachStream();
        }

        stream.Seek(0);
        return await ComputeAverageLumaAsync(stream);
    }

    private static async Task<double?> ComputeAverageLumaAsync(global::Windows.Storage.Streams.IRandomAccessStream stream)
    {
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Bgra8 puts each pixel's bytes in the order blue, green, red, alpha. The empty transform
        // keeps the native size, and colour management is turned off so raw values are averaged.
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var pixels = pixelData.DetachPixelData();
        // Fewer than 4 bytes means there is no complete pixel to average.
        if (pixels.Length < 4)
        {
            return null;
        }

        long sum = 0;
        var count = pixels.Length / 4;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var b = pixels[i];
            var g = pixels[i + 1];
            var r = pixels[i + 2];
            // These are integer thousandths of the 0.299/0.587/0.114 weights, and each pixel's
            // result is truncated. White (255,255,255) gives 255000/1000 = 255, and pure red 10
            // gives 2990/1000 = 2. Alpha is ignored.
            sum += (r * 299 + g * 587 + b * 114) / 1000;
        }

        // The per-pixel values are summed into a long and divided by the pixel count, giving a
        // fractional mean from 0 to 255.
        return (double)sum / count;
    }

    private static async Task<byte[]> ConvertThumbnailToJpegAsync(global::Windows.Storage.Streams.IRandomAccessStream thumbnailStream, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        thumbnailStream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(thumbnailStream);
        // The encoder takes a SoftwareBitmap, so the thumbnail is decoded into Bgra8 premultiplied
        // pixels first.
        var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        using var outputStream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outputStream);
        encoder.SetSoftwareBitmap(bitmap);
        // No embedded preview thumbnail is written, which keeps the JPEG to the frame data alone.
        encoder.IsThumbnailGenerated = false;
        await encoder.FlushAsync();

        outputStream.Seek(0);
        using var reader = new global::Windows.Storage.Streams.DataReader(outputStream.GetInputStreamAt(0));
        // The whole encoded output is loaded and copied into a byte array of exactly its size.
        await reader.LoadAsync((uint)outputStream.Size);
        var bytes = new byte[outputStream.Size];
        reader.ReadBytes(bytes);

        return bytes;
    }
}
