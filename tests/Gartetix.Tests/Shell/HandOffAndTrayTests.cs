/*
 * Checks two shell pieces from outside: the hand-off that passes a second launch's activation URL
 * to an instance already listening under a name, and the tray's tooltip text and glyph for each
 * activity snapshot. The hand-off test starts a listener, sends through the static Send and awaits
 * the callback. It stops the listener in finally, so a failed assertion does not leave it running.
 */
using Gartetix.Services.SystemIntegration;
using Gartetix.Services.UI;

namespace Gartetix.Tests.Shell;

public class HandOffAndTrayTests
{
    [Fact]
    public async Task A_second_launch_hands_its_message_to_the_running_instance()
    {
        // A new name on each run keeps this test from reaching a real running instance or another
        // test's listener.
        var pipe = "gartetix-test-" + Guid.NewGuid().ToString("N");
        // TrySetResult does not throw on a repeated message; only the first one is compared.
        var received = new TaskCompletionSource<string>();
        var listener = new ProtocolActivationIPC(pipe, m => received.TrySetResult(m));
        listener.StartListening();
        try
        {
            var url = "gartetix-windows://record?team_id=tm_demo";
            // Send is synchronous, so Task.Run keeps the test thread free to await. True means the
            // listener accepted the message.
            Assert.True(await Task.Run(() => ProtocolActivationIPC.Send(pipe, url)));
            // WaitAsync caps the wait at ten seconds, so a lost message fails the test instead of
            // hanging it.
            Assert.Equal(url, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally { listener.StopListening(); }

        // With no instance listening the hand-off reports failure, so the launch goes on by itself.
        Assert.False(ProtocolActivationIPC.Send("gartetix-test-" + Guid.NewGuid().ToString("N"), "x"));
    }

    [Fact]
    public void The_tray_says_what_the_app_is_doing()
    {
        // Every snapshot has 65 seconds elapsed, which the tooltips show as 1:05.
        static ActivitySnapshot At(ActivityKind kind, double? progress = null, bool attention = false) =>
            new(kind, TimeSpan.FromSeconds(65), progress, attention);

        Assert.Equal("Gartetix", SystemTrayService.Tooltip(At(ActivityKind.Idle)));
        Assert.Equal("Gartetix needs your attention", SystemTrayService.Tooltip(At(ActivityKind.Idle, attention: true)));
        Assert.Equal("Gartetix, starting a recording", SystemTrayService.Tooltip(At(ActivityKind.Starting)));
        Assert.Equal("Gartetix, recording 1:05", SystemTrayService.Tooltip(At(ActivityKind.Recording)));
        Assert.Equal("Gartetix, recording paused at 1:05", SystemTrayService.Tooltip(At(ActivityKind.Paused)));
        Assert.Equal("Gartetix is saving a recording", SystemTrayService.Tooltip(At(ActivityKind.Saving)));
        // StartsWith leaves the text after the number unchecked; 0.42 progress reads as 42.
        Assert.StartsWith("Gartetix, uploading 42", SystemTrayService.Tooltip(At(ActivityKind.Uploading, 0.42)));
        Assert.Equal(TrayGlyph.Ring, SystemTrayService.GlyphFor(At(ActivityKind.Uploading, 0.42)));
        Assert.Equal(TrayGlyph.Attention, SystemTrayService.GlyphFor(At(ActivityKind.Idle, attention: true)));
    }
}
