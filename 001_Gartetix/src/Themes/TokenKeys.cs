namespace Gartetix.Themes;

/// <summary>Resource keys of the theme tokens that code binds by name (see Themes/*.xaml).</summary>
public static class TokenKeys
{
    public const string BrushBackground = "Gartetix.Brush.Background";
    public const string BrushForeground = "Gartetix.Brush.Foreground";
    public const string BrushHudPanel = "Gartetix.Brush.Hud.Panel";
    public const string BrushHudFg = "Gartetix.Brush.Hud.Fg";
}
