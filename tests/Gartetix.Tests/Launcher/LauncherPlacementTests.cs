using System.Drawing;
using Gartetix.UI.DesignSystem;
using Gartetix.Views.Launcher;

namespace Gartetix.Tests.Launcher;

public class LauncherPlacementTests
{
    static readonly Rectangle Screen = new(0, 0, 1920, 1080);

    [Theory]
    // Bottom taskbar, clock on the right (and on the left, as in right-to-left layouts).
    [InlineData(0, 1040, 1920, 40, 1700, 1040, 220, 40, HudAnchor.BottomRight)]
    [InlineData(0, 1040, 1920, 40, 0, 1040, 220, 40, HudAnchor.BottomLeft)]
    // Top taskbar.
    [InlineData(0, 0, 1920, 40, 1700, 0, 220, 40, HudAnchor.TopRight)]
    [InlineData(0, 0, 1920, 40, 0, 0, 220, 40, HudAnchor.TopLeft)]
    // Left and right taskbars: the clock sits at the bottom (or the top).
    [InlineData(0, 0, 62, 1080, 0, 900, 62, 180, HudAnchor.BottomLeft)]
    [InlineData(1858, 0, 62, 1080, 1858, 900, 62, 180, HudAnchor.BottomRight)]
    [InlineData(1858, 0, 62, 1080, 1858, 0, 62, 180, HudAnchor.TopRight)]
    public void The_launcher_takes_the_corner_by_the_clock(int bx, int by, int bw, int bh, int ax, int ay, int aw, int ah, HudAnchor expected)
    {
        var anchor = LauncherPlacement.AnchorFor(Screen, new Rectangle(bx, by, bw, bh), new Rectangle(ax, ay, aw, ah));

        Assert.Equal(expected, anchor);
        // The launcher grows away from the edge it is anchored to.
        Assert.Equal(expected is HudAnchor.TopLeft or HudAnchor.TopRight, new LauncherPlacement.Target(0, anchor).IsTop);
    }

    [Fact]
    public void A_monitor_left_of_the_primary_is_read_in_its_own_coordinates()
    {
        var left = new Rectangle(-1920, 0, 1920, 1080);

        Assert.Equal(HudAnchor.BottomRight,
            LauncherPlacement.AnchorFor(left, new Rectangle(-1920, 1040, 1920, 40), new Rectangle(-220, 1040, 220, 40)));
        Assert.Equal(HudAnchor.TopLeft,
            LauncherPlacement.AnchorFor(left, new Rectangle(-1920, 0, 62, 1080), new Rectangle(-1920, 0, 62, 180)));
    }
}
