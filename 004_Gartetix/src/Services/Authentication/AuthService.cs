using Gartetix.Windows.Core.Models.API;
using Gartetix.Core.Models.Authentication;
using Gartetix.Core.Platform;
using Gartetix.Utilities;
using Gartetix.Services.API;

namespace Gartetix.Services.Authentication;

/// <summary>
/// Holds the sign-in in memory and mirrors it to the secret store. Also drives the browser sign-in
/// through SignInState and caches server token checks.
/// </summary>
public partial class AuthService
{
    private AuthToken? _currentToken;
    private CurrentUserTeam? _currentTeam;
    /// <summary>
    /// An int so Interlocked can read and swap it: 0 is idle, SignInFlowBusy means a browser
    /// sign-in was launched.
    /// </summary>
    private int _isSignInFlowActive;
    private Task<bool>? _tokenValidationTask;
    private bool _lastTokenValidationResult;
    internal const string AccessTokenKey = "AccessToken";
    internal const string RefreshTokenKey = "RefreshToken";
    internal const string UserIdKey = "UserId";
    internal const string UserEmailKey = "UserEmail";
    private readonly ISecretStore _secrets;
    private readonly IUrlLauncher _urlLauncher;

    /// <summary>
    /// The credentials the service acts on. Kept in memory, so a store that
    /// cannot be read or written can never lock the user out for the session;
    /// the store is a mirror of what we hold here. Guarded by _credentialsLock.
    /// </summary>
    private string? _accessToken;
    private string? _refreshToken;
    private string? _userId;
    private string? _userEmail;

    public AuthService(ApiContext context, ISecretStore secrets, IUrlLauncher urlLauncher)
    {
        Context = context;
        _secrets = secrets;
        _urlLauncher = urlLauncher;
        Api = new AuthAPIService(this);
    }

    public ApiContext Context { get; }
    public AuthAPIService Api { get; }

    /// <summary>
    /// Best-effort: with no secret store (or an unreadable one) the sign-in
    /// simply lasts until the app quits, which is what it did before.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!_secrets.IsAvailable)
        {
            Logger.Warning("[AUTH] No secret store; the sign-in lasts until the app quits");
            return;
        }

