using Gartetix.Utilities;
using Microsoft.Win32;

namespace Gartetix.Services.UI
{
    /// <summary>
    /// The rule for the app's permanent taskbar button, driven by the
    /// "ShowInTaskbar" setting. Pure logic; nothing here touches a window.
    /// </summary>
    public static class TaskbarPresence
    {
        public const string SettingKey = "ShowInTaskbar";
        public const bool DefaultShowInTaskbar = true;

        /// <summary>
        /// The permanent taskbar button. Pure function of the flag.
        /// </summary>
        public static bool PermanentButtonVisible(bool showInTaskbar)
        {
            // The flag maps straight through; kept as a method so both callers share one rule.
            return showInTaskbar;
        }

        /// <summary>
        /// When the permanent button's presence must be re-evaluated: the first
        /// evaluation, or whenever the value would change.
        /// </summary>
        public static bool? PermanentButtonChange(bool showInTaskbar, bool? applied)
        {
            bool desired = PermanentButtonVisible(showInTaskbar);
            // Returns null when nothing needs doing; a null applied value (never evaluated) never
            // equals a bool, so the first call always yields the desired value.
            return applied == desired ? null : desired;
        }
    }
}
