using Gartetix.Core.Models.Events;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.Recording.EventProcessing;

namespace Gartetix.Tests.Recording;

/// Raw input events through the normalizer and the segmenter, as a finished recording's
/// normalized-events.json and segments.json are made.
public class EventSegmentationTests
{
    private static TrackedEventData At(int ms, string? type = null, EventContext? context = null)
        => new() { X = 400, Y = 300, Timestamp = ms, EventType = type, Context = context };

    private static List<EventSegment> Segments(params TrackedEventData[] raw)
        => SegmentRawEventsService.Process(EventNormalizationService.Normalize(raw.ToList(), 60_000)).Segments;

    private static string Times(EventSegment s) => $"{s.Type} {s.PreIntentTime} {s.StartTime} {s.EndTime} {s.PostIntentTime}";

    [Fact]
    public void A_click_starts_66_ms_early_and_as_the_last_action_keeps_the_rest()
    {
        var segments = Segments(At(500), At(1000, "left_click"), At(1100));

        // One segment: the untyped "after" copy at 1001 is a position, not a second click.
        Assert.Equal(["left_click 500 934 934 1100"], segments.Select(Times));
    }

    [Fact]
    public void Scrolls_merge_into_one_segment_with_the_distance_per_direction()
    {
        EventContext Scroll(string way, int by) => new() { ScrollOrientation = way, ScrollDistance = by };
        var segments = Segments(
            At(1000, "scroll", Scroll("down", 10)),
            At(1300, "scroll", Scroll("down", 20)),
            At(1700, "scroll", Scroll("up", 2)),
            At(2500));

        var scroll = Assert.Single(segments);
        // Starts 66 ms early, ends 66 ms late, and as the last action keeps the rest.
        Assert.Equal("scroll 934 934 1766 2500", Times(scroll));
        // Up 2 is under the 5 px that counts; the downs are summed.
        var moved = Assert.Single(scroll.Context!.ScrollContext!);
        Assert.Equal(("down", 30), (moved.ScrollOrientation, moved.ScrollDistance));
    }

    [Fact]
    public void Typed_letters_make_one_text_segment_whose_text_is_a_quarter_masked()
    {
        var letters = "hello".Select((c, i) =>
            At(1000 + i * 100, "text_input", new EventContext { TypedText = c.ToString() }));
        var segments = Segments([.. letters, At(3000)]);

        var typed = Assert.Single(segments);
        Assert.Equal("text_input 934 934 1466 3000", Times(typed));
        var text = typed.Context!.TypedText!;
        // ceil(5 × 25%) = 2 letters hidden; the others stay in place.
        Assert.Equal(2, text.Count(c => c == '*'));
        Assert.All(text.Select((c, i) => (c, i)), p => Assert.True(p.c == '*' || p.c == "hello"[p.i]));
    }

    [Fact]
    public void A_pause_away_from_any_action_is_an_idle_pause_segment()
    {
        var before = new[] { 200, 400, 600, 800, 900 }.Select(ms => At(ms));
        var after = new[] { 3100, 3200, 3300, 3400, 3500 }.Select(ms => At(ms));
        var segments = Segments([.. before, At(1000, "pause_start"), At(3000, "pause_end"), .. after]);

        var pause = Assert.Single(segments);
        // The lead-in is the run of movements before it; as the last step it runs to the end.
        Assert.Equal("pause 200 1000 3000 3500", Times(pause));
        Assert.Equal("pause_idle", pause.PredictivePauseType);
    }
}
