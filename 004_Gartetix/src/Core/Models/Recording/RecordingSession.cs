/*
 * Holds the per-recording state passed between capture and upload: identity and team, capture
 * settings, timing, tracked events, local file paths, and the upload targets returned by the
 * server. UsesV2Recording combines the validity checks of the nested types. A session counts as V2
 * only once both the main-video multipart info and the companion URL set hold non-empty values.
 * Each validity check only tests that strings are non-empty, and none of them contacts the server
 * or checks expiry.
 */
using Gartetix.Core.Enums;
using Gartetix.Core.Models.Events;
using System;
using System.Collections.Generic;

namespace Gartetix.Core.Models.Recording
{
    public class RecordingSession
    {
        public string RecordingId { get; set; } = string.Empty;
        public string TeamId { get; set; } = string.Empty;
        public string TeamName { get; set; }
        public string WorkspaceNoticeMessage { get; set; } = null;
        public ViewportDimensions ViewportDimensions { get; set; } = new ViewportDimensions();
        public string RecordingType { get; set; } = string.Empty;
        public string RecordingTypeDetails { get; set; } = string.Empty;
        public RecordingState State { get; set; }
        public nint WindowHandle { get; set; }
        public UploadUrls? UploadUrls { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan TotalPausedDuration { get; set; }
        /// <summary>
        /// Starts as an empty list so events can be appended without a null check, although the
        /// setter can still replace it with null.
        /// </summary>
        public List<TrackedEventData> Events { get; set; } = new List<TrackedEventData>();
        public byte[] ThumbnailData { get; set; } = null;
        public string AiInferenceSourceVideoPath { get; set; } = null;
        public int AiInferenceSourceStartOffsetMs { get; set; } = 0;
        /// <summary>
        /// Null means no microphone offset has been set, which is distinct from an offset of 0.
        /// </summary>
        public int? MicrophoneOffsetMs { get; set; } = null;
        public bool AiSourceInvalidatedByTimingReset { get; set; } = false;
        
        // V2 file paths (set after recording completes, for upload)
        public string VideoFilePath { get; set; } = string.Empty;
        public string AudioFilePath { get; set; } = null;
        public string MicrophoneAudioFilePath { get; set; } = null;
        public string SystemAudioFilePath { get; set; } = null;
        public string CameraVideoFilePath { get; set; } = null;
        public string EventsFilePath { get; set; } = null;
        public string ThumbnailFilePath { get; set; } = null;
        
        // V2 upload URLs (populated after initiate-session)
        public MainVideoMultipartInfo MainVideoMultipart { get; set; } = null;
        /// <summary>
        /// The same info type is reused for the main, AI inference and camera videos, but only
        /// MainVideoMultipart takes part in UsesV2Recording.
        /// </summary>
        public MainVideoMultipartInfo AiInferenceVideoMultipart { get; set; } = null;
        public MainVideoMultipartInfo CameraVideoMultipart { get; set; } = null;
        public V2CompanionUploadUrls V2CompanionUrls { get; set; } = null;
        
        /// <summary>
        /// Returns true if this recording has valid V2 upload URLs.
        /// When true, the recording should be uploaded via the upload service.
        /// </summary>
        public bool UsesV2Recording => MainVideoMultipart?.IsValid == true && V2CompanionUrls?.IsValid == true;
    }

    /// <summary>
    /// Multipart upload info returned by initiate-session.
    /// Contains upload ID and key, but no URLs.
    /// </summary>
    public class MainVideoMultipartInfo
    {
        public string UploadId { get; set; } = string.Empty;

        public string S3Key { get; set; } = string.Empty;

        /// <summary>
        /// Because this has a default, an instance counts as valid as soon as UploadId and S3Key
        /// are set, unless ContentType is cleared.
        /// </summary>
        public string ContentType { get; set; } = "video/mp4";

        public bool IsValid => !string.IsNullOrEmpty(UploadId) && !string.IsNullOrEmpty(S3Key) && !string.IsNullOrEmpty(ContentType);
    }

    /// <summary>
    /// Companion file upload URLs returned by initiate-session.
    /// </summary>
    public class V2CompanionUploadUrls
    {
        /// <summary>
        /// Every entry starts as an empty UploadUrlInfo, so reading a property yields an object
        /// rather than null unless it is set to null, but a fresh entry reports invalid.
        /// </summary>
        public UploadUrlInfo Audio { get; set; } = new UploadUrlInfo();
        public UploadUrlInfo MicrophoneAudio { get; set; } = new UploadUrlInfo();
        public UploadUrlInfo SystemAudio { get; set; } = new UploadUrlInfo();
        public UploadUrlInfo AiInferenceVideo { get; set; } = new UploadUrlInfo();
        public UploadUrlInfo Events { get; set; } = new UploadUrlInfo();
        public UploadUrlInfo NormalizedEvents { get; set; } = new UploadUrlInfo();
        public UploadUrlInfo SegmentsManifest { get; set; } = new UploadUrlInfo();
        public UploadUrlInfo Thumbnail { get; set; } = new UploadUrlInfo();

        /// <summary>
        /// Only Events, NormalizedEvents, SegmentsManifest and Thumbnail must be complete, so the
        /// audio and AI inference video entries can stay empty without affecting validity.
        /// </summary>
        public bool IsValid => Events.IsValid && NormalizedEvents.IsValid && SegmentsManifest.IsValid && Thumbnail.IsValid;
    }

    public class UploadUrlInfo
    {
        public string UploadUrl { get; set; } = string.Empty;

        public string FilePath { get; set; } = string.Empty;

        public string ExpiresAt { get; set; } = string.Empty;

        /// <summary>
        /// Checks presence only: ExpiresAt is kept as an unparsed string and is not compared with
        /// the current time, so an expired URL still reports valid.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(UploadUrl) && !string.IsNullOrEmpty(FilePath) && !string.IsNullOrEmpty(ExpiresAt);
    }
}
