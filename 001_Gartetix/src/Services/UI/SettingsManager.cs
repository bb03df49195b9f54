using System;
using Gartetix.Utilities;
using Gartetix.Views.Settings;
using Gartetix.Windows.AppShell;

namespace Gartetix.Services.UI
{
    /// <summary>
    /// Singleton manager for the settings window
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// Created lazily under double-checked locking, so concurrent first calls all get the same
        /// instance.
        /// </summary>
        private static SettingsManager? _instance;
        private static readonly object _lock = new object();

        public static SettingsManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new SettingsManager();
                    }
                }
                return _instance;
            }
        }

        private SettingsManager()
        {
        }

        /// <summary>
        /// Show the settings window, optionally selecting a specific tab
        /// </summary>
        public void ShowSettings(string? initialTab = null)
        {
            try
            {
                Logger.Info($"[SETTINGS] Showing settings window");

                // One settings window, the one Shell keeps; an old tab name picks the section of that
                // name, and "permissions" (microphone and camera) lives under General.
                SettingsSection? section = initialTab is null ? null
                    : Enum.TryParse<SettingsSection>(initialTab, true, out var named) ? named : SettingsSection.General;
                Shell.ShowSettings(section);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[SETTINGS] Failed to show settings window");
            }
        }

        /// <summary>
        /// Show the settings window with permissions tab visible
        /// </summary>
        public void ShowPermissionsTab()
        {
            ShowSettings("permissions");
        }
    }
}
