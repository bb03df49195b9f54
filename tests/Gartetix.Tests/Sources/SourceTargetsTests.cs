/*
 * Checks how a remembered recording window is found again among the open windows, and how the
 * launcher resolves the last window picked. Restore prefers a window of the same executable with
 * the same title and size. It then falls back to any window of that executable, a normal one
 * before a minimised one. It reports None when no window of the app is open or nothing is
 * remembered.
 */
using System.Drawing;
using Gartetix.Features.Recording;
using Gartetix.Services.WindowManagement;
using static Gartetix.Services.WindowManagement.SourceTargets;

namespace Gartetix.Tests.Sources;

public class SourceTargetsTests
{
    /// <summary>
    /// Only handle, executable, title, width and placement vary. Both rectangles share the width at
    /// a 600 px height and scale 1.0.
    /// </summary>
    static PickerWindow Window(nint handle, string exe, string title, int width = 800, WindowPlacement placement = WindowPlacement.Normal) =>
        new(handle, 100, exe, "Editor", title, new Rectangle(0, 0, width, 600), new Rectangle(0, 0, width, 600), 1.0, placement);

    [Fact]
    public void A_remembered_window_is_found_again_by_app_and_title_then_by_app()
    {
        var remembered = new RecordingTargetPreference.RememberedWindow(@"C:\Apps\Editor.exe", "notes.txt", "Editor", new Size(800, 600));
        var other = Window(1, @"C:\Apps\Browser.exe", "notes.txt");
        var sameTitleOtherSize = Window(2, @"c:\apps\editor.exe", "notes.txt", width: 400);
        var sameTitleSameSize = Window(3, @"C:\Apps\Editor.exe", "notes.txt");

        // Window 1 has the title but another app, and window 2 the title at 400 px wide. Only
        // window 3 matches app, title and size, so it is the Match.
        var match = Restore(remembered, [other, sameTitleOtherSize, sameTitleSameSize]);
        Assert.Equal((RestoreKind.Match, 3), (match.Kind, match.Window!.Handle));

        // The file was closed: another window of the same app stands in, a normal one before a minimised one.
        var minimised = Window(4, @"C:\Apps\Editor.exe", "draft.txt", placement: WindowPlacement.Minimised);
        var open = Window(5, @"C:\Apps\Editor.exe", "todo.txt");
        // WindowName keeps the remembered title, notes.txt, not the title of the window chosen
        // instead.
        var fallback = Restore(remembered, [minimised, open]);
        Assert.Equal((RestoreKind.Fallback, 5, "notes.txt"), (fallback.Kind, fallback.Window!.Handle, fallback.WindowName));

        // Only another app's window, or nothing remembered, gives None.
        Assert.Equal(RestoreKind.None, Restore(remembered, [other]).Kind);
        Assert.Equal(RestoreKind.None, Restore(null, [other]).Kind);
    }

    [Fact]
    public void The_last_window_picked_is_the_one_the_launcher_resolves()
    {
        var picked = Window(7, @"C:\Apps\Slides.exe", "deck.pptx");
        // Remember is static, so the pick outlives this call for ResolveWindow to read.
        RecordingTargetPreference.Remember(picked);

        // The picked window shows up again under handle 9, and the resolved target follows it.
        var resolved = ResolveWindow([Window(8, @"C:\Apps\Editor.exe", "a.txt"), picked with { Handle = 9 }]);
        Assert.Equal(9, ((RecordingTarget.Window)resolved.Target!).Info.Handle);

        // With that window gone, no target is chosen and the caption says it is closed.
        var gone = ResolveWindow([Window(8, @"C:\Apps\Editor.exe", "a.txt")]);
        Assert.Null(gone.Target);
        Assert.Contains("is closed", gone.Caption);
    }
}
