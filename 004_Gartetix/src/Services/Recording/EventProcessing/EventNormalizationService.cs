/*
 * Turns one recording's input events into higher-level actions through a chain of list-to-list
 * passes run by Normalize. The passes trim events past the recording end, turn short drags into
 * clicks, and wrap rapid same-spot clicks, scroll runs and typing runs in start and end markers.
 * They then add follow-up copies after actions, shift timestamps and make them strictly
 * increasing, and label pauses by their neighbours. Events with a null EventType act as untyped
 * position samples that passes carry along or step over. Typed text at the end of a typing run is
 * partly replaced with asterisks, and MaskRawEventsForUpload applies the same masking to raw
 * text_input events. Apart from Random.Shared and one compiled regex, no state is kept between
 * calls.
 */
using System.Text.RegularExpressions;
using Gartetix.Core.Models.Events;

namespace Gartetix.Services.Recording.EventProcessing;

/// <summary>
/// Post-processes the normalized recording event stream before it is serialized and uploaded.
///
/// The individual passes below are order dependent, do not reorder the calls in
/// <see cref="Normalize"/>.
/// </summary>
public static class EventNormalizationService
{
    private const int DurationTrimBufferMs = 100;
    /// <summary>
    /// Both the time and the distance limit must hold for a drag_start and its next drag_end to
    /// become a left_click.
    /// </summary>
    private const int DragToClickTimeThreshold = 200;
    private const double DragToClickDistanceThreshold = 20.0;
    /// <summary>
    /// Measured from the first click of a series, while the distance limit below is checked against
    /// the previous accepted click, so a slow drift can stay in one series.
    /// </summary>
    private const int MultipleClickTimeThreshold = 3000;
    private const double MultipleClickDistanceThreshold = 10.0;
    /// <summary>
    /// Compared with the total per orientation over a whole scroll run; an orientation whose total
    /// stays below this is dropped from the scroll_end context.
    /// </summary>
    private const int MinSignificantScrollDistance = 5;
    /// <summary>
    /// A scroll_start to scroll_end span shorter than this is always neutralized in
    /// ValidateScrollPairs; the two limits that follow are the allowed gaps to the nearest typed
    /// event after the end and before the start.
    /// </summary>
    private const int MinScrollDurationMs = 500;
    private const int MaxQuickActionAfterScrollMs = 300;
    private const int MaxQuickActionBeforeScrollMs = 200;
    private const int MinimalPauseDurationMs = 500;
    /// <summary>
    /// Applied in HandleConsecutivePausesBeforeAction to the time from pause_start to its
    /// pause_end.
    /// </summary>
    private const int ShortActionSequencePauseThresholdMs = 600;
    private const int IsolatedPauseMaxDurationMs = 250;
    private const int MinWordsForPauseReduction = 10;
    /// <summary>
    /// Fraction of maskable characters replaced with asterisks, rounded up; MaskTypedTextForUpload
    /// clamps the resulting count.
    /// </summary>
    private const double TypedTextMaskRatio = 0.25;

    /// <summary>
    /// Runs the full post-processing chain on the normalized recording events.
    /// </summary>
    /// <param name="events">The normalized events of one recording.</param>
    /// <param name="durationMs">
    /// The recording duration in milliseconds. Events at or after this duration minus a short
    /// buffer are dropped.
    /// </param>
    public static List<TrackedEventData> Normalize(List<TrackedEventData> events, int durationMs)
    {
        // An empty input is handed back as the same list instance, while a non-empty one always
        // yields a new list.
        if (events.Count == 0)
        {
            return events;
        }

        // Each pass reads the types made by the previous ones. Multiple-click grouping only sees
        // clicks that survived drag collapsing, AdjustEventStartEndTimes keys its offsets on the
        // start and end types made by the click, scroll and text passes, and pause labelling looks
        // for those pairs.
        List<TrackedEventData> trimmed = TrimEventsBeyondDuration(events, durationMs);
        List<TrackedEventData> dragNormalized = NormalizeDragDropToClick(trimmed);
        List<TrackedEventData> clickNormalized = NormalizeMultipleClicks(dragNormalized);
        List<TrackedEventData> scrollNormalized = NormalizeScrollEvents(clickNormalized);
        List<TrackedEventData> textNormalized = NormalizeTextInputEvents(scrollNormalized);
        List<TrackedEventData> afterNormalized = NormalizeAfterEvents(textNormalized);
        List<TrackedEventData> timingAdjusted = AdjustEventStartEndTimes(afterNormalized);
        return LabelPauseTypes(timingAdjusted);
    }

    private static List<TrackedEventData> TrimEventsBeyondDuration(List<TrackedEventData> events, int durationMs)
    {
        // The threshold is the duration minus 100 ms, never negative, and only events strictly
        // before it remain. Example: 5000 ms keeps an event at 4899 and drops one at 4900; a
        // duration of 50 gives 0, which drops every event at 0 or later.
        int threshold = Math.Max(0, durationMs - DurationTrimBufferMs);
        return events.Where(e => e.Timestamp < threshold).ToList();
    }

