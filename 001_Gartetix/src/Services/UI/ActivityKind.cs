namespace Gartetix.Services.UI;

/// <summary>What the app is doing, as the tray, the taskbar button and the launcher show it.</summary>
public enum ActivityKind
{
    Idle,
    Starting,
    Recording,
    Paused,
    Saving,
    Uploading,
}

/// <summary>The tray and taskbar glyphs <see cref="TrayIconArt"/> draws.</summary>
public enum TrayGlyph
{
    /// <summary>The logomark: idle.</summary>
    Mark,
    /// <summary>The faded mark while a recording starts.</summary>
    Starting,
    /// <summary>The mark with a dot: something needs the user (sign in, finish setup, a waiting upload).</summary>
    Attention,
    /// <summary>The recording dot.</summary>
    Live,
    Paused,
    /// <summary>A progress ring: saving, or uploading with its share done.</summary>
    Ring,
}
