using System;
using System.IO;
using System.Threading.Tasks;
using Gartetix.Utilities;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.UI;

namespace Gartetix.Services.Recording.Camera;

/// <summary>
/// Shifts a recorded camera video so it lines up with the microphone timeline,
/// using WinRT MediaComposition.
/// </summary>
internal static class CameraVideoTimelineAligner {
    private const int MinimumAlignOffsetMs = 50;
    private static readonly TimeSpan RenderTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Prepends (G_cam − G_mic) ms of black video via WinRT MediaComposition.
    /// </summary>
    public static async Task AlignLeadingOffsetAsync(string videoPath, long leadingOffsetMs) {
        // Offsets under 50 ms, a missing file or a negative offset leave the file untouched; the
        // render and re-encode cost more than such a small shift gains.
        if (leadingOffsetMs < MinimumAlignOffsetMs || !File.Exists(videoPath)) {
            return;
        }

        var fileInfo = new FileInfo(videoPath);
        if (fileInfo.Length == 0) {
            return;
        }

        // The result is rendered beside the source and only replaces it after a non-empty render
        // succeeds, so a failure keeps the raw capture usable.
        var tempPath = videoPath + ".timeline-aligned.mp4";
        try {
            if (File.Exists(tempPath)) {
                File.Delete(tempPath);
            }
            await using (var probe = File.Create(tempPath)) {
                // Creates the empty output file for the Storage API below.
            }

            var videoFile = await StorageFile.GetFileFromPathAsync(videoPath);
            var clip = await MediaClip.CreateFromFileAsync(videoFile);

            var composition = new MediaComposition();
            var blackVideoColor = Color.FromArgb(255, 0, 0, 0);
            // The black clip comes first, so the camera's first frame lands leadingOffsetMs later;
            // e.g. 120 ms of black moves a frame from 0 s to 0.12 s.
            composition.Clips.Add(MediaClip.CreateFromColor(blackVideoColor, TimeSpan.FromMilliseconds(leadingOffsetMs)));
            composition.Clips.Add(clip);

            var outputFile = await StorageFile.GetFileFromPathAsync(tempPath);
            // The output is always re-encoded as 720p MP4, whatever the source resolution.
            var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p);
            var renderTask = composition.RenderToFileAsync(outputFile, MediaTrimmingPreference.Precise, profile).AsTask();
            // WaitAsync only stops waiting after the timeout and throws TimeoutException into the
            // catch below; it does not cancel the render.
            var result = await renderTask.WaitAsync(RenderTimeout).ConfigureAwait(false);
            if (result != TranscodeFailureReason.None) {
                throw new InvalidOperationException($"Camera timeline align render failed: {result}.");
            }

            var rendered = new FileInfo(tempPath);
            if (rendered.Length == 0) {
                throw new InvalidOperationException("Camera timeline align produced an empty file.");
            }

            // Move with overwrite replaces the source in one step; if it throws, the raw capture
            // stays in place and the catch only removes the temp file.
            File.Move(tempPath, videoPath, overwrite: true);
            Gartetix.Utilities.Logger.Info("[CAMERA] Shifted camera timeline forward by {OffsetMs}ms for mic lip-sync alignment", leadingOffsetMs);
        } catch (Exception ex) {
            // Every failure is logged and swallowed, so callers cannot tell an aligned file from
            // the raw one.
            Gartetix.Utilities.Logger.Warning(ex, "[CAMERA] Failed to align camera timeline (offset={OffsetMs}ms); using raw capture file", leadingOffsetMs);
            if (File.Exists(tempPath)) {
                try {
                    File.Delete(tempPath);
                } catch {
                    // Ignore cleanup errors.
                }
            }
        }
    }
}