    /// <summary>
    /// A drag only counts as a drag when it is long or far. A quick short drag (a mouse down
    /// followed closely by a mouse up) collapses back into a plain left_click.
    /// </summary>
    private static List<TrackedEventData> NormalizeDragDropToClick(List<TrackedEventData> events)
    {
        List<TrackedEventData> result = [];
        // Indices of drag_end events already folded into a collapsed click, so the outer loop
        // skips them instead of emitting them on their own.
        HashSet<int> removedDragEndIndices = [];

        for (int i = 0; i < events.Count; i++)
        {
            if (removedDragEndIndices.Contains(i))
            {
                continue;
            }

            TrackedEventData evt = events[i];
            if (evt.EventType != "drag_start")
            {
                result.Add(evt);
                continue;
            }

            int? dragEndIndex = null;
            TrackedEventData? dragEnd = null;
            // Takes the first drag_end after this start, whatever lies between; events in between
            // are still emitted in their own turn of the outer loop.
            for (int j = i + 1; j < events.Count; j++)
            {
                if (events[j].EventType == "drag_end")
                {
                    dragEndIndex = j;
                    dragEnd = events[j];
                    break;
                }
            }

            // A drag_start with no later drag_end is kept as it is.
            if (dragEndIndex is null || dragEnd is null)
            {
                result.Add(evt);
                continue;
            }

            int duration = dragEnd.Timestamp - evt.Timestamp;
            double distance = Math.Sqrt(Math.Pow(dragEnd.X - evt.X, 2) + Math.Pow(dragEnd.Y - evt.Y, 2));

            // Example: a start at (100,100) at 1000 ms and an end at (112,116) at 1150 ms give 150
            // ms and a distance of exactly 20, so both limits hold and the pair becomes a click.
            if (duration <= DragToClickTimeThreshold && distance <= DragToClickDistanceThreshold)
            {
                result.Add(evt.WithEventType("left_click", null));
                // In the other branch the drag_end is not recorded here, so it is emitted when the
                // loop reaches it.
                removedDragEndIndices.Add(dragEndIndex.Value);
            }
            else
            {
                result.Add(evt);
            }
        }

        return result;
    }

    /// <summary>
    /// Collapses a rapid series of left clicks in the same place into a single
    /// multiple_click_start and multiple_click_end pair carrying the click count. Any other
    /// action or a move away breaks the series and the clicks stay single. The series ends three
    /// seconds after its first click.
    /// </summary>
    private static List<TrackedEventData> NormalizeMultipleClicks(List<TrackedEventData> events)
    {
        List<TrackedEventData> result = [];
        int i = 0;

        while (i < events.Count)
        {
            TrackedEventData evt = events[i];
            if (evt.EventType != "left_click")
            {
                result.Add(evt);
                i++;
                continue;
            }

            // The series always begins with this click; lastX and lastY follow the latest accepted
            // click.
            List<int> clickIndices = [i];
            int firstClickTime = evt.Timestamp;
            int lastX = evt.X;
            int lastY = evt.Y;

            int j = i + 1;
            bool seriesBroken = false;
            while (j < events.Count)
            {
                TrackedEventData next = events[j];
                // Running past the three second window ends the series without breaking it, as
                // does reaching the end of the list.
                if (next.Timestamp - firstClickTime > MultipleClickTimeThreshold)
                {
                    break;
                }

                // Untyped events and pauses do not interrupt a series; they are re-emitted between
                // the markers if the series is grouped.
                if (next.EventType is null || next.EventType == "pause_start" || next.EventType == "pause_end")
                {
                    j++;
                    continue;
                }

                // Any other typed event breaks the series, and then none of its clicks are
                // grouped.
                if (next.EventType != "left_click")
                {
                    seriesBroken = true;
                    break;
                }

                double distance = Math.Sqrt(Math.Pow(next.X - lastX, 2) + Math.Pow(next.Y - lastY, 2));
                if (distance > MultipleClickDistanceThreshold)
                {
                    seriesBroken = true;
                    break;
                }

                clickIndices.Add(j);
                lastX = next.X;
                lastY = next.Y;
                j++;
            }

            // Example: clicks at 0, 200 and 400 ms followed by a key_command at 500 ms break the
            // series. The first click is emitted alone and scanning resumes at the second click,
            // which meets the same break, so all three stay single.
            if (!seriesBroken && clickIndices.Count > 1)
            {
                TrackedEventData firstClick = events[clickIndices[0]];
                int numberOfClicks = clickIndices.Count;
                // The first click's context, or a new one when it has none, gets NumberOfClicks
                // before it is attached to the start marker.
                EventContext startContext = firstClick.Context ?? new EventContext();
                startContext.NumberOfClicks = numberOfClicks;
                result.Add(firstClick.WithEventType("multiple_click_start", startContext));

                int lastClickIndex = clickIndices[^1];
                // The original clicks and everything between them are kept between the two
                // markers, starting with the first click itself.
                for (int k = i; k <= lastClickIndex; k++)
                {
                    result.Add(events[k]);
                }

                TrackedEventData endEvt = events[lastClickIndex];
                EventContext endContext = endEvt.Context ?? new EventContext();
                endContext.NumberOfClicks = numberOfClicks;
                // The end marker is placed 10 ms after the last click, so it sorts behind it.
                result.Add(endEvt.With(null, null, endEvt.Timestamp + 10, "multiple_click_end", null, endContext,
                    null, null, null, null, null, false));

                i = lastClickIndex + 1;
            }
            else
            {
                // Only the current click is emitted; the following clicks are examined again as
                // possible starts of their own series.
                result.Add(evt);
                i++;
            }
        }

        // On equal timestamps a multiple_click_end goes after the other events with that time;
        // events that fall inside the 10 ms gap still sort before it.
        return SortByTime(result, "multiple_click_end");
    }

