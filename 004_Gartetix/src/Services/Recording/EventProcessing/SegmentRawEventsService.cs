/*
 * Turns a recorded stream of tracked input events into timeline segments, each with a start and
 * end for the action itself and a wider pre-intent/post-intent window around it. Process first
 * rewrites action_sequence pause starts whose very next event is a pause_end into isolated ones.
 * CreateSegments then walks the list once by index: actions and isolated pause pairs become
 * segments, while movements (events with a null type) are either absorbed into a neighbouring
 * window or stepped over. A final pass tags segments with a preceding action_sequence pause start
 * and drops pause_play segments.
 */
namespace Gartetix.Services.Recording.EventProcessing;

using Gartetix.Core.Models.Events;
using Gartetix.Core.Models.Recording;

public static class SegmentRawEventsService
{
    /// <summary>
    /// Outcome of handling one event. NextIndex is where the walk resumes, and LastValidSegmentEnd
    /// is the index of the first event after this segment, whose timestamp becomes the next
    /// segment's default pre-intent. IsValidSegment false means the events were consumed without
    /// producing a segment.
    /// </summary>
    private class SegmentResult
    {
        public EventSegment? Segment { get; set; }
        public int NextIndex { get; set; }
        public int LastValidSegmentEnd { get; set; }
        public bool IsValidSegment { get; set; }
    }

    /// <summary>
    /// Maps a raw event type to the segment type it produces, with start events of two-event
    /// actions mapped to the action's base name; any type missing here yields an "unknown_event"
    /// segment.
    /// </summary>
    private static readonly Dictionary<string, string> EventTypeMap = new()
    {
        { "left_click", "left_click" },
        { "pause_play", "pause_play" },
        { "right_click", "right_click" },
        { "multiple_click_start", "multiple_click" },
        { "key_command", "key_command" },
        { "text_input", "text_input" },
        { "scroll_start", "scroll" },
        { "drag_start", "drag_drop" },
        { "key_command_start", "key_command" },
        { "text_input_start", "text_input" },
        { "pause_start", "pause" },
        { "pause_end", "pause" }
    };

    /// <summary>
    /// Pairs each start type with the end type that closes it; a regular event whose type is a key
    /// here becomes a segment spanning from the start to the first later event of the paired type.
    /// </summary>
    private static readonly Dictionary<string, string> ContinuousEventMap = new()
    {
        { "pause_start", "pause_end" },
        { "multiple_click_start", "multiple_click_end" },
        { "scroll_start", "scroll_end" },
        { "drag_start", "drag_end" },
        { "key_command_start", "key_command_end" },
        { "text_input_start", "text_input_end" },
    };
    /// <summary>
    /// Trailing movements are absorbed into an event's post-intent only while they fall within this
    /// many ms of the event.
    /// </summary>
    private const int MinPostEventMovementTimeMs = 250;
    /// <summary>
    /// Isolated pause pairs with a zero or negative duration yield no segment.
    /// </summary>
    private const int MinStandalonePauseSegmentDurationMs = 1;
    /// <summary>
    /// Single-event segments whose pre-to-post-intent span is shorter than this get their
    /// pre-intent pulled earlier to reach it.
    /// </summary>
    private const int MinClickSegmentDurationMs = 100;
    private const string PauseTypeIsolated = "isolated";
    private const string PauseTypeActionSequence = "action_sequence";

    public static SegmentProcessingResult Process(List<TrackedEventData> events)
    {
        // An empty input is handed back as the same list; non-empty input always comes back as a
        // new list.
        if (events.Count == 0)
        {
            return new SegmentProcessingResult
            {
                Events = events,
                Segments = [],
                ModifiedEvents = false
            };
        }

        var (modifiedEvents, hasModifications) = ConvertLongActionSequencePausesToIsolated(events);
        var segments = CreateSegments(modifiedEvents);

        return new SegmentProcessingResult
        {
            Events = modifiedEvents,
            Segments = segments,
            ModifiedEvents = hasModifications
        };
    }

