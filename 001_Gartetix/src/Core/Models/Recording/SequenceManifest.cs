using System.Text.Json.Serialization;

namespace Gartetix.Core.Models.Recording;

/// <summary>
/// The frames to take from the video for the segments, in timeline order.
/// </summary>
public class SequenceManifest
{
    [JsonPropertyName("frames")] public List<SequenceFrameInfo> Frames { get; set; } = [];
}

/// <summary>
/// One frame to take: when, what kind (event_left_click, paused_frame, …), and for which segment
/// (EventOrder counts from 1).
/// </summary>
public class SequenceFrameInfo
{
    [JsonPropertyName("timestamp_ms")] public int TimestampMs { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
    [JsonPropertyName("event_order")] public int EventOrder { get; set; }
    [JsonPropertyName("event_type")] public string EventType { get; set; } = string.Empty;
}
