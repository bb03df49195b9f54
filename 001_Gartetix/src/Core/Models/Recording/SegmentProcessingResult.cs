using Gartetix.Core.Models.Events;

namespace Gartetix.Core.Models.Recording;

/// <summary>
/// The segmenter's output: the events as it left them, the segments, and whether it changed any
/// event.
/// </summary>
public class SegmentProcessingResult
{
    public List<TrackedEventData> Events { get; set; } = [];
    public List<EventSegment> Segments { get; set; } = [];
    public bool ModifiedEvents { get; set; }
}
