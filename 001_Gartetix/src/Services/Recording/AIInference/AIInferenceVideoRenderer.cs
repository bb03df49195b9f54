/*
 * Turns a list of captured JPEG frames into an MP4 that plays one frame per second. Each frame is
 * scaled to a common size taken from the first frame. Click-zoom frames are cropped around the
 * cursor, a cursor ring is drawn when coordinates exist, and a caption bar is added. Every frame
 * is then re-encoded as a JPEG temp file and added as a one-second image clip to a
 * MediaComposition. Rendering tries three encoding profiles at falling bitrates and keeps the
 * first output that passes a non-black-frame probe. The temp JPEGs are deleted in a finally block,
 * while the MP4 path is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.Recording.Diagnostics;
using Gartetix.Services.Storage;
using Gartetix.Utilities;
using global::Windows.Media.Editing;
using global::Windows.Media.MediaProperties;
using global::Windows.Media.Transcoding;
using global::Windows.Storage;

namespace Gartetix.Services.Recording.AIInference;

public class AIInferenceVideoRenderer
{
    /// <summary>
    /// JPEG quality, on the encoder's 0–100 scale, used for every decorated frame.
    /// </summary>
    private const long DecoratedFrameJpegQuality = 58L;
    /// <summary>
    /// Bits per second for a 1920x1080 frame, before ResolveTargetBitrate scales it by the square
    /// root of the area ratio.
    /// </summary>
    private const uint BaseAiVideoBitrate1080p = 400_000u;
    /// <summary>
    /// Lower clamp for every bitrate, including the reduced fallback profiles.
    /// </summary>
    private const uint MinimumAiVideoBitrate = 300_000u;
    /// <summary>
    /// Floor that applies only to frames whose area exceeds 1600x900.
    /// </summary>
    private const uint LargeFrameBitrateFloor = 800_000u;
    /// <summary>
    /// Upper clamp applied after the boost and floor.
    /// </summary>
    private const uint MaximumAiVideoBitrate = 900_000u;
    /// <summary>
    /// Together with the height, sets the area above which the spatial boost and large-frame floor
    /// apply.
    /// </summary>
    private const int SelectiveBitrateBoostWidth = 1600;
    private const int SelectiveBitrateBoostHeight = 900;
    /// <summary>
    /// Matches the one-second duration given to each image clip, so each decorated frame becomes
    /// one encoded frame.
    /// </summary>
    private const uint AiVideoFrameRate = 1u;

    /// <summary>
    /// Returns null for an empty list without touching disk. Otherwise it returns the path of the
    /// rendered MP4, which this method does not delete. Throws OperationCanceledException on
    /// cancellation, and throws an Exception wrapping the last failure if every profile fails.
    /// </summary>
    public async Task<string> RenderSequenceVideoAsync(
        List<SequenceFrameRender> frames,
        string recordingId,
        CancellationToken ct = default)
    {
        if (frames.Count == 0)
        {
            return null;
        }

        // Only the first frame's size is read; every later frame is stretched to it.
        var targetSize = ResolveTargetSize(frames);
        var decoratedFramePaths = new List<string>(frames.Count);
        Logger.Info(
            "AIInferenceVideoRenderer: rendering {Count} frames at target size {Width}x{Height}",
            frames.Count,
            targetSize.Width,
            targetSize.Height);

        try
        {
            // Each worker writes only its own slot, so the array needs no locking and keeps input
            // order whatever order the workers finish in.
            string[] framePathResults = new string[frames.Count];
            int maxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount);
            await Parallel.ForEachAsync(
                Enumerable.Range(0, frames.Count),
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism,
                    CancellationToken = ct
                },
                async (i, token) =>
                {
                    // The sequence index doubles as the caption timestamp in seconds, because each
                    // frame lasts one second in the video.
                    byte[] decorated = DecorateFrame(frames[i], i, targetSize.Width, targetSize.Height);
                    // The D5 format zero-pads the index, e.g. index 7 gives
                    // ai-sequence-frame-00007.
                    string framePath = TempFileManager.Instance.CreateTempFile(
                        $"ai-sequence-frame-{i:D5}",
                        "jpg",
                        recordingId);

                    await File.WriteAllBytesAsync(framePath, decorated, token);
                    framePathResults[i] = framePath;
                });

            // Copied only after the whole parallel loop has finished, so the order matches the
            // input frames.
            decoratedFramePaths.AddRange(framePathResults);

            var composition = new MediaComposition();
            foreach (string decoratedFramePath in decoratedFramePaths)
            {
                ct.ThrowIfCancellationRequested();
                StorageFile frameFile = await StorageFile.GetFileFromPathAsync(decoratedFramePath);
                // Each image becomes a one-second clip, so 10 frames produce a 10-second video.
                MediaClip imageClip = await MediaClip.CreateFromImageFileAsync(frameFile, TimeSpan.FromSeconds(1));
                composition.Clips.Add(imageClip);
            }

            string outputPath = TempFileManager.Instance.CreateTempFile("ai-sequence-video", "mp4", recordingId);
            // RenderToFileAsync needs a StorageFile, so the plain path from the temp manager is
            // turned into one here.
            StorageFile outputFile = await CreateOutputStorageFileAsync(outputPath, ct);
            await RenderCompositionWithFallbackAsync(
                composition,
                outputFile,
                targetSize.Width,
                targetSize.Height,
                ct);

            return outputPath;
        }
        finally
        {
            // Cleanup errors are swallowed, so a failed delete cannot hide the returned path or
            // the exception already in flight.
            foreach (string tempFrame in decoratedFramePaths)
            {
                try
                {
                    if (File.Exists(tempFrame))
                    {
                        File.Delete(tempFrame);
                    }
                }
                catch
                {
                    // Ignore temp cleanup errors.
                }
            }
        }
    }

    /// <summary>
    /// Decodes only the first frame and rounds each side down to even, e.g. 2561x1441 becomes
    /// 2560x1440. The Max(2, …) keeps a 1-pixel side at 2 instead of letting it round to 0. Any
    /// decode failure falls back to 1920x1080.
    /// </summary>
    private static (int Width, int Height) ResolveTargetSize(List<SequenceFrameRender> frames)
    {
        // NOTE: Do NOT cap here. The segment AI video burns text overlays and zoom crops
        // directly into JPEGs at their capture resolution. Any intermediate downscale would
        // blur the text before it reaches the video pipeline. The video itself is then
        // encoded at full capture resolution so all burned-in detail is preserved.

        try
        {
            using var stream = new MemoryStream(frames[0].JpegData);
            using var image = System.Drawing.Image.FromStream(stream);
            int width = Math.Max(2, image.Width);
            int height = Math.Max(2, image.Height);

            // Keep dimensions even for encoder compatibility.
            if (width % 2 != 0)
            {
                width -= 1;
            }

            if (height % 2 != 0)
            {
                height -= 1;
            }

            return (Math.Max(2, width), Math.Max(2, height));
        }
        catch
        {
            return (1920, 1080);
        }
    }

    /// <summary>
    /// Draws the chosen source rectangle onto a 24-bit canvas of the target size, stretching it
    /// without keeping the aspect ratio. It then adds the cursor ring and the caption, and returns
    /// the result encoded as JPEG bytes.
    /// </summary>
    private static byte[] DecorateFrame(SequenceFrameRender frame, int sequenceIndex, int targetWidth, int targetHeight)
    {
        using var inputStream = new MemoryStream(frame.JpegData);
        using var source = new System.Drawing.Bitmap(inputStream);
        using var output = new System.Drawing.Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = System.Drawing.Graphics.FromImage(output);

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        // Only event_click_zoomed frames that have both coordinates get a crop of half the width
        // and height around the cursor; all other frames use the whole source.
        System.Drawing.Rectangle sourceRect = (frame.SequenceType == "event_click_zoomed" && frame.CursorX.HasValue && frame.CursorY.HasValue)
            ? ComputeZoomRect(source.Width, source.Height, frame.CursorX.Value, frame.CursorY.Value, 0.5)
            : new System.Drawing.Rectangle(0, 0, source.Width, source.Height);

        // For a zoom frame, the half-size crop is scaled up about twice to fill the output.
        g.DrawImage(source, new System.Drawing.Rectangle(0, 0, targetWidth, targetHeight), sourceRect, System.Drawing.GraphicsUnit.Pixel);

        // Draw a green ring at the cursor position mapped into the output frame. For zoom
        // frames the position follows the crop; for full frames it stays at the original
        // captured cursor coordinate.
        if (frame.CursorX.HasValue && frame.CursorY.HasValue)
        {
            (float cursorX, float cursorY) = MapCursorToOutput(
                frame.CursorX.Value,
                frame.CursorY.Value,
                sourceRect,
                targetWidth,
                targetHeight);
            DrawCursorHighlight(g, cursorX, cursorY);
        }

        // For example, EventOrder 3, type "event_click" and index 65 give "Event #3 click |
        // 01:05".
        string caption = $"Event #{frame.EventOrder} {OverlayTypeLabel(frame.SequenceType)} | {FormatTimeMmSs(sequenceIndex)}";
        DrawOverlay(g, targetWidth, targetHeight, caption);

        using var outputStream = new MemoryStream();
        System.Drawing.Imaging.ImageCodecInfo jpegCodec = GetJpegEncoder();
        using var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
        encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(
            System.Drawing.Imaging.Encoder.Quality,
            DecoratedFrameJpegQuality);
        // The single encoder parameter carries the quality constant into the GDI+ JPEG encoder.
        output.Save(outputStream, jpegCodec, encoderParams);
        return outputStream.ToArray();
    }

    /// <summary>
    /// Centres the crop on the cursor, then clamps it so it stays inside the image. For 1920x1080
    /// at 0.5 the crop is 960x540; a cursor at (1900, 100) gives x = min(1420, 960) = 960 and y =
    /// max(0, -170) = 0.
    /// </summary>
    private static System.Drawing.Rectangle ComputeZoomRect(int width, int height, int cursorX, int cursorY, double zoomScale)
    {
        int cropWidth = Math.Max(2, (int)Math.Floor(width * zoomScale));
        int cropHeight = Math.Max(2, (int)Math.Floor(height * zoomScale));
        int x = Math.Max(0, Math.Min(cursorX - (cropWidth / 2), width - cropWidth));
        int y = Math.Max(0, Math.Min(cursorY - (cropHeight / 2), height - cropHeight));
        return new System.Drawing.Rectangle(x, y, cropWidth, cropHeight);
    }

    private static (float X, float Y) MapCursorToOutput(
        int cursorX,
        int cursorY,
        System.Drawing.Rectangle sourceRect,
        int targetWidth,
        int targetHeight)
    {
        // Maps the cursor relative to the crop, e.g. cursor x 1200 in a crop starting at 960 with
        // width 960 gives 0.25, which becomes 480 in a 1920-wide output. The clamp pins off-frame
        // coordinates to the nearest edge.
        float normalizedX = (float)(cursorX - sourceRect.X) / sourceRect.Width;
        float normalizedY = (float)(cursorY - sourceRect.Y) / sourceRect.Height;
        return (
            Math.Clamp(normalizedX, 0f, 1f) * targetWidth,
            Math.Clamp(normalizedY, 0f, 1f) * targetHeight);
    }

    private static void DrawCursorHighlight(System.Drawing.Graphics g, float x, float y)
    {
        using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 0, 255, 128), 5f);
        // A 72-pixel circle, radius 36, centred on the mapped point and drawn with a partly
        // transparent green 5-pixel pen.
        g.DrawEllipse(pen, x - 36f, y - 36f, 72f, 72f);
    }

    private static void DrawOverlay(System.Drawing.Graphics g, int width, int height, string text)
    {
        // The font size is in pixels, so the caption keeps the same pixel height in every output
        // frame.
        using var font = new System.Drawing.Font("Consolas", 16f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        System.Drawing.SizeF size = g.MeasureString(text, font);

        float boxW = size.Width + 16f;
        float boxH = size.Height + 16f;
        // The box is centred horizontally and sits flush against the bottom edge, with 8 pixels of
        // padding around the text.
        float x = (width - boxW) / 2f;
        float y = height - boxH;

        using var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(220, 0, 0, 0));
        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 34, 197, 94));
        g.FillRectangle(bg, x, y, boxW, boxH);
        g.DrawString(text, font, brush, x + 8f, y + 8f);
    }

    private static string OverlayTypeLabel(string sequenceType)
    {
        // Ordinal comparison strips only an exact "event_" prefix, e.g. "event_click_zoomed"
        // becomes "click_zoomed"; any other value is shown unchanged.
        if (sequenceType.StartsWith("event_", StringComparison.Ordinal))
        {
            return sequenceType.Substring("event_".Length);
        }

        return sequenceType;
    }

    /// <summary>
    /// Negative input clamps to 00:00. For example, 130 gives "02:10", and minutes above 99 print
    /// with more digits.
    /// </summary>
    private static string FormatTimeMmSs(int seconds)
    {
        int safeSeconds = Math.Max(0, seconds);
        int minutes = safeSeconds / 60;
        int remainingSeconds = safeSeconds % 60;
        return $"{minutes:00}:{remainingSeconds:00}";
    }

    private static System.Drawing.Imaging.ImageCodecInfo GetJpegEncoder()
    {
        // This looks up the codec by the JPEG format GUID in the encoder list. First throws if no
        // match is found.
        return System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(x => x.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
    }

    /// <summary>
    /// Checks for cancellation once before doing any work. ReplaceExisting means a file already at
    /// the path is overwritten rather than causing a failure.
    /// </summary>
    private static async Task<StorageFile> CreateOutputStorageFileAsync(string outputPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        string? outputDirectory = Path.GetDirectoryName(outputPath);
        if (outputDirectory == null)
        {
            throw new Exception("Could not resolve output directory for AI sequence video.");
        }

        string outputFileName = Path.GetFileName(outputPath);
        StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(outputDirectory);
        return await folder.CreateFileAsync(outputFileName, CreationCollisionOption.ReplaceExisting);
    }

    /// <summary>
    /// Tries each profile in turn over the same output file. A profile is accepted only when the
    /// render reports no failure and the probe finds a non-black frame. A failure reason, an
    /// exception or a black result moves on to the next profile.
    /// </summary>
    private static async Task RenderCompositionWithFallbackAsync(
        MediaComposition composition,
        StorageFile outputFile,
        int targetWidth,
        int targetHeight,
        CancellationToken ct)
    {
        uint targetBitrate = ResolveTargetBitrate(targetWidth, targetHeight);
        Logger.Info(
            "AIInferenceVideoRenderer: target bitrate {BitrateMbps:F2} Mbps for {Width}x{Height}@{Fps}fps",
            targetBitrate / 1_000_000.0,
            targetWidth,
            targetHeight,
            AiVideoFrameRate);

        // For a 400,000 bps target the tiers are 400,000, 300,000 and 300,000, because 0.55 ×
        // 400,000 = 220,000 is clamped up to the minimum. This means the fallback tiers can repeat
        // the same bitrate.
        var profilesToTry = new[]
        {
            CreateProfile(targetWidth, targetHeight, targetBitrate),
            CreateProfile(targetWidth, targetHeight, Math.Max(MinimumAiVideoBitrate, (uint)(targetBitrate * 0.75))),
            CreateProfile(targetWidth, targetHeight, Math.Max(MinimumAiVideoBitrate, (uint)(targetBitrate * 0.55)))
        };

        Exception? lastException = null;
        foreach (MediaEncodingProfile profile in profilesToTry)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Clearing Audio makes the profile encode a video-only file.
                profile.Audio = null;
                TranscodeFailureReason r = await composition.RenderToFileAsync(outputFile, MediaTrimmingPreference.Precise, profile);
                if (r == TranscodeFailureReason.None)
                {
                    // A success code alone is not trusted; output judged black is recorded as the
                    // failure and the loop continues.
                    bool probeValid = await ValidateRenderedVideoAsync(outputFile.Path, ct);
                    if (!probeValid)
                    {
                        lastException = new Exception("Rendered AI inference video appears black after validation.");
                        Logger.Warning("AIInferenceVideoRenderer: rendered output failed black-frame validation");
                        continue;
                    }

                    return;
                }

                lastException = new Exception($"RenderToFileAsync failed with reason: {r}");
                Logger.Warning("AIInferenceVideoRenderer: composition render failed with reason {Reason}", r);
            }
            catch (Exception ex)
            {
                lastException = ex;
                if (ex is COMException comEx)
                {
                    Logger.Warning("AIInferenceVideoRenderer: COMException during render (HRESULT: 0x{HResult:X8}): {Message}", comEx.HResult, comEx.Message);
                }
                else
                {
                    Logger.Warning("AIInferenceVideoRenderer: render exception: {Message}", ex.Message);
                }
            }
        }

        // The last recorded failure becomes the inner exception.
        throw new Exception("Failed to render AI inference video.", lastException);
    }

    /// <summary>
    /// Returns false if the file cannot be opened. Otherwise it samples three timestamps spread
    /// across the duration and passes if any of them is non-black. The probe source is disposed
    /// whatever the outcome.
    /// </summary>
    private static async Task<bool> ValidateRenderedVideoAsync(string outputPath, CancellationToken ct)
    {
        VideoProbeSource? source = await VideoContentHealthValidator.TryOpenAsync(outputPath, ct);
        if (source is null)
        {
            return false;
        }

        try
        {
            var timestamps = VideoContentHealthValidator.BuildDistributedProbeTimestamps(source.DurationMs, desiredCount: 3);
            int validSamples = await VideoContentHealthValidator.CountNonBlackFramesAsync(
                source,
                timestamps,
                blackFrameLumaThreshold: VideoContentHealthValidator.DefaultBlackFrameLumaThreshold,
                ct);

            return validSamples > 0;
        }
        finally
        {
            source.Dispose();
        }
    }

    /// <summary>
    /// For 1280x720, the square-root scaling gives about 266,667, which is below the boost area and
    /// is clamped up to 300,000. For 1920x1080, scaling gives 400,000 and the boost (1.44^0.18 ≈
    /// 1.068) gives about 427,000, which the floor raises to 800,000. For 3840x2160, scaling gives
    /// 800,000 and the boost gives about 1,096,000, which is capped at 900,000.
    /// </summary>
    private static uint ResolveTargetBitrate(int width, int height)
    {
        double area = (double)Math.Max(2, width) * Math.Max(2, height);
        const double reference1080pArea = 1920.0 * 1080.0;
        const double selectiveBoostArea = (double)SelectiveBitrateBoostWidth * SelectiveBitrateBoostHeight;

        double ratio = area / reference1080pArea;
        uint bitrate = (uint)Math.Round(BaseAiVideoBitrate1080p * Math.Sqrt(ratio));

        if (area > selectiveBoostArea)
        {
            double spatialBoost = Math.Pow(area / selectiveBoostArea, 0.18);
            bitrate = (uint)Math.Round(bitrate * spatialBoost);
            bitrate = Math.Max(bitrate, LargeFrameBitrateFloor);
        }

        return Math.Min(
            MaximumAiVideoBitrate,
            Math.Max(MinimumAiVideoBitrate, bitrate));
    }

    /// <summary>
    /// Starts from the Auto MP4 preset and overrides size, bitrate, a 1 fps frame rate and square
    /// pixels. If the preset has no video properties, it is returned unchanged.
    /// </summary>
    private static MediaEncodingProfile CreateProfile(int width, int height, uint bitrate)
    {
        MediaEncodingProfile profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        if (profile.Video != null)
        {
            profile.Video.Width = (uint)Math.Max(2, width);
            profile.Video.Height = (uint)Math.Max(2, height);
            profile.Video.Bitrate = bitrate;
            profile.Video.FrameRate.Numerator = AiVideoFrameRate;
            profile.Video.FrameRate.Denominator = 1;
            profile.Video.PixelAspectRatio.Numerator = 1;
            profile.Video.PixelAspectRatio.Denominator = 1;
        }

        return profile;
    }
}