    /// <summary>
    /// Builds a new list so the caller's list is untouched. An action_sequence pause_start whose
    /// very next event is a pause_end is rewritten as isolated and later yields its own pause
    /// segment, so [pause_start(action_sequence), pause_end] becomes [pause_start(isolated),
    /// pause_end]. Starts with a null PauseType are left alone.
    /// </summary>
    private static (List<TrackedEventData> events, bool modified) ConvertLongActionSequencePausesToIsolated(List<TrackedEventData> events)
    {
        var result = events.ToList();
        var modified = false;

        if (result.Count < 2)
            return (result, modified);

        for (var i = 0; i < result.Count - 1; i++)
        {
            var pauseStart = result[i];
            var pauseEnd = result[i + 1];

            if (!IsPauseStartEvent(pauseStart) || pauseStart.PauseType != PauseTypeActionSequence || !IsPauseEndEvent(pauseEnd))
                continue;

            result[i] = pauseStart.With(pauseType: PauseTypeIsolated, includePauseType: true);
            modified = true;
        }

        return (result, modified);
    }

    /// <summary>
    /// lastValidSegmentEnd is an event index, not a time. It starts at 0, so the first segment's
    /// default pre-intent is the first event's timestamp, and only valid segments move it, so
    /// skipped pauses and movements fall inside the next segment's pre-intent window.
    /// </summary>
    private static List<EventSegment> CreateSegments(List<TrackedEventData> events)
    {
        var segments = new List<EventSegment>();
        var eventCount = events.Count;
        var currentIndex = 0;
        var lastValidSegmentEnd = 0;

        while (currentIndex < eventCount)
        {
            var currentEvent = events[currentIndex];
            SegmentResult? result = null;

            if (IsRegularEvent(currentEvent))
                result = ProcessRegularEvent(events, currentIndex, eventCount, lastValidSegmentEnd);
            else if (IsPauseStartEvent(currentEvent))
                result = ProcessPauseEvent(events, currentIndex, eventCount, lastValidSegmentEnd);

            // Movements and stray pause_end events produce no result and are stepped over one at a
            // time.
            if (result == null)
            {
                currentIndex++;
                continue;
            }

            if (result.IsValidSegment && result.Segment != null)
            {
                segments.Add(result.Segment);
                lastValidSegmentEnd = result.LastValidSegmentEnd;
            }

            currentIndex = result.NextIndex;
        }

        // pause_play segments are dropped only after AddPauseStartTimesToSegments, so they still
        // bound the search window of the segment after them, and they have already advanced
        // lastValidSegmentEnd.
        return AddPauseStartTimesToSegments(segments, events)
            .Where(s => s.Type != "pause_play")
            .ToList();
    }

    /// <summary>
    /// isLastActionEvent is decided at the start event; continuous actions recompute it at their
    /// end event before computing the post-intent.
    /// </summary>
    private static SegmentResult? ProcessRegularEvent(
        List<TrackedEventData> events,
        int currentIndex,
        int eventCount,
        int lastValidSegmentEnd)
    {
        var currentEvent = events[currentIndex];
        var eventType = currentEvent.EventType;

        if (eventType is null or "pause_start" or "pause_end")
            return null;

        var segmentType = EventTypeMap.GetValueOrDefault(eventType, "unknown_event");
        var isLastActionEvent = IsLastActionEvent(events, currentIndex, eventCount);

        if (IsContinuousEvent(eventType))
            return ProcessContinuousEvent(events, currentIndex, eventCount, eventType, segmentType, lastValidSegmentEnd, isLastActionEvent);

        return ProcessSingleEvent(events, currentIndex, eventCount, currentEvent, segmentType, lastValidSegmentEnd, isLastActionEvent);
    }

    /// <summary>
    /// Handles point-like actions, and continuous starts with no matching end. Start and end are
    /// the same timestamp, trailing movements (or, for the last action, every remaining event)
    /// stretch the post-intent, and the pre-intent starts at the first event not claimed by the
    /// previous segment, widened by AdjustedPreIntentTime when the window is short. The result is
    /// always valid.
    /// </summary>
    private static SegmentResult ProcessSingleEvent(
        List<TrackedEventData> events,
        int currentIndex,
        int eventCount,
        TrackedEventData currentEvent,
        string segmentType,
        int lastValidSegmentEnd,
        bool isLastEvent)
    {
        var startTime = currentEvent.Timestamp;
        var endTime = currentEvent.Timestamp;
        var context = currentEvent.Context;
        var nextIndex = currentIndex + 1;

        // Example: a click at 1000 followed by movements at 1100, 1240 and 1300 gives
        // postIntentTime 1240 and an index pointing at the 1300 movement, which the walk then
        // steps over but which becomes the next segment's default pre-intent.
        var (postIntentTime, adjustedNextIndex) = CalculatePostIntentTime(events, nextIndex, eventCount, currentEvent, isLastEvent);
        var preIntentTime = AdjustedPreIntentTime(
            events,
            currentIndex,
            currentEvent,
            segmentType,
            events[lastValidSegmentEnd].Timestamp,
            postIntentTime);

        var segment = CreateSegment(segmentType, startTime, endTime, preIntentTime, postIntentTime, context);

        return new SegmentResult
        {
            Segment = segment,
            NextIndex = adjustedNextIndex,
            LastValidSegmentEnd = adjustedNextIndex,
            IsValidSegment = true
        };
    }

