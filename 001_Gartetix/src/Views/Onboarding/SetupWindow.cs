using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Gartetix.Features.Setup;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.UI.DesignSystem;
using Gartetix.Views.Permissions;
using Gartetix.Views.Settings;
using Gartetix.Windows.AppShell;

namespace Gartetix.Views.Onboarding;

/// <summary>
/// First-run setup on one page: agree to what Gartetix records, sign in, and optionally allow the
/// microphone and camera; the footer names the next step and, once the two required ones are
/// done (Shell.IsSetupComplete), opens the recorder. The page is rebuilt from the sign-in flow,
/// the agreement and the session whenever one of them changes.
/// </summary>
public sealed class SetupWindow : DsWindow
{
    public enum Step { Agreement, SignIn, Permissions, Finish }

    /// <summary>Raised when the user finishes setup, for callers that wait to continue.</summary>
    public static event Action? Finished;

    private readonly ContentControl _body = new() { Focusable = false };
    private readonly ContentControl _footer = new() { Focusable = false };
    private readonly Dictionary<Step, FrameworkElement> _steps = new();
    /// <summary>Privacy settings raise no event; a one-second poll catches a change made in Windows Settings.</summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };
    private (PrivacyStatus Mic, PrivacyStatus Camera) _privacy;
    /// <summary>
    /// An agreement given while signed out is held by the store for the account that signs in and
    /// cannot be read back before then, so the page remembers it gave one.
    /// </summary>
    private bool _agreedHere;
    private bool _details;
    private Button? _agree;