    /// <summary>
    /// Scrolls are merged into a scroll_start and scroll_end pair around the pause and position
    /// events in between. The distance per orientation is summed over the series, orientations
    /// that did not move at least five pixels are dropped, a series that lost all orientations
    /// falls back to plain position events.
    /// </summary>
    private static List<TrackedEventData> NormalizeScrollEvents(List<TrackedEventData> events)
    {
        List<TrackedEventData> result = [];
        int i = 0;

        while (i < events.Count)
        {
            TrackedEventData evt = events[i];
            if (!IsScrollEvent(evt))
            {
                result.Add(evt);
                i++;
                continue;
            }

            int startIndex = i;
            int endIndex = i;
            int firstNextIndex = i;
            // Totals per orientation for this run. Orientations not listed here are still added by
            // Aggregate through the indexer.
            Dictionary<string, int> aggregatedDistances = new()
            {
                ["up"] = 0,
                ["down"] = 0,
                ["left"] = 0,
                ["right"] = 0,
            };

            // Adds one scroll's distance to its orientation; a scroll missing either the
            // orientation or the distance adds nothing.
            void Aggregate(TrackedEventData e)
            {
                string? orientation = e.Context?.ScrollOrientation;
                int? distance = e.Context?.ScrollDistance;
                if (!string.IsNullOrEmpty(orientation) && distance.HasValue)
                {
                    aggregatedDistances[orientation] = aggregatedDistances.GetValueOrDefault(orientation, 0) + distance.Value;
                }
            }

            Aggregate(events[firstNextIndex]);
            firstNextIndex++;

            List<TrackedEventData> pausesIfAny = [];
            // Extends the run over further scrolls and over pause and position events, which are
            // collected; the first other event ends the run. endIndex tracks the last scroll, so
            // collected events after it still belong to the run.
            while (firstNextIndex < events.Count)
            {
                TrackedEventData curr = events[firstNextIndex];
                if (IsScrollEvent(curr))
                {
                    Aggregate(curr);
                    endIndex = firstNextIndex;
                    firstNextIndex++;
                    continue;
                }

                if (IsPauseEvent(curr) || IsPositionEvent(curr))
                {
                    pausesIfAny.Add(curr);
                    firstNextIndex++;
                    continue;
                }

                break;
            }

            int lastNextIndex = firstNextIndex;

            // Example: down 3, down 4 and right 2 give down 7, which is kept, and right 2, which
            // is dropped; down 2 then up 2 keeps nothing and takes the fallback branch.
            List<ScrollContextItem> significantScrolls = aggregatedDistances
                .Where(kv => kv.Value >= MinSignificantScrollDistance)
                .Select(kv => new ScrollContextItem { ScrollOrientation = kv.Key, ScrollDistance = kv.Value })
                .ToList();

            // The individual scroll events are not emitted in this branch; only the new start and
            // end events stand for them.
            if (significantScrolls.Count > 0)
            {
                TrackedEventData startEvent = events[startIndex];
                // scroll_start carries the first scroll's position and time but no context.
                result.Add(new TrackedEventData
                {
                    X = startEvent.X,
                    Y = startEvent.Y,
                    Timestamp = startEvent.Timestamp,
                    EventType = "scroll_start",
                });
                // Collected events are appended before scroll_end even if they came after the last
                // scroll; the sort below restores time order.
                result.AddRange(pausesIfAny);

                TrackedEventData endEvent = events[endIndex];
                // scroll_end holds only the app name of the last scroll and the surviving
                // orientation totals.
                EventContext endContext = new()
                {
                    AppName = endEvent.Context?.AppName,
                    ScrollContext = significantScrolls,
                };
                result.Add(new TrackedEventData
                {
                    X = endEvent.X,
                    Y = endEvent.Y,
                    Timestamp = endEvent.Timestamp,
                    EventType = "scroll_end",
                    Context = endContext,
                });
            }
            else
            {
                // Every event from the first to the last scroll of the run is rebuilt through
                // WithEventType(null, null), then the collected events are appended.
                for (int k = startIndex; k <= endIndex; k++)
                {
                    result.Add(events[k].WithEventType(null, null));
                }
                result.AddRange(pausesIfAny);
            }

            // Resumes at the event that ended the run, so the outer loop processes it next.
            i = lastNextIndex;
        }

        // Without an argument SortByTime compares EventType with null, so on equal timestamps
        // untyped events go after typed ones. ValidateScrollPairs then works on the sorted list.
        return ValidateScrollPairs(SortByTime(result));
    }

    /// <summary>
    /// Text input events, key commands and the pause and position events around them are merged
    /// into a single text_input_start, text_input_end pair. A pair that consists of key commands
    /// only collapses further into a single key_command event.
    /// </summary>
    private static List<TrackedEventData> NormalizeTextInputEvents(List<TrackedEventData> events)
    {
        List<TrackedEventData> result = [];
        // Buffers for the current run: typing or command inputs with their original index and
        // text, and the pause and position events met along the way.
        List<(TrackedEventData Event, int Index, string Text)> textInputs = [];
        List<(TrackedEventData Event, int Index)> textRelatedPauseAndPositions = [];
        string combinedText = "";

        for (int i = 0; i < events.Count; i++)
        {
            TrackedEventData evt = events[i];
            // Pause and position events never end a run; they are buffered and, when no input is
            // buffered, emitted unchanged at the next flush.
            if (IsPauseOrPositionEvent(evt))
            {
                textRelatedPauseAndPositions.Add((evt, i));
            }
            else if (IsTextInputEvent(evt) || IsKeyCommandEvent(evt))
            {
                // A missing TypedText counts as empty, so such an input still joins the run but
                // adds no text.
                string text = evt.Context?.TypedText ?? "";
                textInputs.Add((evt, i, text));
                combinedText += text;
            }
            else
            {
                // Any other event closes the run: the buffered events are written first, then this
                // event, so their order relative to it is kept.
                FinalizeTextInputSequence(result, textInputs, textRelatedPauseAndPositions, combinedText);
                result.Add(evt);
                textInputs.Clear();
                textRelatedPauseAndPositions.Clear();
                combinedText = "";
            }
        }

        // Flushes a run that reaches the end of the list.
        FinalizeTextInputSequence(result, textInputs, textRelatedPauseAndPositions, combinedText);
        return result;
    }

