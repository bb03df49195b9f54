/*
 * Three templated feedback controls share one pattern: each static constructor redirects the
 * default style key to its own type, so the control looks up a theme style keyed by that type
 * instead of inheriting its base class's look. Badge and Banner also turn off focus through
 * metadata, and Toast inherits that from Banner. Banner builds its spoken name from its kind,
 * title and message, and Toast reuses that peer. Toast adds only a close path: its template's
 * PART_Close button raises a bubbling CloseRequested event, and whoever listens decides how to
 * hide it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// A small count or label.
/// </summary>
public class Badge : Control
{
    /// <summary>
    /// Runs once per type, before the first Badge is created, so the metadata overrides hold for
    /// every instance.
    /// </summary>
    static Badge()
    {
        // Without this override a Badge would use the plain Control style and render no template.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Badge),
            new FrameworkPropertyMetadata(typeof(Badge)));
        // Badges are read-only marks, so Tab navigation skips them.
        FocusableProperty.OverrideMetadata(typeof(Badge), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Announces the badge as Text whose name is the current Text value, read through the lambda
    /// rather than captured when the peer is built.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => new NamedPeer(this, System.Windows.Automation.Peers.AutomationControlType.Text, () => Text);

    /// <summary>
    /// Registered without metadata, so the default is null and changes carry no callback.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Badge));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Neutral is the tone until a caller sets another.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(BadgeTone), typeof(Badge),
            new FrameworkPropertyMetadata(BadgeTone.Neutral));

    public BadgeTone Tone
    {
        get => (BadgeTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>
    /// A bool registered without metadata defaults to false, so the dot is hidden unless asked for.
    /// </summary>
    public static readonly DependencyProperty ShowDotProperty =
        DependencyProperty.Register(nameof(ShowDot), typeof(bool), typeof(Badge));

    public bool ShowDot
    {
        get => (bool)GetValue(ShowDotProperty);
        set => SetValue(ShowDotProperty, value);
    }
}

/// <summary>
/// A notice of a given <see cref="Kind"/> with an optional title and message.
/// </summary>
public class Banner : ContentControl
{
    /// <summary>
    /// Toast derives from Banner, so this focus override also applies to toasts unless they
    /// override it again.
    /// </summary>
    static Banner()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Banner),
            new FrameworkPropertyMetadata(typeof(Banner)));
        FocusableProperty.OverrideMetadata(typeof(Banner), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Info is the default kind, and it matches the fallback branch in SpokenKind.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(BannerKind), typeof(Banner),
            new FrameworkPropertyMetadata(BannerKind.Info));

    public BannerKind Kind
    {
        get => (BannerKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(Banner));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(Banner));

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// Single-line variant.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(Banner));

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    /// <summary>
    /// Spoken prefix for the banner kind ("Success: Copied", not "Copied").
    /// </summary>
    internal static string SpokenKind(BannerKind kind) => kind switch
    {
        BannerKind.Success => Gartetix.Localization.Loc.Get("A11y.Banner.Success"),
        BannerKind.Warning => Gartetix.Localization.Loc.Get("A11y.Banner.Warning"),
        BannerKind.Error => Gartetix.Localization.Loc.Get("A11y.Banner.Error"),
        _ => Gartetix.Localization.Loc.Get("A11y.Banner.Info"),
    };

    /// <summary>
    /// Joins the pieces with spaces and drops null or empty Title and Message. For example, Kind
    /// Success, Title null and Message "Copied" yield the success prefix plus ":", then "Copied".
    /// The kind part is never dropped because ":" makes it non-empty.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => new NamedPeer(this, System.Windows.Automation.Peers.AutomationControlType.Group, () =>
            string.Join(" ", new[] { SpokenKind(Kind) + ":", Title, Message }
                .Where(s => !string.IsNullOrEmpty(s))));
}

/// <summary>
/// A <see cref="Banner"/> that can be dismissed: its <c>PART_Close</c> button raises
/// <see cref="CloseRequested"/>; owning the <see cref="System.Windows.Controls.Primitives.Popup"/>
/// is left to the caller.
/// </summary>
public class Toast : Banner
{
    /// <summary>
    /// Bubbling lets an ancestor such as the popup owner handle a close from any toast below it,
    /// with the toast as the event source.
    /// </summary>
    public static readonly RoutedEvent CloseRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(CloseRequested), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(Toast));

    public event RoutedEventHandler CloseRequested
    {
        add => AddHandler(CloseRequestedEvent, value);
        remove => RemoveHandler(CloseRequestedEvent, value);
    }

    static Toast()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Toast),
            new FrameworkPropertyMetadata(typeof(Toast)));
    }

    /// <summary>
    /// If the template has no PART_Close, or that part is not a ButtonBase, no handler is attached
    /// and CloseRequested is never raised.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Close") is ButtonBase close)
        {
            close.Click += (_, _) => RaiseEvent(new RoutedEventArgs(CloseRequestedEvent, this));
        }
    }
}
