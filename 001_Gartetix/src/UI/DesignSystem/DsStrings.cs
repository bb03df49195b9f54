namespace Gartetix.UI.DesignSystem;

/// <summary>Localised strings shared by the design-system components.</summary>
public static class DsStrings
{
    /// <summary>
    /// Looked up on every access, not cached here.
    /// </summary>
    public static string Dismiss => Gartetix.Localization.Loc.Get("Common.Dismiss");

    /// <summary>
    /// The setting name is substituted into the "Settings.About" format.
    /// </summary>
    public static string About(string setting)
        => Gartetix.Localization.Loc.Format("Settings.About", setting);
}
