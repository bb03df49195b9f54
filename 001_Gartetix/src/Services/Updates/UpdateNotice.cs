using Gartetix.Utilities;
using Gartetix.Views.Permissions;
using Gartetix.Services.EventTracking;
using System;
using System.Linq;
using Gartetix.UI.DesignSystem;
using Gartetix.Localization;
using System.Windows.Threading;

namespace Gartetix.Services.Updates;

/// <summary>
/// Tells the user once after an update that it succeeded - you cannot otherwise tell from a hidden tray icon - and, via the banner's
/// "Show what's new", points them at the changelog for what changed.
/// </summary>
/// <remarks>
/// No popup to ignore: the toast waits until someone is at the PC.
/// </remarks>
public static class UpdateNotice
{
    private static readonly TimeSpan ShowDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Idle time under which somebody counts as being at the PC.
    /// </summary>
    private static readonly TimeSpan PresenceIdleLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How often to look again while waiting for them.
    /// </summary>
    private static readonly TimeSpan PresencePollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long to keep waiting for someone to be at the PC before the notice is dropped.
    /// </summary>
    private static readonly TimeSpan PresenceWaitLimit = TimeSpan.FromHours(24);

    /// <summary>
    /// The version the previous launch ran, captured before <see cref="Configuration.LastLaunchedAppVersion"/> is overwritten
    /// with this launch's version.
    /// </summary>
    private static string? _previousVersion;

    /// <summary>Call it once at startup, before the stored version is overwritten.</summary>
    public static void CaptureLastLaunchedVersion() => _previousVersion = Configuration.LastLaunchedAppVersion;

    /// <summary>Call when the app starts.  No-op unless this launch is the first one on a newer version.</summary>
    public static void ShowIfUpdated()
    {
        // Also silent when either version is missing or unparsable, including the very first
        // launch.
        if (Configuration.IsDevelopmentMode || !IsNewer(AppVersion.Version, _previousVersion)) return;

        Logger.Info("[UPDATES] First launch of {Version} (was {Previous})", AppVersion.Version, _previousVersion);

        DateTime waitingSince = DateTime.UtcNow;
        var timer = new DispatcherTimer { Interval = ShowDelay };
        // The first tick waits ShowDelay; every later tick polls presence every
        // PresencePollInterval.
        timer.Tick += (_, _) =>
        {
            // The first wait is for the app to settle; after that the user has to be at the PC.
            timer.Interval = PresencePollInterval;

            if (!IsSomeoneAtThePc())
            {
                // After 24 hours without anyone at the PC the notice is dropped for good, since
                // the stored version is already updated.
                if (DateTime.UtcNow - waitingSince > PresenceWaitLimit) timer.Stop();
                return;
            }

            timer.Stop();
            DsToasts.Show(S.Updates_Toast_Updated(UpdateService.CurrentVersion), null, BannerKind.Success,
                S.Settings_Updates_WhatsNew, () => PrivacyAccess.OpenUri(Views.Settings.UpdatesPane.ChangelogUrl), null);
        };
        timer.Start();
    }

    private static bool IsSomeoneAtThePc()
    {
        try { return GlobalEventMonitor.GetSystemIdleDuration() < PresenceIdleLimit; }
        // Cannot tell, so deliver rather than hold it forever.
        catch { return true; }
    }

    /// <summary>True only when <paramref name="current"/> is a real upgrade over <paramref name="previous"/>; first launch (no stored version) stays silent.</summary>
    internal static bool IsNewer(string? current, string? previous)
    {
        // Compares the tuple: version first, then build, so "1.2.0+7" is newer than "1.2.0+5".
        if (!TryParse(current, out var now) || !TryParse(previous, out var before)) return false;
        return now.CompareTo(before) > 0;
    }

    /// <summary>Parses "Version+Build" (what <see cref="AppVersion.Version"/> holds) into a comparable value.</summary>
    private static bool TryParse(string? text, out (Version Version, int Build) parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string[] parts = text.Split('+', 2);
        if (!Version.TryParse(parts[0], out Version? version)) return false;

        // Takes only the leading digits after '+': "+42abc" gives 42, and a missing or non-numeric
        // build gives 0.
        int build = parts.Length > 1 && int.TryParse(new string(parts[1].TakeWhile(char.IsDigit).ToArray()), out int b) ? b : 0;
        parsed = (version, build);
        return true;
    }
}
