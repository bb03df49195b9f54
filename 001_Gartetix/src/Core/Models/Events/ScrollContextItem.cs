using System.Text.Json.Serialization;

namespace Gartetix.Core.Models.Events;

/// <summary>
/// How far a scroll series went in one orientation.
/// </summary>
public class ScrollContextItem
{
    [JsonPropertyName("scroll_orientation")] public string ScrollOrientation { get; set; } = string.Empty;
    [JsonPropertyName("scroll_distance")] public int ScrollDistance { get; set; }
}
