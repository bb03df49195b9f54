namespace Gartetix.UI.DesignSystem;

/// <summary>
/// Where <see cref="HudWindow.PlaceOnMonitor"/> puts a panel in a work area. The top anchors come
/// first: LauncherPlacement tests <c>Anchor &lt;= TopRight</c> to tell a top placement.
/// </summary>
public enum HudAnchor { TopLeft, TopCenter, TopRight, Center, BottomLeft, BottomRight }

/// <summary>The edge a <see cref="HudWindow"/> keeps still when its content changes size.</summary>
public enum HudEdge { Top, Bottom, Center }
