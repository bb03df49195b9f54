namespace Gartetix.UI.DesignSystem;

/// <summary>Control size scale (<see cref="Ds.SizeProperty"/>); the styles read it for heights.</summary>
public enum DsSize { Xs, Sm, Md, Lg }

/// <summary>Kind of a <see cref="Banner"/> or toast; picks its icon and colours.</summary>
public enum BannerKind { Info, Success, Warning, Error }

/// <summary>Look of a <see cref="Badge"/>: filled or outlined.</summary>
public enum BadgeTone { Neutral, Outline }

/// <summary>Colour of a <see cref="StatusMark"/>.</summary>
public enum StatusTone { Ok, Info, Warn, Muted }

/// <summary>Tone of a <see cref="HudNote"/>.</summary>
public enum NoteTone { Warn }
