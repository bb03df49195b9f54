/*
 * Row and surface controls for list-style layouts. Each one takes its look from a theme style
 * keyed by its own type. HudRow is the only interactive one: it is a Button, so it stays focusable
 * and clickable, and a private peer builds its name from Label and Value. It also adds menu help
 * text when a chevron is shown. HudSurface, HudStaticRow and HudSourceCard are non-focusable
 * ContentControls. The two cards give a Group name from Title and Subtitle joined with ", ".
 * HudSurface has no logic beyond SetRadius, which sets both of its corner radii together.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// A rounded surface with an outer and an inner corner radius.
/// <see cref="SetRadius"/> sizes both, the inner one a pixel smaller.
/// </summary>
public class HudSurface : ContentControl
{
    /// <summary>
    /// Surfaces are containers, so focus is left to their content.
    /// </summary>
    static HudSurface()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HudSurface),
            new FrameworkPropertyMetadata(typeof(HudSurface)));
        FocusableProperty.OverrideMetadata(typeof(HudSurface), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Defaults to 12, one more than InnerRadius's 11, the same gap SetRadius keeps.
    /// </summary>
    public static readonly DependencyProperty OuterRadiusProperty =
        DependencyProperty.Register(nameof(OuterRadius), typeof(CornerRadius), typeof(HudSurface),
            new FrameworkPropertyMetadata(new CornerRadius(12)));

    public CornerRadius OuterRadius
    {
        get => (CornerRadius)GetValue(OuterRadiusProperty);
        set => SetValue(OuterRadiusProperty, value);
    }

    /// <summary>
    /// Default 11, which matches what SetRadius(12) would produce.
    /// </summary>
    public static readonly DependencyProperty InnerRadiusProperty =
        DependencyProperty.Register(nameof(InnerRadius), typeof(CornerRadius), typeof(HudSurface),
            new FrameworkPropertyMetadata(new CornerRadius(11)));

    public CornerRadius InnerRadius
    {
        get => (CornerRadius)GetValue(InnerRadiusProperty);
        set => SetValue(InnerRadiusProperty, value);
    }

    /// <summary>
    /// Setting OuterRadius directly leaves InnerRadius as it was, so use this to keep the pair in
    /// step. For example, 12 gives 12 and 11, and 0.5 gives 0.5 and 0, because the inner value is
    /// clamped at zero.
    /// </summary>
    public void SetRadius(double outer)
    {
        OuterRadius = new CornerRadius(outer);
        InnerRadius = new CornerRadius(Math.Max(0, outer - 1));
    }
}

/// <summary>
/// A full-width row button: icon, label, value, and a chevron when it opens a menu.
/// </summary>
public class HudRow : Button
{
    /// <summary>
    /// Unlike the other rows, focus is not turned off, so the row keeps Button's focus and keyboard
    /// behavior.
    /// </summary>
    static HudRow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HudRow),
            new FrameworkPropertyMetadata(typeof(HudRow)));
    }

    /// <summary>
    /// The custom peer keeps Button's invoke behavior and changes only the name, help text and
    /// class name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new HudRowPeer(this);

    /// <summary>
    /// Private and sealed because it is only ever built by HudRow.OnCreateAutomationPeer.
    /// </summary>
    private sealed class HudRowPeer : ButtonAutomationPeer
    {
        public HudRowPeer(HudRow owner) : base(owner)
        {
        }

        /// <summary>
        /// The cast holds because the only constructor takes a HudRow owner.
        /// </summary>
        private HudRow Row => (HudRow)Owner;

        /// <summary>
        /// An explicit AutomationProperties.Name wins. Otherwise Label and Value are formatted
        /// through the A11y.RowValue resource, with null replaced by "".
        /// </summary>
        protected override string GetNameCore()
        {
            var name = AutomationProperties.GetName(Owner);
            return string.IsNullOrEmpty(name)
                ? Gartetix.Localization.Loc.Format("A11y.RowValue", Row.Label ?? string.Empty, Row.Value ?? string.Empty)
                : name;
        }

        /// <summary>
        /// Help text the caller set explicitly is kept. Rows without a chevron return the base
        /// help, which may be empty. Only a chevron row with no help gets the menu hint.
        /// </summary>
        protected override string GetHelpTextCore()
        {
            // Rows with a chevron open a menu.
            var help = base.GetHelpTextCore();
            if (!string.IsNullOrEmpty(help) || !Row.ShowsChevron) return help;
            return Gartetix.Localization.Loc.Get("A11y.OpensMenu");
        }

        /// <summary>
        /// Gives automation clients a stable class name for this row instead of the Button one.
        /// </summary>
        protected override string GetClassNameCore() => "HudRow";
    }

    /// <summary>
    /// None is the default, so a row shows no icon unless one is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DsIcon), typeof(HudRow),
            new FrameworkPropertyMetadata(DsIcon.None));

    public DsIcon Icon
    {
        get => (DsIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Feeds both the visible label and, when no explicit name exists, the peer's name.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(HudRow));

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>
    /// Null is allowed, and the peer treats it as an empty string.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(HudRow));

    public string? Value
    {
        get => (string?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// True by default, so every row announces the menu hint unless this is turned off or help text
    /// is set.
    /// </summary>
    public static readonly DependencyProperty ShowsChevronProperty =
        DependencyProperty.Register(nameof(ShowsChevron), typeof(bool), typeof(HudRow),
            new FrameworkPropertyMetadata(true));

    public bool ShowsChevron
    {
        get => (bool)GetValue(ShowsChevronProperty);
        set => SetValue(ShowsChevronProperty, value);
    }
}

/// <summary>
/// A non-interactive row holding an icon, a title, a subtitle and optional
/// trailing content.
/// </summary>
public class HudStaticRow : ContentControl
{
    /// <summary>
    /// Static rows are not interactive, so they stay out of the Tab order.
    /// </summary>
    static HudStaticRow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HudStaticRow),
            new FrameworkPropertyMetadata(typeof(HudStaticRow)));
        FocusableProperty.OverrideMetadata(typeof(HudStaticRow), new FrameworkPropertyMetadata(false));
    }

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DsIcon), typeof(HudStaticRow),
            new FrameworkPropertyMetadata(DsIcon.None));

    public DsIcon Icon
    {
        get => (DsIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(HudStaticRow));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(HudStaticRow));

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>
    /// Empty parts are skipped. For example, Title "Wi-Fi" with an empty Subtitle gives "Wi-Fi",
    /// and with both set gives "Wi-Fi, On".
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => new NamedPeer(this, System.Windows.Automation.Peers.AutomationControlType.Group, () =>
            string.Join(", ", new[] { Title, Subtitle }.Where(s => !string.IsNullOrEmpty(s))));
}

/// <summary>
/// A source-app card: icon, title and subtitle, drawn filled or outlined
/// depending on <see cref="IsFilled"/>.
/// </summary>
public class HudSourceCard : ContentControl
{
    /// <summary>
    /// Own style key, and focus is off because the card is display-only.
    /// </summary>
    static HudSourceCard()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HudSourceCard),
            new FrameworkPropertyMetadata(typeof(HudSourceCard)));
        FocusableProperty.OverrideMetadata(typeof(HudSourceCard), new FrameworkPropertyMetadata(false));
    }

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DsIcon), typeof(HudSourceCard),
            new FrameworkPropertyMetadata(DsIcon.None));

    public DsIcon Icon
    {
        get => (DsIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(HudSourceCard));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(HudSourceCard));

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>
    /// True by default, so cards are drawn filled unless this is turned off.
    /// </summary>
    public static readonly DependencyProperty IsFilledProperty =
        DependencyProperty.Register(nameof(IsFilled), typeof(bool), typeof(HudSourceCard),
            new FrameworkPropertyMetadata(true));

    public bool IsFilled
    {
        get => (bool)GetValue(IsFilledProperty);
        set => SetValue(IsFilledProperty, value);
    }

    /// <summary>
    /// Same naming as HudStaticRow: Title and Subtitle joined with ", ", with empty parts dropped.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => new NamedPeer(this, System.Windows.Automation.Peers.AutomationControlType.Group, () =>
            string.Join(", ", new[] { Title, Subtitle }.Where(s => !string.IsNullOrEmpty(s))));
}
