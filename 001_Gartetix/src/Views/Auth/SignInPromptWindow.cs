/*
 * Shows a fixed-size sign-in dialog whose body is rebuilt from the shared SignInFlow state and the
 * network status. The constructor subscribes to both sources' Changed events. Each event queues a
 * full rebuild on the dispatcher, so the view switches between an idle prompt and a waiting screen
 * as the flow moves. Buttons in either view call straight into the shared flow, and no sign-in
 * state is kept here. Escape goes through a preview handler, and closing the window detaches it
 * from the static events.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Gartetix.Features.Setup;
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Views.Onboarding;
using static Gartetix.Views.Settings.Ui;

namespace Gartetix.Views.Auth;

/// The shared sign-in modal, a DesignSystem Dialog.Sm that
/// escape will dismiss.
public sealed class SignInPromptWindow: DsWindow
{
    /// <summary>
    /// Host whose Content is replaced wholesale on every Render, while the ScrollViewer around it
    /// is created once.
    /// </summary>
    private readonly ContentControl _body;

    public SignInPromptWindow()
    {
        _body = new ContentControl { Focusable = false };
        Title = S.SignIn_Title;
        Width = 420;                                      // Window.Dialog.Sm
        Height = 380;
        ResizeMode = ResizeMode.NoResize;
        // Turned off so that OnPreviewKeyDown decides what Escape does, cancelling a pending wait
        // instead of closing.
        ClosesOnEscape = false;

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,                            // Dialog.Sm body scrolls its content
            Content = _body,
        };

        // Escape cancels the wait; once idle it just closes.
        PreviewKeyDown += OnPreviewKeyDown;

        // These static events hold a reference to this window until OnClosed unsubscribes, so
        // without that step a closed window would stay reachable and keep receiving Render calls.
        SignInFlow.Shared.Changed += OnChanged;
        NetworkStatus.Changed += OnChanged;
        Closed += OnClosed;
        // Renders once at the start so the window has content before any event fires.
        Render();
    }

    /// <summary>
    /// Queues Render on the window's dispatcher so it runs on the UI thread, whichever thread
    /// raised the event, and every change gets its own rebuild.
    /// </summary>
    void OnChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke((Action)Render);

    /// <summary>
    /// Builds a fresh tree on each call instead of patching existing controls: at most one banner,
    /// then either the waiting view or the idle view.
    /// </summary>
    void Render()
    {
        var flow = SignInFlow.Shared;
        var stack = new StackPanel { Margin = new Thickness(32, 24, 32, 24), VerticalAlignment = VerticalAlignment.Center };

        // A flow notice takes precedence over the offline warning, so when both apply only the
        // notice banner is shown.
        if (flow.CurrentNotice is { } notice)
        {
            var banner = SetupWindow.NoticeBanner(notice);
            banner.Margin = new Thickness(0, 0, 0, 20);
            stack.Children.Add(banner);
        }
        else if (!NetworkStatus.IsOnline)
        {
            stack.Children.Add(new Banner
            {
                Kind = BannerKind.Warning,
                Title = S.SignIn_OfflineRetry,
                IsCompact = true,
                Margin = new Thickness(0, 0, 0, 20),
            });
        }

        stack.Children.Add(flow.IsWaiting ? Waiting(flow) : Idle(flow));
        _body.Content = stack;
    }

    static UIElement Idle(SignInFlow flow)
    {
        var stack = new StackPanel();
        stack.Children.Add(new GartetixMark { Size = 48, HorizontalAlignment = HorizontalAlignment.Center });
        var heading = Heading(S.SignIn_Title, "Gartetix.Text.Title");
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.TextAlignment = TextAlignment.Center;
        heading.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(heading);
        var message = Text(S.SignIn_Message, "Gartetix.Text.Body", "Gartetix.Brush.MutedForeground");
        message.TextAlignment = TextAlignment.Center;
        message.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(message);

        // Starts browser sign-in tagged Standalone, the same origin the create-account link below
        // uses.
        var browser = Button("Gartetix.Button.Primary", S.SignIn_WithBrowser, () => flow.Begin(SignInFlow.Origin.Standalone), DsSize.Lg);
        browser.IsDefault = true;
        browser.Margin = new Thickness(0, 24, 0, 0);
        stack.Children.Add(browser);

        var footer = HStack(4, Text(S.SignIn_NewUser, "Gartetix.Text.Control", "Gartetix.Brush.MutedForeground"), Link(S.SignIn_CreateAccount, () => flow.CreateAccount(SignInFlow.Origin.Standalone)));
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        footer.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(footer);
        return stack;
    }

    static UIElement Waiting(SignInFlow flow)
    {
        var stack = new StackPanel();
        var spinner = new Spinner { Size = 32, Thickness = 3, Height = 48, HorizontalAlignment = HorizontalAlignment.Center };
        spinner.SetResourceReference(Spinner.ForegroundProperty, "Gartetix.Brush.Primary");
        AutomationProperties.SetName(spinner, S.SignIn_A11y_Waiting);
        stack.Children.Add(spinner);

        var heading = Heading(S.SignIn_Waiting_Title, "Gartetix.Text.Headline");
        heading.TextAlignment = TextAlignment.Center;
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(heading);
        var message = Text(S.SignIn_Waiting_Message(SignInCopy.WebHost), "Gartetix.Text.Body", "Gartetix.Brush.MutedForeground");
        message.TextAlignment = TextAlignment.Center;
        message.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(message);

        // The extra caption appears only while the flow reports a long wait, and it is added on
        // the rebuild that follows that change.
        if (flow.IsTakingLong)
        {
            var still = Caption(S.SignIn_StillWaiting, "Gartetix.Brush.MutedForeground");
            still.TextAlignment = TextAlignment.Center;
            still.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(still);
        }

        var open = Button("Gartetix.Button.Primary", S.SignIn_OpenBrowserAgain, flow.OpenBrowserAgain) ;
        // Enter reopens the browser while waiting, just as Enter begins sign-in in the idle view.
        open.IsDefault = true;
        var cancel = Button("Gartetix.Button.Outline", S.Common_Cancel, flow.Cancel);
        var actions = HStack(8, open, cancel);
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        actions.Margin = new Thickness(0, 20, 0, 0);
        stack.Children.Add(actions);

        var link = Link(S.SignIn_CopyLink, flow.CopyLink);
        link.HorizontalAlignment = HorizontalAlignment.Center;
        link.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(link);
        return stack;
    }


    // Escape cancels the wait; once idle it just closes.
    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        // Marked handled in both branches, so Escape reaches no other handler.
        e.Handled = true;
        // While waiting, Escape only cancels and the window stays open; a later Escape, once the
        // flow is no longer waiting, closes it.
        if (SignInFlow.Shared.IsWaiting)
        {
            SignInFlow.Shared.Cancel();
            return;
        }

        Close();

    }

    /// <summary>
    /// Detaches from both static events so the shared flow and network status no longer reference
    /// this window.
    /// </summary>
    void OnClosed(object? sender, EventArgs e)
    {
        SignInFlow.Shared.Changed -= OnChanged;
        NetworkStatus.Changed -= OnChanged;

    }
}
