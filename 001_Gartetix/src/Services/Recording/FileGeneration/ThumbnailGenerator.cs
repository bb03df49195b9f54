/*
 * Captures a screen rectangle into a bitmap, encodes it as JPEG and writes it to a temp file that
 * TempFileManager names from the recording id, returning that file's path. Both overloads run the
 * same steps on a thread-pool thread. They differ only in using a fixed quality of 85 or a
 * caller-supplied one. Failures are logged with the recording id and rethrown.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Gartetix.Services.Storage;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.FileGeneration;

/// <summary>
/// Generates thumbnail JPEG from current screen state
/// </summary>
public static class ThumbnailGenerator
{
    /// <summary>
    /// Generates thumbnail JPEG from recording area screenshot
    /// </summary>
    /// <param name="area">Recording area</param>
    /// <param name="recordingId">Recording ID for temp file naming</param>
    /// <returns>Path to generated JPEG file</returns>
    public static async Task<string> GenerateAsync(Rectangle area, string recordingId)
    {
        // Task.Run keeps the blocking screen copy and disk write off the caller's thread, and
        // awaiting it passes any exception back to the caller.
        return await Task.Run(() =>
        {
            try
            {
                // Create temp file
                var tempPath = TempFileManager.Instance.CreateTempFile("thumbnail", "jpg", recordingId);

                // Capture screenshot
                using (var bitmap = new Bitmap(area.Width, area.Height))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        // Pixels are copied from the area's screen origin into the bitmap at
                        // (0,0), with the bitmap's own size, so the whole bitmap is filled; for
                        // area (100,50,640,480) the screen pixels x 100–739 and y 50–529 are
                        // copied.
                        graphics.CopyFromScreen(area.X, area.Y, 0, 0, area.Size);
                    }

                    // Save as JPEG with 85% quality
                    var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var encoderParams = new EncoderParameters(1);
                    // The quality value is given as a long (85L) for the encoder's quality
                    // parameter.
                    encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 85L);

                    // The save must happen inside the using block, before the bitmap is disposed.
                    bitmap.Save(tempPath, encoder, encoderParams);
                }

                Logger.Debug($"[THUMBNAIL_GEN] Thumbnail saved: {tempPath} ({area.Width}x{area.Height})");
                return tempPath;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[THUMBNAIL_GEN] Failed to generate thumbnail for recording {recordingId}");
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        });
    }

    /// <summary>
    /// Generates thumbnail with custom quality
    /// </summary>
    /// <param name="area">Recording area</param>
    /// <param name="recordingId">Recording ID</param>
    /// <param name="quality">JPEG quality (0-100)</param>
    /// <returns>Path to generated JPEG file</returns>
    public static async Task<string> GenerateAsync(Rectangle area, string recordingId, long quality)
    {
        return await Task.Run(() =>
        {
            try
            {
                var tempPath = TempFileManager.Instance.CreateTempFile("thumbnail", "jpg", recordingId);

                using (var bitmap = new Bitmap(area.Width, area.Height))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.CopyFromScreen(area.X, area.Y, 0, 0, area.Size);
                    }

                    var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var encoderParams = new EncoderParameters(1);
                    // The caller's quality value is passed to the encoder as given, with no
                    // clamping here.
                    encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, quality);

                    bitmap.Save(tempPath, encoder, encoderParams);
                }

                Logger.Debug($"[THUMBNAIL_GEN] Thumbnail saved: {tempPath} ({area.Width}x{area.Height}, quality={quality})");
                return tempPath;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[THUMBNAIL_GEN] Failed to generate thumbnail for recording {recordingId}");
                throw;
            }
        });
    }
}