    /// <summary>
    /// Only ever moves the pre-intent earlier. Example: default 950 and post 1000 give a 50 ms
    /// span, so the minimum start is 900; with no borrowable pause the result is 900, with a pause
    /// that started at 920 it is 920 because the pause start caps the reach, and with one at 800 it
    /// stays 900.
    /// </summary>
    private static int AdjustedPreIntentTime(
        List<TrackedEventData> events,
        int currentIndex,
        TrackedEventData currentEvent,
        string segmentType,
        int defaultPreIntentTime,
        int postIntentTime)
    {
        if (segmentType == "pause")
            return defaultPreIntentTime;

        var defaultDuration = Math.Max(1, postIntentTime - defaultPreIntentTime);
        if (defaultDuration >= MinClickSegmentDurationMs)
            return defaultPreIntentTime;

        var previousTimelineBoundary = defaultPreIntentTime;
        // Clamped at 0 so an event in the first 100 ms can't get a negative pre-intent.
        var minimumClickIntentStart = Math.Max(0, postIntentTime - MinClickSegmentDurationMs);
        var borrowablePauseStart = FindBorrowablePauseStartTime(events, currentIndex, currentEvent.Timestamp);
        if (borrowablePauseStart.HasValue)
            return Math.Min(
                previousTimelineBoundary,
                Math.Max(borrowablePauseStart.Value, minimumClickIntentStart));

        return Math.Min(previousTimelineBoundary, minimumClickIntentStart);
    }

    /// <summary>
    /// Looks back past movements for a pause_end no later than the click, then further back for its
    /// pause_start, passing over movements but giving up at any action or another pause_end. The
    /// found start limits how far AdjustedPreIntentTime may reach back.
    /// </summary>
    private static int? FindBorrowablePauseStartTime(List<TrackedEventData> events, int currentIndex, int clickTime)
    {
        if (currentIndex <= 0)
            return null;

        var index = currentIndex - 1;
        while (index >= 0 && IsMovementEvent(events[index]))
            index--;

        if (index < 0 || !IsPauseEndEvent(events[index]) || events[index].Timestamp > clickTime)
            return null;

        for (var scanIndex = index - 1; scanIndex >= 0; scanIndex--)
        {
            var evt = events[scanIndex];

            if (IsPauseStartEvent(evt))
                return evt.Timestamp;

            if (IsRegularEvent(evt) || IsPauseEndEvent(evt))
                break;
        }

        return null;
    }

    /// <summary>
    /// Unlike single events, the pre-intent is not widened. Everything from the start to the first
    /// later event of the paired end type is folded into one segment and stepped over by the walk,
    /// including any actions in between, and the context comes from the end event.
    /// </summary>
    private static SegmentResult ProcessContinuousEvent(
        List<TrackedEventData> events,
        int currentIndex,
        int eventCount,
        string eventCode,
        string segmentType,
        int lastValidSegmentEnd,
        bool isLastEvent)
    {
        var currentEvent = events[currentIndex];
        var startTime = currentEvent.Timestamp;
        var preIntentTime = events[lastValidSegmentEnd].Timestamp;
        var endIndex = FindContinuousEventEnd(events, currentIndex, eventCount, eventCode);

        // Without a closing event, the start is treated as a single event.
        if (endIndex == null)
            return ProcessSingleEvent(events, currentIndex, eventCount, currentEvent, segmentType, lastValidSegmentEnd, isLastEvent);

        var endEvent = events[endIndex.Value];
        var endTime = endEvent.Timestamp;
        var context = endEvent.Context;
        var nextIndex = endIndex.Value + 1;

        // Whether this is the last action is re-evaluated after the end event, so actions between
        // start and end no longer count.
        var (postIntentTime, adjustedNextIndex) = CalculatePostIntentTime(events, nextIndex, eventCount, endEvent, IsLastActionEvent(events, endIndex.Value, eventCount));
        var segment = CreateSegment(segmentType, startTime, endTime, preIntentTime, postIntentTime, context);

        return new SegmentResult
        {
            Segment = segment,
            NextIndex = adjustedNextIndex,
            LastValidSegmentEnd = adjustedNextIndex,
            IsValidSegment = true
        };
    }

