using System.Text.Json.Serialization;
using Gartetix.Core.Models.Events;

namespace Gartetix.Core.Models.Recording;

/// <summary>
/// One step of the recording's timeline as segments.json carries it: an action or an isolated
/// pause, with the lead-in and follow-up around it. Times are milliseconds from the start.
/// </summary>
public class EventSegment
{
    /// <summary>left_click, multiple_click, scroll, drag_drop, text_input, key_command, pause, …</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;

    [JsonPropertyName("start_time")] public int StartTime { get; set; }
    [JsonPropertyName("end_time")] public int EndTime { get; set; }
    [JsonPropertyName("pre_intent_time")] public int PreIntentTime { get; set; }
    [JsonPropertyName("post_intent_time")] public int PostIntentTime { get; set; }
    [JsonPropertyName("context")] public EventContext? Context { get; set; }

    /// <summary>On a pause: ui_change when the screen changed during it, else pause_idle.</summary>
    [JsonPropertyName("predictive_pause_type")] public string? PredictivePauseType { get; set; }

    /// <summary>Where an action_sequence pause before this segment began.</summary>
    [JsonPropertyName("pause_start_time")] public int? PauseStartTime { get; set; }

    public EventSegment WithPauseStartTime(int pauseStartTime)
    {
        EventSegment copy = (EventSegment)MemberwiseClone();
        copy.PauseStartTime = pauseStartTime;
        return copy;
    }
}
