/*
 * A settings pane with rows for the log folder, the recordings still waiting to be sent,
 * re-running setup and watching the tour. A shared problem-report section sits above those rows.
 * Attach and Detach subscribe to and unsubscribe from sign-in and network changes, and each change
 * queues a report refresh on the dispatcher. Each Build reads the waiting recordings afresh and
 * totals their size on disk, shown in base 1000.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Gartetix.Features.Setup;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Settings;
using Gartetix.Views.Tour;
using Microsoft.Win32;

namespace Gartetix.Views.Logs;

/// <summary>
/// For when something is wrong: the problem report, the log folder, the recordings the app could
/// not send, and the ways back into the first-run flow.
/// </summary>
public sealed class AdvancedPane : SettingsPane
{
    /// <summary>
    /// One report section lives as long as the pane, so text typed into it is kept when the pane is
    /// rebuilt; Build re-parents it each time.
    /// </summary>
    private readonly ReportProblemSection _report = new();

    protected override void Attach()
    {
        AuthService.Instance.AuthStateChanged += OnChanged;
        NetworkStatus.Changed += OnChanged;
    }

    protected override void Detach()
    {
        AuthService.Instance.AuthStateChanged -= OnChanged;
        NetworkStatus.Changed -= OnChanged;
    }

    /// <summary>
    /// BeginInvoke queues the refresh on the pane's dispatcher instead of running it inside the
    /// event raiser.
    /// </summary>
    private void OnChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(_report.Refresh);

    protected override UIElement Build()
    {
        var waiting = PendingRecordingStore.Shared.Waiting();

        // With nothing waiting the summary is a fixed string; otherwise it carries the count and
        // the combined size of every recording's folder.
        var summary = waiting.Count == 0
            ? S.Settings_Advanced_NoneWaiting
            : S.Settings_Advanced_RecordingsSummary(
                waiting.Count,
                waiting.Count,
                FormatBytes(waiting.Sum(w => SizeOf(w.Directory))));

        // With exactly one recording the button opens that recording's folder, and with several it
        // opens the store root. The list is captured when Build runs.
        var reveal = Ui.HudButton(S.Upload_ShowInFolder, () =>
            Reveal(waiting.Count == 1
                ? waiting[0].Directory
                : PendingRecordingStore.Shared.Root));
        reveal.IsEnabled = waiting.Count > 0;

        var body = Ui.HudSection(rows: new UIElement[]
        {
            Ui.HudRow(DsIcon.Notes, S.Settings_Advanced_Logs,
                S.Settings_Advanced_Logs_Subtitle,
                Ui.HudButton(S.Settings_Advanced_ShowLogs, () => Reveal(LogsFolder))),

            Ui.HudRow(DsIcon.Folder, S.Settings_Advanced_Recordings, summary, reveal,
                info: S.Settings_Info_LocalRecordings),

            Ui.HudRow(DsIcon.Sliders, S.Settings_Advanced_Setup,
                S.Settings_Advanced_Setup_Subtitle,
                Ui.HudButton(S.Settings_Advanced_RunSetup, () => Windows.AppShell.Shell.ShowSetup())),

            Ui.HudRow(DsIcon.Play, S.Settings_Advanced_Tour, S.Settings_Advanced_Tour_Subtitle,
                Ui.HudButton(S.Settings_Advanced_WatchTour, () => TourWindow.Show(autoplay: true, userRequested: true))),
        });

        // Adopted out of whichever container last held it — the element has one parent.
        if (_report.Parent is Panel previous) previous.Children.Remove(_report);

        // Refreshed before returning so Send and its hint match the current sign-in, network and
        // text state.
        _report.Refresh();
        return Ui.VStack(24, _report, body);
    }

    public static string LogsFolder => Path.Combine(Configuration.GetAppDataFolderPath(), "logs");

    /// <summary>Shows the folder in the file manager, creating it first — so the button never
    /// lands on an error dialog about a folder that has not been created yet.</summary>
    private static void Reveal(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // The path is quoted so a folder with spaces reaches explorer as one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            // A failure is only logged; the user sees no dialog.
            Logger.Warning($"[SETTINGS] Could not open {folder}: {e.Message}");
        }
    }

    private static long SizeOf(string directory)
    {
        try
        {
            // Counts every file in every subfolder. Any error, such as a missing folder or denied
            // access, counts that folder as 0 bytes, so the summary shows less instead of failing.
            return new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Base 1000, as disks are labelled.</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };

        double value = bytes;
        var unit = 0;
        // Divides by 1000 until the value is under 1000 or TB is reached, so 5,000,000,000,000,000
        // bytes shows as "5000 TB".
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }

        // Plain bytes and values of 100 or more get no decimals. For example, 1,234,567 gives
        // 1.234567 MB, shown as "1.2 MB". 123,456,789 gives "123 MB", and 999 gives "999 B". The
        // separator follows the current culture.
        var digits = unit == 0 || value >= 100 ? "0" : "0.#";
        return value.ToString(digits, System.Globalization.CultureInfo.CurrentCulture) + " " + units[unit];
    }
}
