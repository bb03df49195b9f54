using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// A small ⓘ button that opens a little Hud card describing its sibling setting — the overlay's
/// stand-in for a tooltip. The user presses it, the popup appears next to it, and the explanation
/// stays there until they ask it to leave. It also works with only the keyboard, where the popup
/// toggles with <c>Enter</c>, <c>Escape</c> closes it, and a click elsewhere dismisses it.
/// <para>
/// The popup opens below the button. Its placement yields to the screen —
/// <see cref="PlacementMode.Bottom"/> opens upward when the button sits at the bottom edge — so the
/// explanation is never clipped.
/// </para>
/// </summary>
public sealed class HudInfoButton : ToggleButton
{
    // The popup is added as a logical child of the button, so it takes the button's resources and
    // is reached by logical-tree walks.
    private readonly Popup _popup;

    /// <summary>Creates the button for the named setting; <paramref name="text"/> is the explanation
    /// the popup shows.</summary>
    public HudInfoButton(string setting, string text)
    {
        // The style comes in as a resource reference, so it follows a theme swap that replaces the
        // resource.
        SetResourceReference(StyleProperty, "Gartetix.Hud.InfoButton");
        Text = text;
        AutomationProperties.SetName(this, DsStrings.About(setting));
        AutomationProperties.SetHelpText(this, text);

        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Normal };
        body.SetResourceReference(StyleProperty, "Gartetix.Hud.Text.Body");

        var card = new ContentControl { Content = body };
        card.SetResourceReference(StyleProperty, "Gartetix.Hud.InfoCard");

        _popup = new Popup
        {
            Child = card,
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            HorizontalOffset = -12,
            StaysOpen = false,
            AllowsTransparency = true,  // so the card's shadow can render
            PopupAnimation = PopupAnimation.None,
            Focusable = false,
        };
        // Two-way binding keeps IsChecked and IsOpen in step both ways: closing the popup by a
        // click elsewhere unchecks the button, and checking it opens the popup.
        _popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsChecked)) { Source = this, Mode = BindingMode.TwoWay });
        // Hit-testing on the button is off while the popup is open, so the click that dismisses the
        // popup does not land on the button and reopen it; it comes back once the close has settled.
        _popup.Opened += (_, _) => IsHitTestVisible = false;
        // Input priority defers the re-enable until after the pending mouse input has been
        // handled, so the dismissing click cannot reach the button while it is still hit-test
        // visible.
        _popup.Closed += (_, _) => Dispatcher.BeginInvoke(() => IsHitTestVisible = true, DispatcherPriority.Input);
        // Without this call the popup would have no logical parent, and its resource references
        // would not resolve against the button's resources.
        AddLogicalChild(_popup);

        PreviewKeyDown += OnKeyDown;
    }

    /// <summary>The explanation the popup shows; also exposed for callers that want to render it.</summary>
    public string Text { get; }

    /// <summary>Opens the popup and keeps it open when a click lands elsewhere — for a preview that
    /// needs to show the popup on demand.</summary>
    internal void ShowForPreview()
    {
        // Once set, StaysOpen is never reset here, so the popup stays open for the rest of this
        // button's life.
        _popup.StaysOpen = true;
        IsChecked = true;
    }

    /// <summary>
    /// Must list the popup added by AddLogicalChild so that logical-tree walks find it.
    /// </summary>
    protected override IEnumerator LogicalChildren => new object[] { _popup }.GetEnumerator();

    /// <summary><c>Escape</c> closes an open popup; <c>Enter</c> toggles it.</summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is only handled while open, so a closed button lets Escape bubble on to its
        // owner.
        if (e.Key == Key.Escape && IsChecked == true)
        {
            IsChecked = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter toggles the popup the same way Space does.
            IsChecked = !(IsChecked ?? false);
            // Marked handled in the preview phase so the button's own key handling does not act on
            // the same Enter.
            e.Handled = true;
        }
    }
}
