using Gartetix.Core.Models.WindowManagement;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Gartetix.Views.Sources;

/// <summary>
/// The area toolbar's preset sizes and where a preset lands on a display. Kept apart from
/// <see cref="AreaSelector"/>, whose overlays are WPF windows, so the arithmetic stands alone.
/// </summary>
internal static class AreaPresets
{
    /// <summary>Sizes in DIP, in toolbar order.</summary>
    internal static readonly Size[] Sizes = [new(1280, 720), new(1920, 1080), new(1080, 1080), new(1440, 900)];

    /// <summary>
    /// The preset in pixels on <paramref name="display"/>, centred on <paramref name="around"/> (or the
    /// display), capped at the display's size and shifted back inside it.
    /// </summary>
    internal static Rectangle Place(Size preset, DisplayInfo display, Rectangle? around)
    {
        var scale = display.DpiScale <= 0 ? 1 : display.DpiScale;
        var bounds = display.Bounds;
        // Presets are DIP sizes scaled to pixels and capped at the display size, e.g. 1920×1080 at
        // scale 1.5 on a 2560-pixel-wide display becomes 2560 wide.
        var width = Math.Min((int)Math.Round(preset.Width * scale), bounds.Width);
        var height = Math.Min((int)Math.Round(preset.Height * scale), bounds.Height);
        // The preset is centred on the current selection's centre, or on the display's when
        // nothing is selected yet.
        var centerX = around is { } s ? s.Left + s.Width / 2 : bounds.Left + bounds.Width / 2;
        var centerY = around is { } t ? t.Top + t.Height / 2 : bounds.Top + bounds.Height / 2;
        var rect = new Rectangle(centerX - width / 2, centerY - height / 2, width, height);
        rect.X = Math.Clamp(rect.X, bounds.Left, bounds.Right - width);
        rect.Y = Math.Clamp(rect.Y, bounds.Top, bounds.Bottom - height);
        return rect;
    }
}
