using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Gartetix.Services.Recording.Camera;

/// <summary>
/// Turns a camera frame into packed BGRA (stride width × 4) for the camera recording and into a
/// frozen bitmap for the preview. NV12, YUY2 and BGRA8 frames arrive as a SoftwareBitmap, which
/// converts them; MJPG and RGB24 have no SoftwareBitmap, so their raw buffer is decoded here.
/// </summary>
public static class CameraFrameConverter
{
    /// <summary>
    /// The size is cut down to even numbers, because the H.264 writer takes only even sizes and
    /// drops every frame of another size.
    /// </summary>
    public static bool TryGetRecordingBgra(MediaFrameReference frame, out byte[] bgra, out int width, out int height)
    {
        if (!TryGetBgra(frame, out bgra, out width, out height))
            return false;

        int evenWidth = width & ~1;
        int evenHeight = height & ~1;
        if (evenWidth != width || evenHeight != height)
        {
            var cropped = new byte[evenWidth * evenHeight * 4];
            for (int y = 0; y < evenHeight; y++)
                Buffer.BlockCopy(bgra, y * width * 4, cropped, y * evenWidth * 4, evenWidth * 4);
            (bgra, width, height) = (cropped, evenWidth, evenHeight);
        }

        return width > 0 && height > 0;
    }

    public static Task<BitmapSource?> ToBitmapSourceAsync(MediaFrameReference frame)
    {
        if (!TryGetBgra(frame, out var bgra, out var width, out var height))
            return Task.FromResult<BitmapSource?>(null);

        // Bgr32 ignores the fourth byte: some cameras leave alpha at 0, which would draw nothing.
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, bgra, width * 4);
        // Frozen, so the UI thread may draw a bitmap made on the frame reader's thread.
        bitmap.Freeze();
        return Task.FromResult<BitmapSource?>(bitmap);
    }

    private static bool TryGetBgra(MediaFrameReference frame, out byte[] bgra, out int width, out int height)
    {
        if (frame.VideoMediaFrame?.SoftwareBitmap is { } softwareBitmap)
            return FromSoftwareBitmap(softwareBitmap, out bgra, out width, out height);

        bgra = [];
        width = height = 0;
        var buffer = frame.BufferMediaFrame?.Buffer;
        var format = frame.Format;
        if (buffer == null || buffer.Length == 0 || format == null)
            return false;

        if (string.Equals(format.Subtype, MediaEncodingSubtypes.Mjpg, StringComparison.OrdinalIgnoreCase))
            return FromJpeg(buffer.ToArray(), out bgra, out width, out height);

        if (string.Equals(format.Subtype, MediaEncodingSubtypes.Rgb24, StringComparison.OrdinalIgnoreCase))
            return FromRgb24(buffer.ToArray(), (int)format.VideoFormat.Width, (int)format.VideoFormat.Height, out bgra, out width, out height);

        return false;
    }

    private static bool FromSoftwareBitmap(SoftwareBitmap source, out byte[] bgra, out int width, out int height)
    {
        // Convert makes a copy, which is disposed here; a BGRA8 frame is read as it is.
        var converted = source.BitmapPixelFormat == BitmapPixelFormat.Bgra8
            ? source
            : SoftwareBitmap.Convert(source, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
        try
        {
            width = converted.PixelWidth;
            height = converted.PixelHeight;
            bgra = new byte[width * height * 4];
            converted.CopyToBuffer(bgra.AsBuffer());
            return true;
        }
        finally
        {
            if (!ReferenceEquals(converted, source))
                converted.Dispose();
        }
    }

    private static bool FromJpeg(byte[] jpeg, out byte[] bgra, out int width, out int height)
    {
        using var stream = new MemoryStream(jpeg);
        var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var converted = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
        width = converted.PixelWidth;
        height = converted.PixelHeight;
        bgra = new byte[width * height * 4];
        converted.CopyPixels(bgra, width * 4, 0);
        return true;
    }

    /// <summary>RGB24 rows hold B, G, R bytes, each row padded to whole 32-bit words.</summary>
    private static bool FromRgb24(byte[] rgb, int width, int height, out byte[] bgra, out int outWidth, out int outHeight)
    {
        int stride = (width * 3 + 3) & ~3;
        (bgra, outWidth, outHeight) = ([], width, height);
        if (width <= 0 || height <= 0 || rgb.Length < stride * height)
            return false;

        bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int from = y * stride + x * 3;
                int to = (y * width + x) * 4;
                bgra[to] = rgb[from];
                bgra[to + 1] = rgb[from + 1];
                bgra[to + 2] = rgb[from + 2];
                bgra[to + 3] = 255;
            }
        }

        return true;
    }
}
