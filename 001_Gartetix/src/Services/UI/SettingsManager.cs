using System;
using Gartetix.Utilities;
using Gartetix.Views.Settings;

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
        private SettingsWindow? _settingsWindow;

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

                // If settings window already exists and is open, just bring it to front and navigate to tab if specified
                if (_settingsWindow != null && _settingsWindow.IsLoaded)
                {
                    _settingsWindow.Activate();
                    _settingsWindow.Focus();

                    // Navigate to specific tab if requested
                    if (!string.IsNullOrEmpty(initialTab))
                    {
                        _settingsWindow.SelectTab(initialTab);
                    }

                    Logger.Success($"[SETTINGS] Settings window already open, activated");
                    return;
                }

                // Create and show new settings window
                _settingsWindow = new SettingsWindow(initialTab);
                _settingsWindow.Closed += (s, e) =>
                {
                    Logger.Info("[SETTINGS] Settings window closed");
                    // Clearing the field lets the next ShowSettings call build a fresh window,
                    // since a closed WPF window cannot be shown again.
                    _settingsWindow = null;
                };

                _settingsWindow.Show();
                Logger.Success($"[SETTINGS] Settings window shown");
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
