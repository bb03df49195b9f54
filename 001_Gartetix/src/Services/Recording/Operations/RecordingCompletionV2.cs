/*
 * Finalizes a stopped recording in a fixed order: it checks the captured events, picks the video
 * to send for AI inference and works out the duration. It then writes the masked events, the
 * normalized events and the segments manifest to per-recording temp JSON files and makes sure a
 * cover thumbnail exists. Next it finishes the AI, camera and main video uploads one after another
 * and sends the companion files concurrently. Finally it posts the complete request with every S3
 * key and KB size, and deletes the temp files. Progress moves through fixed bands, from 0.02 for
 * preparation up to 1.0 once the server has replied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Core.Models.Events;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording.EventProcessing;
using Gartetix.Services.Recording.Upload;
using Gartetix.Services.Storage;
using Gartetix.Utilities;
using Windows.Media.Editing;
using Windows.Storage;

namespace Gartetix.Services.Recording.Operations
{
    /// <summary>
    /// V2 pipeline completion.
    ///
    /// At stop time, this class finalizes the multipart video uploads, uploads the companion files
    /// (events, normalized events, segments manifest, thumbnail and optional audio tracks) to their
    /// presigned URLs, and finally calls the v2 complete endpoint to promote the recording.
    /// </summary>
    public sealed class RecordingCompletionV2
    {
        /// <summary>
        /// Team and recording ids that are sent to the complete endpoint and used to group the temp
        /// files.
        /// </summary>
        private readonly string _teamId;
        private readonly string _recordingId;
        /// <summary>
        /// API client built by this instance itself; it does both the presigned PUT uploads and the
        /// final complete call.
        /// </summary>
        private readonly RecordingApiService _api;
        /// <summary>
        /// Presigned upload URL and S3 file path for each companion file. Its FilePath values
        /// become the keys submitted at completion.
        /// </summary>
        private readonly V2CompanionUploadUrls _companion;

        /// <summary>
        /// Holds only identifiers and the URL set. All files and uploaders are passed later to
        /// ExecuteAsync, so a single instance can run one completion.
        /// </summary>
        public RecordingCompletionV2(
            string teamId,
            string recordingId,
            AuthService authService,
            V2CompanionUploadUrls companionUrls)
        {
            _teamId = teamId;
            _recordingId = recordingId;
            _companion = companionUrls;
            _api = new RecordingApiService(authService);
        }

        /// <summary>
        /// Runs the whole completion and returns the server's response. mainVideoPath and
        /// mainVideoUploader are dereferenced without null checks, so callers must supply both. The
        /// other audio, camera and AI inputs are optional. Throws when no AI video can be resolved,
        /// when no thumbnail can be produced, when the duration cannot be read, or when any upload
        /// or the complete call fails.
        /// </summary>
        public async Task<RecordingApiService.CompleteRecordingResponse> ExecuteAsync(
            string? mainVideoPath,
            string? audioPath,
            string? microphoneAudioPath,
            string? systemAudioPath,
            string? cameraVideoPath,
            string? aiInferenceSourceVideoPath,
            string? clientThumbnailPath,
            List<TrackedEventData> rawEvents,
            string? viewportDimensionsJson,
            int aiInferenceSourceStartOffsetMs,
            bool aiSourceInvalidatedByTimingReset,
            int? videoDurationMsOverride,
            int? microphoneOffsetMs,
            LiveMultipartUploader? mainVideoUploader,
            LiveMultipartUploader? aiVideoUploader,
            LiveMultipartUploader? cameraVideoUploader,
            IProgress<(double Fraction, string Step)>? progress = null,
            CancellationToken ct = default)
        {
            // Every report is clamped into 0..1, so a computed 1.2 is reported as 1.0 and a
            // negative value as 0.
            void Report(double p, string s) => progress?.Report((Math.Clamp(p, 0, 1), s));
            // Having no events is not an error. Empty JSON files are still written and uploaded
            // later, so the server always receives every companion file.
            if (rawEvents.Count == 0)
            {
                Logger.Warning(
                    "RecordingCompletionV2: no keyboard or mouse events captured (recordingId={RecordingId}); uploading without interaction events",
                    _recordingId);
            }
            else
            {
                // Only logs a warning; the upload goes ahead whatever the quality of the events.
                ValidateRawEventQuality(rawEvents);
            }

            // Prefer the AI inference file written during capture; fall back to the main recording
            // when it is missing, empty or invalidated.
            var resolvedAiPath = ResolveAiUploadPath(
                aiInferenceSourceVideoPath,
                mainVideoPath,
                aiSourceInvalidatedByTimingReset);
            // This check runs before any file is written or uploaded, so a missing AI source
            // aborts without touching S3.
            if (string.IsNullOrEmpty(resolvedAiPath) || !File.Exists(resolvedAiPath))
            {
                throw new InvalidOperationException(
                    "AI inference source video is missing — recording cannot be completed " +
                    "(it is required for the server-side inference pipeline).");
            }

            // Temp files are removed only on the success path after the complete call. When an
            // exception escapes, they are left for other cleanup.
            try
            {
                Report(0.02, "Preparing video data...");

                // ── Phase 1: Compute metadata ────────────────────────────────────────────
                // Priority: explicit value from the caller > built-in media properties > MP4 header scan.
                var durationMs = videoDurationMsOverride ?? await GetVideoDurationAsync(mainVideoPath!, ct);
                // Floors the duration at one second, including caller overrides. For example, 640
                // ms becomes 1000 ms, which is then passed to normalization and to the request.
                durationMs = Math.Max(1_000, durationMs);

                Report(0.04, "Preparing event data...");

                // The events file holds the masked copy of the raw events. Normalization on the
                // next line still receives the unmasked list.
                var eventsFilePath = await SaveEventsJsonAsync(EventNormalizationService.MaskRawEventsForUpload(rawEvents), "events", ct);
                var companionJson = await BuildCompanionJsonFilesAsync(rawEvents, durationMs, ct);

                // Prefer the user-picked frame when valid; else grab a frame from the main video.
                Report(0.06, "Preparing thumbnail...");
                // Falls back to grabbing a frame from the main video. A null result, including one
                // caused by cancellation inside EnsureThumbnailAsync, ends up in the throw below.
                var thumbnailPath = await EnsureThumbnailAsync(clientThumbnailPath, mainVideoPath!, ct);
                if (string.IsNullOrEmpty(thumbnailPath) || !File.Exists(thumbnailPath))
                {
                    throw new InvalidOperationException(
                        "Failed to obtain a cover thumbnail for the recording — completion aborted.");
                }

                Report(0.10, "Finalizing videos on S3...");

                // File sizes serve as weights that merge the main and AI progress into one bar. A
                // missing file weighs 0.
                var mainTotalSize = SafeFileSize(mainVideoPath!);
                var aiTotalSize = SafeFileSize(resolvedAiPath!);
                // The floor of 1 keeps the division below defined when both files are missing or
                // empty.
                var combinedSize = Math.Max(1L, mainTotalSize + aiTotalSize);
                var progressGate = new object();
                var mainFraction = 0d;
                var aiFraction = 0d;
                // Maps the combined video progress into the 0.10–0.65 band. For example, main 300
                // MB at 0.5 and AI 100 MB at 1.0 give (150+100)/400 = 0.625, reported as 0.10 +
                // 0.625 × 0.55 ≈ 0.44.
                void ReportCombinedVideoProgress()
                {
                    if (progress == null) return;
                    // Progress callbacks from the two uploaders may arrive on different threads.
                    // The lock makes each combined report be computed one at a time.
                    lock (progressGate)
                    {
                        var c = (mainFraction * mainTotalSize + aiFraction * Math.Max(1L, aiTotalSize)) / combinedSize;
                        Report(0.10 + c * 0.55, "Uploading recording videos...");
                    }
                }

                // The uploader is disposed in finally, so its handle is released even when
                // finalizing throws.
                async Task<string> UploadMainAsync()
                {
                    try
                    {
                        return await mainVideoUploader!.FinalizeAndCompleteMultipartAsync(
                                new Progress<double>(p => { mainFraction = p; ReportCombinedVideoProgress(); }),
                                ct)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        await mainVideoUploader!.DisposeAsync().ConfigureAwait(false);
                    }
                }

                async Task<string?> UploadAiAsync()
                {
                    // The multipart handle was fed from the capture-time AI file, so it is
                    // finalized only when that same file was resolved. After a fallback to the
                    // main video, the path differs and the single-PUT branch below is used
                    // instead.
                    if (aiVideoUploader != null && resolvedAiPath == aiInferenceSourceVideoPath)
                    {
                        try
                        {
                            return await aiVideoUploader
                                .FinalizeAndCompleteMultipartAsync(
                                    new Progress<double>(p => { aiFraction = p; ReportCombinedVideoProgress(); }),
                                    ct)
                                .ConfigureAwait(false);
                        }
                        finally
                        {
                            await aiVideoUploader.DisposeAsync().ConfigureAwait(false);
                        }
                    }

                    // A multipart handle for an AI file that was replaced by the main video is
                    // released without being finalized.
                    if (aiVideoUploader != null)
                    {
                        await aiVideoUploader.DisposeAsync().ConfigureAwait(false);
                    }

                    // Without a usable multipart handle, a single-PUT URL is required. Having neither one
                    // fails the whole completion.
                    if (string.IsNullOrWhiteSpace(_companion.AiInferenceVideo.UploadUrl))
                    {
                        throw new InvalidOperationException(
                            "AI inference video requires either a multipart handle or a single-PUT presigned URL.");
                    }

                    // Uploads the whole resolved file to the presigned URL and returns the
                    // preconfigured S3 path as the AI key.
                    await _api
                        .UploadFileToS3Async(
                            resolvedAiPath,
                            _companion.AiInferenceVideo.UploadUrl,
                            "video/mp4",
                            new Progress<double>(p => { aiFraction = p; ReportCombinedVideoProgress(); }))
                        .ConfigureAwait(false);
                    return _companion.AiInferenceVideo.FilePath;
                }

                // The camera track is optional. Without an uploader or a non-empty local file, it
                // returns null and the request carries no camera key.
                async Task<string?> UploadCameraAsync()
                {
                    if (cameraVideoUploader == null || string.IsNullOrEmpty(cameraVideoPath)
                        || !File.Exists(cameraVideoPath!) || new FileInfo(cameraVideoPath!).Length == 0)
                    {
                        return null;
                    }
                    try
                    {
                        // Passes no progress reporter, so camera upload time does not move the
                        // progress bar.
                        return await cameraVideoUploader
                            .FinalizeAndCompleteMultipartAsync(null, ct)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        await cameraVideoUploader.DisposeAsync().ConfigureAwait(false);
                    }
                }

                // The three uploads run one after another: AI, then camera, then main. While the
                // AI upload runs, the main fraction stays 0, so the bar first advances by the AI
                // file's share.
                var aiS3Key = await UploadAiAsync().ConfigureAwait(false);
                var cameraS3Key = await UploadCameraAsync().ConfigureAwait(false);
                var mainS3Key = await UploadMainAsync().ConfigureAwait(false);

                Report(0.66, "Uploading companion files...");

                // ── Phase 2: Upload companion files in parallel ──────────────────────────
                await UploadCompanionInParallelAsync(
                    audioPath,
                    microphoneAudioPath,
                    systemAudioPath,
                    eventsFilePath,
                    companionJson.NormalizedEventsPath,
                    companionJson.SegmentsManifestPath,
                    thumbnailPath,
                    new Progress<double>(p => Report(0.66 + p * 0.28, "Uploading companion files...")),
                    ct);

                // ── Phase 3: Complete recording ─────────────────────────────────────────
                var mainFileSize = SafeFileSize(mainVideoPath!);
                // Sizes are read again after uploading and sent to the server in KB.
                var aiFileSize = SafeFileSize(resolvedAiPath!);

                // Only submit audio when the local file exists and is non-empty.
                string? audioS3Key = null;
                int? audioFileSizeKb = null;
                // The main audio key is submitted only for an existing, non-empty file. Its KB
                // size is truncated, so a 900-byte file reports 0 KB, while the microphone and
                // system tracks are floored at 1 KB.
                if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
                {
                    var audioInfo = new FileInfo(audioPath);
                    if (audioInfo.Length > 0)
                    {
                        audioS3Key = _companion.Audio.FilePath;
                        audioFileSizeKb = (int)(audioInfo.Length / 1024);
                    }
                }

                string? microphoneS3Key = null;
                int? microphoneFileSizeKb = null;
                // Uses the same test that decided whether the microphone file was uploaded, so a
                // key is submitted only for a file that was sent.
                if (TryResolveCompanionAudioUpload(microphoneAudioPath, _companion.MicrophoneAudio, out var micKey, out var micKb))
                {
                    microphoneS3Key = micKey;
                    microphoneFileSizeKb = micKb;
                }

                string? systemAudioS3Key = null;
                int? systemAudioFileSizeKb = null;
                if (TryResolveCompanionAudioUpload(systemAudioPath, _companion.SystemAudio, out var sysKey, out var sysKb))
                {
                    systemAudioS3Key = sysKey;
                    systemAudioFileSizeKb = sysKb;
                }

                string? cameraVideoS3Key = null;
                int? cameraVideoFileSizeKb = null;
                // A camera key is submitted only when the multipart finalize returned one and the
                // local file still exists for sizing.
                if (!string.IsNullOrEmpty(cameraS3Key) && !string.IsNullOrEmpty(cameraVideoPath)
                    && File.Exists(cameraVideoPath!))
                {
                    cameraVideoS3Key = cameraS3Key;
                    cameraVideoFileSizeKb = (int)(new FileInfo(cameraVideoPath!).Length / 1024);
                }

                // Container file-size metadata. Duration in milliseconds.
                var eventsFileSizeKb = (int)(new FileInfo(eventsFilePath).Length / 1024);
                // These files were all written earlier in this run, so FileInfo is expected to
                // find them. Sizes below 1024 bytes truncate to 0 KB.
                var normalizedEventsFileSizeKb = (int)(new FileInfo(companionJson.NormalizedEventsPath).Length / 1024);
                var segmentsManifestFileSizeKb = (int)(new FileInfo(companionJson.SegmentsManifestPath).Length / 1024);
                var thumbnailFileSizeKb = (int)(new FileInfo(thumbnailPath).Length / 1024);

                Report(0.96, "Completing on server...");

                // The JSON files and the thumbnail are referenced by their preconfigured companion
                // paths. The videos use the keys returned by their uploads.
                var v2Request = new RecordingApiService.CompleteRecordingV2Request
                {
                    MainVideoS3Key = mainS3Key,
                    MainVideoFileSizeKb = (int)(mainFileSize / 1024),

                    EventsFilePath = _companion.Events.FilePath,
                    EventsFileSizeKb = eventsFileSizeKb,
                    NormalizedEventsFilePath = _companion.NormalizedEvents.FilePath,
                    NormalizedEventsFileSizeKb = normalizedEventsFileSizeKb,
                    SegmentsManifestFilePath = _companion.SegmentsManifest.FilePath,
                    SegmentsManifestFileSizeKb = segmentsManifestFileSizeKb,
                    AudioFilePath = audioS3Key,
                    AudioFileSizeKb = audioFileSizeKb,
                    MicrophoneAudioFilePath = microphoneS3Key,
                    MicrophoneAudioFileSizeKb = microphoneFileSizeKb,
                    SystemAudioFilePath = systemAudioS3Key,
                    SystemAudioFileSizeKb = systemAudioFileSizeKb,
                    CameraVideoFilePath = cameraVideoS3Key,
                    CameraVideoFileSizeKb = cameraVideoFileSizeKb,
                    AiInferenceVideoFilePath = aiS3Key,
                    AiInferenceVideoFileSizeKb = (int)(aiFileSize / 1024),
                    ThumbnailFilePath = _companion.Thumbnail.FilePath,
                    ThumbnailFileSizeKb = Math.Max(1, thumbnailFileSizeKb),
                    Duration = durationMs,
                    ViewportDimensions = viewportDimensionsJson,
                    MicrophoneOffsetMs = microphoneS3Key != null ? microphoneOffsetMs : null,
                };

                // Promotes the recording on the server. Any failure propagates to the caller, and
                // the temp files stay in place.
                var response = await _api.CompleteRecordingV2Async(_teamId, _recordingId, v2Request, ct)
                    .ConfigureAwait(false);

                Report(1.0, "Your recording is ready!");
                // Cleanup errors are logged inside and never turn a completed recording into a
                // failure.
                await CleanupTempFilesAsync();

                return response;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Pairs the two temp JSON paths produced by BuildCompanionJsonFilesAsync.
        /// </summary>
        private readonly record struct CompanionJsonPaths(string NormalizedEventsPath, string SegmentsManifestPath);

        /// <summary>
        /// Always produces both files. With no events, each is written from an empty list and holds
        /// an empty JSON array. Otherwise the events are normalized against the final duration and
        /// then segmented.
        /// </summary>
        private async Task<CompanionJsonPaths> BuildCompanionJsonFilesAsync(
            List<TrackedEventData> rawEvents,
            int durationMs,
            CancellationToken ct)
        {
            if (rawEvents.Count == 0)
            {
                var emptyNormalizedPath = await SaveEventsJsonAsync(
                    new List<TrackedEventData>(),
                    "normalized-events",
                    ct);
                var emptyManifestPath = await SaveSegmentsManifestAsync(
                    new List<EventSegment>(),
                    ct);
                return new CompanionJsonPaths(emptyNormalizedPath, emptyManifestPath);
            }

            var normalizedEvents = EventNormalizationService.Normalize(rawEvents, durationMs);
            // The segment step returns both a segment list and its own event list. That event
            // list, not the normalize output directly, is what gets uploaded as normalized events.
            var segmentResult = SegmentRawEventsService.Process(normalizedEvents);
            // Zero segments is allowed and only logged; the manifest is then uploaded as an empty
            // array.
            if (segmentResult.Segments.Count == 0)
            {
                Logger.Warning(
                    "RecordingCompletionV2: no actionable segments derived from {Count} events (recordingId={RecordingId}); uploading with an empty segments manifest",
                    rawEvents.Count,
                    _recordingId);
            }

            var normalizedEventsPath = await SaveEventsJsonAsync(segmentResult.Events, "normalized-events", ct);
            var manifestPath = await SaveSegmentsManifestAsync(segmentResult.Segments, ct);
            return new CompanionJsonPaths(normalizedEventsPath, manifestPath);
        }

        /// <summary>
        /// Prefers the AI inference file written during capture; falls back to the main video when
        /// that file is absent or empty, or when it was invalidated by a timing reset.
        /// Returns null if neither is usable.
        /// </summary>
        private static string? ResolveAiUploadPath(
            string? aiInferenceSourceVideoPath,
            string? mainVideoPath,
            bool aiSourceInvalidatedByTimingReset)
        {
            // After a timing reset the AI file no longer lines up with the main video.
            if (aiSourceInvalidatedByTimingReset)
            {
                // In this branch, the capture AI file is ignored even if it is valid. The main
                // video needs only to exist; no length check is made.
                return File.Exists(mainVideoPath) ? mainVideoPath : null;
            }

            // The AI file wins only when it exists and has at least one byte.
            if (!string.IsNullOrWhiteSpace(aiInferenceSourceVideoPath)
                && File.Exists(aiInferenceSourceVideoPath)
                && new FileInfo(aiInferenceSourceVideoPath!).Length > 0)
            {
                return aiInferenceSourceVideoPath;
            }

            // AI file missing or empty — fall back to the main recording.
            if (File.Exists(mainVideoPath) && new FileInfo(mainVideoPath!).Length > 0)
            {
                Logger.Warning(
                    "AI inference video missing/empty; falling back to main video for server-side inference.");
                return mainVideoPath;
            }

            // Null here makes ExecuteAsync throw before any upload.
            return null;
        }

        /// <summary>
        /// Cover thumbnail for v2 <c>/complete</c>. Prefers the pre-generated file; falls back to
        /// a frame from the main video.
        /// </summary>
        private async Task<string?> EnsureThumbnailAsync(
            string? preGeneratedPath,
            string mainVideoPath,
            CancellationToken ct)
        {
            // A caller-supplied image is used as is, provided it exists and is non-empty. Its
            // format is not checked here, even though it is later uploaded as image/jpeg.
            if (!string.IsNullOrWhiteSpace(preGeneratedPath)
                && File.Exists(preGeneratedPath)
                && new FileInfo(preGeneratedPath).Length > 0)
            {
                return preGeneratedPath;
            }

            // Every failure, cancellation included, is caught below and becomes null. The caller
            // then aborts the completion.
            try
            {
                ct.ThrowIfCancellationRequested();
                var mainVideoFile = await StorageFile.GetFileFromPathAsync(mainVideoPath);
                var mediaClip = await MediaClip.CreateFromFileAsync(mainVideoFile);
                var composition = new MediaComposition();
                composition.Clips.Add(mediaClip);

                // Takes the frame at 100 ms, or the first frame when the clip is shorter than
                // that. For example, a 60 ms clip uses 0 ms.
                var pickTime = TimeSpan.FromMilliseconds(100);
                if (pickTime > mediaClip.OriginalDuration)
                {
                    pickTime = TimeSpan.Zero;
                }

                using var thumbnailStream = await composition.GetThumbnailAsync(
                    pickTime,
                    1000,
                    0,
                    global::Windows.Media.Editing.VideoFramePrecision.NearestFrame);

                var jpegData = await ConvertThumbnailToJpegAsync(thumbnailStream, ct);
                // The temp file is keyed by recording id, so the cleanup at the end of a
                // successful completion removes it too.
                var thumbnailPath = TempFileManager.Instance.CreateTempFile("thumbnail", "jpg", _recordingId);
                await File.WriteAllBytesAsync(thumbnailPath, jpegData, ct);
                return thumbnailPath;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "v2 completion: thumbnail extraction from main video failed");
                return null;
            }
        }

        /// <summary>
        /// Decodes the thumbnail stream into a BGRA bitmap, re-encodes it as JPEG in memory and
        /// copies the encoded bytes into an array.
        /// </summary>
        private static async Task<byte[]> ConvertThumbnailToJpegAsync(
            global::Windows.Storage.Streams.IRandomAccessStream thumbnailStream,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Rewinds so the decoder reads the image from its first byte.
            thumbnailStream.Seek(0);

            var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(thumbnailStream);
            var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

            using var jpegStream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                global::Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId,
                jpegStream);

            encoder.SetSoftwareBitmap(softwareBitmap);
            // Turns off the small preview image the encoder could otherwise embed inside the JPEG.
            encoder.IsThumbnailGenerated = false;
            await encoder.FlushAsync();

            // Encoding left the in-memory stream positioned at its end. Reading from position 0
            // with the full size captures the whole JPEG.
            jpegStream.Seek(0);
            using var dataReader = new global::Windows.Storage.Streams.DataReader(jpegStream.GetInputStreamAt(0));
            await dataReader.LoadAsync((uint)jpegStream.Size);

            var jpegData = new byte[jpegStream.Size];
            dataReader.ReadBytes(jpegData);
            return jpegData;
        }

        /// <summary>Single-PUT upload to a presigned URL. Fires the progress callback on completion only.</summary>
        private async Task UploadCompanionFileAsync(
            string path,
            string uploadUrl,
            string contentType,
            Action onComplete)
        {
            // Sends no per-byte progress, so each file counts as a single step, reported only
            // after its PUT succeeds.
            await _api.UploadFileToS3Async(path, uploadUrl, contentType, null).ConfigureAwait(false);
            onComplete();
        }

        /// <summary>
        /// Fire the 4–7 companion PUTs concurrently.
        /// </summary>
        private async Task UploadCompanionInParallelAsync(
            string? audioPath,
            string? microphoneAudioPath,
            string? systemAudioPath,
            string eventsPath,
            string normalizedPath,
            string manifestPath,
            string thumbnailPath,
            IProgress<double>? progress,
            CancellationToken ct)
        {
            // Four files are always sent: events, normalized events, manifest and thumbnail. Each
            // present audio track adds one, using the same tests as the task list below so that
            // the counts match. For example, main audio plus microphone gives 6, and each finished
            // file adds 1/6.
            var totalFiles = 4;
            if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath) && new FileInfo(audioPath).Length > 0)
                totalFiles++;
            if (TryResolveCompanionAudioUpload(microphoneAudioPath, _companion.MicrophoneAudio, out _, out _))
                totalFiles++;
            if (TryResolveCompanionAudioUpload(systemAudioPath, _companion.SystemAudio, out _, out _))
                totalFiles++;

            var completed = 0;
            var gate = new object();
            void ReportOne()
            {
                if (progress == null) return;
                lock (gate)
                {
                    completed++;
                    // Math.Min keeps the fraction at or below 1 even if more completions were
                    // counted than expected.
                    progress.Report(Math.Min(1.0, (double)completed / totalFiles));
                }
            }

            // Cancellation is checked only once here, because the individual PUTs are not given
            // the token.
            ct.ThrowIfCancellationRequested();

            var tasks = new List<Task>
            {
                UploadCompanionFileAsync(eventsPath,        _companion.Events.UploadUrl,            "application/json", ReportOne),
                UploadCompanionFileAsync(normalizedPath,    _companion.NormalizedEvents.UploadUrl,  "application/json", ReportOne),
                UploadCompanionFileAsync(manifestPath,      _companion.SegmentsManifest.UploadUrl,   "application/json", ReportOne),
                UploadCompanionFileAsync(thumbnailPath,     _companion.Thumbnail.UploadUrl,         "image/jpeg",       ReportOne),
            };

            // Include audio only when there's actually something to upload.
            if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath) && new FileInfo(audioPath).Length > 0)
            {
                tasks.Add(UploadCompanionFileAsync(audioPath, _companion.Audio.UploadUrl, "audio/mp4", ReportOne));
            }

            if (TryResolveCompanionAudioUpload(microphoneAudioPath, _companion.MicrophoneAudio, out _, out _))
            {
                tasks.Add(UploadCompanionFileAsync(microphoneAudioPath!, _companion.MicrophoneAudio.UploadUrl, "audio/mp4", ReportOne));
            }

            if (TryResolveCompanionAudioUpload(systemAudioPath, _companion.SystemAudio, out _, out _))
            {
                tasks.Add(UploadCompanionFileAsync(systemAudioPath!, _companion.SystemAudio.UploadUrl, "audio/mp4", ReportOne));
            }

            // Waits for every PUT. If any fail, the exception surfaces only after all have
            // finished, and the complete call is never made.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            // Ends the band at exactly 1.0 whatever steps were reported before.
            progress?.Report(1.0);
        }

        private async Task CleanupTempFilesAsync()
        {
            try
            {
                // Runs the cleanup on the thread pool so the caller's context is not blocked by
                // file deletion.
                await Task.Run(() =>
                {
                    TempFileManager.Instance.CleanupTempFilesForRecording(_recordingId);
                });
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    "Failed to cleanup temp files for recording {RecordingId}: {Message}",
                    _recordingId,
                    ex.Message);
            }
        }

        /// <summary>
        /// Succeeds only with a non-empty local path, a URL entry whose IsValid is true, and an
        /// existing file longer than 0 bytes. The size is floored at 1 KB, so 300 bytes gives 1 and
        /// 5000 bytes gives 4.
        /// </summary>
        private static bool TryResolveCompanionAudioUpload(
            string? localPath,
            UploadUrlInfo companionUrl,
            out string? s3Path,
            out int? sizeKb)
        {
            s3Path = null;
            sizeKb = null;
            if (string.IsNullOrEmpty(localPath) || !companionUrl.IsValid || !File.Exists(localPath))
            {
                return false;
            }

            var info = new FileInfo(localPath!);
            if (info.Length <= 0)
            {
                return false;
            }

            s3Path = companionUrl.FilePath;
            sizeKb = Math.Max(1, (int)(info.Length / 1024));
            return true;
        }

        /// <summary>
        /// Returns 0 for a missing path, a missing file or any error reading the length, so a size
        /// lookup never throws.
        /// </summary>
        private static long SafeFileSize(string? path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0L;
            try { return new FileInfo(path).Length; } catch { return 0; }
        }

        /// <summary>
        /// Tries the platform video properties first, then a scan of the MP4 header. Only when both
        /// fail does it throw, with a separate message for a file that exists but is empty. The
        /// platform value is rounded, so 12345.6 ms becomes 12346.
        /// </summary>
        private async Task<int> GetVideoDurationAsync(string videoPath, CancellationToken ct)
        {
            try
            {
                var mainVideoFile = await StorageFile.GetFileFromPathAsync(videoPath);
                var videoPropertiesFromWinrt = await mainVideoFile.Properties.GetVideoPropertiesAsync();
                var durationMs = (int)Math.Round(videoPropertiesFromWinrt.Duration.TotalMilliseconds);
                // A zero or negative duration from the platform is treated as unknown, and the
                // header scan is tried next.
                if (durationMs > 0)
                {
                    return durationMs;
                }
            }
            catch (Exception winrtDurationException)
            {
                Logger.Warning(
                    "Built-in duration lookup failed for {Path}: {Message}",
                    videoPath,
                    winrtDurationException.Message);
            }

            var mp4Info = Mp4Inspector.Inspect(videoPath);
            // The range check keeps the cast to int from overflowing for scanned values above
            // int.MaxValue.
            if (mp4Info.DurationMs is { } scannedDurationMs && scannedDurationMs > 0 && scannedDurationMs <= int.MaxValue)
            {
                return (int)scannedDurationMs;
            }

            if (File.Exists(videoPath) && new FileInfo(videoPath).Length <= 0)
            {
                throw new Exception("Video file is empty");
            }

            throw new Exception("Could not resolve video duration using built-in media APIs.");
        }

        /// <summary>
        /// Writes compact JSON with null properties left out, under a temp file named from the
        /// given prefix and grouped by recording id.
        /// </summary>
        private async Task<string> SaveEventsJsonAsync(List<TrackedEventData> events, string filename, CancellationToken ct)
        {
            var tempPath = TempFileManager.Instance.CreateTempFile(filename, "json", _recordingId);
            var json = JsonSerializer.Serialize(events, new JsonSerializerOptions
            {
                WriteIndented = false,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            });
            await File.WriteAllTextAsync(tempPath, json, ct);
            return tempPath;
        }

        /// <summary>
        /// Uses the same serializer options as the events file, under the fixed prefix "segments".
        /// </summary>
        private async Task<string> SaveSegmentsManifestAsync(List<EventSegment> segments, CancellationToken ct)
        {
            var tempPath = TempFileManager.Instance.CreateTempFile("segments", "json", _recordingId);
            var json = JsonSerializer.Serialize(segments, new JsonSerializerOptions
            {
                WriteIndented = false,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            });
            await File.WriteAllTextAsync(tempPath, json, ct);
            return tempPath;
        }

        /// <summary>
        /// Only diagnostic: counts actionable and movement-only events and logs when none are
        /// actionable. The list is never changed and nothing is thrown.
        /// </summary>
        private void ValidateRawEventQuality(List<TrackedEventData> rawEvents)
        {
            var actionableEvents = rawEvents.Count(IsActionableEvent);
            var movementOnly = rawEvents.Count(e => e.IsMovement == true && string.IsNullOrEmpty(e.EventType));

            if (actionableEvents == 0)
            {
                Logger.Warning(
                    "RecordingCompletionV2: actionable events missing (recordingId={RecordingId}, total={Total}, movementOnly={MovementOnly}); uploading anyway",
                    _recordingId,
                    rawEvents.Count,
                    movementOnly);
            }
        }

        /// <summary>
        /// An event is actionable when it has a non-blank type other than the three pause markers.
        /// For example, "click" counts, while "pause_end" or a movement with no type does not.
        /// </summary>
        private static bool IsActionableEvent(TrackedEventData evt)
        {
            if (string.IsNullOrWhiteSpace(evt.EventType))
            {
                return false;
            }

            return evt.EventType is not ("pause_start" or "pause_end" or "pause_play");
        }
    }
}
