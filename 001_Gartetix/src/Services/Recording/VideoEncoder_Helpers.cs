/*
 * Helpers for video encoding and screenshots. They fit frame sizes to encoder limits or a maximum
 * width, log OS and GPU details, and copy a BGRA texture into a smaller, vertically flipped buffer
 * by sampling the nearest pixel. The classes share no state and can be called in any order.
 */
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Threading.Tasks;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

// VideoEncoder helpers: dimension alignment and scaling, system
// diagnostics, and CPU pixel conversion for screenshots.

internal static class VideoEncoderDimensions
{
        /// <summary>
        /// Rounds <paramref name="value"/> up to the next even number.
        /// H.264/H.265 require 2-pixel-aligned dimensions (chroma subsampling).
        /// </summary>
        public static int AlignTo2(int value) => (value + 1) & ~1;

        /// <summary>
        /// Scales dimensions down proportionally so they fit within 3840x2160.
        /// </summary>
        public static (int, int) ScaleDownIfNeeded(int width, int height)
        {
            // Sizes already within 3840x2160 are returned unchanged, with no alignment applied.
            if (width <= 3840 && height <= 2160)
                return (width, height);

            double scaleX = 3840d / width;
            double scaleY = 2160d / height;
            // The smaller factor keeps both sides within bounds. For example, 5120x1440 gives
            // scaleX 0.75 and scaleY 1.5, so scale 0.75 yields 3840x1080. Casting truncates, and
            // the result is not aligned to even values.
            double scale = Math.Min(scaleX, scaleY);
            int scaledWidth = (int)(width * scale);
            int scaledHeight = (int)(height * scale);

            Logger.Warning($"[VIDEO_ENCODER] Dimensions {width}x{height} exceed encoder limits, scaling down to {scaledWidth}x{scaledHeight} (scale: {scale:F2}x)");
            return (scaledWidth, scaledHeight);
        }

        /// <summary>
        /// Aligns dimensions to even values and scales them down so the width
        /// does not exceed <paramref name="maxWidth"/>, keeping the aspect ratio.
        /// </summary>
        public static (int, int) ScaleToMaxWidth(int width, int height, int maxWidth)
        {
            // Inputs are clamped to at least 2 and then rounded up to even before comparing, so
            // width 1 becomes 2 and 1281 becomes 1282.
            width = AlignTo2(Math.Max(2, width));
            height = AlignTo2(Math.Max(2, height));
            maxWidth = AlignTo2(Math.Max(2, maxWidth));

            if (width <= maxWidth)
                return (width, height);

            double scale = (double)maxWidth / width;
            int scaledWidth = maxWidth;
            // With 1920x1080 and maxWidth 1280, scale is 0.6667, height rounds to 720 and stays
            // even, giving 1280x720.
            int scaledHeight = AlignTo2((int)Math.Round(height * scale));

            // The logged source size is the aligned one, not the caller's raw values.
            Logger.Info("[VIDEO_ENCODER] AI inference dimensions scaled {SourceWidth}x{SourceHeight} → {ScaledWidth}x{ScaledHeight}",
                new object[] { width, height, scaledWidth, scaledHeight });
            return (scaledWidth, scaledHeight);
        }
}

internal static class VideoEncoderDiagnostics
{
        public static void LogSystemInfo(SharpDX.Direct3D11.Device d3dDevice)
        {
            // The outer catch keeps any logging failure from reaching the caller.
            try
            {
                Logger.Info("[VIDEO_ENCODER] System Information:");
                Logger.Info($"  - OS: {Environment.OSVersion}");
                Logger.Info($"  - .NET: {Environment.Version}");

                // A separate catch lets GPU lookup fail after the OS and .NET lines are already
                // logged.
                try
                {
                    if (d3dDevice != null)
                    {
                        Logger.Info($"  - GPU Feature Level: {d3dDevice.FeatureLevel}");
                        // Both the DXGI device and its adapter are disposed by the using blocks
                        // once the description is read.
                        using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device3>())
                        using (var adapter = dxgiDevice.Adapter)
                        {
                            AdapterDescription description = adapter.Description;
                            // The vendor ID is printed as four hexadecimal digits.
                            Logger.Info($"  - GPU Adapter: {description.Description} (Vendor: {description.VendorId:X4})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[VIDEO_ENCODER] Could not get GPU information");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[VIDEO_ENCODER] Could not log system information");
            }
        }
}

internal static class VideoEncoderCpuConversion
{
        // ==================== CPU Conversion for Screenshots ====================

        public static void DownsampleTexture(nint srcPtr, int srcWidth, int srcHeight, int srcRowPitch,
            nint dstPtr, int dstWidth, int dstHeight)
        {
            unsafe
            {
                byte* src = (byte*)srcPtr;
                byte* dst = (byte*)dstPtr;
                // Nearest-neighbour sampling: with a 3840-wide source and a 1920-wide destination,
                // scaleX is 2, so dstX 10 reads srcX 20.
                double scaleX = (double)srcWidth / dstWidth;
                double scaleY = (double)srcHeight / dstHeight;
                // The destination is tightly packed at 4 bytes per pixel. Each parallel iteration
                // writes its own row, so writes never overlap.
                int dstStride = dstWidth * 4;

                // BGRA → BGRA (no color conversion) for bitmap
                // INVERT Y-axis for bitmap screenshots
                Parallel.For(0, dstHeight, dstY =>
                {
                    // Source row dstY lands in destination row dstHeight-1-dstY, which flips the
                    // image vertically.
                    int invDstY = (dstHeight - 1) - dstY; // Invert Y
                    for (int dstX = 0; dstX < dstWidth; dstX++)
                    {
                        int srcX = (int)(dstX * scaleX);
                        int srcY = (int)(dstY * scaleY);

                        // Clamping keeps floating-point products from indexing past the last
                        // column or row.
                        if (srcX >= srcWidth) srcX = srcWidth - 1;
                        if (srcY >= srcHeight) srcY = srcHeight - 1;

                        // The source is addressed with srcRowPitch rather than width*4, because
                        // its rows may carry padding.
                        byte* srcPixel = src + srcY * srcRowPitch + srcX * 4;
                        byte* dstPixel = dst + invDstY * dstStride + dstX * 4;

                        *(int*)dstPixel = *(int*)srcPixel; // Copy entire pixel (BGRA → BGRA)
                    }
                });
            }
        }
}
