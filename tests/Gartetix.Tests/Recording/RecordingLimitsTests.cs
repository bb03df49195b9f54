using Gartetix.Services.Recording;

namespace Gartetix.Tests.Recording;

/// What a recording is allowed: the space it needs to start and to go on, and how long it may run.
public class RecordingLimitsTests
{
    [Theory]
    [InlineData(999_999_999L, false)]
    [InlineData(1_000_000_000L, true)]
    public void A_start_needs_a_gigabyte_free(long free, bool allowed) =>
        Assert.Equal(allowed, RecordingLimits.CanStart(free));

    [Theory]
    [InlineData(499_999_999L, DiskSpaceAction.StopAndKeep)]
    [InlineData(500_000_000L, DiskSpaceAction.Warn)]
    [InlineData(1_999_999_999L, DiskSpaceAction.Warn)]
    [InlineData(2_000_000_000L, DiskSpaceAction.Ok)]
    public void A_running_recording_warns_under_two_gigabytes_and_stops_and_keeps_under_half_a_gigabyte(long free, DiskSpaceAction action) =>
        Assert.Equal(action, RecordingLimits.Evaluate(free));

    [Theory]
    [InlineData(54 * 60 + 59, false)]
    [InlineData(55 * 60, true)]
    [InlineData(59 * 60 + 59, true)]
    [InlineData(60 * 60, false)]
    public void The_warning_comes_in_the_last_five_minutes_before_the_hour(int seconds, bool warn) =>
        Assert.Equal(warn, RecordingLimits.ShouldWarnAboutTimeLimit(TimeSpan.FromSeconds(seconds)));

    [Theory]
    [InlineData(59 * 60 + 59, false)]
    [InlineData(60 * 60, true)]
    public void The_recording_stops_at_the_hour(int seconds, bool reached) =>
        Assert.Equal(reached, RecordingLimits.HasReachedTimeLimit(TimeSpan.FromSeconds(seconds)));

    [Theory]
    [InlineData(2_499, true)]
    [InlineData(2_500, false)]
    public void Under_two_and_a_half_seconds_is_too_short_to_keep(int milliseconds, bool tooShort) =>
        Assert.Equal(tooShort, RecordingLimits.IsTooShort(TimeSpan.FromMilliseconds(milliseconds)));
}