    /// <summary>
    /// Takes the first later event of the end type with no nesting, so scroll_start, scroll_start,
    /// scroll_end closes the first start at that single scroll_end.
    /// </summary>
    private static int? FindContinuousEventEnd(
        List<TrackedEventData> events,
        int startIndex,
        int eventCount,
        string eventCode)
    {
        if (!ContinuousEventMap.TryGetValue(eventCode, out var endEventType))
            return null;

        if (startIndex + 1 >= eventCount)
            return null;

        for (var i = startIndex + 1; i < eventCount; i++)
            if (events[i].EventType == endEventType)
                return i;

        return null;
    }

    /// <summary>
    /// Skipped pairs return IsValidSegment false, so lastValidSegmentEnd stays put and their time
    /// falls into the next segment's pre-intent window.
    /// </summary>
    private static SegmentResult ProcessPauseEvent(
        List<TrackedEventData> events,
        int currentIndex,
        int eventCount,
        int lastValidSegmentEnd)
    {
        if (!IsValidPausePair(events, currentIndex, eventCount))
        {
            return new SegmentResult
            {
                NextIndex = currentIndex + 1,
                IsValidSegment = false
            };
        }

        var pauseStart = events[currentIndex];
        var pauseEnd = events[currentIndex + 1];

        // Only create segments for isolated pause events (2 events only)
        // Action sequence pauses are skipped since their Start/End were already used for intents
        if ((pauseStart.PauseType ?? PauseTypeActionSequence) != PauseTypeIsolated)
        {
            // Process has already turned every action_sequence start followed directly by its end
            // into an isolated one, so this branch catches starts whose PauseType is null or any
            // other value.
            return new SegmentResult
            {
                NextIndex = currentIndex + 2,
                IsValidSegment = false
            };
        }

        // Only create standalone pause segments that last at least MinStandalonePauseSegmentDurationMs
        var pauseDuration = pauseEnd.Timestamp - pauseStart.Timestamp;
        if (pauseDuration < MinStandalonePauseSegmentDurationMs)
        {
            return new SegmentResult
            {
                NextIndex = currentIndex + 2,
                IsValidSegment = false
            };
        }

        // Measured from the pause_start, whose next event is the pause_end, so only later actions
        // or isolated pause starts make this false.
        var isLastEvent = IsLastActionEvent(events, currentIndex, eventCount);
        var segment = CreatePauseSegment(events, currentIndex, pauseStart, pauseEnd, lastValidSegmentEnd, isLastEvent, eventCount);
        var nextIndex = currentIndex + 2; // Skip both pause_start and pause_end

        // As the last action, the pause consumes every remaining event, so the walk ends here.
        if (isLastEvent)
            (_, nextIndex) = CalculatePostIntentTime(events, nextIndex, eventCount, pauseEnd, isLastEvent);

        return new SegmentResult
        {
            Segment = segment,
            NextIndex = nextIndex,
            LastValidSegmentEnd = nextIndex,
            IsValidSegment = true
        };
    }

    /// <summary>
    /// The pre-intent reaches back over the movements immediately before the pause_start instead of
    /// using lastValidSegmentEnd. The post-intent is the pause end unless this is the last action,
    /// when it may stretch to the final event's timestamp. A null UiChange counts as zero, giving
    /// pause_idle.
    /// </summary>
    private static EventSegment CreatePauseSegment(
        List<TrackedEventData> events,
        int pauseStartIndex,
        TrackedEventData pauseStart,
        TrackedEventData pauseEnd,
        int lastValidSegmentEnd,
        bool isLastEvent,
        int eventCount)
    {
        var preIntentTime = FindPauseLeadInStartTime(events, pauseStartIndex, pauseStart.Timestamp);
        var startTime = pauseStart.Timestamp;
        var endTime = pauseEnd.Timestamp;
        var postIntentTime = endTime;

        // For last event, extend postIntentTime with remaining events
        if (isLastEvent)
            (postIntentTime, _) = CalculatePostIntentTime(
                events,
                lastValidSegmentEnd + 2,
                eventCount,
                pauseEnd,
                isLastEvent);

        var predictivePauseType = pauseEnd.UiChange.GetValueOrDefault() > 0
            ? "ui_change"
            : "pause_idle";

        // Type is "pause" for 2-event pauses (pause_start + pause_end)
        return CreateSegment("pause", startTime, endTime, preIntentTime, postIntentTime, null, predictivePauseType);
    }

