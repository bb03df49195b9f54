using System.Text.Json.Serialization;

namespace Gartetix.Core.Models.Events;

/// <summary>
/// What an event carries beyond its place and time; each field is set only by the events it
/// belongs to, and null fields are left out of the files.
/// </summary>
public class EventContext
{
    /// <summary>On a multiple_click pair: how many clicks it merged.</summary>
    [JsonPropertyName("number_of_clicks")] public int? NumberOfClicks { get; set; }

    /// <summary>On a raw scroll: up, down, left or right, and how far.</summary>
    [JsonPropertyName("scroll_orientation")] public string? ScrollOrientation { get; set; }
    [JsonPropertyName("scroll_distance")] public int? ScrollDistance { get; set; }

    /// <summary>On scroll_end: the distance summed per orientation over the merged scrolls.</summary>
    [JsonPropertyName("scroll_context")] public List<ScrollContextItem>? ScrollContext { get; set; }

    [JsonPropertyName("typed_text")] public string? TypedText { get; set; }
    [JsonPropertyName("app_name")] public string? AppName { get; set; }

    /// <summary>A copy with other typed text, so the event it came from keeps its own.</summary>
    public EventContext WithText(string? text)
    {
        EventContext copy = (EventContext)MemberwiseClone();
        copy.TypedText = text;
        return copy;
    }
}
