/*
 * Checks that AreaPresets.Place keeps every preset size inside the display, whatever its origin,
 * DPI scale or orientation. Place centres the preset on the selection, or on the display when
 * there is none. Preset sizes are unscaled, so the expected pixel size is the preset times
 * DpiScale, rounded, then cut to the display's width or height.
 */
using System.Drawing;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Views.Sources;

namespace Gartetix.Tests.Sources;

public class AreaPresetsTests
{
    /// <summary>
    /// The displays are a plain screen, a small one, a scaled one to the right, one at negative
    /// coordinates above and left of the origin, and a portrait one.
    /// </summary>
    public static TheoryData<int, int, int, int, double> Displays => new()
    {
        { 0, 0, 1920, 1080, 1.0 },
        { 0, 0, 1366, 768, 1.0 },
        { 1920, 0, 2560, 1440, 1.5 },
        { -1280, -200, 1280, 720, 1.25 },
        { 0, 0, 1080, 1920, 1.0 },
    };

    [Theory]
    [MemberData(nameof(Displays))]
    public void Every_preset_lands_inside_the_display(int x, int y, int width, int height, double scale)
    {
        var display = new DisplayInfo { Bounds = new Rectangle(x, y, width, height), DpiScale = scale };
        // Null means no selection. The others sit at the top-left corner, in the last 10 px of the
        // bottom-right corner, and off centre, so centring alone would push a preset past an edge.
        Rectangle?[] selections =
        [
            null,
            new Rectangle(x, y, 200, 120),
            new Rectangle(x + width - 10, y + height - 10, 10, 10),
            new Rectangle(x + width / 2, y + height / 3, 300, 200),
        ];

        foreach (var preset in AreaPresets.Sizes)
        foreach (var around in selections)
        {
            var placed = AreaPresets.Place(preset, display, around);

            Assert.True(display.Bounds.Contains(placed), $"{preset} around {around} gave {placed} outside {display.Bounds}");
            // A preset that fits keeps its size in pixels; one that does not is cut to the display.
            Assert.Equal(Math.Min((int)Math.Round(preset.Width * scale), width), placed.Width);
            Assert.Equal(Math.Min((int)Math.Round(preset.Height * scale), height), placed.Height);
        }
    }

    [Fact]
    public void A_preset_is_centred_on_the_selection()
    {
        var display = new DisplayInfo { Bounds = new Rectangle(0, 0, 1920, 1080), DpiScale = 1.0 };

        // With no selection the preset is centred on the display: (1920-1280)/2 = 320 and
        // (1080-720)/2 = 180.
        Assert.Equal(new Rectangle(320, 180, 1280, 720), AreaPresets.Place(new Size(1280, 720), display, null));
        // The selection's centre is (1000, 600), so 1000-640 = 360 and 600-360 = 240; that fits,
        // so nothing is shifted.
        Assert.Equal(new Rectangle(360, 240, 1280, 720), AreaPresets.Place(new Size(1280, 720), display, new Rectangle(900, 500, 200, 200)));
    }
}
