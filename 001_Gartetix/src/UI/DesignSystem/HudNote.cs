/*
 * A note card with a tone, a title, body text and actions held as Content. ActionsBelow chooses
 * whether the template places the actions under the body or beside it. The card is not focusable,
 * and its style is keyed to its own type. Its automation name is a Group name joined from
 * whichever of Title and Message are non-empty.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// A note card in one of the <see cref="NoteTone"/> variants: a title, body
/// text, and optional actions as its content.
/// </summary>
public class HudNote : ContentControl
{
    /// <summary>
    /// Own style key, and focus is off because only the actions inside should take focus.
    /// </summary>
    static HudNote()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HudNote),
            new FrameworkPropertyMetadata(typeof(HudNote)));
        FocusableProperty.OverrideMetadata(typeof(HudNote), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Warn is the default tone until a caller sets another.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(NoteTone), typeof(HudNote),
            new FrameworkPropertyMetadata(NoteTone.Warn));

    public NoteTone Tone
    {
        get => (NoteTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(HudNote));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(HudNote));

    /// <summary>Body text.</summary>
    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// Defaults to false, so actions sit to the right unless this is set.
    /// </summary>
    public static readonly DependencyProperty ActionsBelowProperty =
        DependencyProperty.Register(nameof(ActionsBelow), typeof(bool), typeof(HudNote));

    /// <summary>
    /// Lays <see cref="ContentControl.Content"/> (the actions) under the body
    /// instead of to its right.
    /// </summary>
    public bool ActionsBelow
    {
        get => (bool)GetValue(ActionsBelowProperty);
        set => SetValue(ActionsBelowProperty, value);
    }

    /// <summary>
    /// Null or empty parts are dropped before the space join. For example, Title "Heads up" with
    /// Message null yields "Heads up", and both empty yields "".
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => new NamedPeer(this, System.Windows.Automation.Peers.AutomationControlType.Group, () =>
            string.Join(" ", new[] { Title, Message }.Where(s => !string.IsNullOrEmpty(s))));
}
