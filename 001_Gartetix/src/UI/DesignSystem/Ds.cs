/*
 * Ds registers attached dependency properties that any DependencyObject can carry, whatever its
 * own type. Each property comes with a static Get/Set pair that wraps GetValue and SetValue and
 * casts the stored value back to the declared type. Values live in WPF's property store, so the
 * class itself holds no state. Size, Icon, IconSize and Shortcut are flagged AffectsMeasure, so
 * changing them makes the element lay itself out again; IconSize also passes down the element
 * tree.
 */
using System.Windows;
using System.Windows.Media;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// Attached properties of the design system (size, icon, corner, shortcut, keycap, placeholder,
/// selection and drag-exclusion states), read by the control templates and styles.
/// </summary>
public static class Ds
{
    /// <summary>
    /// Defaults to DsSize.Md. Because of AffectsMeasure, switching an element from Md to Xs
    /// invalidates its measure, and its layout is recomputed.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.RegisterAttached("Size", typeof(DsSize), typeof(Ds),
            new FrameworkPropertyMetadata(DsSize.Md, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// Unboxes the stored value, so an element that never had Size set reads back the default Md
    /// rather than null; a null element throws NullReferenceException.
    /// </summary>
    public static DsSize GetSize(DependencyObject o) => (DsSize)o.GetValue(SizeProperty);
    public static void SetSize(DependencyObject o, DsSize v) => o.SetValue(SizeProperty, v);

    /// <summary>
    /// Defaults to DsIcon.None, so an element shows no icon until one is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(DsIcon), typeof(Ds),
            new FrameworkPropertyMetadata(DsIcon.None, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static DsIcon GetIcon(DependencyObject o) => (DsIcon)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, DsIcon v) => o.SetValue(IconProperty, v);

    /// <summary>
    /// Defaults to 16 and uses Inherits. If a panel is set to 20, every descendant without its own
    /// value reads 20, and the rest keep 16.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.RegisterAttached("IconSize", typeof(double), typeof(Ds),
            new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));
    public static double GetIconSize(DependencyObject o) => (double)o.GetValue(IconSizeProperty);
    public static void SetIconSize(DependencyObject o, double v) => o.SetValue(IconSizeProperty, v);

    /// <summary>
    /// A uniform radius of 8 is the default. No metadata options are given, so changing it does not
    /// invalidate measure.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(Ds),
            new FrameworkPropertyMetadata(new CornerRadius(8)));
    public static CornerRadius GetCornerRadius(DependencyObject o) => (CornerRadius)o.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject o, CornerRadius v) => o.SetValue(CornerRadiusProperty, v);

    /// <summary>
    /// Defaults to null, meaning no shortcut text. AffectsMeasure makes adding or changing the text
    /// re-measure the element.
    /// </summary>
    public static readonly DependencyProperty ShortcutProperty =
        DependencyProperty.RegisterAttached("Shortcut", typeof(string), typeof(Ds),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// Returns null for an element that has no shortcut set.
    /// </summary>
    public static string? GetShortcut(DependencyObject o) => (string?)o.GetValue(ShortcutProperty);
    public static void SetShortcut(DependencyObject o, string? v) => o.SetValue(ShortcutProperty, v);

    /// <summary>Brush of a keycap.</summary>
    public static readonly DependencyProperty KeycapBrushProperty =
        DependencyProperty.RegisterAttached("KeycapBrush", typeof(Brush), typeof(Ds),
            new FrameworkPropertyMetadata(null));
    /// <summary>
    /// Defaults to null and is not inherited, so each keycap element needs its own brush.
    /// </summary>
    public static Brush? GetKeycapBrush(DependencyObject o) => (Brush?)o.GetValue(KeycapBrushProperty);
    public static void SetKeycapBrush(DependencyObject o, Brush? v) => o.SetValue(KeycapBrushProperty, v);

    /// <summary>Ghost text an input shows while it is empty.</summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ds),
            new FrameworkPropertyMetadata(null));
    public static string? GetPlaceholder(DependencyObject o) => (string?)o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject o, string? v) => o.SetValue(PlaceholderProperty, v);

    /// <summary>Error state of an input (the counterpart of HTML's <c>aria-invalid</c>).</summary>
    public static readonly DependencyProperty IsInvalidProperty =
        DependencyProperty.RegisterAttached("IsInvalid", typeof(bool), typeof(Ds),
            new FrameworkPropertyMetadata(false));
    /// <summary>
    /// Like IsSelected and IsDragExcluded below, this flag defaults to false and is not inherited.
    /// It must be set on the element itself, not on a container.
    /// </summary>
    public static bool GetIsInvalid(DependencyObject o) => (bool)o.GetValue(IsInvalidProperty);
    public static void SetIsInvalid(DependencyObject o, bool v) => o.SetValue(IsInvalidProperty, v);

    /// <summary>
    /// Selected state of a row, such as a row of <see cref="DsIconRowList"/>
    /// (the counterpart of HTML's <c>.is-selected</c>).
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(Ds),
            new FrameworkPropertyMetadata(false));
    public static bool GetIsSelected(DependencyObject o) => (bool)o.GetValue(IsSelectedProperty);
    public static void SetIsSelected(DependencyObject o, bool v) => o.SetValue(IsSelectedProperty, v);

    /// <summary>
    /// Marks an element that is excluded from window dragging (the counterpart of
    /// <c>--app-region: no-drag</c>).
    /// </summary>
    public static readonly DependencyProperty IsDragExcludedProperty =
        DependencyProperty.RegisterAttached("IsDragExcluded", typeof(bool), typeof(Ds),
            new FrameworkPropertyMetadata(false));
    public static bool GetIsDragExcluded(DependencyObject o) => (bool)o.GetValue(IsDragExcludedProperty);
    public static void SetIsDragExcluded(DependencyObject o, bool v) => o.SetValue(IsDragExcludedProperty, v);
}
