/*
 * A support form with a description box, an include-logs checkbox with an expandable note of what
 * is sent, a result area and a Send button. Refresh derives the hint, that note and whether Send
 * is enabled from sign-in, network, the in-flight flag and the text. It runs on every input change
 * and when the owning pane's events fire. SendAsync passes the description and the log choice to
 * the IProblemReporter service. It then shows either a success banner with a copyable reference or
 * an inline error.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Gartetix.Features.Setup;
using Gartetix.Localization;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Diagnostics;
using Gartetix.Infrastructure;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Settings;

namespace Gartetix.Views.Logs;

/// <summary>
/// The support form: the description, what comes along with it, and a reference number to quote
/// back. The logs travel under the team of whoever is signed in.
/// </summary>
public sealed class ReportProblemSection : ContentControl
{
    private readonly TextBox _text;
    private readonly CheckBox _includeLogs;
    private readonly TextBlock _included;
    private readonly TextBlock _error;
    private readonly ContentControl _result;
    private readonly TextBlock _hint;
    private readonly Button _send;

    /// <summary>
    /// True while a send is being awaited; Refresh then keeps Send disabled and shows a spinner in
    /// its place, which blocks a second submission.
    /// </summary>
    private bool _sending;

    public ReportProblemSection()
    {
        Focusable = false;

        _text = new TextBox { Style = Ui.Find("Gartetix.Hud.TextArea") };
        Ds.SetPlaceholder(_text, S.Settings_Report_Placeholder);
        AutomationProperties.SetName(_text, S.Settings_Report_Field);
        // Refreshing on each keystroke means Send becomes enabled only once the text contains
        // something other than whitespace.
        _text.TextChanged += (_, _) => Refresh();

        _includeLogs = new CheckBox
        {
            Style = Ui.Find("Gartetix.Hud.CheckBox"),
            Content = S.Settings_Report_IncludeLogs,
            IsChecked = true
        };
        _includeLogs.Click += (_, _) => Refresh();

        _error = Ui.HudCaption(null, "Gartetix.Brush.Hud.Danger");
        _error.Visibility = Visibility.Collapsed;
        _included = Ui.HudCaption(null, "Gartetix.Brush.Hud.Muted");
        _included.Visibility = Visibility.Collapsed;
        _included.Margin = new Thickness(18, 4, 0, 0);
        _hint = Ui.HudCaption(null, "Gartetix.Brush.Hud.Muted");
        _result = new ContentControl { Focusable = false };

        var disclosure = new ToggleButton { Style = Ui.Find("Gartetix.Hud.Button.Link") };
        var chevron = new Glyph { Icon = DsIcon.ChevronRight, Size = 14, StrokeWidth = 2 };
        disclosure.Content = Ui.HStack(4, chevron, new TextBlock { Text = S.Settings_Report_WhatsIncluded });
        AutomationProperties.SetName(disclosure, S.Settings_Report_WhatsIncluded);
        disclosure.Checked += (_, _) => { _included.Visibility = Visibility.Visible; chevron.Icon = DsIcon.ChevronDown; };
        disclosure.Unchecked += (_, _) => { _included.Visibility = Visibility.Collapsed; chevron.Icon = DsIcon.ChevronRight; };

        // The returned task is discarded; failures of the report call are caught and shown inside
        // SendAsync.
        _send = Ui.HudButton(S.Settings_Report_Send, () => _ = SendAsync(), "Gartetix.Hud.Button.Primary");

        var actions = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(_send, Dock.Right);
        actions.Children.Add(_send);
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.Margin = new Thickness(0, 0, 12, 0);
        actions.Children.Add(_hint);

        Content = Ui.HudSection(S.Settings_Report_Title, rows: new UIElement[] { Ui.Padded(Ui.VStack(12,
            Ui.VStack(6, Ui.HudText(S.Settings_Report_Field, "Gartetix.Text.Label", "Gartetix.Brush.Hud.Fg"), _text, _error),
            _includeLogs,
            Ui.VStack(0, disclosure, _included),
            _result,
            actions), 12) });

        Refresh();
    }

    public void Refresh()
    {
        var canSend = AuthService.Instance.IsSignedIn && NetworkStatus.IsOnline;

        _included.Text = _includeLogs.IsChecked == true
            ? S.Settings_Report_IncludedWithLogs
            : S.Settings_Report_IncludedWithoutLogs;

        // Being signed out takes priority and shows the sign-in message even when offline. Signed
        // in but offline shows the offline title, and signed in and online leaves the hint empty.
        _hint.Text = AuthService.Instance.IsSignedIn
            ? NetworkStatus.IsOnline ? string.Empty : S.Launcher_BannerOffline_Title
            : S.Settings_Report_SignInToSend;
        // Send needs all four at once: signed in, online, no send in flight, and non-blank text.
        _send.IsEnabled = canSend && !_sending && !string.IsNullOrWhiteSpace(_text.Text);

        _send.Content = _sending ? new Spinner { Size = 14 } : S.Settings_Report_Send;
    }

    private async Task SendAsync()
    {
        // The previous error and result are cleared before the attempt, and the Refresh below
        // disables Send.
        _error.Visibility = Visibility.Collapsed;
        Ds.SetIsInvalid(_text, false);
        _result.Content = null;
        _sending = true;
        Refresh();

        // Both inputs are read before the await, so edits made during the send do not change what
        // goes out.
        var description = _text.Text;
        var logs = _includeLogs.IsChecked == true;

        try
        {
            // The reporter looks up the team, zips the redacted logs and sends them.
            var logId = await AppServices.GetRequiredService<IProblemReporter>().SendAsync(description, logs);
            // An id already carrying the "CLV-" prefix, in any case, is used as it is; any other
            // id is encoded.
            var reference = logId.StartsWith("CLV-", StringComparison.OrdinalIgnoreCase) ? logId : MakeReference(logId);

            // Clearing the text also triggers TextChanged, which refreshes and leaves Send
            // disabled until something new is typed.
            _text.Text = string.Empty;

            var copy = Ui.HudButton(S.Settings_Report_Copy, () => Copy(reference));
            copy.Height = 28;

            _result.Content = Ui.HudBanner(BannerKind.Success,
                S.Settings_Report_Sent(reference), S.Settings_Report_MentionIt, copy);

            DsToasts.Show(S.Settings_Report_SentToast, kind: BannerKind.Success);
        }
        catch (Exception e)
        {
            // On failure the description is kept for a retry, and the field is marked invalid
            // beside the error message.
            Logger.Error(e, "[SETTINGS] Report a problem failed");

            _error.Text = S.Settings_Report_Failed;
            _error.Visibility = Visibility.Visible;
            Ds.SetIsInvalid(_text, true);
        }

        // Reached after either outcome, so Send is re-enabled according to the current state.
        _sending = false;
        Refresh();
    }

    private static void Copy(string reference)
    {
        try
        {
            // Clipboard errors are logged rather than shown to the user.
            System.Windows.Clipboard.SetText(reference);
            DsToasts.Show(S.Settings_Report_ReferenceCopied);
        }
        catch (Exception e)
        {
            Logger.Warning($"[SETTINGS] Could not copy the reference: {e.Message}");
        }
    }

    /// <summary>The service's id in the reference format: base 36 in upper case, padded with
    /// zeros to at least four digits.</summary>
    public static string MakeReference(string logId)
    {
        // A non-numeric or negative id only gets the prefix, so "abc" becomes "CLV-abc".
        if (!long.TryParse(logId, out var number) || number < 0)
        {
            return "CLV-" + logId;
        }

        const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        // The loop does not run for zero, so "0" is seeded, which gives "CLV-0000".
        var encoded = number == 0 ? "0" : string.Empty;
        // Digits are built from the least significant end. For example, 1295 % 36 = 35 gives 'Z',
        // then 35 / 36 rounds to 0 after a second 'Z', so the result is "ZZ".
        for (; number > 0; number /= 36)
        {
            encoded = digits[(int)(number % 36)] + encoded;
        }

        // PadLeft sets only a minimum length, so "ZZ" becomes "CLV-00ZZ" while 1,679,616 (36^4)
        // gives the five-digit "CLV-10000".
        return "CLV-" + encoded.PadLeft(4, '0');
    }
}
