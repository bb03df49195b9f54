/*
 * Splits a list of tracked input events into EventSegment spans, each with start and end times
 * plus a wider pre-intent and post-intent window. A first pass copies the list and promotes
 * action-sequence pause starts that are directly followed by a pause end to isolated play pauses.
 * A second pass walks the list by index. Regular events go to single or continuous handling, pause
 * starts go to pause handling, and movement events (null EventType) are either skipped or absorbed
 * into a segment's post-intent window. Each handler returns where scanning resumes and an index
 * whose timestamp becomes the next segment's default pre-intent. Finally, pause start times found
 * between segments are attached, and pause_play segments are dropped.
 */
using Gartetix.Core.Models.Events;
using Gartetix.Core.Models.Recording;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gartetix.Services.Recording.EventProcessing
{
    public static class SegmentRawEventsService
    {
        /// <summary>
        /// Maps raw event codes to segment types. The start codes of continuous actions collapse to
        /// their base type, so scroll_start becomes scroll. Codes not listed here fall back to
        /// "unknown_event", including an end code such as scroll_end that reaches the main loop
        /// without a matching start. The pause entries are never looked up through
        /// ProcessRegularEvent, which rejects pause codes first.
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
        /// Pairs each start code with the end code that FindContinuousEventEnd searches for. An
        /// event code counts as continuous exactly when it is a key here.
        /// </summary>
        private static readonly Dictionary<string, string> ContinuousEventMap = new()
        {
            { "pause_start", "pause_end" },
            { "multiple_click_start", "multiple_click_end" },
            { "scroll_start", "scroll_end" },
            { "drag_start", "drag_end" },
            { "key_command_start", "key_command_end" },
            { "text_input_start", "text_input_end" }
        };

        /// <summary>
        /// Window after an event within which trailing movement events are absorbed into its
        /// post-intent time. It is measured from the event's own timestamp, not from the previous
        /// movement.
        /// </summary>
        private const int MinPostEventMovementTimeMs = 250;
        /// <summary>
        /// With a value of 1, an isolated pause pair is dropped only when its end is not later than
        /// its start.
        /// </summary>
        private const int MinStandalonePauseSegmentDurationMs = 1;
        /// <summary>
        /// Minimum span from pre-intent to post-intent for every non-pause single event, not only
        /// clicks. Shorter spans are widened backwards by AdjustedPreIntentTime.
        /// </summary>
        private const int MinClickSegmentDurationMs = 100;
        private const string PauseTypeIsolated = "isolated";
        private const string PauseTypeActionSequence = "action_sequence";

        /// <summary>
        /// Empty input returns the same list instance with no segments. Otherwise Events is a new
        /// list and the caller's list is left as it was; ModifiedEvents reports whether any pause
        /// was promoted.
        /// </summary>
        public static SegmentProcessingResult Process(List<TrackedEventData> events)
        {
            if (events.Count == 0)
            {
                return new SegmentProcessingResult
                {
                    Events = events,
                    Segments = new List<EventSegment>(),
                    ModifiedEvents = false
                };
            }

            // Conversion must run first. Without it, CreateSegments would treat these pause pairs
            // as action-sequence pauses and create no segment for them.
            var (processedEvents, modifiedEvents) = ConvertLongActionSequencePausesToIsolated(events);
            var segments = CreateSegments(processedEvents);

            return new SegmentProcessingResult
            {
                Events = processedEvents,
                Segments = segments,
                ModifiedEvents = modifiedEvents
            };
        }

        private static (List<TrackedEventData> events, bool modified) ConvertLongActionSequencePausesToIsolated(List<TrackedEventData> events)
        {
            // The list is copied so that replacing elements below never touches the caller's list.
            var processedEvents = events.ToList();
            var modified = false;

            if (processedEvents.Count < 2)
                return (processedEvents, modified);

            for (int i = 0; i < processedEvents.Count - 1; i++)
            {
                var current = processedEvents[i];
                var next = processedEvents[i + 1];

                if (IsPauseStartEvent(current) &&
                    current.PauseType == PauseTypeActionSequence &&
                    IsPauseEndEvent(next))
                {
                    // The new type and isPlaySegment = true are set together on the replacement
                    // stored at the same index.
                    processedEvents[i] = current.With(
                        pauseType: PauseTypeIsolated,
                        isPlaySegment: true);
                    modified = true;
                }
            }

            return (processedEvents, modified);
        }

        /// <summary>
        /// lastValidSegmentEnd is an index, not a time. It starts at 0, so the first segment's
        /// default pre-intent is the first event's timestamp. After each valid segment it moves to
        /// the index just past the events that segment consumed.
        /// </summary>
        private static List<EventSegment> CreateSegments(List<TrackedEventData> events)
        {
            var segments = new List<EventSegment>();
            int eventCount = events.Count;
            int i = 0;
            int lastValidSegmentEnd = 0;

            while (i < eventCount)
            {
                var currentEvent = events[i];
                SegmentResult? result;

                if (IsRegularEvent(currentEvent))
                {
                    result = ProcessRegularEvent(events, i, eventCount, lastValidSegmentEnd);
                }
                else if (IsPauseStartEvent(currentEvent))
                {
                    result = ProcessPauseEvent(events, i, eventCount, lastValidSegmentEnd);
                }
                else
                {
                    // Movement events, and pause_end events not consumed as part of a pair, are
                    // stepped over one at a time here.
                    i++;
                    continue;
                }

                if (result == null)
                {
                    i++;
                    continue;
                }

                // Invalid results, such as unpaired or non-isolated pauses, add nothing and leave
                // lastValidSegmentEnd unchanged. Their NextIndex still moves the walk past the
                // events they examined.
                if (result.IsValidSegment && result.Segment != null)
                {
                    segments.Add(result.Segment);
                    lastValidSegmentEnd = result.LastValidSegmentEnd;
                }

                i = result.NextIndex;
            }

            // Pause start times are attached before the filter runs. A pause_play segment is
            // therefore dropped from the output, but it still bounds the search window of the
            // segment after it, and its events have already advanced lastValidSegmentEnd.
            return AddPauseStartTimesToSegments(segments, events)
                .Where(s => s.Type != "pause_play")
                .ToList();
        }

        /// <summary>
        /// Returns null for movement and pause events, so the caller just steps past them. Every
        /// other code is mapped to a segment type and handled as either continuous or single.
        /// </summary>
        private static SegmentResult? ProcessRegularEvent(
            List<TrackedEventData> events,
            int currentIndex,
            int eventCount,
            int lastValidSegmentEnd)
        {
            var currentEvent = events[currentIndex];
            var eventCode = currentEvent.EventType;
            
            // Skip movement-only events (EventType is null)
            if (eventCode == null || eventCode == "pause_start" || eventCode == "pause_end")
            {
                return null;
            }

            var segmentType = EventTypeMap.GetValueOrDefault(eventCode, "unknown_event");
            // Computed at the start event. For a continuous event it is used only if no matching
            // end event is found.
            bool isLastEvent = IsLastActionEvent(events, currentIndex, eventCount);

            if (IsContinuousEvent(eventCode))
            {
                return ProcessContinuousEvent(events, currentIndex, eventCount, eventCode, segmentType, lastValidSegmentEnd, isLastEvent);
            }

            return ProcessSingleEvent(events, currentIndex, eventCount, currentEvent, segmentType, lastValidSegmentEnd, isLastEvent);
        }

        /// <summary>
        /// A single event is a zero-length span: its start and end both equal its timestamp, and
        /// only the intent window around it has width. Scanning resumes after the movements
        /// absorbed into the post-intent window, and that same index seeds the next segment's
        /// pre-intent.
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
            int clickTime = currentEvent.Timestamp;
            int startTime = currentEvent.Timestamp;
            var context = currentEvent.Context;
            
            int nextIndex = currentIndex + 1;
            var (postIntentTime, nextIndexAfterPost) = CalculatePostIntentTime(events, nextIndex, eventCount, currentEvent, isLastEvent);
            // The default pre-intent is the timestamp of the first event after the previous
            // segment's consumed range, or of the first event in the list. It is then widened if
            // the resulting span is too short.
            int preIntentTime = AdjustedPreIntentTime(
                events,
                currentIndex,
                currentEvent,
                segmentType,
                events[lastValidSegmentEnd].Timestamp,
                postIntentTime);

            var segment = CreateSegment(segmentType, startTime, clickTime, preIntentTime, postIntentTime, context);

            return new SegmentResult
            {
                Segment = segment,
                NextIndex = nextIndexAfterPost,
                LastValidSegmentEnd = nextIndexAfterPost,
                IsValidSegment = true
            };
        }

        /// <summary>
        /// Widens short windows backwards without ever moving the pre-intent later than the
        /// default. Example: a default of 5000 and a post-intent of 5040 give a 40 ms span, so the
        /// floor is 4940. With no borrowable pause the result is 4940. A pause start at 4900 gives
        /// max(4900, 4940) = 4940, and one at 4970 gives 4970, stopping at the pause.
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
            {
                return defaultPreIntentTime;
            }

            int eventDuration = Math.Max(1, postIntentTime - defaultPreIntentTime);
            if (eventDuration >= MinClickSegmentDurationMs)
            {
                return defaultPreIntentTime;
            }

            // Clamped at 0 so that an event near the start of the recording never gets a negative
            // pre-intent.
            int minimumPreIntentTime = Math.Max(0, postIntentTime - MinClickSegmentDurationMs);
            var borrowedPauseStartTime = FindBorrowablePauseStartTime(events, currentIndex, currentEvent.Timestamp);
            if (borrowedPauseStartTime.HasValue)
            {
                return Math.Min(
                    defaultPreIntentTime,
                    Math.Max(borrowedPauseStartTime.Value, minimumPreIntentTime));
            }

            return Math.Min(defaultPreIntentTime, minimumPreIntentTime);
        }

        /// <summary>
        /// Steps back over movement events from the event. The first non-movement found must be a
        /// pause_end no later than the click. The search then continues over earlier movements for
        /// that pause's pause_start, giving up at a regular event or another pause_end. Example:
        /// [pause_start@4900, move@4950, pause_end@4980, move@5000, click@5040] returns 4900.
        /// </summary>
        private static int? FindBorrowablePauseStartTime(
            List<TrackedEventData> events,
            int currentIndex,
            int clickTime)
        {
            if (currentIndex <= 0)
            {
                return null;
            }

            int previousIndex = currentIndex - 1;
            while (previousIndex >= 0 && IsMovementEvent(events[previousIndex]))
            {
                previousIndex--;
            }

            // Also null when only movements precede the event, or when the nearest non-movement is
            // a regular event or a pause_start.
            if (previousIndex < 0 || !IsPauseEndEvent(events[previousIndex]) ||
                events[previousIndex].Timestamp > clickTime)
            {
                return null;
            }

            for (int pauseStartIndex = previousIndex - 1; pauseStartIndex >= 0; pauseStartIndex--)
            {
                var candidate = events[pauseStartIndex];
                if (IsPauseStartEvent(candidate))
                {
                    return candidate.Timestamp;
                }

                if (IsRegularEvent(candidate) || IsPauseEndEvent(candidate))
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Spans from the start event to the first matching end event. Every event in between,
        /// including other regular events, is swallowed into this segment and never processed on
        /// its own. The pre-intent is the plain default, without the short-span widening applied to
        /// single events.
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
            int startTime = currentEvent.Timestamp;
            int preIntentTime = events[lastValidSegmentEnd].Timestamp;

            var continuousEventEnd = FindContinuousEventEnd(events, currentIndex, eventCount, eventCode);
            
            // With no matching end, the start event is handled as a zero-length single event, so
            // AdjustedPreIntentTime may widen its window.
            if (continuousEventEnd == null)
            {
                return ProcessSingleEvent(events, currentIndex, eventCount, currentEvent, segmentType, lastValidSegmentEnd, isLastEvent);
            }

            var endEvent = events[continuousEventEnd.Value];
            int endTime = endEvent.Timestamp;
            var context = endEvent.Context;
            
            int nextIndex = continuousEventEnd.Value + 1;
            // Whether this is the last action is judged at the end event, so events after the end
            // can still be absorbed up to the end of the list.
            var (postIntentTime, nextIndexAfterPost) = CalculatePostIntentTime(events, nextIndex, eventCount, endEvent, IsLastActionEvent(events, continuousEventEnd.Value, eventCount));

            var segment = CreateSegment(segmentType, startTime, endTime, preIntentTime, postIntentTime, context);

            return new SegmentResult
            {
                Segment = segment,
                NextIndex = nextIndexAfterPost,
                LastValidSegmentEnd = nextIndexAfterPost,
                IsValidSegment = true
            };
        }

        /// <summary>
        /// Returns the index of the first later event carrying the expected end code, so nested
        /// starts of the same kind pair with the earliest end. Returns null for codes with no map
        /// entry or when the start is the final event.
        /// </summary>
        private static int? FindContinuousEventEnd(List<TrackedEventData> events, int startIndex, int eventCount, string eventCode)
        {
            if (!ContinuousEventMap.TryGetValue(eventCode, out var expectedEndCode))
            {
                return null;
            }

            if (startIndex + 1 >= eventCount)
            {
                return null;
            }

            for (int j = startIndex + 1; j < eventCount; j++)
            {
                if (events[j].EventType == expectedEndCode)
                {
                    return j;
                }
            }

            return null;
        }

        private static SegmentResult ProcessPauseEvent(
            List<TrackedEventData> events,
            int currentIndex,
            int eventCount,
            int lastValidSegmentEnd)
        {
            // A pause_start not directly followed by pause_end advances the walk by one index. Its
            // later pause_end then falls through the main loop as a non-regular event.
            if (!IsValidPausePair(events, currentIndex, eventCount))
            {
                return new SegmentResult { NextIndex = currentIndex + 1, IsValidSegment = false };
            }

            var pauseStart = events[currentIndex];
            var pauseEnd = events[currentIndex + 1];
            
            // A missing PauseType counts as action_sequence. The conversion pass has already
            // promoted explicit action-sequence starts followed directly by pause_end, so
            // non-isolated pairs reaching here have a null type or some other value. Both events
            // are consumed without creating a segment.
            var actualPauseType = pauseStart.PauseType ?? PauseTypeActionSequence;
            if (actualPauseType != PauseTypeIsolated)
            {
                return new SegmentResult { NextIndex = currentIndex + 2, IsValidSegment = false };
            }

            // Drops pairs whose end time is equal to or earlier than the start time.
            if (pauseEnd.Timestamp - pauseStart.Timestamp < MinStandalonePauseSegmentDurationMs)
            {
                return new SegmentResult { NextIndex = currentIndex + 2, IsValidSegment = false };
            }

            bool isLastEvent = IsLastActionEvent(events, currentIndex, eventCount);
            var segment = CreatePauseSegment(
                events,
                currentIndex,
                pauseStart,
                pauseEnd,
                lastValidSegmentEnd,
                isLastEvent,
                eventCount);

            // If the pause is not the last action, the walk resumes right after pause_end without
            // absorbing trailing movements, which the main loop then skips one by one, and the
            // next pre-intent comes from the first event after the pause end. If it is the last
            // action, the walk resumes at eventCount and ends.
            int nextIndex = currentIndex + 2;
            if (isLastEvent)
            {
                var (_, lastIndex) = CalculatePostIntentTime(events, nextIndex, eventCount, pauseEnd, isLastEvent);
                nextIndex = lastIndex;
            }

            return new SegmentResult
            {
                Segment = segment,
                NextIndex = nextIndex,
                LastValidSegmentEnd = nextIndex,
                IsValidSegment = true
            };
        }

        /// <summary>
        /// Builds a pause segment with no context. Its pre-intent reaches back to the first of any
        /// movement events directly before the pause start.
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
            int preIntentTime = FindPauseLeadInStartTime(events, pauseStartIndex, pauseStart.Timestamp);

            int startTime = pauseStart.Timestamp;
            int endTime = pauseEnd.Timestamp;

            int postIntentTime = endTime;
            if (isLastEvent)
            {
                // When the pause is the last action, post-intent becomes the timestamp of the
                // final event in the list if the index passed lies inside the list. Otherwise it
                // stays at the pause end time.
                var (lastPostIntentTime, _) = CalculatePostIntentTime(events, lastValidSegmentEnd + 2, eventCount, pauseEnd, isLastEvent);
                postIntentTime = lastPostIntentTime;
            }

            // UiChange above zero marks the pause as ui_change. Null, zero or negative gives
            // pause_idle.
            var predictivePauseType = pauseEnd.UiChange.GetValueOrDefault() > 0 ? "ui_change" : "pause_idle";
            return CreateSegment("pause", startTime, endTime, preIntentTime, postIntentTime, null, predictivePauseType);
        }

        /// <summary>
        /// Example: [click@1000, move@1100, move@1200, pause_start@1500] gives 1100. When no
        /// movement comes directly before the pause start, the pause start's own time is used.
        /// </summary>
        private static int FindPauseLeadInStartTime(List<TrackedEventData> events, int pauseStartIndex, int defaultPreIntentTime)
        {
            if (pauseStartIndex <= 0)
            {
                return defaultPreIntentTime;
            }

            int leadInStartIndex = pauseStartIndex;
            for (int previousIndex = pauseStartIndex - 1; previousIndex >= 0; previousIndex--)
            {
                if (!IsMovementEvent(events[previousIndex]))
                {
                    break;
                }

                leadInStartIndex = previousIndex;
            }

            return leadInStartIndex == pauseStartIndex ? defaultPreIntentTime : events[leadInStartIndex].Timestamp;
        }

        /// <summary>
        /// For the last action, the window runs to the final event and all remaining events are
        /// consumed. Otherwise only trailing movements within 250 ms are absorbed.
        /// </summary>
        private static (int postIntentTime, int nextIndex) CalculatePostIntentTime(
            List<TrackedEventData> events,
            int nextIndex,
            int eventCount,
            TrackedEventData currentEvent,
            bool isLastEvent)
        {
            int initialPostIntentTime = currentEvent.Timestamp;
            
            if (isLastEvent)
            {
                return CalculateLastEventPostIntentTime(events, nextIndex, eventCount, currentEvent);
            }

            return CalculateRegularPostIntentTime(events, nextIndex, eventCount, initialPostIntentTime);
        }

        /// <summary>
        /// The loop leaves the final event's timestamp. Returning eventCount stops the caller's
        /// walk, so movements or non-isolated pause pairs after the last action never produce
        /// segments.
        /// </summary>
        private static (int postIntentTime, int nextIndex) CalculateLastEventPostIntentTime(List<TrackedEventData> events, int nextIndex, int eventCount, TrackedEventData currentEvent)
        {
            int lastPostIntentTime = currentEvent.Timestamp;
            if (nextIndex < eventCount)
            {
                for (int i = nextIndex; i < eventCount; i++)
                {
                    lastPostIntentTime = events[i].Timestamp;
                }
            }
            return (lastPostIntentTime, eventCount);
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
        /// Example: an event at 1000 followed by movements at 1100, 1240 and 1300 yields (1240,
        /// index of the 1300 movement), because 1300 exceeds 1000 + 250. Any non-movement event
        /// also stops the scan. If nothing is absorbed, it returns the event time and startIndex.
        /// </summary>
        private static (int postIntentTime, int nextIndex) ExtendPostIntentTimeWithMovements(List<TrackedEventData> events, int startIndex, int eventCount, int eventTime)
        {
            int currentPostIntentTime = eventTime;
            int nextIndex = startIndex;

            int maxEventTime = eventTime + MinPostEventMovementTimeMs;
            for (int i = startIndex; i < eventCount; i++)
            {
                var nextEvent = events[i];
                if (nextEvent.EventType != null)
                {
                    break;
                }

                int movementEventTime = nextEvent.Timestamp;
                if (movementEventTime > maxEventTime)
                {
                    break;
                }

                currentPostIntentTime = movementEventTime;
                nextIndex = i + 1;
            }

            return (currentPostIntentTime, nextIndex);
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
        /// For each segment, finds an action-sequence pause start strictly between the previous
        /// segment's post-intent time (0 for the first segment) and this segment's start time. The
        /// first match in list order is recorded. Bounds are read from the unmodified input list,
        /// and the updated segments are written to a copy.
        /// </summary>
        private static List<EventSegment> AddPauseStartTimesToSegments(List<EventSegment> segments, List<TrackedEventData> events)
        {
            if (segments.Count == 0) return segments;

            var result = new List<EventSegment>(segments);
            
            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                int previousSegmentEndTime = 0;
                
                if (i > 0)
                {
                    previousSegmentEndTime = segments[i - 1].PostIntentTime;
                }
                
                int currentSegmentStartTime = segment.StartTime;
                
                var pauseStart = FindActionSequencePauseStartInTimeWindow(events, previousSegmentEndTime, currentSegmentStartTime);
                
                if (pauseStart.HasValue)
                {
                    result[i] = segment.WithPauseStartTime(pauseStart.Value);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Scans the whole event list from the beginning on each call, so the work grows with
        /// events times segments. The bounds are exclusive, so a pause start exactly at either edge
        /// is ignored.
        /// </summary>
        private static int? FindActionSequencePauseStartInTimeWindow(List<TrackedEventData> events, int startTime, int endTime)
        {
            foreach (var evt in events)
            {
                if (evt.Timestamp > startTime && evt.Timestamp < endTime && 
                    IsPauseStartEvent(evt) && evt.PauseType == PauseTypeActionSequence)
                {
                    return evt.Timestamp;
                }
            }
            return null;
        }

        private static bool IsRegularEvent(TrackedEventData evt)
        {
            return evt.EventType != null && evt.EventType != "pause_start" && evt.EventType != "pause_end";
        }

        /// <summary>
        /// Any event with a null EventType counts as movement, whatever else it carries.
        /// </summary>
        private static bool IsMovementEvent(TrackedEventData evt)
        {
            return evt.EventType == null;
        }

        private static bool IsPauseEvent(TrackedEventData evt)
        {
            return evt.EventType == "pause_start" || evt.EventType == "pause_end";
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

        private static bool IsValidPausePair(List<TrackedEventData> events, int currentIndex, int eventCount)
        {
            return currentIndex + 1 < eventCount && IsPauseEndEvent(events[currentIndex + 1]);
        }

        /// <summary>
        /// True when no later event is a regular event or an isolated pause start. Movements,
        /// pause_end events and non-isolated pause starts after the index do not count as further
        /// actions.
        /// </summary>
        private static bool IsLastActionEvent(List<TrackedEventData> events, int currentIndex, int eventCount)
        {
            if (currentIndex + 1 >= eventCount)
                return true;

            for (int i = currentIndex + 1; i < eventCount; i++)
            {
                var nextEvent = events[i];

                if (IsRegularEvent(nextEvent))
                    return false;

                if (IsPauseStartEvent(nextEvent) && nextEvent.PauseType == PauseTypeIsolated)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Outcome of one handler call, read by CreateSegments to decide whether to keep a segment
        /// and where to continue.
        /// </summary>
        private class SegmentResult
        {
            public EventSegment? Segment { get; set; }
            /// <summary>
            /// Index at which CreateSegments resumes scanning. It is always greater than the
            /// handler's starting index, so the walk cannot stall.
            /// </summary>
            public int NextIndex { get; set; }
            /// <summary>
            /// Index whose timestamp becomes the next segment's default pre-intent. It is read only
            /// when IsValidSegment is true.
            /// </summary>
            public int LastValidSegmentEnd { get; set; }
            /// <summary>
            /// When false, Segment and LastValidSegmentEnd are ignored and only NextIndex is used.
            /// </summary>
            public bool IsValidSegment { get; set; }
        }
    }
}
