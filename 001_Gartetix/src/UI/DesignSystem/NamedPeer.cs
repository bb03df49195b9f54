using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// UIA peer for a visual the chrome uses in place of a button or toggle. It gives the element a
/// control type and a name explicitly, and publishes it in the control view.
/// <para>
/// The name falls back to a function of the owner rather than a fixed string because a toggle's
/// name should change with its state: recording or not, muted or not.
/// </para>
/// </summary>
internal sealed class NamedPeer(FrameworkElement element, AutomationControlType type, Func<string> name)
    : FrameworkElementAutomationPeer(element)
{
    /// <summary>
    /// The control type comes from the constructor, so one peer class serves any element that
    /// stands in for a button or toggle.
    /// </summary>
    protected override AutomationControlType GetAutomationControlTypeCore() => type;

    protected override string GetClassNameCore() => Owner.GetType().Name;

    /// <summary>
    /// The name function is called on every query, so it must be cheap and may return null, which
    /// becomes an empty string.
    /// </summary>
    protected override string GetNameCore()
    {
        // An explicitly set name wins; otherwise the function supplies the state-driven name.
        var supplied = AutomationProperties.GetName(Owner);
        return string.IsNullOrEmpty(supplied) ? name() ?? string.Empty : supplied;
    }

    /// <summary>
    /// Returning true is what puts the element in the control view.
    /// </summary>
    protected override bool IsControlElementCore() => true;
}
