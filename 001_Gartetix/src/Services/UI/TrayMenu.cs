using System.Windows;
using System.Windows.Controls;
using Gartetix.Core.Enums;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.Services.Updates;
using Gartetix.Views.Launcher;
using Gartetix.Views.Permissions;
using Gartetix.Views.Recording;
using Gartetix.Views.Upload;
using Gartetix.Windows.AppShell;

namespace Gartetix.Services.UI;

/// <summary>
/// The tray menu, rebuilt each time it opens from what the app is doing, and the launcher's More
/// menu, which shares its app-level items.
/// </summary>
public static class TrayMenu
{
    public static ContextMenu Build(Action quit)
    {
        var activity = AppActivity.Shared.Current;
        var menu = LauncherMenus.New();

        if (Header(activity) is { } header) menu.Items.Add(Disabled(header, "Gartetix.MenuItem.Header"));

        if (activity.IsLive)
        {
            menu.Items.Add(Item(RecordingBarController.Shared.IsHidden ? S.Settings_Recording_ShowBar : S.Tray_HideBar,
                () => RecordingManager.Instance.ToggleRecordingControlBarVisibility()));
        }
        else
        {
            menu.Items.Add(Item(S.Tray_NewRecording, ShellCommands.OpenLauncher));
        }

        if (activity.Kind == ActivityKind.Uploading && UploadCardStack.Shared.HiddenCount > 0)
            menu.Items.Add(Item(S.Tray_ShowUpload, UploadCardStack.Shared.ShowAll));

        var waiting = UploadCardStack.Shared.Cards
            .Where(c => c.Phase is UploadCardPhase.Waiting or UploadCardPhase.Paused or UploadCardPhase.Failed or UploadCardPhase.Kept or UploadCardPhase.SignedOut)
            .ToList();
        if (waiting.Count > 0)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(Disabled(S.Tray_WaitingRecordingCount(waiting.Count), "Gartetix.MenuItem.Header"));
            // The cards' own Upload verb, so the tray retries exactly as the card would.
            menu.Items.Add(Item(S.Tray_UploadNow, () => waiting.ForEach(c => c.RequestPrimary())));
            menu.Items.Add(Item(S.Tray_ShowFiles, () => PrivacyAccess.OpenUri(PendingRecordingStore.Shared.Root)));
        }

        menu.Items.Add(new Separator());
        if (!AuthService.Instance.IsSignedIn) menu.Items.Add(Item(S.Tray_SignIn, () => Shell.ShowSetup()));
        else if (ShellCommands.NeedsSetup) menu.Items.Add(Item(S.Tray_FinishSetup, () => Shell.ShowSetup()));

        foreach (var item in AppItems(quit, activity.IsLive)) menu.Items.Add(item);
        return menu;
    }

    /// <summary>The launcher's More menu: the app-level items of the tray menu, defined once.</summary>
    public static ContextMenu BuildLauncherMoreMenu()
    {
        var menu = LauncherMenus.New();
        foreach (var item in AppItems(ShellCommands.Quit, live: false)) menu.Items.Add(item);
        return menu;
    }

    private static IEnumerable<Control> AppItems(Action quit, bool live)
    {
        var recent = RecentRecordingsStore.Shared.Items;
        if (recent.Count > 0)
        {
            var parent = new MenuItem { Header = S.Tray_Recent };
            foreach (var recording in recent)
            {
                var entry = new MenuItem { Header = recording.Title };
                entry.Items.Add(Item(S.Upload_Done_Open, () => RecentRecordingsStore.Open(recording)));
                entry.Items.Add(Item(S.Tray_CopyLink, () => RecentRecordingsStore.CopyLink(recording)));
                parent.Items.Add(entry);
            }
            yield return parent;
        }

        yield return Item(S.Tray_Settings, ShellCommands.OpenSettings);
        yield return Item(S.Common_Help, ShellCommands.OpenHelp);
        if (UpdateService.IsAvailable && UpdateService.Instance.CurrentState == UpdateState.ReadyToInstall)
            yield return Item(S.Tray_RestartToUpdate, () =>
            {
                // Where the app folder needs administrator rights the update installs only on quit.
                if (UpdateCoordinator.Shared.InstallsOnQuitOnly) quit();
                else UpdateCoordinator.Shared.CheckNow();
            });
        yield return new Separator();
        // The ellipsis says a question follows: quitting would stop the recording.
        yield return Item(live ? S.Tray_QuitEllipsis : S.Tray_Quit, quit);
    }

    private static string? Header(ActivitySnapshot activity) => activity.Kind switch
    {
        ActivityKind.Recording => S.Tray_Header_Recording(AppActivity.Clock(activity.Elapsed)),
        ActivityKind.Paused => S.Tray_Header_Paused(AppActivity.Clock(activity.Elapsed)),
        ActivityKind.Saving => S.Tray_Header_Saving,
        ActivityKind.Uploading when activity.UploadProgress is { } p => S.Tray_Header_UploadingProgress(p.ToString("P0", Loc.Culture)),
        ActivityKind.Uploading => S.Tray_Header_Uploading,
        _ => null,
    };

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private static MenuItem Disabled(string header, string style) => new()
    {
        Header = header,
        IsEnabled = false,
        Style = (Style)Application.Current.FindResource(style),
    };
}