    /// <summary>
    /// Returns the timestamp of the earliest movement in the unbroken run just before the
    /// pause_start, so movements at 500 and 600 before a pause_start at 700 give 500. The walk
    /// doesn't stop at the previous segment's end, so it can reach movements already inside that
    /// segment's post-intent.
    /// </summary>
    private static int FindPauseLeadInStartTime(List<TrackedEventData> events, int pauseStartIndex, int defaultPreIntentTime)
    {
        if (pauseStartIndex <= 0)
            return defaultPreIntentTime;

        var leadInStartIndex = pauseStartIndex;
        for (var i = pauseStartIndex - 1; i >= 0; i--)
        {
            var evt = events[i];
            if (!IsMovementEvent(evt))
                break;

            leadInStartIndex = i;
        }

        return leadInStartIndex != pauseStartIndex
            ? events[leadInStartIndex].Timestamp
            : defaultPreIntentTime;
    }

    /// <summary>
    /// Returns the post-intent time together with the index the walk resumes at.
    /// </summary>
    private static (int postIntentTime, int nextIndex) CalculatePostIntentTime(
        List<TrackedEventData> events,
        int nextIndex,
        int eventCount,
        TrackedEventData currentEvent,
        bool isLastEvent)
    {
        var initialPostIntentTime = currentEvent.Timestamp;

        if (isLastEvent)
            return CalculateLastEventPostIntentTime(events, nextIndex, eventCount, currentEvent);

        return CalculateRegularPostIntentTime(events, nextIndex, eventCount, initialPostIntentTime);
    }

    /// <summary>
    /// Consumes the rest of the list: the post-intent becomes the final event's timestamp, or the
    /// event's own when nothing follows, and nextIndex becomes eventCount, which ends the walk.
    /// </summary>
    private static (int postIntentTime, int nextIndex) CalculateLastEventPostIntentTime(
        List<TrackedEventData> events,
        int nextIndex,
        int eventCount,
        TrackedEventData currentEvent)
    {
        var postIntentTime = currentEvent.Timestamp;

        // For last event, include ALL remaining events (ignore the movement time window)
        if (nextIndex < eventCount)
        {
            for (var i = nextIndex; i < eventCount; i++)
            {
                var nextEvent = events[i];
                postIntentTime = nextEvent.Timestamp;
            }
        }

        return (postIntentTime, eventCount); // Skip all remaining events by returning eventCount
    }

    private static (int postIntentTime, int nextIndex) CalculateRegularPostIntentTime(
        List<TrackedEventData> events,
        int nextIndex,
        int eventCount,
        int initialPostIntentTime)
    {
        return ExtendPostIntentTimeWithMovements(events, nextIndex, eventCount, initialPostIntentTime);
    }

    /// <summary>
    /// Stops at the first non-movement or the first movement past eventTime + 250 ms; a movement
    /// exactly at the limit is still included. With no qualifying movement it returns the event's
    /// own time and startIndex unchanged.
    /// </summary>
    private static (int postIntentTime, int nextIndex) ExtendPostIntentTimeWithMovements(
        List<TrackedEventData> events,
        int startIndex,
        int eventCount,
        int eventTime)
    {
        var postIntentTime = eventTime;
        var nextIndex = startIndex;
        var maxEventTime = eventTime + MinPostEventMovementTimeMs;

        // Extend end time with all consecutive movement events
        for (var j = startIndex; j < eventCount; j++)
        {
            var nextEvent = events[j];
            var isMovementEvent = nextEvent.EventType is null;

            if (!isMovementEvent)
                break;

            var movementTime = nextEvent.Timestamp;
            if (movementTime > maxEventTime)
                break;

            // Extend postIntentTime to include movement events (no distance filtering)
            postIntentTime = movementTime;
            nextIndex = j + 1;
        }

        return (postIntentTime, nextIndex);
    }

