using System.Windows;
using System.Windows.Media;

namespace Gartetix.Themes;

/// <summary>
/// The contrast theme's colours: the dark token and HUD dictionaries with every colour and brush
/// replaced by one of four contrast colours by its role, so the set of keys stays the same.
/// </summary>
public static class HighContrastPalette
{
    /// <summary>
    /// With <paramref name="simulate"/> the colours are a fixed black palette (to preview contrast
    /// while the system is not in high contrast); otherwise they are the system's own colours.
    /// </summary>
    public static (ResourceDictionary Tokens, ResourceDictionary Hud) Create(bool simulate)
    {
        var (ground, ink, accent, onAccent) = simulate
            ? (Colors.Black, Colors.White, Color.FromRgb(0x1A, 0xEB, 0xFF), Colors.Black)
            : (SystemColors.WindowColor, SystemColors.WindowTextColor, SystemColors.HighlightColor, SystemColors.HighlightTextColor);

        var tokens = ThemeManager.Load("Tokens.Dark.xaml");
        var hud = ThemeManager.Load("Hud.T1.xaml");
        foreach (var dictionary in new[] { tokens, hud })
        {
            foreach (var key in dictionary.Keys.OfType<string>().ToList())
            {
                var color = Role(key) switch
                {
                    Part.Ground => ground,
                    Part.Accent => accent,
                    Part.OnAccent => onAccent,
                    _ => ink,
                };
                if (dictionary[key] is Color)
                    dictionary[key] = color;
                else if (dictionary[key] is SolidColorBrush)
                    dictionary[key] = Frozen(color);
            }
        }
        // Contrast surfaces are flat: no shadow around the HUD.
        hud["Gartetix.Hud.Shadow.Opacity"] = 0d;
        return (tokens, hud);
    }

    private enum Part { Ground, Ink, Accent, OnAccent }

    /// <summary>The role a key plays, read from the last part of its name.</summary>
    private static Part Role(string key)
    {
        var name = key[(key.LastIndexOf('.') + 1)..];
        if (name is "OnPrimary" or "SelFg" or "VideoChipOnFg")
            return Part.OnAccent;
        if (name is "Primary" or "SelBg" or "SegOn" or "VideoChipOn" or "KbdOnPrimary" or "FocusRing" or "SelRing"
            or "Ok" or "Info" or "Warn" or "Danger" or "Rec" or "Recording" or "Warning")
            return Part.Accent;
        if (name.EndsWith("Bg") || name is "Background" or "Card" or "Panel" or "Seg" or "SegGroup"
            or "Scrim" or "AreaScrim" or "BubbleFill" or "Video" or "VideoChip" or "Caption")
            return Part.Ground;
        // Text, hairlines and edges.
        return Part.Ink;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