    private static void FinalizeTextInputSequence(List<TrackedEventData> result,
        List<(TrackedEventData Event, int Index, string Text)> textInputs,
        List<(TrackedEventData Event, int Index)> pauseAndPosition,
        string combinedText)
    {
        // With no inputs in the run, the buffered pause and position events are written as they
        // came.
        if (textInputs.Count == 0)
        {
            result.AddRange(pauseAndPosition.Select(p => p.Event));
            return;
        }

        // Original indices put each buffered pause on the correct side of the first and last
        // input; they never equal an input index, so the < and >= splits do not overlap.
        List<(TrackedEventData Event, int Index)> pauseSorted = pauseAndPosition.OrderBy(p => p.Index).ToList();
        int firstIndex = textInputs.First().Index;
        int lastIndex = textInputs.Last().Index;
        TrackedEventData firstTextInput = textInputs[0].Event;
        TrackedEventData lastTextInput = textInputs.Last().Event;

        // Command-only runs become key_command events and keep their text unmasked; other runs go
        // to the typing branch below, whose text is masked.
        if (IsAllCommands(combinedText))
        {
            result.AddRange(pauseSorted.Where(p => p.Index < firstIndex).Select(p => p.Event));

            // A single command stays one key_command event carrying its text.
            if (textInputs.Count == 1)
            {
                EventContext context = (firstTextInput.Context ?? new EventContext()).WithText(combinedText);
                result.Add(firstTextInput.WithEventType("key_command", context));
            }
            else
            {
                // Several commands become a start and end pair; the start's text is cleared and
                // the end carries the combined text of the run.
                result.Add(firstTextInput.WithEventType("key_command_start", firstTextInput.Context?.WithText(null)));
                result.AddRange(pauseSorted.Where(p => p.Index >= firstIndex && p.Index < lastIndex).Select(p => p.Event));
                EventContext context = (lastTextInput.Context ?? new EventContext()).WithText(combinedText);
                result.Add(lastTextInput.WithEventType("key_command_end", context));
            }

            result.AddRange(pauseSorted.Where(p => p.Index >= lastIndex).Select(p => p.Event));
            return;
        }

        result.AddRange(pauseSorted.Where(p => p.Index < firstIndex).Select(p => p.Event));
        // Inputs between the first and the last are not emitted; only the first becomes
        // text_input_start and the last text_input_end.
        result.Add(firstTextInput.WithEventType("text_input_start", firstTextInput.Context?.WithText(null)));
        result.AddRange(pauseSorted.Where(p => p.Index >= firstIndex && p.Index < lastIndex).Select(p => p.Event));
        // Only the end event carries text, the whole run's text masked once; a run whose inputs
        // had no text ends with empty text.
        EventContext lastContext = (lastTextInput.Context ?? new EventContext()).WithText(MaskTypedTextForUpload(combinedText));
        result.Add(lastTextInput.WithEventType("text_input_end", lastContext));
        result.AddRange(pauseSorted.Where(p => p.Index >= lastIndex).Select(p => p.Event));
    }

    /// <summary>
    /// A text input sequence that only contains commands, such as shortcuts surrounded by square
    /// brackets, is treated as a command rather than as typed text.
    /// </summary>
    private static bool IsAllCommands(string text)
    {
        // Empty text is never a command, so runs without text are handled as typing.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Removes each bracketed group with at least one character inside; the text counts as all
        // commands when only whitespace remains. Example: "[Ctrl+C][Ctrl+V]" does, "[Enter] hi"
        // does not, and "[]" does not because the pattern needs a character between the brackets.
        return BracketedCommandRegex.Replace(text, string.Empty).Trim().Length == 0;
    }

    /// <summary>
    /// Builds the upload variant of the raw events. The typed text string on text_input events
    /// is masked at 25 percent on the way out.
    /// </summary>
    public static List<TrackedEventData> MaskRawEventsForUpload(List<TrackedEventData> rawEvents)
    {
        List<TrackedEventData> result = new(rawEvents.Count);
        foreach (TrackedEventData evt in rawEvents)
        {
            string? typedText = evt.Context?.TypedText;
            // Only text_input events with text are masked; start and end events and all others are
            // passed on as the same objects.
            if (evt.EventType == "text_input" && !string.IsNullOrEmpty(typedText))
            {
                string maskedText = MaskTypedTextForUpload(typedText);
                // Context cannot be null here, since TypedText was read through it.
                result.Add(evt.WithEventType(evt.EventType!, evt.Context!.WithText(maskedText)));
            }
            else
            {
                result.Add(evt);
            }
        }

        return result;
    }

    private static string MaskTypedTextForUpload(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Maskable positions are characters outside square brackets that are not whitespace.
        // Brackets themselves are never masked, and an unclosed '[' protects the rest of the
        // string.
        List<int> maskableIndices = [];
        bool insideSpecialToken = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '[')
            {
                insideSpecialToken = true;
                continue;
            }

            if (ch == ']')
            {
                insideSpecialToken = false;
                continue;
            }

            if (insideSpecialToken || char.IsWhiteSpace(ch))
            {
                continue;
            }

