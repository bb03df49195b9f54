using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// A keycap. <see cref="Text"/> is the keystroke string as shown to the user
/// (<c>Ctrl+Shift+D</c>), drawn exactly as given.
/// </summary>
public class Kbd : Control
{
    static Kbd()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Kbd),
            new FrameworkPropertyMetadata(typeof(Kbd)));
        // Keycaps are kept out of the Tab order.
        FocusableProperty.OverrideMetadata(typeof(Kbd), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// A null peer keeps the keycap out of the automation tree, so its Text is never announced from
    /// here.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;

    /// <summary>The keystroke as drawn, e.g. <c>Ctrl+Shift+D</c>.</summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Kbd));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