    private static EventSegment CreateSegment(
        string type,
        int startTime,
        int endTime,
        int preIntentTime,
        int postIntentTime,
        EventContext? context,
        string? predictivePauseType = null)
    {
        return new EventSegment
        {
            Type = type,
            StartTime = startTime,
            EndTime = endTime,
            PreIntentTime = preIntentTime,
            PostIntentTime = postIntentTime,
            Context = context,
            PredictivePauseType = predictivePauseType
        };
    }

    /// <summary>
    /// Searches the gap strictly between the previous segment's post-intent (0 for the first
    /// segment) and this segment's start for an action_sequence pause_start, and records the first
    /// one found. Example: previous post-intent 1240, segment start 2000 and such a start at 1500
    /// give PauseStartTime 1500. Starts that Process turned isolated are not matched.
    /// </summary>
    private static List<EventSegment> AddPauseStartTimesToSegments(List<EventSegment> segments, List<TrackedEventData> events)
    {
        if (segments.Count == 0)
            return segments;

        var result = new List<EventSegment>(segments);

        for (var i = 0; i < segments.Count; i++)
        {
            var currentSegment = segments[i];

            // Look for ongoing action sequence pauses that overlap with this segment's timeline
            var windowStartTime = 0;
            if (i > 0)
            {
                windowStartTime = segments[i - 1].PostIntentTime;
            }
            var windowEndTime = currentSegment.StartTime;

            var sequencePauseStart = FindActionSequencePauseStartInTimeWindow(events, windowStartTime, windowEndTime);

            if (sequencePauseStart.HasValue)
            {
                result[i] = currentSegment.WithPauseStartTime(sequencePauseStart.Value);
            }
        }

        return result;
    }

    /// <summary>
    /// Scans the whole list on each call and returns the first match in list order.
    /// </summary>
    private static int? FindActionSequencePauseStartInTimeWindow(List<TrackedEventData> events, int startTime, int endTime)
    {
        foreach (var evt in events)
        {
            // Check if event is within the timeline window and is an action sequence pause_start
            if (evt.Timestamp > startTime && evt.Timestamp < endTime &&
                IsPauseStartEvent(evt) && evt.PauseType == PauseTypeActionSequence)
                return evt.Timestamp;
        }
        return null;
    }

    // Helper methods
    private static bool IsRegularEvent(TrackedEventData evt)
    {
        return evt.EventType is not null && evt.EventType != "pause_start" && evt.EventType != "pause_end";
    }

    private static bool IsMovementEvent(TrackedEventData evt)
    {
        return evt.EventType is null;
    }

    private static bool IsPauseEvent(TrackedEventData evt)
    {
        return evt.EventType is "pause_start" or "pause_end";
    }

    private static bool IsPauseStartEvent(TrackedEventData evt)
    {
        return evt.EventType == "pause_start";
    }

    private static bool IsPauseEndEvent(TrackedEventData evt)
    {
        return evt.EventType == "pause_end";
    }

    private static bool IsContinuousEvent(string eventCode)
    {
        return ContinuousEventMap.ContainsKey(eventCode);
    }

    /// <summary>
    /// Pause pairs must be adjacent; any event between a pause_start and its pause_end makes the
    /// start invalid here.
    /// </summary>
    private static bool IsValidPausePair(List<TrackedEventData> events, int currentIndex, int eventCount)
    {
        return currentIndex + 1 < eventCount && IsPauseEndEvent(events[currentIndex + 1]);
    }

    /// <summary>
    /// True when nothing after currentIndex would start another segment. Movements, pause_end
    /// events and non-isolated pause starts don't count, so a click followed only by movements and
    /// an action_sequence pause is the last action.
    /// </summary>
    private static bool IsLastActionEvent(List<TrackedEventData> events, int currentIndex, int eventCount)
    {
        if (currentIndex + 1 >= eventCount)
            return true;

        for (var i = currentIndex + 1; i < eventCount; i++)
        {
            var evt = events[i];
            if (IsRegularEvent(evt))
                return false;

            if (IsPauseStartEvent(evt) && evt.PauseType == PauseTypeIsolated)
                return false;
        }

        return true;
    }
}