            maskableIndices.Add(i);
        }

        // With nothing maskable, such as only whitespace or only bracketed tokens, the text is
        // returned as is.
        if (maskableIndices.Count == 0)
        {
            return text;
        }

        // A single maskable character is always masked; otherwise the count is 25 percent rounded
        // up, at least one and never all. Examples: 2 to 4 characters mask 1, 5 mask 2, 10 mask 3.
        int maskCount = maskableIndices.Count == 1
            ? 1
            : Math.Clamp((int)Math.Ceiling(maskableIndices.Count * TypedTextMaskRatio), 1, maskableIndices.Count - 1);

        HashSet<int> selected = [];
        List<int> candidates = maskableIndices.ToList();
        Random random = Random.Shared;
        // Picks distinct positions at random by moving the last candidate into the chosen slot and
        // removing the last, so no index is drawn twice. Random.Shared makes the result differ
        // between calls.
        for (int i = 0; i < maskCount && candidates.Count > 0; i++)
        {
            int randomCandidateIndex = random.Next(candidates.Count);
            selected.Add(candidates[randomCandidateIndex]);
            candidates[randomCandidateIndex] = candidates[^1];
            candidates.RemoveAt(candidates.Count - 1);
        }

        char[] chars = text.ToCharArray();
        foreach (int charIndex in selected)
        {
            chars[charIndex] = '*';
        }

        return new string(chars);
    }

    /// <summary>
    /// After each event of the listed types, adds a copy one millisecond later unless the next
    /// event is a pause_start.
    /// </summary>
    private static List<TrackedEventData> NormalizeAfterEvents(List<TrackedEventData> events)
    {
        HashSet<string> eventsRequiringAfter = [
            "left_click",
            "right_click",
            "key_command",
            "text_input",
            "scroll_end",
            "drag_end",
            "key_command_end",
            "text_input_end",
            "multiple_click_end",
        ];

        List<TrackedEventData> result = [];
        for (int i = 0; i < events.Count; i++)
        {
            TrackedEventData evt = events[i];
            result.Add(evt);

            if (evt.EventType is not null && eventsRequiringAfter.Contains(evt.EventType))
            {
                // Only the directly following event is checked; a pause_start further on does not
                // count.
                bool isFollowedByPause = i + 1 < events.Count
                                         && events[i + 1].EventType == "pause_start";
                if (!isFollowedByPause)
                {
                    // The copy comes from With with a timestamp one millisecond later and is
                    // inserted right after the original.
                    result.Add(evt.With(null, null, evt.Timestamp + 1, null, null, null, null, null, null, null, null, false));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Moves event starts earlier and event ends later so an event covers its lead in and lead
    /// out movements. Earlier events that collide with a moved start are shifted too, and a final
    /// pass keeps the timestamps strictly increasing.
    /// </summary>
    private static List<TrackedEventData> AdjustEventStartEndTimes(List<TrackedEventData> events)
    {
        // Milliseconds added to the timestamp of each start type; drag_start moves furthest back.
        Dictionary<string, int> startOffsets = new()
        {
            ["left_click"] = -66,
            ["right_click"] = -66,
            ["multiple_click_start"] = -66,
            ["scroll_start"] = -66,
            ["drag_start"] = -166,
            ["text_input_start"] = -66,
            ["text_input"] = -66,
            ["key_command_start"] = -66,
            ["key_command"] = -66,
        };

        // Milliseconds added to each end type; drag_end moves earlier, the others later.
        Dictionary<string, int> endOffsets = new()
        {
            ["multiple_click_end"] = 34,
            ["scroll_end"] = 66,
            ["drag_end"] = -166,
            ["text_input_end"] = 66,
            ["key_command_end"] = 66,
        };

        // newEvents is a working copy whose later entries can change before the loop reaches them;
        // copy holds the processed events and can be changed backwards.
        List<TrackedEventData> newEvents = events.ToList();
        List<TrackedEventData> copy = [];

        for (int i = 0; i < newEvents.Count; i++)
        {
            TrackedEventData e = newEvents[i];
            string evtType = e.EventType ?? "";

            if (startOffsets.TryGetValue(evtType, out int startOffset))
            {
                int startTimestamp = e.Timestamp + startOffset;
                e = e.With(null, null, startTimestamp, null, null, null, null, null, null, null, null, true);

                // Walks back through processed events whose time is at or after the new start and
                // shifts them by the same offset. Example: a click at 1000 moves to 934; a
                // directly preceding event at 1000 would also land on 934, so it is capped at 933;
                // one at 900 stops the walk.
                for (int j = copy.Count - 1; j >= 0; j--)
                {
                    TrackedEventData currPrev = copy[j];
                    if (currPrev.Timestamp < startTimestamp)
                    {
                        break;
                    }

                    int prevAdjusted = currPrev.Timestamp + startOffset;
                    // Only the directly preceding event is capped below the new start; earlier
                    // shifted ones can fall out of order until the final pass.
                    if (j == copy.Count - 1 && prevAdjusted >= startTimestamp)
                    {
                        prevAdjusted = startTimestamp - 1;
                    }

                    copy[j] = currPrev.With(null, null, prevAdjusted, null, null, null, null, null, null, null, null, true);
                }
            }

            // An end offset changes the event before it is stored and can push later events, which
            // are then read from newEvents in their own turn.
            if (endOffsets.TryGetValue(evtType, out int endOffset))
            {
                e = e.With(null, null, e.Timestamp + endOffset, null, null, null, null, null, null, null, null, true);

                if (i < newEvents.Count - 1)
                {
                    TrackedEventData nextEvent = newEvents[i + 1];
                    // A following pause_start that the moved end reaches or passes is put one
                    // millisecond after it.
                    if (nextEvent.EventType == "pause_start" && e.Timestamp >= nextEvent.Timestamp)
                    {
                        newEvents[i + 1] = nextEvent.With(null, null, e.Timestamp + 1, null, null, null, null, null, null, null, null, true);
                    }

                    // Untyped events right after the end whose time the end reached are spread out
                    // at end+1, end+2 and so on; a typed event or a later timestamp stops this.
                    // Example: an end moved to 2066 with position events at 2020 and 2050 gives
                    // 2067 and 2068.
                    for (int j = i + 1, n = 1; j < newEvents.Count; j++, n++)
                    {
                        TrackedEventData currNext = newEvents[j];
                        if (currNext.EventType is not null || e.Timestamp < currNext.Timestamp)
                        {
                            break;
                        }

                        newEvents[j] = currNext.With(null, null, e.Timestamp + n, null, null, null, null, null, null, null, null, true);
                    }
                }
            }

            copy.Add(e);
        }

        // Any timestamp not above the previous one becomes previous+1, so the result is strictly
        // increasing. Example: 900, 884, 914 become 900, 901, 914.
        List<TrackedEventData> timeAdjusted = [];
        int lastTimestamp = -1;
        foreach (TrackedEventData e in copy)
        {
            TrackedEventData curr = e;
            if (curr.Timestamp <= lastTimestamp)
            {
                curr = curr.With(null, null, lastTimestamp + 1, null, null, null, null, null, null, null, null, true);
            }

            lastTimestamp = curr.Timestamp;
            timeAdjusted.Add(curr);
        }

        return timeAdjusted;
    }

    /// <summary>
    /// Pauses are classified by their surroundings. A pause that sits inside another event
    /// becomes within_event, one that touches an action becomes action_sequence before or after,
    /// everything else stays isolated.
    /// </summary>
    private static List<TrackedEventData> LabelPauseTypes(List<TrackedEventData> events)
    {
        List<TrackedEventData> newEvents = events.ToList();
        List<(int Start, int End)> pauseStartPairs = [];

        for (int i = 0; i < newEvents.Count; i++)
        {
            if (newEvents[i].EventType != "pause_start")
            {
                continue;
            }

            // A pause_start with no pause_end before the next pause_start keeps its existing
            // labels.
            int? matchingEnd = FindMatchingPauseEnd(newEvents, i);
            if (matchingEnd is null)
            {
                continue;
            }

            (string pauseType, string? before_after) = DeterminePauseTypeAndContext(newEvents, i, matchingEnd.Value);
            newEvents[i] = newEvents[i].With(null, null, null, null, null, null, null, null, pauseType, before_after, null, true);

            // Only action_sequence pauses marked before are candidates for the consecutive-run
            // rule.
            if (pauseType == "action_sequence" && before_after == "before")
            {
                pauseStartPairs.Add((i, matchingEnd.Value));
            }
        }

        return HandleConsecutivePausesBeforeAction(newEvents, pauseStartPairs);
    }

    /// <summary>
    /// Returns the index of the first pause_end after the start, or null if another pause_start or
    /// the end of the list comes first.
    /// </summary>
    private static int? FindMatchingPauseEnd(List<TrackedEventData> events, int startIndex)
    {
        if (startIndex + 1 >= events.Count)
        {
            return null;
        }

        for (int i = startIndex + 1; i < events.Count; i++)
        {
            string? eventType = events[i].EventType;
            if (eventType == "pause_end")
            {
                return i;
            }

            if (eventType == "pause_start")
            {
                return null;
            }
        }

        return null;
    }

    private static (string PauseType, string? BeforeAfter) DeterminePauseTypeAndContext(
        List<TrackedEventData> events, int pauseStartIndex, int pauseEndIndex)
    {
        // Checks run in a fixed order and the first match decides.
        if (IsPauseWithinOtherEvent(events, pauseStartIndex, pauseEndIndex))
        {
            return ("within_event", null);
        }

        // A typed non-pause event directly before the pause_start makes it a pause after that
        // action.
        if (HasEventRightBefore(events, pauseStartIndex))
        {
            return ("action_sequence", "after");
        }

        // Looks at the event two positions past pause_end; for a pause_end at index 10 that is
        // index 12.
        if (HasEventAfterPauseEnd(events, pauseEndIndex))
        {
            return ("action_sequence", "before");
        }

        // Five untyped events directly before the start and five directly after the end make the
        // pause isolated before the wider window is checked.
        if (HasFiveConsecutiveMovementsBeforePause(events, pauseStartIndex)
            && HasFiveConsecutiveMovementsAfterPause(events, pauseEndIndex))
        {
            return ("isolated", null);
        }

        // Window of up to five events before the pause_start and five after the pause_end.
        // Example: a start at 20 and an end at 23 check 15 to 19 and 24 to 28.
        bool hasEventBefore = HasEventInRange(events, pauseStartIndex, -5, -1);
        bool hasEventAfter = HasEventInRange(events, pauseStartIndex, pauseEndIndex - pauseStartIndex + 1,
            pauseEndIndex - pauseStartIndex + 5);

        if (hasEventBefore || hasEventAfter)
        {
            // The result is after only when actions lie solely before the pause; actions after it,
            // alone or on both sides, give before.
            return ("action_sequence", hasEventBefore && !hasEventAfter
                ? "after"
                : "before");
        }

        return ("isolated", null);
    }

    /// <summary>
    /// Within a run of consecutive action_sequence pauses before an action, every pause but the
    /// last one that lasts at least the threshold is relabelled isolated.
    /// </summary>
    private static List<TrackedEventData> HandleConsecutivePausesBeforeAction(
        List<TrackedEventData> events,
        List<(int Start, int End)> pauseStartPairs)
    {
        // With fewer than two candidates no run can form.
        if (pauseStartPairs.Count <= 1)
        {
            return events;
        }

        List<(int Start, int End)> sortedPairs = pauseStartPairs.OrderBy(p => p.Start).ToList();
        List<List<(int Start, int End)>> consecutiveGroups = [];
        List<(int Start, int End)> current = [];

        // Groups candidates in index order; two are consecutive when everything between the
        // previous pause_end and the next pause_start is untyped or a pause event.
        foreach (var pair in sortedPairs)
        {
            if (current.Count == 0)
            {
                current.Add(pair);
                continue;
            }

            (int prevStart, int prevEnd) = current[^1];
            bool areConsecutive = true;
            if (prevEnd + 1 < pair.Start)
            {
                for (int j = prevEnd + 1; j < pair.Start; j++)
                {
                    string? type = events[j].EventType;
                    if (type is not null and not "pause_start" and not "pause_end")
                    {
                        areConsecutive = false;
                        break;
                    }
                }
            }

            if (areConsecutive)
            {
                current.Add(pair);
            }
            else
            {
                // Runs of a single pause are dropped; only runs of two or more are changed.
                if (current.Count > 1)
                {
                    consecutiveGroups.Add(current);
                }

                current = [(pair.Start, pair.End)];
            }
        }

        if (current.Count > 1)
        {
            consecutiveGroups.Add(current);
        }

        List<TrackedEventData> newEvents = events.ToList();
        foreach (var group in consecutiveGroups)
        {
            // The last pause of each run is never relabelled. Example: a run of pauses lasting
            // 700, 400 and 900 ms relabels only the first as isolated.
            for (int j = 0; j < group.Count - 1; j++)
            {
                int startIdx = group[j].Start;
                int endIdx = group[j].End;
                int duration = newEvents[endIdx].Timestamp - newEvents[startIdx].Timestamp;
                if (duration >= ShortActionSequencePauseThresholdMs)
                {
                    newEvents[startIdx] = newEvents[startIdx].With(null, null, null, null, null, null, null, null, "isolated", null, null, true);
                }
            }
        }

        return newEvents;
    }

    /// <summary>
    /// For each start and end type, looks for an open start before the pause and its end after it;
    /// finding both for any type means the pause lies inside that event.
    /// </summary>
    private static bool IsPauseWithinOtherEvent(List<TrackedEventData> events, int pauseStartIndex, int pauseEndIndex)
    {
        Dictionary<string, string> eventPairs = new()
        {
            ["key_command_start"] = "key_command_end",
            ["scroll_start"] = "scroll_end",
            ["drag_start"] = "drag_end",
            ["multiple_click_start"] = "multiple_click_end",
            ["text_input_start"] = "text_input_end",
        };

        foreach (var kvp in eventPairs)
        {
            string startType = kvp.Key;
            string endType = kvp.Value;

            int? beforeStart = null;
            if (pauseStartIndex > 0)
            {
                // Scans back over untyped and unrelated typed events; an end of the same kind
                // means the earlier event is already closed.
                for (int i = pauseStartIndex - 1; i >= 0; i--)
                {
                    string? type = events[i].EventType;
                    if (type is null)
                    {
                        continue;
                    }

                    if (type == endType)
                    {
                        break;
                    }

                    if (type == startType)
                    {
                        beforeStart = i;
                        break;
                    }
                }
            }

            if (beforeStart is null)
            {
                continue;
            }

            int? afterEnd = null;
            if (pauseEndIndex + 1 < events.Count)
            {
                // Scans forward the same way: a new start of the same kind stops the search
                // without a match.
                for (int i = pauseEndIndex + 1; i < events.Count; i++)
                {
                    string? type = events[i].EventType;
                    if (type is null)
                    {
                        continue;
                    }

                    if (type == startType)
                    {
                        break;
                    }

                    if (type == endType)
                    {
                        afterEnd = i;
                        break;
                    }
                }
            }

            if (afterEnd is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks indices fromIndex+offset to fromIndex+range inclusive, clamped to the list, for a
    /// typed non-pause event; fromIndex itself is skipped.
    /// </summary>
    private static bool HasEventInRange(List<TrackedEventData> events, int fromIndex, int offset, int range)
    {
        int startIndex = Math.Max(0, fromIndex + offset);
        int endIndex = Math.Min(events.Count - 1, fromIndex + range);

        if (startIndex > endIndex)
        {
            return false;
        }

        for (int i = startIndex; i <= endIndex; i++)
        {
            if (i == fromIndex)
            {
                continue;
            }

            string? type = events[i].EventType;
            if (type is not null and not ("pause_start" or "pause_end"))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasEventRightBefore(List<TrackedEventData> events, int pauseStartIndex)
    {
        if (pauseStartIndex <= 0)
        {
            return false;
        }

        TrackedEventData before = events[pauseStartIndex - 1];
        return before.EventType is not null and not ("pause_start" or "pause_end");
    }

    private static bool HasEventAfterPauseEnd(List<TrackedEventData> events, int pauseEndIndex)
    {
        int afterIndex = pauseEndIndex + 2;
        if (afterIndex >= events.Count)
        {
            return false;
        }

        TrackedEventData after = events[afterIndex];
        return after.EventType is not null and not ("pause_start" or "pause_end");
    }

    /// <summary>
    /// Needs at least five events before the pause_start, and the five directly before it must all
    /// be untyped; a typed event among them gives false.
    /// </summary>
    private static bool HasFiveConsecutiveMovementsBeforePause(List<TrackedEventData> events, int pauseStartIndex)
    {
        if (pauseStartIndex < 5)
        {
            return false;
        }

        int consecutiveMovements = 0;
        for (int i = pauseStartIndex - 1; i >= 0; i--)
        {
            if (events[i].EventType is null)
            {
                consecutiveMovements++;
                if (consecutiveMovements >= 5)
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        return consecutiveMovements >= 5;
    }

    private static bool HasFiveConsecutiveMovementsAfterPause(List<TrackedEventData> events, int pauseEndIndex)
    {
        // Needs at least five events after pause_end before counting.
        if (pauseEndIndex + 5 >= events.Count)
        {
            return false;
        }

        int consecutiveMovements = 0;
        for (int i = pauseEndIndex + 1; i < events.Count; i++)
        {
            if (events[i].EventType is null)
            {
                consecutiveMovements++;
                if (consecutiveMovements >= 5)
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        return consecutiveMovements >= 5;
    }

    /// <summary>
    /// Neutralizes scroll_start and scroll_end pairs that turned out to never really happen: the
    /// pair lasted less than half a second, or, unless it contains a pause, an action followed
    /// the end or preceded the start almost immediately.
    /// </summary>
    private static List<TrackedEventData> ValidateScrollPairs(List<TrackedEventData> events)
    {
        // Each scroll_start is paired with the next scroll_end; the indices in between are kept
        // for the pause check.
        List<TrackedEventData> newEvents = events.ToList();
        List<(int StartIndex, int EndIndex, List<int> MovementIndices)> scrollPairs = [];

        for (int i = 0; i < newEvents.Count; i++)
        {
            if (newEvents[i].EventType != "scroll_start")
            {
                continue;
            }

            int startIndex = i;
            int startTime = newEvents[i].Timestamp;
            int? endIndex = null;
            int? endTime = null;
            List<int> movementIndices = [];

            for (int j = i + 1; j < newEvents.Count; j++)
            {
                if (newEvents[j].EventType == "scroll_end")
                {
                    endIndex = j;
                    endTime = newEvents[j].Timestamp;
                    break;
                }

                movementIndices.Add(j);
            }

            if (endIndex is not null && endTime is not null)
            {
                // Example: a start at 1000 and an end at 1800 are long enough, but with no pause
                // inside and a typed event at 1950, 150 ms after the end, the pair is still
                // neutralized.
                int duration = endTime.Value - startTime;
                bool isInvalid = duration < MinScrollDurationMs;

                // A long enough pair with a pause inside is kept without the quick-action checks.
                if (!isInvalid && ContainsPauseEvent(newEvents, movementIndices))
                {
                    isInvalid = false;
                }
                else
                {
                    if (!isInvalid)
                    {
                        isInvalid = HasQuickActionAfterScroll(newEvents, endIndex.Value, endTime.Value);
                    }

                    if (!isInvalid)
                    {
                        isInvalid = HasQuickActionBeforeScroll(newEvents, startIndex, startTime);
                    }
                }

                if (isInvalid)
                {
                    scrollPairs.Add((startIndex, endIndex.Value, movementIndices));
                }
            }
        }

        // Only the start and end events are rebuilt through WithEventType(null, null); the events
        // between them are left as they are.
        foreach ((int StartIndex, int EndIndex, _) in scrollPairs)
        {
            newEvents[StartIndex] = newEvents[StartIndex].WithEventType(null, null);
            newEvents[EndIndex] = newEvents[EndIndex].WithEventType(null, null);
        }

        return newEvents;
    }

    /// <summary>
    /// Walks forward over untyped events; reaching a pause first means no quick action, otherwise
    /// the first typed event decides by its gap to the end.
    /// </summary>
    private static bool HasQuickActionAfterScroll(List<TrackedEventData> events, int endIndex, int endTime)
    {
        if (endIndex + 1 >= events.Count)
        {
            return false;
        }

        for (int i = endIndex + 1; i < events.Count; i++)
        {
            TrackedEventData curr = events[i];
            if (IsPauseEvent(curr))
            {
                return false;
            }

            if (curr.EventType is not null)
            {
                int timeDiff = curr.Timestamp - endTime;
                return timeDiff < MaxQuickActionAfterScrollMs;
            }
        }

        return false;
    }

    /// <summary>
    /// Mirrors the check after the scroll, walking back from the start.
    /// </summary>
    private static bool HasQuickActionBeforeScroll(List<TrackedEventData> events, int startIndex, int startTime)
    {
        if (startIndex <= 0)
        {
            return false;
        }

        for (int i = startIndex - 1; i >= 0; i--)
        {
            TrackedEventData curr = events[i];
            if (IsPauseEvent(curr))
            {
                return false;
            }

            if (curr.EventType is not null)
            {
                int timeDiff = startTime - curr.Timestamp;
                return timeDiff < MaxQuickActionBeforeScrollMs;
            }
        }

        return false;
    }

    private static bool ContainsPauseEvent(List<TrackedEventData> events, List<int> indices)
    {
        foreach (int i in indices)
        {
            if (i >= 0 && i < events.Count && IsPauseEvent(events[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// OrderBy is stable, so equal keys keep their incoming order. The secondary key puts events of
    /// the given type after others with the same timestamp; with no argument that type is null,
    /// which moves untyped events back instead.
    /// </summary>
    private static List<TrackedEventData> SortByTime(List<TrackedEventData> events, string? prioritizeEndEvent = null)
    {
        return events.OrderBy(e => e.Timestamp)
            .ThenBy(e => e.EventType == prioritizeEndEvent ? 1 : 0)
            .ToList();
    }

    private static bool IsScrollEvent(TrackedEventData evt) => evt.EventType == "scroll";

    private static bool IsPauseEvent(TrackedEventData evt) => evt.EventType is "pause_start" or "pause_end";

    /// <summary>
    /// An untyped event with a negative timestamp is not treated as a position event.
    /// </summary>
    private static bool IsPositionEvent(TrackedEventData evt) => evt.EventType is null && evt.Timestamp >= 0;

    private static bool IsTextInputEvent(TrackedEventData evt) => evt.EventType is
        "text_input" or "text_input_start" or "text_input_end";

    private static bool IsKeyCommandEvent(TrackedEventData evt) => evt.EventType == "key_command";

    /// <summary>
    /// Also counts any event flagged IsMovement, whatever its type.
    /// </summary>
    private static bool IsPauseOrPositionEvent(TrackedEventData evt) => IsPauseEvent(evt) || evt.IsMovement == true || IsPositionEvent(evt);

    /// <summary>
    /// Matches '[' then one or more characters other than ']' then ']'; one shared instance serves
    /// every call.
    /// </summary>
    private static readonly Regex BracketedCommandRegex = new(@"\[[^\]]+\]", RegexOptions.Compiled);
}
