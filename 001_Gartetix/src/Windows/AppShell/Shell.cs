using System.Windows;
using System.Windows.Threading;
using Gartetix.Features.Setup;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Auth;
using Gartetix.Views.Onboarding;
using Gartetix.Views.Settings;
using Gartetix.Views.WindowManagers;

namespace Gartetix.Windows.AppShell;

/// <summary>
/// The one place that decides which surface is open, how sign-in progress carries into Setup, and what is shown only after sign-in.
/// It keeps references only to surfaces it opened
/// </summary>
public static class Shell
{
    private static SetupWindow? _setup;
    private static SignInPromptWindow? _signIn;
    private static SettingsWindow? _settings;

    /// <summary>
    /// Both a session and consent for the current account are required.
    /// </summary>
    public static bool IsSetupComplete =>
        AuthService.Instance.IsSignedIn && RecordingConsentStore.Shared.HasAgreedCurrentAccount;

    public static bool IsSetupVisible => _setup?.IsVisible == true;
    public static bool IsSettingsVisible => _settings?.IsVisible == true;
    /// <summary>
    /// Counts Setup as sign-in too, since Setup hosts sign-in.
    /// </summary>
    public static bool IsSignInVisible => _signIn?.IsVisible == true || IsSetupVisible;

    public static void ShowSetup(SetupWindow.Step? anchor = null)
        => OnUi(() =>
        {
            // Reuses an open Setup; the Closed handler clears the field so the next call builds a
            // fresh window.
            _setup ??= Track(new SetupWindow(), () => _setup = null);
            _setup.Present(anchor);
        });

    public static void CloseSetup() => OnUi(() => _setup?.Close());

    /// <summary>
    /// Sign-in lives inside Setup when Setup is up (one window).
    /// </summary>
    public static void ShowSignIn(bool switchAccount = false)
        => OnUi(() =>
        {
            // Switching account needs the standalone prompt even while Setup is shown.
            if (IsSetupVisible && !switchAccount)
            {
                _setup!.Present();
                return;
            }

            _signIn ??= Track(new SignInPromptWindow(), () => _signIn = null);
            Activate(_signIn);
            if (switchAccount)
            {
                SignInFlow.Shared.Begin(SignInFlow.Origin.Settings, true);
            }
        });

    public static void CloseSignIn() => OnUi(() => _signIn?.Close());

    public static void ShowSettings(SettingsSection? section = null)
        => OnUi(() =>
        {
            if (_settings is null)
            {
                _settings = Track(new SettingsWindow(), () => _settings = null);
            }

            // Select runs before Activate so the window appears on the chosen section.
            if (section is { } chosen)
            {
                _settings.Select(chosen);
            }

            Activate(_settings);
        });

    public static void CloseSettings() => OnUi(() => _settings?.Close());

    /// <summary>The recording window. Only reachable once setup is complete.</summary>
    public static void OpenLauncher()
        => OnUi(() => RecordingLauncherWindowManager.Instance.Show());

    /// <summary>
    /// Runs after a sign-in that Setup is waiting on - or one made from Settings/Account, where it's just a changed account.
    /// </summary>
    public static void SignInSucceeded(SignInFlow.Origin origin)
    {
        var userId = AuthService.Instance.UserId;
        // Consent is adopted before the refresh so server state can override the local copy.
        RecordingConsentStore.Shared.AdoptAgreements(userId);
        // Give an existing user their consent back.
        RecordingConsentStore.Shared.RefreshFromServer();

        var email = AuthService.Instance.UserEmail;
        if (!string.IsNullOrEmpty(email))
        {
            DsToasts.ShowFloating(S.SignIn_SignedInAs(email), kind: BannerKind.Success);
        }

        CloseSignIn();
        // Sign-ins from other origins only close the prompt and leave routing alone.
        if (origin == SignInFlow.Origin.Setup)
        {
            if (IsSetupComplete)
            {
                OpenLauncher();
            }
            else
            {
                ShowSetup();
            }
        }
        Logger.Info("[SHELL] Signed in from {Origin}", origin);
    }

    // --- plumbing ---

    /// <summary>
    /// Keeps a reference only while the window is open, and drops it the moment the window closes,
    /// so routing can't go stale or keep a closed window alive.
    /// </summary>
    private static T Track<T>(T window, Action onClosed) where T : Window
    {
        // Closed fires once per window, so the reference is cleared exactly once.
        window.Closed += (_, _) => onClosed();
        return window;
    }

    internal static void Activate(Window window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }
        // Show alone does not restore a minimized window.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Unlike CloseAllAuthedSurfaces, this is asynchronous; callers off the UI thread
            // return before the window exists.
            dispatcher.BeginInvoke(action);
        }
    }
}