    public SetupWindow()
    {
        Title = S.Setup_Title;
        // SetupRows are drawn with the HUD tokens, so the window is too.
        Surface = DsWindowSurface.Hud;
        Width = 560;
        Height = 680;
        MinWidth = 460;
        MinHeight = 480;
        FrameKey = "setup";

        DockPanel.SetDock(_footer, Dock.Bottom);
        var layout = new DockPanel();
        layout.Children.Add(_footer);
        layout.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = _body,
        });
        Content = layout;

        SignInFlow.Shared.Changed += OnChanged;
        RecordingConsentStore.Shared.Changed += OnChanged;
        AuthService.Instance.AuthStateChanged += OnChanged;
        _poll.Tick += OnPoll;
        _poll.Start();
        Closed += OnClosed;
        Render();
    }

    /// <summary>Shows the window; with an anchor, scrolls that step into view (the agreement opens its details).</summary>
    public void Present(Step? anchor = null)
    {
        Shell.Activate(this);
        if (anchor is not { } step) return;
        if (step == Step.Agreement && !_details)
        {
            _details = true;
            Render();
        }
        // Queued until layout, so the rebuilt step is in the tree when it is scrolled to.
        Dispatcher.BeginInvoke(() =>
        {
            if (_steps.TryGetValue(step, out var target)) target.BringIntoView();
            if (step == Step.Agreement) _agree?.Focus();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>The sign-in flow's notice (a refused or expired callback, a copied link) as a banner.</summary>
    public static FrameworkElement NoticeBanner(SignInNotice notice) => new Banner
    {
        Kind = notice.Kind,
        Title = notice.Title,
        Message = notice.Message,
        IsCompact = notice.Message is null,
    };

    private static bool SignedIn => AuthService.Instance.IsSignedIn;

    private bool Agreed => SignedIn ? RecordingConsentStore.Shared.HasAgreedCurrentAccount : _agreedHere;

    /// <summary>Events come from any thread (the store and the session change on pool threads).</summary>
    private void OnChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Render);

    private void OnPoll(object? sender, EventArgs e)
    {
        if (ReadPrivacy() != _privacy) Render();
    }

    private static (PrivacyStatus, PrivacyStatus) ReadPrivacy() =>
        (PrivacyAccess.Status(PrivacyKind.Microphone), PrivacyAccess.Status(PrivacyKind.Camera));

    private void Render()
    {
        var agreed = Agreed;
        var complete = Shell.IsSetupComplete;
        var flow = SignInFlow.Shared;

        var page = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        page.Children.Add(new GartetixMark { Size = 40, HorizontalAlignment = HorizontalAlignment.Left });
        var heading = Ui.HudText(complete ? S.Setup_Ready : S.Setup_Title, "Gartetix.Text.Title", "Gartetix.Brush.Hud.Fg");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        heading.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(heading);
        if (!complete)
        {
            var subtitle = Ui.HudText(S.Setup_Subtitle, "Gartetix.Text.Body", "Gartetix.Brush.Hud.Muted");
            subtitle.Margin = new Thickness(0, 6, 0, 0);
            page.Children.Add(subtitle);
        }

        if (flow.CurrentNotice is { } notice)
        {
            var banner = NoticeBanner(notice);
            banner.Margin = new Thickness(0, 20, 0, 0);
            page.Children.Add(banner);
        }

        _steps.Clear();
        _privacy = ReadPrivacy();
        Add(page, Step.Agreement, Ui.HudSection(S.Setup_Progress(1), null, AgreementRows(agreed)));
        Add(page, Step.SignIn, Ui.HudSection(S.Setup_Progress(2), null, SignInRows(flow, agreed)));
        Add(page, Step.Permissions, Ui.HudSection(S.Setup_Section_Permissions, null,
            SetupRows.PrivacyRow(PrivacyKind.Microphone, _privacy.Mic),
            SetupRows.PrivacyRow(PrivacyKind.Camera, _privacy.Camera)));
        if (complete)
        {
            Add(page, Step.Finish, new Banner
            {
                Style = Ui.Find("Gartetix.Hud.Banner"),
                Title = S.Setup_LivesInTray_Title,
                Message = S.Setup_LivesInTray_Click,
            });
        }

        _body.Content = page;
        _footer.Content = Footer(flow, agreed, complete);
    }

    private void Add(Panel page, Step step, FrameworkElement element)
    {
        element.Margin = new Thickness(0, 24, 0, 0);
        _steps[step] = element;
        page.Children.Add(element);
    }

    private UIElement[] AgreementRows(bool agreed)
    {
        _agree = null;
        if (!agreed)
        {
            _agree = Ui.HudButton(S.Setup_ConsentAgree, Agree, "Gartetix.Hud.Button.Primary");
            AutomationProperties.SetName(_agree, S.Setup_A11y_ConsentAgree);
        }

        var rows = new List<UIElement>
        {
            SetupRows.Row(agreed ? SetupRows.Icon.Done : SetupRows.Icon.Todo, S.Setup_Section_Records,
                S.Setup_AgreementSummary, agreed ? null : (S.Setup_Required, BadgeTone.Neutral), _agree, DsIcon.Lock),
        };

        if (_details)
        {
            rows.Add(Ui.HudRow(DsIcon.RecordCircle, S.Setup_Detail_Recorded_Title, S.Setup_Detail_Recorded_Body, null));
            rows.Add(Ui.HudRow(DsIcon.Keyboard, S.Setup_Detail_Typed_Title, S.Setup_Detail_Typed_Body, null));
            rows.Add(Ui.HudRow(DsIcon.Clock, S.Setup_Detail_When_Title, S.Setup_Detail_When_Body, null));
            rows.Add(Ui.HudRow(DsIcon.Upload, S.Setup_Detail_Where_Title, S.Setup_Detail_Where_Body, null));
        }

        // The policies the code has addresses for; there is none for the terms of service.
        var links = new List<UIElement>();
        if (!_details) links.Add(Ui.HudLink(S.Setup_ReadDetails, () => { _details = true; Render(); }, true));
        links.Add(Ui.HudLink(S.Setup_Privacy, () => PrivacyAccess.OpenUri(PermissionsSettingsView._privacyPolicyURL), true, DsIcon.External));
        links.Add(Ui.HudLink(S.Setup_Security, () => PrivacyAccess.OpenUri(PermissionsSettingsView._dataCollectionURL), true, DsIcon.External));
        rows.Add(Ui.HudRowChrome(Ui.HStack(16, links.ToArray())));
        return rows.ToArray();
    }

    private static UIElement[] SignInRows(SignInFlow flow, bool agreed)
    {
        if (SignedIn)
        {
            var email = AuthService.Instance.UserEmail;
            var change = Ui.HudButton(S.Setup_SwitchAccount,
                () => flow.Begin(SignInFlow.Origin.Setup, switchAccount: true), "Gartetix.Hud.Button.Outline");
            var done = SetupRows.Row(SetupRows.Icon.Done, S.Setup_Section_Account, email, null, change);
            AutomationProperties.SetName(done, string.IsNullOrEmpty(email) ? S.Setup_A11y_SignedIn : S.Setup_A11y_SignedInAs(email));
            return [done];
        }

        if (flow.IsWaiting)
        {
            var again = Ui.HudButton(S.SignIn_OpenBrowserAgain, flow.OpenBrowserAgain, "Gartetix.Hud.Button.Outline");
            var cancel = Ui.HudButton(S.Common_Cancel, flow.Cancel, "Gartetix.Hud.Button.Ghost");
            var waiting = SetupRows.Row(SetupRows.Icon.Waiting, S.Setup_Section_Account,
                flow.IsTakingLong ? S.SignIn_StillWaiting : S.SignIn_Waiting_Message(SignInCopy.WebHost),
                (S.Setup_Required, BadgeTone.Neutral), Ui.HStack(8, again, cancel));
            if (!flow.IsTakingLong) return [waiting];
            // "Still waiting" points at the link, so it is offered from then on.
            var copy = Ui.HudLink(S.SignIn_CopyLink, flow.CopyLink, true);
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            return [waiting, Ui.HudRowChrome(copy)];
        }

        // Sign-in is the primary action once the agreement is given; before, "I agree" is.
        var signIn = Ui.HudButton(S.Common_SignIn, () => flow.Begin(SignInFlow.Origin.Setup),
            agreed ? "Gartetix.Hud.Button.Primary" : "Gartetix.Hud.Button.Outline");
        var todo = SetupRows.Row(SetupRows.Icon.Todo, S.Setup_Section_Account, S.SignIn_Message,
            (S.Setup_Required, BadgeTone.Neutral), signIn, DsIcon.User);
        AutomationProperties.SetName(todo, S.Setup_A11y_SignInTodo);
        var register = Ui.HStack(4, Ui.HudCaption(S.SignIn_NewUser),
            Ui.HudLink(S.SignIn_CreateAccount, () => flow.CreateAccount(SignInFlow.Origin.Setup), true));
        return [todo, Ui.HudRowChrome(register)];
    }

    private UIElement Footer(SignInFlow flow, bool agreed, bool complete)
    {
        Button next;
        if (complete)
        {
            next = Ui.HudButton(S.Setup_OpenRecorder, Finish, "Gartetix.Hud.Button.Primary");
        }
        else if (!agreed)
        {
            next = Ui.HudButton(S.Setup_Next_Agreement, () => Present(Step.Agreement), "Gartetix.Hud.Button.Primary");
            AutomationProperties.SetHelpText(next, S.Setup_A11y_ShowsStep);
        }
        else
        {
            next = Ui.HudButton(S.Setup_Next_SignIn, () => flow.Begin(SignInFlow.Origin.Setup), "Gartetix.Hud.Button.Primary");
            next.IsEnabled = !flow.IsWaiting;
        }
        next.IsDefault = true;
        next.HorizontalAlignment = HorizontalAlignment.Right;

        var bar = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(28, 12, 28, 12), Child = next };
        bar.SetResourceReference(Border.BorderBrushProperty, "Gartetix.Brush.Hud.Hair");
        return bar;
    }

    private void Agree()
    {
        _agreedHere = true;
        // The store raises Changed, which rebuilds the page.
        RecordingConsentStore.Shared.Agree();
    }

    private void Finish()
    {
        Finished?.Invoke();
        Close();
        Shell.OpenLauncher();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The flow, the store and the session outlive this window; a handler left behind would
        // keep a closed window rendering.
        SignInFlow.Shared.Changed -= OnChanged;
        RecordingConsentStore.Shared.Changed -= OnChanged;
        AuthService.Instance.AuthStateChanged -= OnChanged;
        _poll.Stop();
        _poll.Tick -= OnPoll;
    }
}
