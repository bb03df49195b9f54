namespace Gartetix.Themes;

/// <summary>The app's colour themes; <see cref="ThemeManager"/> follows the system's choice.</summary>
public enum GartetixTheme { Light, Dark, Contrast }
