/*
 * Three small non-focusable controls show icons and an app initial. Each one returns no automation
 * peer, so the control itself is not exposed to UI Automation. Their look comes from a theme style
 * keyed by their own type. HudAppIcon is the only one with logic: it keeps PART_Initial's text in
 * sync with AppName from two directions, the property-changed callback and template application.
 * Either can run first.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// A status mark: an icon drawn in one of the <see cref="StatusTone"/> tones.
/// </summary>
public class StatusMark : Control
{
    /// <summary>
    /// Redirects the style lookup to StatusMark and keeps it out of focus order.
    /// </summary>
    static StatusMark()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StatusMark),
            new FrameworkPropertyMetadata(typeof(StatusMark)));
        FocusableProperty.OverrideMetadata(typeof(StatusMark), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Returning null means no peer is created for the mark itself.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;

    /// <summary>
    /// A new mark reads as Ok until a tone is set.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(StatusTone), typeof(StatusMark),
            new FrameworkPropertyMetadata(StatusTone.Ok));

    public StatusTone Tone
    {
        get => (StatusTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>
    /// Check is the default icon, which matches the Ok tone.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DsIcon), typeof(StatusMark),
            new FrameworkPropertyMetadata(DsIcon.Check));

    public DsIcon Icon
    {
        get => (DsIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}

/// <summary>
/// A decorative leading well holding a <see cref="DsIcon"/> (set via <see cref="Icon"/>).
/// </summary>
public class HudWell : Control
{
    /// <summary>
    /// Same setup as StatusMark: own style key, not focusable.
    /// </summary>
    static HudWell()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HudWell),
            new FrameworkPropertyMetadata(typeof(HudWell)));
        FocusableProperty.OverrideMetadata(typeof(HudWell), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// The well is decorative, so it has no peer.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;

    /// <summary>
    /// None is the default, so a well shows no icon until Icon is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DsIcon), typeof(HudWell),
            new FrameworkPropertyMetadata(DsIcon.None));

    public DsIcon Icon
    {
        get => (DsIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}

/// <summary>
/// The source app's icon (<see cref="Source"/>), with the initial of
/// <see cref="AppName"/> filled into the template's <c>PART_Initial</c>.
/// </summary>
public class HudAppIcon : Control
{
    /// <summary>
    /// Own style key and not focusable, like the other marks here.
    /// </summary>
    static HudAppIcon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HudAppIcon),
            new FrameworkPropertyMetadata(typeof(HudAppIcon)));
        FocusableProperty.OverrideMetadata(typeof(HudAppIcon), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// No peer, so the icon does not add its own entry to the automation tree.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;

    /// <summary>
    /// Defaults to null, and the template decides what to show without an image.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(HudAppIcon),
            new FrameworkPropertyMetadata(null));

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// The callback keeps the initial current when AppName changes after the template is applied.
    /// </summary>
    public static readonly DependencyProperty AppNameProperty =
        DependencyProperty.Register(nameof(AppName), typeof(string), typeof(HudAppIcon),
            new FrameworkPropertyMetadata(null, (d, _) => ((HudAppIcon)d).UpdateInitial()));

    public string? AppName
    {
        get => (string?)GetValue(AppNameProperty);
        set => SetValue(AppNameProperty, value);
    }

    /// <summary>
    /// Covers AppName values set before the template existed, when UpdateInitial found no
    /// PART_Initial.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        UpdateInitial();
    }

    /// <summary>
    /// Does nothing when the template is missing or PART_Initial is not a TextBlock.
    /// </summary>
    private void UpdateInitial()
    {
        if (GetTemplateChild("PART_Initial") is TextBlock initial)
        {
            initial.Text = InitialOf(AppName);
        }
    }

    /// <summary>
    /// Turns null or whitespace into "", otherwise upper-cases the first non-space character. For
    /// example, "  safari " gives "S".
    /// </summary>
    private static string InitialOf(string? name)
    {
        var trimmed = (name ?? "").Trim();
        return trimmed.Length == 0 ? "" : char.ToUpper(trimmed[0]).ToString();
    }
}
