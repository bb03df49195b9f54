using System.Text.Json.Serialization;

namespace Gartetix.Core.Models.Events;

/// <summary>
/// One input event of a recording, as events.json and normalized-events.json carry it: a click,
/// scroll, drag, typed text, key command or pause marker, or (EventType null) a pointer position.
/// </summary>
public class TrackedEventData
{
    [JsonPropertyName("x")] public int X { get; set; }
    [JsonPropertyName("y")] public int Y { get; set; }

    /// <summary>Milliseconds from the start of the recording.</summary>
    [JsonPropertyName("timestamp")] public int Timestamp { get; set; }

    [JsonPropertyName("event_type")] public string? EventType { get; set; }
    [JsonPropertyName("context")] public EventContext? Context { get; set; }
    [JsonPropertyName("is_movement")] public bool? IsMovement { get; set; }

    /// <summary>On pause_start: isolated, action_sequence or within_event.</summary>
    [JsonPropertyName("pause_type")] public string? PauseType { get; set; }

    /// <summary>On an action_sequence pause_start: whether the pause comes before or after the action.</summary>
    [JsonPropertyName("pause_context")] public string? PauseContext { get; set; }

    /// <summary>On pause_end: above zero when the screen changed during the pause.</summary>
    [JsonPropertyName("ui_change")] public int? UiChange { get; set; }

    /// <summary>On pause_start: the time (ms) of the last screen change, where the pause is cut.</summary>
    [JsonPropertyName("last_changed_frame")] public int? LastChangedFrame { get; set; }

    [JsonPropertyName("words")] public List<string>? Words { get; set; }

    /// <summary>
    /// A copy with another type; a null type makes it a plain position. A null context keeps the
    /// current one, so a click made from a drag keeps the app it happened in.
    /// </summary>
    public TrackedEventData WithEventType(string? eventType, EventContext? context)
    {
        TrackedEventData copy = (TrackedEventData)MemberwiseClone();
        copy.EventType = eventType;
        copy.Context = context ?? Context;
        return copy;
    }

    /// <summary>
    /// With keepUnsetValues (the default) this is an edit: a copy whose given fields are replaced and
    /// whose null arguments keep the current values; a null pauseType clears it only with
    /// includePauseType. With keepUnsetValues false it is a new event at this one's place: position and
    /// time are kept unless given, every other field is only what is given. The normalizer adds its
    /// end markers and its untyped "after" positions that way.
    /// uiChange sets UiChange and lastChangedFrame sets LastChangedFrame.
    /// </summary>
    public TrackedEventData With(
        int? x = null,
        int? y = null,
        int? timestamp = null,
        string? eventType = null,
        bool? isMovement = null,
        EventContext? context = null,
        int? uiChange = null,
        int? lastChangedFrame = null,
        string? pauseType = null,
        string? pauseContext = null,
        bool? includePauseType = null,
        bool keepUnsetValues = true)
    {
        if (!keepUnsetValues)
        {
            return new TrackedEventData
            {
                X = x ?? X,
                Y = y ?? Y,
                Timestamp = timestamp ?? Timestamp,
                EventType = eventType,
                IsMovement = isMovement,
                Context = context,
                UiChange = uiChange,
                LastChangedFrame = lastChangedFrame,
                PauseType = pauseType,
                PauseContext = pauseContext
            };
        }

        TrackedEventData copy = (TrackedEventData)MemberwiseClone();
        copy.X = x ?? X;
        copy.Y = y ?? Y;
        copy.Timestamp = timestamp ?? Timestamp;
        copy.EventType = eventType ?? EventType;
        copy.IsMovement = isMovement ?? IsMovement;
        copy.Context = context ?? Context;
        copy.UiChange = uiChange ?? UiChange;
        copy.LastChangedFrame = lastChangedFrame ?? LastChangedFrame;
        copy.PauseType = includePauseType == true ? pauseType : pauseType ?? PauseType;
        copy.PauseContext = pauseContext ?? PauseContext;
        return copy;
    }
}
