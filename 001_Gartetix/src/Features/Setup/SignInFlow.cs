using Gartetix.Core.Models.Authentication;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.Services.Workspace;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;

namespace Gartetix.Features.Setup;

/// <summary>What the sign-in surfaces show above their content: a rejected callback, an expired link, a copied link.</summary>
public sealed record SignInNotice(BannerKind Kind, string Title, string? Message = null);

/// <summary>
/// The browser sign-in as the windows see it: which surface started it, whether it is still waiting,
/// and what to tell the user. AuthService owns the state that the callback must carry back;
/// URLSchemeHandler completes the flow through <see cref="Complete"/>.
/// </summary>
public sealed class SignInFlow
{
    public enum Origin { Standalone, Settings, Setup }

    /// <summary>After this long the waiting view suggests the browser or the copied link.</summary>
    private static readonly TimeSpan TakingLongAfter = TimeSpan.FromSeconds(30);

    private static readonly Lazy<SignInFlow> Instance = new(() => new SignInFlow(AuthService.Instance));
    public static SignInFlow Shared => Instance.Value;

    private readonly AuthService _auth;
    private Origin? _pending;
    private bool _switchAccount, _register;
    private DateTime _startedUtc;
    private Timer? _longTimer;

    private string? _sessionUserId;

    internal SignInFlow(AuthService auth)
    {
        _auth = auth;
        _auth.SignInCallbackRejected += OnCallbackRejected;
        _sessionUserId = auth.UserId;
        _auth.AuthStateChanged += OnAuthStateChanged;
    }

    public event EventHandler? Changed;
    public event EventHandler<Origin>? SignedIn;

    /// <summary>Builds the flow, so a callback that arrives before any window opened still finds it.</summary>
    public static void Start() => _ = Shared;

    public bool IsWaiting => _pending is not null && _auth.IsSignInFlowActive();
    public bool IsTakingLong => IsWaiting && DateTime.UtcNow - _startedUtc >= TakingLongAfter;
    public SignInNotice? CurrentNotice { get; private set; }

    public void Begin(Origin origin, bool switchAccount = false) => Launch(origin, switchAccount, register: false);

    public void CreateAccount(Origin origin) => Launch(origin, switchAccount: false, register: true);

    /// <summary>A new state and a new tab: the old tab's callback would be refused anyway.</summary>
    public void OpenBrowserAgain() => Launch(_pending ?? Origin.Standalone, _switchAccount, _register, restart: true);

    public void Cancel()
    {
        _auth.CancelPendingSignIn();
        Stop();
        Raise();
    }

    public void CopyLink()
    {
        if (_auth.LastSignInUrl is not { } url) return;
        try
        {
            System.Windows.Clipboard.SetText(url);
            CurrentNotice = new SignInNotice(BannerKind.Success, S.SignIn_LinkCopied_Title, S.SignIn_LinkCopied_Message);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[SIGN_IN] Could not copy the sign-in link");
        }
        Raise();
    }

    /// <summary>The callback was accepted and the session saved: the surface that asked is told.</summary>
    internal void Complete()
    {
        var origin = _pending ?? Origin.Standalone;
        Stop();
        CurrentNotice = null;
        Raise();
        SignedIn?.Invoke(this, origin);
    }

    private void Launch(Origin origin, bool switchAccount, bool register, bool restart = false)
    {
        if (!NetworkStatus.IsOnline)
        {
            CurrentNotice = new SignInNotice(BannerKind.Warning, S.SignIn_Offline, S.SignIn_OfflineRetry);
            Raise();
            return;
        }

        _pending = origin;
        _switchAccount = switchAccount;
        _register = register;
        _startedUtc = DateTime.UtcNow;
        CurrentNotice = null;
        _longTimer?.Dispose();
        _longTimer = new Timer(_ => Raise(), null, TakingLongAfter, Timeout.InfiniteTimeSpan);
        Raise();

        _ = _auth.InitiateSignInAsync(switchAccount, register, restart).ContinueWith(t =>
        {
            Logger.Error(t.Exception!, "[SIGN_IN] Could not open the sign-in page");
            Stop();
            Raise();
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OnCallbackRejected(object? sender, SignInCallbackCheck check)
    {
        CurrentNotice = check == SignInCallbackCheck.Expired
            ? new SignInNotice(BannerKind.Warning, S.SignIn_Expired)
            : new SignInNotice(BannerKind.Error, S.SignIn_Rejected);
        if (check == SignInCallbackCheck.Expired) Stop();
        Raise();
    }

    /// <summary>
    /// Tells the workspace target a session began or ended (a token refresh of the same account is
    /// neither), so a link's target never outlives the account it was meant for.
    /// </summary>
    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        var userId = _auth.IsSignedIn ? _auth.UserId : null;
        if (userId == _sessionUserId) return;
        _sessionUserId = userId;
        if (userId is null) WorkspaceTargetStore.Instance.OnSignedOut();
        else WorkspaceTargetStore.Instance.OnSignedIn(userId);
    }

    private void Stop()
    {
        _pending = null;
        _longTimer?.Dispose();
        _longTimer = null;
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
