using System.Windows.Input;

namespace Gartetix.Core.Models.Shortcuts;

/// <summary>
/// One global shortcut as the settings save it. Key.None means no key is assigned.
/// </summary>
public class ShortcutBinding
{
    public ShortcutAction Action { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Key Key { get; set; }
    public ModifierKeys Modifiers { get; set; }

    /// <summary>
    /// True by default, so a saved binding that predates the flag stays on.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// A separate copy, so editing it never changes the shared defaults.
    /// </summary>
    public ShortcutBinding Clone() => (ShortcutBinding)MemberwiseClone();
}
