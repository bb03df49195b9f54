/*
 * Flattens a list of event segments into one ordered list of frame descriptors for a sequence
 * manifest. Each segment is numbered by list position and expanded in turn. The expansion gives an
 * optional pre-intent frame for the first segment only, then start/end frames for segments with a
 * duration or a single frame for instantaneous ones. It can add middle frames for long pauses and
 * trailing paused frames up to the segment's post-intent time. Frame type strings are composed
 * from the segment's type.
 */
using System;
using System.Collections.Generic;
using Gartetix.Core.Models.Recording;

namespace Gartetix.Services.Recording.Segments;

public static class SequenceManifestBuilder
{
    public static SequenceManifest Build(List<EventSegment> segments)
    {
        var allFrames = new List<SequenceFrameInfo>();

        // An empty list yields a manifest with no frames; frames are appended in segment order and
        // never re-sorted by timestamp.
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var eventOrder = i + 1; // 1-indexed
            var frames = BuildSequenceFrames(segment, eventOrder, isFirstEvent: i == 0);
            allFrames.AddRange(frames);
        }

        return new SequenceManifest { Frames = allFrames };
    }

    private static List<SequenceFrameInfo> BuildSequenceFrames(EventSegment segment, int eventOrder, bool isFirstEvent)
    {
        var frames = new List<SequenceFrameInfo>();

        var startTime = segment.StartTime;
        var endTime = segment.EndTime;
        // End equal to or before start is treated as a point event with no end frame.
        var isHoldEvent = endTime > startTime;

        // Pre-intent frame (only for first event, when the pre-intent time precedes the start)
        if (isFirstEvent && segment.PreIntentTime < startTime)
        {
            frames.Add(new SequenceFrameInfo
            {
                TimestampMs = segment.PreIntentTime,
                Type = "event_pre_intent",
                EventOrder = eventOrder,
                EventType = segment.Type
            });
        }

        // Event start frame
        if (isHoldEvent)
        {
            frames.Add(new SequenceFrameInfo
            {
                TimestampMs = startTime,
                Type = $"event_{segment.Type}_start",
                EventOrder = eventOrder,
                EventType = segment.Type
            });

            // For pause events with duration > 2 seconds, add 1-2 middle frames
            if (segment.Type == "pause")
            {
                var durationMs = endTime - startTime;
                if (durationMs > 2000)
                {
                    // A 3000 ms pause gets one frame at start+1500; a 5000 ms pause gets two, at
                    // start+1666 and start+3332, due to integer division.
                    var middleTimestamps = PauseMiddleFrameTimestamps(startTime, endTime, durationMs);
                    foreach (var ts in middleTimestamps)
                    {
                        frames.Add(new SequenceFrameInfo
                        {
                            TimestampMs = ts,
                            Type = "paused_frame",
                            EventOrder = eventOrder,
                            EventType = segment.Type
                        });
                    }
                }
            }

            // Event end frame
            frames.Add(new SequenceFrameInfo
            {
                TimestampMs = endTime,
                Type = $"event_{segment.Type}_end",
                EventOrder = eventOrder,
                EventType = segment.Type
            });
        }
        else
        {
            // Point event - single frame at the start time
            frames.Add(new SequenceFrameInfo
            {
                TimestampMs = startTime,
                Type = $"event_{segment.Type}",
                EventOrder = eventOrder,
                EventType = segment.Type
            });

            // For clicks, also add zoomed frame
            if (segment.Type == "left_click" || segment.Type == "right_click")
            {
                // The zoomed frame shares the click frame's timestamp, so each click yields two
                // frames at the same time.
                frames.Add(new SequenceFrameInfo
                {
                    TimestampMs = startTime,
                    Type = "event_click_zoomed",
                    EventOrder = eventOrder,
                    EventType = segment.Type
                });
            }
        }

        // Post-intent frames: window between event end and post-intent time
        var pauseStart = isHoldEvent ? endTime : startTime;
        // The post-intent window is measured from the end of a hold event but from the start of a
        // point event.
        var pauseDurationMs = segment.PostIntentTime - pauseStart;

        // Windows under 50 ms, including negative ones where post-intent precedes the event, get
        // no trailing frames.
        if (pauseDurationMs >= 50)
        {
            var postIntentTimestamps = PostEventPauseFrameTimestamps(pauseStart, segment.PostIntentTime, pauseDurationMs);
            foreach (var ts in postIntentTimestamps)
            {
                frames.Add(new SequenceFrameInfo
                {
                    TimestampMs = ts,
                    Type = "paused_frame",
                    EventOrder = eventOrder,
                    EventType = segment.Type
                });
            }
        }

        return frames;
    }

    private static IEnumerable<int> PauseMiddleFrameTimestamps(int startTime, int endTime, int durationMs)
    {
        // The caller already checks this threshold; the guard keeps the method correct when called
        // on its own.
        if (durationMs <= 2000)
        {
            return Array.Empty<int>();
        }

        var count = durationMs >= 4000 ? 2 : 1;
        var step = durationMs / (count + 1);
        var timestamps = new List<int>(count);
        for (var i = 1; i <= count; i++)
        {
            timestamps.Add(startTime + step * i);
        }

        return timestamps;
    }

    private static IEnumerable<int> PostEventPauseFrameTimestamps(int startTime, int endTime, int pauseDurationMs)
    {
        // Rounds the window to whole seconds to pick the frame count: 3400 ms rounds to 3000 (two
        // frames), while 3600 ms rounds to 4000 (three frames).
        var durationSeconds = (int)Math.Round(pauseDurationMs / 1000.0) * 1000;
        var duration = endTime - startTime;

        // The exact duration, not the rounded one, decides the single-frame case, so 2400 ms still
        // goes on to the two-frame branch.
        if (duration <= 2000)
        {
            return [endTime];
        }

        if (durationSeconds <= 3000)
        {
            // Every branch ends at the window's end, so the last paused frame always lands on the
            // post-intent time.
            var mid = duration / 2;
            return [startTime + mid, endTime];
        }

        if (durationSeconds <= 6000)
        {
            var third = duration / 3;
            return [startTime + third, startTime + 2 * third, endTime];
        }

        // Anything rounding above 6000 ms is split into quarters, e.g. 7000 ms gives start+1750,
        // +3500, +5250 and the end.
        var quarter = duration / 4;
        return [startTime + quarter, startTime + 2 * quarter, startTime + 3 * quarter, endTime];
    }
}
