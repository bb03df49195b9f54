using Gartetix.Core.Models.Recording;

namespace Gartetix.Services.Recording;

/// <summary>
/// manifest.json of a recording in the Pending store: what the upload needs once the recorder is
/// gone. File fields hold names inside the recording's folder, null when that file is absent.
/// </summary>
public sealed class PendingRecordingManifest
{
    public string RecordingId { get; set; } = string.Empty;
    public string? TeamId { get; set; }

    /// <summary>The account that made the recording; another account may not upload it.</summary>
    public string? UserId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public PendingRecordingState State { get; set; }
    public int? DurationMs { get; set; }

    public string? VideoFile { get; set; }
    public string? AiVideoFile { get; set; }
    public string? CameraVideoFile { get; set; }
    public string? MicrophoneAudioFile { get; set; }

    /// <summary>The spoken-audio track.</summary>
    public string? AudioFile { get; set; }

    public string? SystemAudioFile { get; set; }
    public string? ThumbnailFile { get; set; }
    public string? RawEventsFile { get; set; }

    public bool RecoveredAfterCrash { get; set; }

    /// <summary>Set once the failure was reported to the server, so it is reported only once.</summary>
    public bool FailureReported { get; set; }

    /// <summary>Why the recording was kept or why its upload failed, for the card and the details.</summary>
    public string? Reason { get; set; }

    public string? WorkspaceNoticeMessage { get; set; }
    public ViewportDimensions? Viewport { get; set; }
    public int AiInferenceSourceStartOffsetMs { get; set; }
    public bool AiSourceInvalidatedByTimingReset { get; set; }
    public int? MicrophoneOffsetMs { get; set; }
}