        // The gate keeps this read from interleaving with a PersistAsync write.
        await _storeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var access = await _secrets.GetAsync(AccessTokenKey, cancellationToken).ConfigureAwait(false);
            var refresh = await _secrets.GetAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);
            var user = await _secrets.GetAsync(UserIdKey, cancellationToken).ConfigureAwait(false);
            var email = await _secrets.GetAsync(UserEmailKey, cancellationToken).ConfigureAwait(false);

            // All four fields are replaced together under the lock, so a key missing from the
            // store clears the in-memory value.
            lock (_credentialsLock) { _accessToken = access; _refreshToken = refresh; _userId = user; _userEmail = email; }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure the in-memory credentials are left untouched, and listeners are still
            // notified below.
            Logger.Error(ex, "[AUTH] Reading the saved sign-in failed");
        }
        finally
        {
            _storeGate.Release();
        }

        OnAuthStateChanged();
    }

    /// <summary>
    /// Whether an API failure names a token WE currently hold. Two legacy
    /// clients act on their in-flight request's failure rather than the service's
    /// current pair, so a request that failed before the user re-signed in on any
    /// platform must not drag the new sign-in back out. Decided against the live
    /// pair, not the future one: with it, a DIFFERENT user's refresh would be
    /// judged against the new token and sign the user out.
    /// </summary>
    public bool HoldsAnyOf(string? accessToken, string? refreshToken)
    {
        lock (_credentialsLock)
        {
            // A null or empty argument never matches, so two absent tokens don't count as held.
            return (!string.IsNullOrEmpty(accessToken) && string.Equals(accessToken, _accessToken, StringComparison.Ordinal))
                || (!string.IsNullOrEmpty(refreshToken) && string.Equals(refreshToken, _refreshToken, StringComparison.Ordinal));
        }
    }

    /// <summary>The refresh token the service currently holds; the refresh reader's change check.</summary>
    internal string? StoredRefreshToken { get { lock (_credentialsLock) return _refreshToken; } }

    /// <summary>
    /// Mirrors the credentials to the store: a value is saved, an empty one is
    /// deleted. Takes <see cref="_storeGate"/> itself.
    /// </summary>
    private async Task PersistAsync()
    {
        if (!_secrets.IsAvailable) return;

        await _storeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            (string Key, string? Value)[] entries;
            // Snapshot under the lock. Credentials changed during the awaits below are written by
            // the next PersistAsync, which waits on the gate.
            lock (_credentialsLock)
            {
                entries = new[]
                {
                    (AccessTokenKey, _accessToken),
                    (UserIdKey, _userId),
                    (RefreshTokenKey, _refreshToken),
                    (UserEmailKey, _userEmail),
                };
            }

            foreach (var (key, value) in entries)
            {
                // An empty value means signed out for that key, so it is deleted rather than
                // stored as "".
                if (string.IsNullOrEmpty(value))
                    await _secrets.DeleteAsync(key).ConfigureAwait(false);
                else
                    await _secrets.SetAsync(key, value).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A failing entry stops the loop, so later entries keep their old stored values. The
            // in-memory credentials are unaffected, and the caller never sees the exception.
            Logger.Error(ex, "[AUTH] Saving the sign-in to the secret store failed");
        }
        finally
        {
            _storeGate.Release();
        }
    }

    private static readonly TimeSpan PostSignInGracePeriod = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SignInFlowTimeout = TimeSpan.FromMinutes(5);
    private const int SignInFlowBusy = 1;
    private DateTime _lastSuccessfulSignInUtc = DateTime.MinValue;
    private DateTime _lastSignInLaunchUtc = DateTime.MinValue;
    private readonly object _tokenValidationTaskLock = new();
    private DateTime _lastTokenValidationUtc = DateTime.MinValue;
    /// <summary>
    /// A success is reused for 20 seconds, a failure only for 3, so a recovered token is re-checked
    /// soon.
    /// </summary>
    private static readonly TimeSpan TokenValidationSuccessCache = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan TokenValidationFailureCache = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan TokenValidationJoinTimeout = TimeSpan.FromSeconds(35);

    /// <summary>
    /// Checks a callback's state against the pending sign-in and closes that sign-in
    /// whatever the answer — only the newest attempt's browser gets one, so a late
    /// callback from an older attempt must not linger and swallow this one's.
    /// Lives here rather than on the dispatcher: consuming the state and clearing the
    /// pending flag are one state transition and must not be able to drift apart.
    /// </summary>
    public SignInCallbackCheck ConsumeSignInState(string? state)
    {
        // Consume clears the state on Valid and Expired but keeps it on StateMismatch, so the
        // genuine callback can still arrive.
        var result = _signInState.Consume(state);
        // Only expiry ends the flow here; a Valid result leaves the flag for SignInAsync to clear.
        if (result == SignInCallbackCheck.Expired)
            Interlocked.Exchange(ref _isSignInFlowActive, 0);

        // NoSignInPending and Valid raise nothing.
        if (result is SignInCallbackCheck.Expired or SignInCallbackCheck.StateMismatch)
            SignInCallbackRejected?.Invoke(this, result);

        return result;
    }

    /// <summary>
    /// Raised once a callback is rejected, so the page that tried to claim the sign-in
    /// gets told instead of being left spinning on nothing. The argument says why.
    /// </summary>
    public event EventHandler<SignInCallbackCheck>? SignInCallbackRejected;

    /// <summary>
    /// The precise sign-in URL we most recently handed to the protocol handler.
    /// Used by the dispatcher as a secondary safety net when web origin matching
    /// drifts between local and production environments.
    /// </summary>
    public string? LastSignInUrl { get; private set; }

    /// <summary>
    /// Cancels the in-flight sign-in, if any. A cabinet tab would otherwise let the
    /// next valid callback through; invalidating the state makes that one a rejection.
    /// </summary>
    public void CancelPendingSignIn()
    {
        _signInState.Cancel();
        Interlocked.Exchange(ref _isSignInFlowActive, 0);
        LastSignInUrl = null;
    }

    /// <summary>
    /// The desktop sign-in page URL. Pure so the exact shape sent to the server is
    /// testable without opening a browser.
    /// </summary>
    public static string BuildDesktopLoginUrl(
        string webAppUrl, string deviceName, string state, bool switchAccount, string locale,
        bool register = false, string platform = "linux")
    {
        // Parameter order is device_name, platform, state; register puts desktop_login=1 first;
        // switch=1 follows; locale is always last.
        var parameters = new List<string>
        {
            "device_name=" + Uri.EscapeDataString(deviceName),
            "platform=" + Uri.EscapeDataString(platform),
            "state=" + Uri.EscapeDataString(state)
        };

        if (register)
            parameters.Insert(0, "desktop_login=1");

        if (switchAccount)
            parameters.Add("switch=1");

        parameters.Add("locale=" + Uri.EscapeDataString(locale));

        var page = register ? "register" : "auth/desktop-login";
        // For example, "{webAppUrl}/" with register false gives
        // "{webAppUrl}/auth/desktop-login?device_name=…&platform=linux&state=…&locale=…".
        return $"{webAppUrl.TrimEnd('/')}/{page}?{string.Join("&", parameters)}";
    }

    public async Task InitiateSignInAsync(bool switchAccount = false, bool register = false, bool restart = false)
    {
        // Skip if a sign-in flow is already in progress (prevents duplicate
        // browser tabs from protocol events). restart bypasses this for the
        // dispatcher's stale-callback recovery.
        if (!switchAccount &&
            !restart &&
            IsSignInFlowActive() &&
            _signInState.IsPending)
        {
            Logger.Info("[AUTH] Sign-in flow already in progress, skipping duplicate launch");
            return;
        }

        // Switching account and restart both bypass the grace period, since the user asked for a
        // new sign-in.
        if (!switchAccount &&
            !restart &&
            IsWithinPostSignInGracePeriod())
        {
            Logger.Warning("[AUTH] Suppressing re-login launch during post-sign-in grace period");
            return;
        }

        // The launch time feeds IsSignInFlowActive's 5-minute stale reset.
        Interlocked.Exchange(ref _isSignInFlowActive, SignInFlowBusy);
        _lastSignInLaunchUtc = DateTime.UtcNow;

        var baseUrl = Context.Server.WebAppUrl;
        // Begin replaces any earlier state, so a callback from an older attempt now gets
        // StateMismatch.
        var state = _signInState.Begin();
        var url = BuildDesktopLoginUrl(baseUrl, GetDeviceName(), state, switchAccount, Context.LanguageServerCode, register,
            Context.Platform.Platform);
        LastSignInUrl = url;

        Logger.Info($"[AUTH] Opening sign-in page: {baseUrl}/auth/desktop-login (switch: {switchAccount})");

        try
        {
#pragma warning disable CS8604 // Possible null reference argument. Doesn't True: we cannot have a null url
            // At this stage it can't be that this is null, at worse it can contain an invalid protocol
            if (!await _urlLauncher.OpenAsync(new Uri(url)))
                Logger.Warning("[AUTH] No browser opened the sign-in page");
#pragma warning restore CS8604 // Possible null reference argument.
        }
        catch (Exception ex)
        {
            // The flag and the state are both reset before rethrowing, so a retry isn't skipped as
            // a duplicate.
            Interlocked.Exchange(ref _isSignInFlowActive, 0);
            _signInState.Cancel();
            Logger.Error(ex, "[AUTH] Failed to open authentication URL");
            throw;
        }
    }

    public void InitiateSignIn()
    {
        // Fire-and-forget the async version, surfacing any faults via logger
        _ = InitiateSignInAsync(false).ContinueWith(t =>
        {
            if (t.IsFaulted && t.Exception is not null)
                Logger.Error(t.Exception, "[AUTH] Error in InitiateSignIn");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task SignInAsync(string token, string userId, string? refreshToken = null, string? userEmail = null)
    {
        try
        {
            // Starts the 2-minute grace period that suppresses re-login launches and failed
            // validations.
            _lastSuccessfulSignInUtc = DateTime.UtcNow;
            Interlocked.Exchange(ref _isSignInFlowActive, 0);
            // MinValue empties the validation cache, so the next check goes to the server with the
            // new token.
            _lastTokenValidationUtc = DateTime.MinValue;
            lock (_credentialsLock)
            {
                _accessToken = token;
                _userId = userId;
                // Empty values become null so PersistAsync deletes the stored key instead of
                // keeping an old one.
                _refreshToken = string.IsNullOrEmpty(refreshToken) ? null : refreshToken;
                _userEmail = string.IsNullOrEmpty(userEmail) ? null : userEmail;
            }
            // PersistAsync logs its own failures and doesn't throw, so a broken store doesn't
            // block the sign-in.
            await PersistAsync().ConfigureAwait(false);

            _currentToken = new AuthToken
            {
                AccessToken = token,
                RefreshToken = refreshToken ?? string.Empty,
                UserId = userId,
                UserEmail = userEmail,
                ExpiresAt = DateTime.UtcNow.AddHours(24) // Default 24 hour expiration
            };

            _currentTeam = null; // Team context set after first currentUser/getData call

            Logger.Success($"Successfully signed in");
            OnAuthStateChanged();

            // Validate token to notify API server and close the browser tab
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500); // Small delay to ensure token is stored before validation
                    Logger.Info($"[AUTH] Starting post-signin token validation...");
                    // Within the grace period, a failed server check is reported as valid by
                    // ValidateTokenCoreAsync.
                    var isValid = await ValidateTokenAsync();
                    if (isValid)
                    {
                        Logger.Success("[AUTH] Token validated successfully after sign in - browser tab should close");
                    }
                    else
                    {
                        Logger.Warning("[AUTH] Token validation failed after sign in - user may need to sign in again");
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Info("[AUTH] Token validation cancelled");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"[AUTH] Exception during post-signin token validation");
                    // Continue even if validation fails - user will still be signed in locally
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to store authentication tokens");
            throw;
        }
    }

    public async Task<bool> RefreshTokenAsync(
        string token,
        string userId,
        string? refreshToken = null,
        string? userEmail = null,
        string? usedRefreshToken = null)
    {
        try
        {
            lock (_credentialsLock)
            {
                // A null usedRefreshToken skips the check. Otherwise, a sign-out or new sign-in
                // since the refresh began shows up as a different refresh token and the result is
                // dropped.
                if (usedRefreshToken is not null &&
                    !string.Equals(_refreshToken, usedRefreshToken, StringComparison.Ordinal))
                {
                    Logger.Warning("[AUTH] The sign-in changed during the token refresh; dropping the refreshed tokens");
                    return false;
                }

                _accessToken = token;
                _userId = userId;
                // Unlike SignInAsync, an empty refresh token or email keeps the previous value.
                if (!string.IsNullOrEmpty(refreshToken)) _refreshToken = refreshToken;
                if (!string.IsNullOrEmpty(userEmail)) _userEmail = userEmail;
            }
            _lastTokenValidationUtc = DateTime.MinValue;
            await PersistAsync().ConfigureAwait(false);

            _currentToken = new AuthToken
            {
                AccessToken = token,
                RefreshToken = refreshToken ?? string.Empty,
                UserId = userId,
                UserEmail = userEmail,
                ExpiresAt = DateTime.UtcNow.AddHours(24)
            };

            OnAuthStateChanged();
            Logger.Success($"[AUTH] Token refreshed successfully");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AUTH] Failed to save refreshed token");
            throw;
        }
    }

    public async Task<bool> ValidateTokenAsync()
    {
        if (!IsSignedIn)
        {
            Logger.Info("[AUTH] User not signed in, skipping token validation");
            return false;
        }

        var now = DateTime.UtcNow;
        // The cache window depends on the last result: 20 seconds after success, 3 after failure.
        var cacheTtl = _lastTokenValidationResult
            ? TokenValidationSuccessCache
            : TokenValidationFailureCache;

        // MinValue means never checked or deliberately invalidated, so it never counts as cached.
        if (_lastTokenValidationUtc != DateTime.MinValue &&
            (now - _lastTokenValidationUtc) <= cacheTtl)
        {
            Logger.Debug($"[AUTH] Returning cached token validation result: {_lastTokenValidationResult}");
            return _lastTokenValidationResult;
        }

        Logger.Info($"[AUTH] Validating authentication token");

        Task<bool> validationTask;
        lock (_tokenValidationTaskLock)
        {
            // Concurrent callers share one in-flight request; a new one starts only when none is
            // running.
            if (_tokenValidationTask is null || _tokenValidationTask.IsCompleted)
            {
                Logger.Debug($"[AUTH] Starting new token validation operation");
                _tokenValidationTask = ValidateTokenCoreAsync();
            }
            else
            {
                Logger.Info($"[AUTH] Token validation already in progress, awaiting existing request");
            }

            // Snapshot inside lock so cleanup can detect if a newer task starts while we await.
            validationTask = _tokenValidationTask;
        }

        try
        {
            // Never wait forever on a validation task.
            return await validationTask.WaitAsync(TokenValidationJoinTimeout);
        }
        catch (TimeoutException)
        {
            Logger.Warning("[AUTH] Timed out waiting for token validation to complete");
            // A timeout is cached as a failure, so callers retry after 3 seconds rather than
            // piling up.
            _lastTokenValidationResult = false;
            _lastTokenValidationUtc = DateTime.UtcNow;

            lock (_tokenValidationTaskLock)
            {
                // Clears only the task this caller joined; a newer task started meanwhile is left
                // alone.
                if (ReferenceEquals(_tokenValidationTask, validationTask))
                {
                    Logger.Warning("[AUTH] Clearing stale in-flight token validation task after timeout");
                    _tokenValidationTask = null;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AUTH] Token validation failed");
            _lastTokenValidationResult = false;
            _lastTokenValidationUtc = DateTime.UtcNow;
            return false;
        }
        finally
        {
            lock (_tokenValidationTaskLock)
            {
                // A task that is still running stays in place so later callers can join it.
                if (ReferenceEquals(_tokenValidationTask, validationTask) && validationTask.IsCompleted)
                    _tokenValidationTask = null;
            }
        }
    }

    private async Task<bool> ValidateTokenCoreAsync()
    {
        try
        {
            // Recheck freshness after awaiting a cached task started by another caller.
            var now = DateTime.UtcNow;
            // Another validation may have finished between the caller's cache check and the
            // creation of this task.
            var cacheTtl = _lastTokenValidationResult
                ? TokenValidationSuccessCache
                : TokenValidationFailureCache;

            if (_lastTokenValidationUtc != DateTime.MinValue &&
                (now - _lastTokenValidationUtc) <= cacheTtl)
            {
                Logger.Debug($"[AUTH] Returning cached token validation result after join: {_lastTokenValidationResult}");
                return _lastTokenValidationResult;
            }

            var isValid = await Api.ValidateTokenAsync();

            if (!isValid && IsWithinPostSignInGracePeriod())
            {
                Logger.Warning("[AUTH] Token validation failed during post-sign-in grace period; treating as temporarily valid");
                isValid = true;
            }

            _lastTokenValidationResult = isValid;
            _lastTokenValidationUtc = DateTime.UtcNow;
            Logger.Info($"[AUTH] Token validation result: {isValid}");
            return isValid;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AUTH] Token validation core request failed");
            _lastTokenValidationResult = false;
            _lastTokenValidationUtc = DateTime.UtcNow;
            return false;
        }
    }

    public void SignOut()
    {
        // Already signed out: just clear any leftovers.
        if (!IsSignedIn)
        {
            Logger.Info("Already signed out");
            ClearAuthData();
            return;
        }

        // Capture the tokens BEFORE clearing: the server end must expire the
        // access token and delete the device's refresh-token row, so the
        // sign-in cannot outlive the client's own. Fire-and-forget, so
        // sign-out still works offline and the UI never waits on the network.
        string? accessToken = null;
        string? refreshToken = null;
        // Read before ClearAuthData wipes them; afterwards the revoke would have nothing to send.
        try { accessToken = AccessToken; refreshToken = StoredRefreshToken; }
        catch (Exception ex) { Logger.Warning("[AUTH] Could not read tokens for server revoke: " + ex.Message); }
#pragma warning disable CS4014 // fire-and-forget is intentional: never block UI on the network
        // ClearAuthData starts the store deletion without waiting. The gate orders it against any
        // later sign-in's write.
        ClearAuthData();
        Logger.Info("User signed out");

        // Revoking needs at least one token; with neither there is nothing for the server to
        // expire.
        if (!string.IsNullOrEmpty(accessToken) || !string.IsNullOrEmpty(refreshToken))
            _ = Task.Run(async () =>
            {
                try { await Api.SignOutAsync(accessToken, refreshToken); }
                catch (Exception ex) { Logger.Warning("[AUTH] Server token revoke failed: " + ex.Message); }
            });
#pragma warning restore CS4014
    }

    private void ClearAuthData()
    {
        Interlocked.Exchange(ref _isSignInFlowActive, 0);
        _lastSuccessfulSignInUtc = DateTime.MinValue;
        _lastTokenValidationUtc = DateTime.MinValue;
        _lastTokenValidationResult = false;

        lock (_credentialsLock)
        {
            _accessToken = null;
            _refreshToken = null;
            _userId = null;
            _userEmail = null;
        }
        // Not awaited. The snapshot is taken once the gate is acquired, so a sign-in completed
        // before then writes its own credentials instead.
        _ = PersistAsync();

        _currentToken = null;
        _currentTeam = null;
        OnAuthStateChanged();
    }

    public void SetCurrentTeam(CurrentUserTeam team)
    {
        _currentTeam = team;
        Logger.Info($"[AUTH] Team cached: {team.Name} ({team.PublicId})");
    }

    public string GetDeviceName()
    {
        // Device name is carried on the platform so the services stay host-free.
        return Context.Platform.DeviceName;
    }

    // Status Properties
    public bool IsSignedIn
    {
        // Signed in means only a non-empty access token; the user id is not checked.
        get { lock (_credentialsLock) return !string.IsNullOrEmpty(_accessToken); }
    }
    public string? AccessToken => GetAccessToken();
    public string? UserId => GetUserId();
    public string? UserEmail => GetUserEmail();
    public string? CurrentTeamId => _currentTeam?.PublicId;
    public CurrentUserTeam? CurrentTeam => _currentTeam;

    private string? GetAccessToken()
    {
        lock (_credentialsLock) return _accessToken;
    }

    private string? GetUserId()
    {
        lock (_credentialsLock) return _userId;
    }

    private string? GetUserEmail()
    {
        lock (_credentialsLock) return _userEmail;
    }

    /// <summary>
    /// Serialises the credential mutations and their store writes. A slow quit
    /// write must not land AFTER a fresh sign-in's write and overwrite it.
    /// </summary>
    private readonly SemaphoreSlim _storeGate = new(1, 1);
    private readonly object _credentialsLock = new object();

    public event EventHandler? AuthStateChanged;
    private void OnAuthStateChanged()
    {
        AuthStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsWithinPostSignInGracePeriod()
    {
        // Requires a current sign-in, so signing out ends the grace period at once.
        return IsSignedIn &&
               _lastSuccessfulSignInUtc != DateTime.MinValue &&
               (DateTime.UtcNow - _lastSuccessfulSignInUtc) <= PostSignInGracePeriod;
    }

    public bool IsSignInFlowActive()
    {
        // CompareExchange(0, 0) is an atomic read that never changes the value.
        if (Interlocked.CompareExchange(ref _isSignInFlowActive, 0, 0) == 0)
            return false;

        // After 5 minutes the flag is reset, even though the SignInState itself stays valid for
        // 10.
        if (_lastSignInLaunchUtc != DateTime.MinValue &&
            (DateTime.UtcNow - _lastSignInLaunchUtc) > SignInFlowTimeout)
        {
            Logger.Warning("[AUTH] Resetting stale sign-in flow state");
            Interlocked.Exchange(ref _isSignInFlowActive, 0);
            return false;
        }

        return true;
    }

    private readonly SignInState _signInState = new();
}

/// <summary>One-time identifier for an in-flight desktop sign-in, checked on its way back.</summary>
public sealed class SignInState
{
    /// <summary>How long a sign-in may take once opened.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly Func<DateTime> _utcNow;
    private string? _state;
    private DateTime _expiresAtUtc;
    private readonly object _lock = new();

    public SignInState(Func<DateTime>? utcNow = null) => _utcNow = utcNow ?? (() => DateTime.UtcNow);

    /// <summary>Starts a sign-in and returns the identifier to send with it.</summary>
    public string Begin()
    {
        // Format "D" gives lowercase hyphenated hex, which matches the lowercasing in Consume.
        var state = Guid.NewGuid().ToString("D");
        lock (_lock)
        {
            _state = state;
            _expiresAtUtc = _utcNow() + Lifetime;
        }
        return state;
    }

    public bool IsPending
    {
        // At exactly the expiry instant the sign-in is no longer pending, matching Consume's >=
        // check.
        get { lock (_lock) return _state is not null && _utcNow() < _expiresAtUtc; }
    }

    /// <summary>Stops listening for an answer to the sign-in that was just presented.</summary>
    public void Cancel()
    {
        lock (_lock) _state = null;
    }

    public SignInCallbackCheck Consume(string? state)
    {
        lock (_lock)
        {
            // Checks run in this order: nothing pending, then expiry, then the match. An expired
            // state is cleared even when the callback's state is correct.
            if (_state is null)
                return SignInCallbackCheck.NoSignInPending;

            if (_utcNow() >= _expiresAtUtc)
            {
                _state = null;
                return SignInCallbackCheck.Expired;
            }

            // The incoming state is trimmed and lowercased, so an uppercased echo of the GUID
            // still matches.
            if (string.IsNullOrEmpty(state) ||
                !string.Equals(state.Trim().ToLowerInvariant(), _state, StringComparison.Ordinal))
            {
                return SignInCallbackCheck.StateMismatch;
            }

            // One-time: once cleared, a replay of the same callback gets NoSignInPending.
            _state = null;
            return SignInCallbackCheck.Valid;
        }
    }
}
