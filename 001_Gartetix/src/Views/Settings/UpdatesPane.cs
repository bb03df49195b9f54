/*
 * Builds the Updates pane as one section with a version row, which links to the changelog, and a
 * status row. The status row describes the updater's state and, when updating is possible, offers
 * a button that opens the updates window. While loaded, the pane listens to the update service,
 * the update coordinator and network status. Every relevant notification goes through RenderLater,
 * so a burst of changes leads to one rebuild. StatusLine is public and static, so it computes its
 * text without a pane instance.
 */
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Gartetix.Views.Settings;

using Gartetix.Services.Updates;
using Gartetix.Views.WindowManagers;

/// Settings → Updates: the shell's own entry point for updating. The network card duplicates the
/// launcher banner because Settings is opened on purpose, often in order to fix connectivity first.
public sealed class UpdatesPane : SettingsPane
{
    /// <summary>
    /// Opened by the version row's "What's new" link.
    /// </summary>
    public const string ChangelogUrl = "https://help.gartetix.example/changelog";

    protected override void Attach()
    {
        // These three subscriptions must match the three removals in Detach, or a pane no longer
        // shown would keep being rebuilt from these shared sources.
        Services.Updates.UpdateService.Instance.PropertyChanged += OnUpdate;
        UpdateCoordinator.Shared.Changed += OnChanged;
        Features.Setup.NetworkStatus.Changed += OnChanged;
    }

    protected override void Detach()
    {
        Services.Updates.UpdateService.Instance.PropertyChanged -= OnUpdate;
        UpdateCoordinator.Shared.Changed -= OnChanged;
        Features.Setup.NetworkStatus.Changed -= OnChanged;
    }

    /// <summary>
    /// Only these two property names trigger a rebuild, and they must match the names the service
    /// raises.
    /// </summary>
    void OnUpdate(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is "CurrentState" or "DownloadProgress") RenderLater(); }
    void OnChanged(object? sender, EventArgs e) => RenderLater();

    protected override UIElement Build()
    {
        // Read once so the button's enabled state and the offline subtitle agree within one build.
        var online = Features.Setup.NetworkStatus.IsOnline;

        // The build number is formatted with the invariant culture, so it reads the same in every
        // language.
        var info = Ui.HudRow(DsIcon.InfoCircle,
                             S.Settings_Updates_Version(Services.Updates.UpdateService.CurrentVersion, Utilities.AppVersion.BuildNumber.ToString(CultureInfo.InvariantCulture)),
                             S.Settings_Updates_Background,
                             Ui.HudLink(S.Settings_Updates_WhatsNew, () => Permissions.PrivacyAccess.OpenUri(ChangelogUrl), false, DsIcon.External));

        // "Update Now" presents the update window straight away — the same act of asking for the
        // update as its banner — rather than a check whose answer only appears if the window is opened.
        UIElement? check = null;
        // With neither an updater nor a Store package, check stays null and the status row has no
        // control.
        if (Services.Updates.UpdateService.IsAvailable || Utilities.StorePackageHelper.IsPackaged)
        {
            var button = Ui.HudButton(S.Settings_Updates_CheckNow, () => UpdatesWindowManager.Instance.Show(), "Gartetix.Hud.Button.Outline");
            // Packaged builds keep the button enabled offline; an unpackaged build that is offline
            // gets a disabled button.
            button.IsEnabled = online || Utilities.StorePackageHelper.IsPackaged;
            check = button;
        }

        var status = Ui.HudRow(DsIcon.Refresh, StatusLine(), null, check);

        // The offline banner title appears as the section subtitle only while offline.
        return Ui.HudSection(null, online ? null : S.Launcher_BannerOffline_Title, info, status);
    }

    /// Where the updater actually is, when an update is in hand.
    public static string StatusLine()
    {
        // Packaging is tested first, so a packaged build always reports the Store text whatever
        // the updater's state.
        if (Utilities.StorePackageHelper.IsPackaged) return S.Settings_Updates_Store;
        if (!Services.Updates.UpdateService.IsAvailable) return S.Settings_Updates_Unavailable;

        var updater = Services.Updates.UpdateService.Instance;
        switch (updater.CurrentState)
        {
            case Core.Enums.UpdateState.Checking: return S.Settings_Updates_Checking;
            case Core.Enums.UpdateState.UpdateAvailable: return S.Settings_Updates_Downloading;
            case Core.Enums.UpdateState.Downloading:
                // Clamped before formatting. For example, 0.426 shows as about 43 percent in the
                // current culture, 1.3 shows as 100 percent, and 0 falls back to the plain
                // downloading text.
                var progress = Math.Clamp(updater.DownloadProgress, 0d, 1d);
                return progress > 0 ? S.Settings_Updates_DownloadingPercent(progress.ToString("P0", CultureInfo.CurrentCulture)) : S.Settings_Updates_Downloading;
            case Core.Enums.UpdateState.ReadyToInstall: return S.Settings_Updates_Ready;
            case Core.Enums.UpdateState.Installing: return S.Settings_Updates_Installing;
            case Core.Enums.UpdateState.Failed: return S.Settings_Updates_Failed;
        }

        // Any state not matched above ends here: no recorded check reads as not checked, and a
        // check within the last minute reads as "just now".
        var last = Utilities.Configuration.LastUpdateCheckDate;
        // A UTC time is converted to local before subtracting from DateTime.Now; Local or
        // Unspecified times are used as stored.
        return last is not DateTime checkedAt
            ? S.Settings_Updates_NotChecked
            : DateTime.Now - (checkedAt.Kind == DateTimeKind.Utc ? checkedAt.ToLocalTime() : checkedAt) < TimeSpan.FromMinutes(1)
                ? S.Settings_Updates_UpToDateJustNow
                : S.Settings_Updates_UpToDate;
    }
}
