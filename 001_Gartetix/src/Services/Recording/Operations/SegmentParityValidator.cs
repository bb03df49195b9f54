/*
 * Runs three checks over recorded events and their segments and collects readable issue strings;
 * an empty list means nothing was flagged. Results come back in a fixed order: segment timing
 * first, then scroll_end follow-ups, then isolated pauses. Each check yields lazily, and AddRange
 * drains it in full. The two event checks look only at adjacent pairs in list order.
 */
using Gartetix.Core.Models.Events;
using Gartetix.Core.Models.Recording;

namespace Gartetix.Services.Recording.Operations;

internal static class SegmentParityValidator
{
    public static List<string> Validate(List<TrackedEventData> events, List<EventSegment> segments)
    {
        var issues = new List<string>();
        issues.AddRange(ValidateSegmentTiming(segments));
        issues.AddRange(ValidateScrollEndClones(events));
        issues.AddRange(ValidateIsolatedPauseDurations(events));
        return issues;
    }

    private static IEnumerable<string> ValidateSegmentTiming(List<EventSegment> segments)
    {
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            // Equal neighbouring times pass. Only a strict inversion anywhere in the pre, start,
            // end, post chain is flagged.
            var timingValid = segment.PreIntentTime <= segment.StartTime
                              && segment.StartTime <= segment.EndTime
                              && segment.EndTime <= segment.PostIntentTime;
            if (!timingValid)
            {
                yield return $"Segment timing invalid at index {i}: pre={segment.PreIntentTime}, start={segment.StartTime}, end={segment.EndTime}, post={segment.PostIntentTime}";
            }
        }
    }

    private static IEnumerable<string> ValidateScrollEndClones(List<TrackedEventData> events)
    {
        // The Count - 1 bound pairs each event with its successor. A list with zero or one events
        // runs no iterations.
        for (var i = 0; i < events.Count - 1; i++)
        {
            var current = events[i];
            var next = events[i + 1];
            // Example: a scroll_end at 1000 followed by an untyped event at 1001 that still has a
            // Context is reported at the follower's index.
            if (current.EventType != "scroll_end")
                continue;
            if (next.EventType != null)
                continue;
            if (next.Timestamp != current.Timestamp + 1)
                continue;
            if (next.Context == null)
                continue;
            yield return $"scroll_end clone retained context at index {i + 1}.";
        }
    }

    private static IEnumerable<string> ValidateIsolatedPauseDurations(List<TrackedEventData> events)
    {
        for (var i = 0; i < events.Count - 1; i++)
        {
            var start = events[i];
            var end = events[i + 1];
            if (start.EventType != "pause_start") continue;
            if (end.EventType != "pause_end") continue;
            if (start.PauseType != "isolated") continue;

            // A null UiChange counts as no change.
            var hasPostUiChange = (end.UiChange ?? 0) > 0;
            // Pairs with neither a later UI change nor a recorded last-changed frame are skipped.
            if (!hasPostUiChange && !start.LastChangedFrame.HasValue)
                continue;

            if (start.LastChangedFrame.HasValue)
            {
                // Example: start at 1000 with last change 1300 gives 300 ms. This exceeds the 250
                // limit, but it is reported only when the pause_end has no UI change.
                var duration = start.LastChangedFrame.Value - start.Timestamp;
                if (!hasPostUiChange && duration > 250)
                {
                    yield return $"Isolated pause exceeds max duration at index {i}: duration={duration}ms";
                }

                continue;
            }

            // This is reached only without a LastChangedFrame, and the skip above means a UI
            // change is then present.
            if (hasPostUiChange)
            {
                yield return $"Isolated pause has UI change but missing last change timestamp at index {i}.";
            }
        }
    }
}
