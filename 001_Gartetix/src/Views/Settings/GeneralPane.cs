/*
 * Builds the General settings pane as one untitled section of rows. Each switch writes its
 * Configuration setting as soon as it is toggled. The launch-at-login row appears only where the
 * platform supports it. Language has no in-app choice and instead offers a button to the Windows
 * language page.
 */
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace Gartetix.Views.Settings;

/// Settings → General: launch behaviour, momentary cues, and how the shell presents itself.
public sealed class GeneralPane : SettingsPane
{
    protected override UIElement Build()
    {
        var rows = new List<UIElement>();

        // When unsupported, the row is left out entirely rather than shown as a switch that cannot
        // take effect.
        if (Services.SystemIntegration.LaunchAtLoginManager.IsSupported)
        {
            rows.Add(Ui.HudRow(DsIcon.Power, S.Settings_General_OpenAtLogin, null,
                Ui.HudSwitch(S.Settings_General_OpenAtLogin, Configuration.LaunchAtStartup, v =>
                {
                    // The preference is stored first, then applied to the system, so both the
                    // saved setting and the actual launch registration follow the switch.
                    Configuration.LaunchAtStartup = v;
                    Services.SystemIntegration.LaunchAtLoginManager.Apply(v);
                })));
        }

        rows.Add(Ui.HudRow(DsIcon.External, S.Settings_General_OpenWhenUploaded, null,
            Ui.HudSwitch(S.Settings_General_OpenWhenUploaded, Configuration.OpenRecordingWhenUploaded,
                v => Configuration.OpenRecordingWhenUploaded = v),
            info: S.Settings_Info_OpenWhenUploaded));

        rows.Add(Ui.HudRow(DsIcon.Bell, S.Settings_General_PlaySounds, null,
            Ui.HudSwitch(S.Settings_General_PlaySounds, Configuration.RecordingStartBeepEnabled,
                v => Configuration.RecordingStartBeepEnabled = v)));

        rows.Add(Ui.HudRow(DsIcon.PanelBottom, S.Settings_General_ShowInTaskbar, null,
            Ui.HudSwitch(S.Settings_General_ShowInTaskbar, Configuration.ShowInTaskbar,
                v => Configuration.ShowInTaskbar = v),
            info: S.Settings_Info_ShowInTaskbar));

        // Reuses the banner's "open settings" caption, and the ms-settings URI takes the user to
        // Windows' region and language page.
        rows.Add(Ui.HudRow(DsIcon.Globe, S.Settings_General_Language, S.Settings_General_Language_Subtitle,
            Ui.HudButton(S.Launcher_Banner_OpenSettings(S.Common_WindowsSettings), () => Views.Permissions.PrivacyAccess.OpenUri("ms-settings:regionlanguage"), "Gartetix.Hud.Button.Outline")));

        // Even with one section, VStack keeps the same 24-unit outer layout as the other panes.
        return Ui.VStack(24, Ui.HudSection(null, null, rows.ToArray()));
    }
}
