/*
 * Wraps the team API's v2 recording endpoints and uploads recording files directly to presigned
 * storage URLs. StartRecordingV2Async begins a recording. Its response carries the recording id, a
 * multipart upload (upload id and S3 key) for the main video and, optionally, for the AI inference
 * and camera videos, plus single PUT targets for the companion files. Large videos go up in parts:
 * RequestMultipartPartUrlsAsync hands out per-part URLs, PutPresignedStreamAsync uploads each part
 * and returns its ETag, and CompleteMultipartUploadAsync or TryAbortMultipartUploadAsync closes
 * the upload. CompleteRecordingV2Async then reports the stored keys, paths and sizes, while
 * cancel, restart, refresh and failure-report calls cover the other outcomes. All calls share the
 * ApiContext taken from the AuthService, and uploads use one static HttpClient unless the context
 * supplies its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Windows.Core.Models.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.API;

public class RecordingApiService : ApiClient
{
    /// <summary>
    /// Envelope that each POST reply in this class is parsed into. Success decides whether a call
    /// throws, Message becomes the exception text when present, and Data holds the typed payload.
    /// The callers treat a null Data as a failure.
    /// </summary>
    private class ApiResponseWrapper<T>
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    /// <summary>
    /// One presigned single-file target: the URL to PUT to, the storage path to report back on
    /// completion, and its expiry as the server's string.
    /// </summary>
    public class UploadUrlInfo
    {
        [JsonPropertyName("upload_url")]
        public string UploadUrl { get; set; } = string.Empty;
        
        [JsonPropertyName("file_path")]
        public string FilePath { get; set; } = string.Empty;
        
        [JsonPropertyName("expires_at")]
        public string ExpiresAt { get; set; } = string.Empty;
        
        /// <summary>
        /// True only when all three strings are non-empty. A target whose keys were absent from the
        /// JSON keeps its empty defaults and reads as invalid, for example a reply with only
        /// upload_url set.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(UploadUrl) && 
                              !string.IsNullOrEmpty(FilePath) && 
                              !string.IsNullOrEmpty(ExpiresAt);
    }

    /// <summary>
    /// The single-file upload targets in API form; Audio, Events and Thumbnail are always present.
    /// </summary>
    public class UploadUrls
    {
        [JsonPropertyName("video")] public UploadUrlInfo? Video { get; set; }
        [JsonPropertyName("audio")] public UploadUrlInfo Audio { get; set; } = new();
        [JsonPropertyName("events")] public UploadUrlInfo Events { get; set; } = new();
        [JsonPropertyName("normalized_events")] public UploadUrlInfo? NormalizedEvents { get; set; }
        [JsonPropertyName("segments_manifest")] public UploadUrlInfo? SegmentsManifest { get; set; }
        [JsonPropertyName("thumbnail")] public UploadUrlInfo Thumbnail { get; set; } = new();
        [JsonPropertyName("ai_inference_video")] public UploadUrlInfo? AiInferenceVideo { get; set; }
    }

    /// <summary>
    /// Fields shared by start requests. StartRecordingV2Async fills all of them, taking
    /// environment, OS, app version and build number from the ApiContext rather than from its
    /// caller.
    /// </summary>
    public class StartRecordingRequest
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("recording_type")]
        public string RecordingType { get; set; } = string.Empty;

        [JsonPropertyName("recording_type_details")]
        public string RecordingTypeDetails { get; set; } = string.Empty;

        [JsonPropertyName("environment")]
        public string Environment { get; set; } = string.Empty;

        [JsonPropertyName("os")]
        public string Os { get; set; } = string.Empty;

        [JsonPropertyName("app_version")]
        public string AppVersion { get; set; } = string.Empty;
    }

    public class StartRecordingV2Request : StartRecordingRequest
    {
        /// <summary>
        /// Null leaves project_id out of the JSON entirely. StartRecordingV2Async turns a blank or
        /// whitespace id into null, so no empty value is sent.
        /// </summary>
        [JsonPropertyName("project_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ProjectId { get; set; }

        [JsonPropertyName("microphone_enabled")]
        public bool MicrophoneEnabled { get; set; }

        [JsonPropertyName("camera_enabled")]
        public bool CameraEnabled { get; set; }

        [JsonPropertyName("system_audio_enabled")]
        public bool SystemAudioEnabled { get; set; }
    }

    /// <summary>
    /// Identifies one open multipart upload; UploadId and S3Key are passed back unchanged to the
    /// part-URL, complete and abort calls. The same shape serves the main, AI inference and camera
    /// videos.
    /// </summary>
    public class MainVideoMultipartPayload
    {
        [JsonPropertyName("upload_id")]
        public string UploadId { get; set; } = string.Empty;

        [JsonPropertyName("s3_key")]
        public string S3Key { get; set; } = string.Empty;

        [JsonPropertyName("content_type")]
        public string ContentType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every target starts as an empty UploadUrlInfo. A key the server leaves out therefore gives
    /// an object with IsValid false rather than null, and callers can test IsValid without a null
    /// check.
    /// </summary>
    public class V2CompanionUploadUrlsPayload
    {
        [JsonPropertyName("audio")]
        public UploadUrlInfo Audio { get; set; } = new();

        [JsonPropertyName("microphone_audio")]
        public UploadUrlInfo MicrophoneAudio { get; set; } = new();

        [JsonPropertyName("ai_inference_video")]
        public UploadUrlInfo AiInferenceVideo { get; set; } = new();

        [JsonPropertyName("events")]
        public UploadUrlInfo Events { get; set; } = new();

        [JsonPropertyName("normalized_events")]
        public UploadUrlInfo NormalizedEvents { get; set; } = new();

        [JsonPropertyName("segments_manifest")]
        public UploadUrlInfo SegmentsManifest { get; set; } = new();

        [JsonPropertyName("thumbnail")]
        public UploadUrlInfo Thumbnail { get; set; } = new();

        [JsonPropertyName("system_audio")]
        public UploadUrlInfo SystemAudio { get; set; } = new();
    }

    /// <summary>
    /// Reply of the v2 start call. MainVideo defaults to an empty payload when absent, while the AI
    /// inference and camera multipart uploads are null when the server omits them. The team,
    /// project and notice fields may also be null.
    /// </summary>
    public class StartRecordingV2Response
    {
        [JsonPropertyName("recording_id")]
        public string RecordingId { get; set; } = string.Empty;

        [JsonPropertyName("main_video")]
        public MainVideoMultipartPayload MainVideo { get; set; } = new();

        [JsonPropertyName("ai_inference_video_multipart")]
        public MainVideoMultipartPayload? AiInferenceVideoMultipart { get; set; }

        [JsonPropertyName("camera_video_multipart")]
        public MainVideoMultipartPayload? CameraVideoMultipart { get; set; }

        [JsonPropertyName("upload_urls")]
        public V2CompanionUploadUrlsPayload UploadUrls { get; set; } = new();

        [JsonPropertyName("team_public_id")]
        public string? TeamPublicId { get; set; }

        [JsonPropertyName("team_name")]
        public string? TeamName { get; set; }

        [JsonPropertyName("project_public_id")]
        public string? ProjectPublicId { get; set; }

        [JsonPropertyName("project_name")]
        public string? ProjectName { get; set; }

        [JsonPropertyName("workspace_notice")]
        public WorkspaceNotice? WorkspaceNotice { get; set; }
    }

    /// <summary>
    /// Same upload layout as StartRecordingV2Response, without the recording id and workspace
    /// fields. RefreshUploadTargetsV2Async returns it so the caller can replace the targets of an
    /// existing recording.
    /// </summary>
    public class V2RefreshUploadTargetsResponse
    {
        [JsonPropertyName("main_video")]
        public MainVideoMultipartPayload MainVideo { get; set; } = new();

        [JsonPropertyName("ai_inference_video_multipart")]
        public MainVideoMultipartPayload? AiInferenceVideoMultipart { get; set; }

        [JsonPropertyName("camera_video_multipart")]
        public MainVideoMultipartPayload? CameraVideoMultipart { get; set; }

        [JsonPropertyName("upload_urls")]
        public V2CompanionUploadUrlsPayload UploadUrls { get; set; } = new();
    }

    /// <summary>
    /// Selects which multipart upload a part-URL, complete or abort call addresses;
    /// PathSegmentForKind turns it into the route segment.
    /// </summary>
    public enum MultipartUploadKind
    {
        MainVideo,
        AiInferenceVideo,
        CameraVideo
    }

    /// <summary>
    /// Maps a kind to its route segment; for example, CameraVideo gives
    /// .../recording/v2/{id}/camera-video/part-urls in RequestMultipartPartUrlsAsync. A value
    /// outside the three members, such as (MultipartUploadKind)7, throws
    /// ArgumentOutOfRangeException before any request is built.
    /// </summary>
    private static string PathSegmentForKind(MultipartUploadKind kind) =>
        kind switch
        {
            MultipartUploadKind.MainVideo => "main-video",
            MultipartUploadKind.AiInferenceVideo => "ai-inference-video",
            MultipartUploadKind.CameraVideo => "camera-video",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unsupported multipart kind"),
        };

    /// <summary>
    /// Despite the MainVideo names, this body and the complete and abort bodies below serve every
    /// MultipartUploadKind; only the route segment differs.
    /// </summary>
    public class MainVideoPartUrlsRequestBody
    {
        [JsonPropertyName("upload_id")]
        public string UploadId { get; set; } = string.Empty;

        [JsonPropertyName("s3_key")]
        public string S3Key { get; set; } = string.Empty;

        /// <summary>
        /// Part numbers the caller wants URLs for. They are sent as given, so the caller decides
        /// numbering and batching.
        /// </summary>
        [JsonPropertyName("part_numbers")]
        public List<int> PartNumbers { get; set; } = new();
    }

    /// <summary>
    /// One presigned PUT URL for a single part number, as listed in MainVideoPartUrlsData.Parts.
    /// </summary>
    public class MainVideoPartUrlItem
    {
        [JsonPropertyName("part_number")]
        public int PartNumber { get; set; }

        [JsonPropertyName("upload_url")]
        public string UploadUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Data of the part-URL reply. Parts defaults to an empty list when the key is absent, so
    /// RequestMultipartPartUrlsAsync can return an empty list.
    /// </summary>
    public class MainVideoPartUrlsData
    {
        [JsonPropertyName("parts")]
        public List<MainVideoPartUrlItem> Parts { get; set; } = new();
    }

    /// <summary>
    /// Record of a finished part for completion: the part number and the ETag that
    /// PutPresignedStreamAsync returned, already stripped of quotes.
    /// </summary>
    public class MultipartUploadedPart
    {
        [JsonPropertyName("part_number")]
        public int PartNumber { get; set; }

        [JsonPropertyName("etag")]
        public string Etag { get; set; } = string.Empty;
    }

    /// <summary>
    /// Completion body; CompleteMultipartUploadAsync copies the caller's parts into it in the order
    /// given.
    /// </summary>
    public class CompleteMainVideoMultipartRequestBody
    {
        [JsonPropertyName("upload_id")]
        public string UploadId { get; set; } = string.Empty;

        [JsonPropertyName("s3_key")]
        public string S3Key { get; set; } = string.Empty;

        [JsonPropertyName("parts")]
        public List<MultipartUploadedPart> Parts { get; set; } = new();
    }

    /// <summary>
    /// Payload of a completed multipart upload. CompleteMultipartUploadAsync rejects an empty S3Key
    /// and otherwise returns this key.
    /// </summary>
    public class CompleteMainVideoMultipartData
    {
        [JsonPropertyName("s3_key")]
        public string S3Key { get; set; } = string.Empty;
    }

    /// <summary>
    /// Identifies the upload to discard; only TryAbortMultipartUploadAsync sends it.
    /// </summary>
    public class AbortMainVideoMultipartRequestBody
    {
        [JsonPropertyName("upload_id")]
        public string UploadId { get; set; } = string.Empty;

        [JsonPropertyName("s3_key")]
        public string S3Key { get; set; } = string.Empty;
    }

    /// <summary>
    /// Final report for a v2 recording. Non-nullable strings and Duration are always written, even
    /// when empty or zero. Every nullable field is left out of the JSON when null, so an absent
    /// optional file is signalled by omission rather than by an empty value.
    /// </summary>
    public class CompleteRecordingV2Request
    {
        [JsonPropertyName("main_video_s3_key")]
        public string MainVideoS3Key { get; set; } = string.Empty;

        /// <summary>
        /// Sizes are in kilobytes per the field names; a null size drops the key instead of sending
        /// zero.
        /// </summary>
        [JsonPropertyName("main_video_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MainVideoFileSizeKb { get; set; }

        [JsonPropertyName("events_file_path")]
        public string EventsFilePath { get; set; } = string.Empty;

        [JsonPropertyName("events_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? EventsFileSizeKb { get; set; }

        [JsonPropertyName("normalized_events_file_path")]
        public string NormalizedEventsFilePath { get; set; } = string.Empty;

        [JsonPropertyName("normalized_events_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? NormalizedEventsFileSizeKb { get; set; }

        [JsonPropertyName("segments_manifest_file_path")]
        public string SegmentsManifestFilePath { get; set; } = string.Empty;

        [JsonPropertyName("segments_manifest_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? SegmentsManifestFileSizeKb { get; set; }

        [JsonPropertyName("audio_file_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AudioFilePath { get; set; }

        [JsonPropertyName("audio_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? AudioFileSizeKb { get; set; }

        [JsonPropertyName("microphone_audio_file_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MicrophoneAudioFilePath { get; set; }

        [JsonPropertyName("microphone_audio_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MicrophoneAudioFileSizeKb { get; set; }

        [JsonPropertyName("ai_inference_video_file_path")]
        public string AiInferenceVideoFilePath { get; set; } = string.Empty;

        [JsonPropertyName("ai_inference_video_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? AiInferenceVideoFileSizeKb { get; set; }

        [JsonPropertyName("thumbnail_file_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ThumbnailFilePath { get; set; }

        [JsonPropertyName("thumbnail_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ThumbnailFileSizeKb { get; set; }

        /// <summary>
        /// Always sent; CompleteRecordingV2Async logs this value with an ms label.
        /// </summary>
        [JsonPropertyName("duration")]
        public int Duration { get; set; }

        [JsonPropertyName("viewport_dimensions")]
        public string ViewportDimensions { get; set; } = string.Empty;

        [JsonPropertyName("system_audio_file_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SystemAudioFilePath { get; set; }

        [JsonPropertyName("system_audio_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? SystemAudioFileSizeKb { get; set; }

        [JsonPropertyName("camera_video_file_path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? CameraVideoFilePath { get; set; }

        [JsonPropertyName("camera_video_file_size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? CameraVideoFileSizeKb { get; set; }

        [JsonPropertyName("microphone_offset_ms")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MicrophoneOffsetMs { get; set; }

        /// <summary>
        /// Null omits client_capabilities; once the object is set, CameraInMainVideo is written
        /// even when false.
        /// </summary>
        [JsonPropertyName("client_capabilities")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CompleteClientCapabilities? ClientCapabilities { get; set; }
    }

    public class CompleteClientCapabilities
    {
        [JsonPropertyName("camera_in_main_video")]
        public bool CameraInMainVideo { get; set; }
    }

    /// <summary>
    /// Reply of the v2 complete call. CompleteRecordingV2Async logs EditUrl, and the notice and
    /// team name may be null.
    /// </summary>
    public class CompleteRecordingResponse
    {
        [JsonPropertyName("edit_url")]
        public string EditUrl { get; set; } = string.Empty;

        [JsonPropertyName("workspace_notice")]
        public WorkspaceNotice? WorkspaceNotice { get; set; }

        [JsonPropertyName("team_name")]
        public string? TeamName { get; set; }
    }

    /// <summary>
    /// Body of the failure report. ReportRecordingFailureV2Async caps ErrorMessage at 2000
    /// characters and fills AppVersion and Os from the ApiContext; any optional field left null is
    /// omitted.
    /// </summary>
    public class ReportRecordingFailureRequest
    {
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; } = string.Empty;

        [JsonPropertyName("error_phase")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ErrorPhase { get; set; }

        [JsonPropertyName("log_data")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LogData { get; set; }

        [JsonPropertyName("app_version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AppVersion { get; set; }

        [JsonPropertyName("os")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Os { get; set; }
    }

    /// <summary>
    /// Shared settings read from the AuthService at construction: server environment, platform
    /// details and an optional upload HttpClient.
    /// </summary>
    private readonly ApiContext _context;
    /// <summary>
    /// Upload limit of 500 × 1024 × 1024 = 524,288,000 bytes, which still fits the int arithmetic
    /// before widening to long. Only UploadFileToS3Async checks it; the part and byte uploads do
    /// not.
    /// </summary>
    private const long MaxFileSize = 500 * 1024 * 1024;
    /// <summary>
    /// One static client for presigned PUTs, shared by all instances. Its 30-minute timeout is far
    /// above HttpClient's 100-second default. It is used whenever the context provides no
    /// UploadHttpClient.
    /// </summary>
    private static readonly HttpClient S3PartClient = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    public RecordingApiService(AuthService authService) : base(authService)
    {
        // Holds the object that Context returned at construction; if the AuthService later exposes
        // a different object, this instance keeps the first.
        _context = authService.Context;
    }

    /// <summary>
    /// Starts a v2 recording for a team and returns the server's upload plan. Only teamId is
    /// validated; recordingType and its details are sent as given. Failure surfaces as an exception
    /// in three steps: no reply, Success false, or missing Data. Each uses the server's message
    /// when it has one.
    /// </summary>
    public async Task<StartRecordingV2Response> StartRecordingV2Async(
        string teamId,
        string recordingType,
        string recordingTypeDetails,
        string? projectId,
        bool microphoneEnabled,
        bool cameraEnabled,
        bool systemAudioEnabled)
    {
        if (string.IsNullOrEmpty(teamId))
            throw new ArgumentException("Team ID is required", nameof(teamId));

        var endpoint = $"app/team/{teamId}/recording/v2/start";
        // Build numbers of 0 or below are sent as version 1, so the field is always at least 1. A
        // project id of "  p1 " is sent as "p1", while null, empty or whitespace-only becomes null
        // and is omitted.
        var requestBody = new StartRecordingV2Request
        {
            RecordingType = recordingType,
            RecordingTypeDetails = recordingTypeDetails,
            Environment = _context.Server.ApiEnvironment,
            Os = _context.Platform.OperatingSystem,
            Version = Math.Max(1, _context.Platform.BuildNumber),
            AppVersion = _context.Platform.AppVersion,
            ProjectId = string.IsNullOrWhiteSpace(projectId) ? null : projectId.Trim(),
            MicrophoneEnabled = microphoneEnabled,
            CameraEnabled = cameraEnabled,
            SystemAudioEnabled = systemAudioEnabled
        };

        Logger.Info(
            "Starting v2 recording: Type={Type}, Details={Details}",
            recordingType, recordingTypeDetails);

        // No cancellation token or extra TimeSpan is passed here, unlike the complete and
        // multipart calls.
        var response = await PostAsync<StartRecordingV2Request, ApiResponseWrapper<StartRecordingV2Response>>(
            endpoint,
            requestBody);

        if (response == null)
            throw new Exception("Failed to start v2 recording - no response received");

        // A Success false reply is logged as a warning and then thrown with the same text.
        if (!response.Success)
        {
            var errorMessage = !string.IsNullOrEmpty(response.Message) 
                ? response.Message 
                : "Failed to start v2 recording - unknown error";
            Logger.Warning("Recording v2 start failed: {Message}", errorMessage);
            throw new Exception(errorMessage);
        }

        // A successful reply with no data is still a failure; its fallback text differs from the
        // Success false case, so the two can be told apart.
        if (response.Data == null)
            throw new Exception(!string.IsNullOrEmpty(response.Message) 
                ? response.Message 
                : "Failed to start v2 recording - invalid response data");

        Logger.Success($"Recording v2 started: ID={response.Data.RecordingId}");

        return response.Data;
    }

    /// <summary>
    /// Sends the final paths, keys and sizes of an uploaded v2 recording and returns the edit URL.
    /// Both ids must be non-empty; the body is sent as the caller built it.
    /// </summary>
    public async Task<CompleteRecordingResponse> CompleteRecordingV2Async(
        string teamId,
        string recordingId,
        CompleteRecordingV2Request requestBody,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(teamId) || string.IsNullOrEmpty(recordingId))
            throw new ArgumentException("Team ID and recording ID are required");

        var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/complete";

        Logger.Info(
            "Completing v2 recording: ID={RecordingId}, Duration={Duration}ms",
            recordingId, requestBody.Duration);

        // Unlike the start call, this passes the caller's cancellation token and a 120-second
        // TimeSpan as PostAsync's extra arguments.
        var response = await PostAsync<CompleteRecordingV2Request, ApiResponseWrapper<CompleteRecordingResponse>>(
            endpoint,
            requestBody,
            cancellationToken,
            TimeSpan.FromSeconds(120));

        if (response == null)
            throw new Exception("Failed to complete v2 recording - no response received");

        if (!response.Success)
        {
            var errorMessage = !string.IsNullOrEmpty(response.Message) 
                ? response.Message 
                : "Failed to complete v2 recording - unknown error";
            Logger.Warning("Recording v2 completion failed: {Message}", errorMessage);
            throw new Exception(errorMessage);
        }

        if (response.Data == null)
            throw new Exception(!string.IsNullOrEmpty(response.Message) 
                ? response.Message 
                : "Failed to complete v2 recording - invalid response data");

        var completeData = response.Data;
        Logger.Success($"Recording v2 completed: EditUrl={completeData.EditUrl}");

        return completeData;
    }

    /// <summary>
    /// The two ids are checked separately, so the ArgumentException names the missing one. The
    /// cancel goes out as a DELETE with no body. The success log runs only if DeleteAsync returns
    /// without throwing; no reply content is examined.
    /// </summary>
    public async Task CancelRecordingV2Async(string teamId, string recordingId)
    {
        if (string.IsNullOrEmpty(teamId))
            throw new ArgumentException("Team ID is required", nameof(teamId));

        if (string.IsNullOrEmpty(recordingId))
            throw new ArgumentException("Recording ID is required", nameof(recordingId));

        var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/cancel";
        
        Logger.Info(
            "Cancelling v2 recording: ID={RecordingId}",
            recordingId);

        await DeleteAsync(endpoint);

        Logger.Success($"Recording v2 cancelled: ID={recordingId}");
    }

    /// <summary>Asks the server to restart a v2 recording.</summary>
    public async Task RestartRecordingV2Async(string teamId, string recordingId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(teamId) || string.IsNullOrEmpty(recordingId))
            throw new ArgumentException("Team ID and recording ID are required");

        var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/restart";

        // An empty dictionary serializes to {}, so the POST carries an empty JSON object. The
        // reply data is ignored; only Success matters.
        var response = await PostAsync<Dictionary<string, object>, ApiResponseWrapper<object>>(
            endpoint,
            new Dictionary<string, object>(),
            cancellationToken);

        if (response == null || !response.Success)
            throw new Exception(response?.Message ?? "Failed to restart v2 recording");
    }

    /// <summary>Requests fresh upload targets for a v2 recording.</summary>
    public async Task<V2RefreshUploadTargetsResponse> RefreshUploadTargetsV2Async(
        string teamId,
        string recordingId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(teamId) || string.IsNullOrEmpty(recordingId))
            throw new ArgumentException("Team ID and recording ID are required");

        var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/refresh-upload-targets";

        // Posts an empty object, as the restart call does, and expects new multipart and
        // single-file targets for the same recording id.
        var response = await PostAsync<Dictionary<string, object>, ApiResponseWrapper<V2RefreshUploadTargetsResponse>>(
            endpoint,
            new Dictionary<string, object>(),
            cancellationToken);

        // Success without data is treated as a failure here too, so the returned object is never
        // null.
        if (response == null || !response.Success || response.Data == null)
            throw new Exception(response?.Message ?? "Failed to refresh v2 upload targets");

        return response.Data;
    }

    /// <summary>Requests presigned PUT URLs for the given part numbers of a multipart upload.</summary>
    public async Task<List<MainVideoPartUrlItem>> RequestMultipartPartUrlsAsync(
        MultipartUploadKind kind,
        string teamId,
        string recordingId,
        string uploadId,
        string s3Key,
        IReadOnlyList<int> partNumbers,
        CancellationToken cancellationToken = default)
    {
        // The kind is resolved first, so an unsupported kind throws before the body is built.
        var segment = PathSegmentForKind(kind);
        var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/{segment}/part-urls";
        // partNumbers is copied into a new List, so later changes to the caller's collection do
        // not alter the body.
        var body = new MainVideoPartUrlsRequestBody
        {
            UploadId = uploadId,
            S3Key = s3Key,
            PartNumbers = partNumbers.ToList(),
        };

        // Passes a 60-second TimeSpan, half the value used for completion.
        var response = await PostAsync<MainVideoPartUrlsRequestBody, ApiResponseWrapper<MainVideoPartUrlsData>>(
            endpoint,
            body,
            cancellationToken,
            TimeSpan.FromSeconds(60));

        if (response == null || !response.Success || response.Data == null)
            throw new Exception(response?.Message ?? $"Failed to get {segment} part URLs");

        // Parts are returned as the server listed them; their count and order are not checked
        // against partNumbers.
        return response.Data.Parts;
    }

    /// <summary>Completes an active multipart upload; returns S3 key for the assembled object.</summary>
    public async Task<string> CompleteMultipartUploadAsync(
        MultipartUploadKind kind,
        string teamId,
        string recordingId,
        string uploadId,
        string s3Key,
        IReadOnlyList<MultipartUploadedPart> parts,
        CancellationToken cancellationToken = default)
    {
        // Closes the upload identified by uploadId and s3Key with the caller's part list, for
        // example parts 1 to 3, each carrying the ETag from PutPresignedStreamAsync.
        var segment = PathSegmentForKind(kind);
        var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/{segment}/complete-multipart";
        var body = new CompleteMainVideoMultipartRequestBody
        {
            UploadId = uploadId,
            S3Key = s3Key,
            Parts = parts.ToList(),
        };

        // Completion is given the same 120-second TimeSpan as CompleteRecordingV2Async.
        var response = await PostAsync<CompleteMainVideoMultipartRequestBody, ApiResponseWrapper<CompleteMainVideoMultipartData>>(
            endpoint,
            body,
            cancellationToken,
            TimeSpan.FromSeconds(120));

        // An empty S3Key in an otherwise successful reply also throws, so callers always receive a
        // non-empty key.
        if (response == null || !response.Success || response.Data == null || string.IsNullOrEmpty(response.Data.S3Key))
            throw new Exception(response?.Message ?? $"Failed to complete {segment} multipart upload");

        return response.Data.S3Key;
    }

    /// <summary>
    /// Best-effort cleanup. It returns without a request when any of the four ids is empty. Any
    /// exception inside the try, including one for an unsupported kind, is logged as a warning and
    /// not rethrown.
    /// </summary>
    public async Task TryAbortMultipartUploadAsync(
        MultipartUploadKind kind,
        string teamId,
        string recordingId,
        string uploadId,
        string s3Key)
    {
        if (string.IsNullOrEmpty(teamId) || string.IsNullOrEmpty(recordingId) || string.IsNullOrEmpty(uploadId) || string.IsNullOrEmpty(s3Key))
            return;

        try
        {
            var segment = PathSegmentForKind(kind);
            var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/{segment}/abort-multipart";
            var body = new AbortMainVideoMultipartRequestBody
            {
                UploadId = uploadId,
                S3Key = s3Key,
            };
            // The reply is discarded, so a Success false answer passes without a log here.
            await PostAsync<AbortMainVideoMultipartRequestBody, ApiResponseWrapper<JsonElement>>(endpoint, body);
        }
        catch (Exception ex)
        {
            Logger.Warning("Abort {Kind} multipart failed (non-critical): {Message}", kind, ex.Message);
        }
    }

    /// <summary>
    /// Sends a failure report without letting reporting errors reach the caller. Missing ids skip
    /// the request with a warning, and any exception inside the try is only logged.
    /// </summary>
    public async Task ReportRecordingFailureV2Async(
        string teamId,
        string recordingId,
        string errorMessage,
        string? errorPhase = null,
        string? logData = null)
    {
        if (string.IsNullOrEmpty(teamId) || string.IsNullOrEmpty(recordingId))
        {
            Logger.Warning("ReportRecordingFailureV2Async: missing teamId or recordingId, skipping");
            return;
        }

        try
        {
            var endpoint = $"app/team/{teamId}/recording/v2/{recordingId}/report-failure";

            // Messages over 2000 characters are cut to their first 2000; a 2500-character message
            // loses its last 500. A null errorMessage throws on Length and ends in the catch
            // below.
            var body = new ReportRecordingFailureRequest
            {
                ErrorMessage = errorMessage.Length > 2000
                    ? errorMessage[..2000]
                    : errorMessage,
                ErrorPhase = errorPhase,
                LogData = logData,
                AppVersion = _context.Platform.AppVersion,
                Os = _context.Platform.OperatingSystem
            };

            var response = await PostAsync<ReportRecordingFailureRequest, ApiResponseWrapper<object>>(endpoint, body);

            // Only a success is logged; a null or Success false reply is dropped without a
            // message.
            if (response?.Success == true)
                Logger.Info("Recording v2 failure reported successfully for {RecordingId}", recordingId);
        }
        catch (Exception ex)
        {
            Logger.Warning("Failed to report v2 recording failure (non-critical): {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Uploads a whole local file with one PUT to a presigned URL. Checks run before any upload: an
    /// empty path or URL, a missing file, or a file over MaxFileSize throws. The file is then
    /// opened with short retries for a lock, and the PUT is retried up to three times on the same
    /// open stream.
    /// </summary>
    public async Task UploadFileToS3Async(
        string filePath,
        string presignedUrl,
        string contentType,
        IProgress<double>? progress = null)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("File path is required", nameof(filePath));

        if (string.IsNullOrEmpty(presignedUrl))
            throw new ArgumentException("Presigned URL is required", nameof(presignedUrl));

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");

        var fileInfo = new FileInfo(filePath);
        if (fileInfo.Length > MaxFileSize)
            throw new Exception($"File exceeds maximum size limit: {fileInfo.Length} bytes");

        Logger.Info("Uploading file to S3: {FileName} ({Size} bytes)",
            Path.GetFileName(filePath), fileInfo.Length);

        // Open retries make 3 attempts, waiting 50 ms and then 100 ms. The exception filter lets
        // the third attempt's IOException propagate unchanged, and errors other than IOException
        // are not retried.
        FileStream? fileStream = null;
        var retries = 3;
        var delayMs = 50;

        for (var i = 0; i < retries; i++)
        {
            try
            {
                fileStream = File.OpenRead(filePath);
                break;
            }
            catch (IOException ex) when (i < retries - 1)
            {
                Logger.Warning($"File is locked, retrying in {delayMs}ms (attempt {i + 1}/{retries}): {ex.Message}");
                await Task.Delay(delayMs);
                delayMs *= 2;
            }
        }

        if (fileStream == null)
            throw new IOException($"Failed to open file after {retries} attempts: {filePath}");

        // The stream is disposed once, after all PUT attempts, whether the upload returns or
        // throws.
        await using (fileStream)
        {
            // A client from the context takes precedence; otherwise the shared 30-minute client is
            // used.
            var uploadClient = _context.UploadHttpClient ?? S3PartClient;

            // Up to three PUTs, with waits of 1000 ms and then 2000 ms between them. The
            // non-success status exception below is caught by the same handler, so HTTP errors are
            // retried like network errors.
            const int maxAttempts = 3;
            var backoffMs = 1000;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // A failed attempt may have read part of the file, so each retry rewinds to
                    // the start before sending.
                    if (fileStream.Position != 0)
                        fileStream.Position = 0;

                    // A throwaway Progress<double> stands in when the caller passes none, so the
                    // upload always goes through the same content type. Data moves in 80 KB
                    // buffers.
                    // The content must leave the stream open: disposing the request would otherwise
                    // close the file before the next attempt rewinds it.
                    var streamContent = progress != null
                        ? new ProgressStreamContent(fileStream, progress, bufferSize: 80 * 1024, disposeStream: false)
                        : new ProgressStreamContent(fileStream, new Progress<double>(), bufferSize: 80 * 1024, disposeStream: false);

                    // An empty or malformed contentType makes the MediaTypeHeaderValue constructor
                    // throw, which counts as a failed attempt and is retried.
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

                    using var request = new HttpRequestMessage(HttpMethod.Put, presignedUrl);
                    request.Content = streamContent;

                    // ResponseHeadersRead lets the call return once headers arrive; the body is
                    // read only on failure, for the error text.
                    using var response = await uploadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    if (response.IsSuccessStatusCode)
                    {
                        Logger.Success($"S3 upload completed: {Path.GetFileName(filePath)}");
                        // Progress is set to 1.0 on success, so the caller sees completion
                        // whatever value the content reported last.
                        progress?.Report(1.0);
                        return;
                    }

                    var errorBody = await response.Content.ReadAsStringAsync();
                    throw new Exception($"S3 upload failed with status {response.StatusCode}: {errorBody}");
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Upload attempt {attempt}/{maxAttempts} failed for {Path.GetFileName(filePath)}: {ex.Message}");
                    if (attempt == maxAttempts)
                    {
                        Logger.Error(ex, "All upload attempts failed");
                        // On the third failure the last exception is logged as an error and
                        // rethrown as is.
                        throw;
                    }
                    await Task.Delay(backoffMs);
                    backoffMs *= 2;
                }
            }
        }
    }

    /// <summary>Upload bytes to an S3 presigned PUT URL.</summary>
    public Task<string> PutPresignedBytesAsync(
        string presignedUrl,
        byte[] data,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        // Rejects an empty array. A non-empty one is wrapped in a read-only MemoryStream of its
        // exact length and sent through PutPresignedStreamAsync, which returns the ETag.
        if (data.Length == 0)
            throw new ArgumentException("Data must not be empty", nameof(data));

        return PutPresignedStreamAsync(presignedUrl, new MemoryStream(data, writable: false), data.Length, contentType, cancellationToken);
    }

    /// <summary>Upload stream with known length; returns S3 ETag (without quotes). Stream is not disposed by this method.</summary>
    public async Task<string> PutPresignedStreamAsync(
        string presignedUrl,
        Stream stream,
        long contentLength,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        // A single PUT with no retry and no rewind: the stream is sent from its current position.
        // contentLength must be positive and equal the bytes that remain, since it becomes the
        // Content-Length header.
        if (string.IsNullOrEmpty(presignedUrl))
            throw new ArgumentException("Presigned URL is required", nameof(presignedUrl));
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));
        if (contentLength <= 0)
            throw new ArgumentException("Content length must be positive", nameof(contentLength));

        var uploadClient = _context.UploadHttpClient ?? S3PartClient;

        // Plain StreamContent is used, so part uploads report no progress.
        var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        content.Headers.ContentLength = contentLength;

        using var request = new HttpRequestMessage(HttpMethod.Put, presignedUrl) { Content = content };
        using var response = await uploadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Failures raise HttpRequestException carrying the numeric status in the message and in
        // the StatusCode property, along with the response body text.
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new HttpRequestException(
                $"S3 part upload failed {(int)response.StatusCode}: {err}",
                null,
                response.StatusCode);
        }

        // The typed ETag header is read first. If it is absent or did not parse, the raw header
        // values are tried and the first one is taken.
        var etag = response.Headers.ETag?.Tag;
        if (string.IsNullOrWhiteSpace(etag) &&
            response.Headers.TryGetValues("ETag", out var etagValues))
            etag = etagValues.FirstOrDefault();

        // A part without an ETag cannot be listed for completion, so a successful status alone is
        // not enough.
        if (string.IsNullOrWhiteSpace(etag))
            throw new HttpRequestException("S3 part upload response missing ETag");

        // S3 often returns ETag with surrounding quotes; the API expects a bare tag value.
        var normalized = etag.Trim();
        // Strips one pair of enclosing quotes, so "9f3a" with quotes becomes 9f3a. A value without
        // both quotes is returned trimmed but otherwise unchanged.
        if (normalized.Length >= 2 && normalized[0] == '"' && normalized[^1] == '"')
            normalized = normalized[1..^1];

        return normalized;
    }
}
