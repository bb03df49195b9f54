/*
 * Calls the auth server to validate, refresh and revoke tokens for the session that AuthService
 * holds, reading tokens from it and handing refreshed ones back to it for storage. Every refresh
 * goes through SharedRefreshAsync, which keeps at most one refresh request in flight and lets
 * concurrent callers await that same task. Each request gets headers from
 * ApiClient.ApplyDefaultHeaders, a Bearer token and its own 25-second cancellation. Network
 * failures are logged and mapped to return values rather than thrown. Sign-out returns true on
 * nearly every path, including errors.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Gartetix.Windows.Core.Models.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Services.API;

public class AuthAPIService
{
    /// <summary>
    /// Trims any trailing slashes and adds exactly one, so a base ending in "v1//" becomes "v1/"
    /// and the relative paths below join cleanly. It is read on each request, so a change to the
    /// server in Context takes effect immediately.
    /// </summary>
    private string BaseUrl => _authService.Context.Server.ApiBaseUrl.TrimEnd('/') + "/";
    /// <summary>
    /// Holds the in-flight refresh, or null when none is running; it is read and written only under
    /// _refreshTaskLock.
    /// </summary>
    private Task<RefreshResult>? _refreshTask;
    private readonly object _refreshTaskLock = new();
    private readonly AuthService _authService;
    private readonly HttpClient _httpClient;

    internal AuthAPIService(AuthService authService)
    {
        _authService = authService;
        // Uses the context's own client when one is set; otherwise it uses the process-wide lazy
        // client defined at the end of the class.
        _httpClient = authService.Context.ApiHttpClient ?? SharedHttpClient.Value;
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string url)
    {
        HttpRequestMessage request = new(method, url);
        ApiClient.ApplyDefaultHeaders(request, _authService.Context);
        return request;
    }

    /// <summary>
    /// Returns true only when a 2xx response deserializes with Success set; a missing user id or
    /// token, a non-2xx status, a timeout, a network error or any other exception all give false.
    /// </summary>
    public async Task<bool> ValidateTokenAsync()
    {
        string? userId = _authService.UserId;
        if (string.IsNullOrEmpty(userId))
        {
            Logger.Error("[AUTH_API] Cannot validate token: No user ID available");
            return false;
        }

        string? token = _authService.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            Logger.Error("[AUTH_API] Cannot validate token: No access token available");
            return false;
        }

        string url = $"{BaseUrl}auth/user/{userId}/token/validate";
        Logger.Info($"[AUTH_API] Validating token for user: {userId} at {url}");

        try
        {
            using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(25));
            using HttpRequestMessage request = NewRequest(HttpMethod.Get, url);
            // The access token is set here, after the default headers are applied, so it decides
            // the Authorization header of this request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await _httpClient.SendAsync(request, timeoutCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning($"[AUTH_API] Response status: {response.StatusCode}");
            }

            if (response.IsSuccessStatusCode)
            {
                ValidateTokenResponse? result = await response.Content.ReadFromJsonAsync<ValidateTokenResponse>();

                if (result?.Success == true)
                {
                    Logger.Success("[AUTH_API] Token validation successful");
                    return true;
                }

                Logger.Error($"[AUTH_API] Token validation failed: {result?.Message ?? "Unknown error"}");
                return false;
            }

            // A failed body is logged only as its first 500 characters followed by "..." so that
            // large error pages do not flood the log.
            string content = await response.Content.ReadAsStringAsync();
            string preview = content.Length > 500 ? content.Substring(0, 500) + "..." : content;
            Logger.Error($"[AUTH_API] Token validation failed: {response.StatusCode}");
            Logger.Error($"[AUTH_API] Error: {preview}");
            return false;
        }
        catch (OperationCanceledException)
        {
            Logger.Warning("[AUTH_API] Token validation timed out or cancelled");
            return false;
        }
        catch (HttpRequestException httpEx)
        {
            Logger.Error(httpEx, "[AUTH_API] Network error during token validation");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AUTH_API] Unexpected error during token validation");
            return false;
        }
    }

    public enum RefreshOutcome
    {
        Refreshed,
        // The server answered that this refresh token may no longer be used.
        Rejected,
        // No answer (offline, DNS, TLS, timeout), or an answer the server
        // cannot stand behind. The signed-in state is untouched.
        Unavailable
    }

    /// <summary>
    /// Passing the token that just failed lets the method tell whether another caller has already
    /// refreshed. If the stored token differs from the stale one, it returns Refreshed without any
    /// network call. If either token is empty, or they match, it joins the shared refresh.
    /// </summary>
    public async Task<RefreshOutcome> RefreshAccessTokenAsync(string? staleAccessToken)
    {
        string? currentAccessToken = _authService.AccessToken;
        if (!string.IsNullOrEmpty(staleAccessToken)
            && !string.IsNullOrEmpty(currentAccessToken)
            && !string.Equals(staleAccessToken, currentAccessToken, StringComparison.Ordinal))
        {
            // A concurrent refresh already replaced the token. Do not rotate the
            // newly stored session once more; ask the caller to retry instead.
            Logger.Info("[AUTH_API] Token was refreshed meanwhile; retrying with the stored one");
            return RefreshOutcome.Refreshed;
        }

        return (await SharedRefreshAsync()).Outcome;
    }

    /// <summary>
    /// Returns the server response only for a real, saved refresh. It gives null when the refresh
    /// was rejected or unavailable, and also when the new pair could not be saved, because that
    /// result carries no response.
    /// </summary>
    public async Task<RefreshTokenResponse?> RefreshTokenAsync()
    {
        RefreshResult result = await SharedRefreshAsync();
        return result.Outcome == RefreshOutcome.Refreshed ? result.Response : null;
    }

    // Refresh tokens are single-use: only one refresh request runs at a time,
    // and every concurrent caller awaits that same request.
    private Task<RefreshResult> SharedRefreshAsync()
    {
        // Check and assignment happen under one lock, so two callers arriving together cannot both
        // start a request with the same single-use refresh token.
        lock (_refreshTaskLock)
        {
            if (_refreshTask is not null)
            {
                Logger.Warning("[AUTH_API] Token refresh already in progress, awaiting existing request...");
                return _refreshTask;
            }

            _refreshTask = RunSharedRefreshAsync();
            return _refreshTask;
        }
    }

    private async Task<RefreshResult> RunSharedRefreshAsync()
    {
        try
        {
            // Yielding first makes RunSharedRefreshAsync return its task to SharedRefreshAsync
            // before any work runs. Without it, a refresh that finished synchronously would run
            // the finally on the same thread inside the reentrant lock and clear _refreshTask
            // before the caller stores the finished task. That finished task would then stay
            // cached and be handed to every later caller.
            await Task.Yield();
            RefreshResult result = await RefreshTokenCoreAsync();
            if (result.Outcome == RefreshOutcome.Refreshed)
            {
                RefreshTokenData? data = result.Response?.Data;
                if (data is not null)
                {
                    // The refresh token that was sent goes along with the new tokens, so
                    // AuthService can decide whether the new pair still belongs to the current
                    // session before storing it.
                    bool saved = await _authService.RefreshTokenAsync(
                        data.Token, data.UserId, data.RefreshToken, data.UserEmail,
                        result.UsedRefreshToken);
                    if (!saved)
                    {
                        // Nothing holds this new pair, so it is revoked.
                        RevokeQuietlyAsync(data.Token, data.RefreshToken);
                        // The revoke above is started without being awaited. The outcome then
                        // depends on the session: if it is still signed in, the caller may retry
                        // with whatever token is now stored; otherwise the refresh counts as
                        // Rejected.
                        return new RefreshResult(_authService.IsSignedIn
                            ? RefreshOutcome.Refreshed
                            : RefreshOutcome.Rejected, Response: null);
                    }
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // This catch is reached mainly by failures in storing the tokens, because
            // RefreshTokenCoreAsync catches its own exceptions. Such a failure becomes
            // Unavailable, which leaves the session as it is.
            Logger.Error(ex, "[AUTH_API] Saving the refreshed token failed");
            return new RefreshResult(RefreshOutcome.Unavailable, Response: null);
        }
        finally
        {
            // Clearing the shared task in finally lets the next refresh start fresh, whatever the
            // outcome. Callers that already hold the task still receive its result.
            lock (_refreshTaskLock)
            {
                _refreshTask = null;
            }
        }
    }

    /// <summary>
    /// Maps 400, 401 and 403 to Rejected and every other failing status to Unavailable. For
    /// example, 401 means the refresh token is spent, while 503 or 429 leaves the session
    /// untouched.
    /// </summary>
    public static RefreshOutcome ClassifyRefreshStatus(HttpStatusCode status)
    {
        return ((int)status, status) switch
        {
            (400 or 401, _) or (_, HttpStatusCode.Forbidden) => RefreshOutcome.Rejected,
            _ => RefreshOutcome.Unavailable
        };
    }

    private async Task<RefreshResult> RefreshTokenCoreAsync()
    {
        try
        {
            // With no stored refresh token there is nothing the server could accept, so the result
            // is Rejected at once rather than Unavailable.
            string? refreshToken = _authService.StoredRefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
            {
                Logger.Error("[AUTH_API] No refresh token available for refresh operation");
                return new RefreshResult(RefreshOutcome.Rejected, Response: null);
            }

            string url = $"{BaseUrl}auth/token/refresh";
            Logger.Info("[AUTH_API] Attempting to refresh access token at {Url}", url);

            string deviceName = _authService.GetDeviceName();
            Dictionary<string, string> requestData = new()
            {
                { "device", deviceName }
            };

            // The current access token is sent as "current_token" when one is present; the request
            // body always carries the device name.
            string? accessToken = _authService.AccessToken;
            if (!string.IsNullOrEmpty(accessToken))
            {
                requestData["current_token"] = accessToken;
                Logger.Info("[AUTH_API] Including current access token in refresh request");
            }

            using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(25));
            using HttpRequestMessage request = NewRequest(HttpMethod.Post, url);
            // The refresh token itself is the Bearer credential for this endpoint, not the access
            // token.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", refreshToken);
            request.Content = JsonContent.Create(requestData);
            using HttpResponseMessage response = await _httpClient.SendAsync(request, timeoutCts.Token);

            if (response.IsSuccessStatusCode)
            {
                RefreshTokenResponse? result = await response.Content.ReadFromJsonAsync<RefreshTokenResponse>();

                // A 2xx response without Success or without Data counts as Unavailable, not
                // Rejected, because the server did not clearly refuse the token. The refresh token
                // that was sent is kept in the result so the save step can match it against the
                // session.
                if (result?.Success == true && result.Data != null)
                {
                    Logger.Success("[AUTH_API] Token refresh successful");
                    return new RefreshResult(RefreshOutcome.Refreshed, result, refreshToken);
                }

                Logger.Error($"[AUTH_API] Token refresh failed: {result?.Message ?? "Invalid response data"}");
                return new RefreshResult(RefreshOutcome.Unavailable, Response: null);
            }

            // The status is classified before the body is read. The logged preview is cut to 500
            // characters, this time without an ellipsis.
            RefreshOutcome outcome = ClassifyRefreshStatus(response.StatusCode);
            string errorContent = await response.Content.ReadAsStringAsync();
            string preview = errorContent.Length > 500 ? errorContent[..500] : errorContent;
            Logger.Error($"[AUTH_API] Token refresh failed with status {response.StatusCode} ({outcome}): {preview}");
            return new RefreshResult(outcome, Response: null);
        }
        catch (OperationCanceledException)
        {
            Logger.Warning("[AUTH_API] Token refresh timed out or cancelled");
            return new RefreshResult(RefreshOutcome.Unavailable, Response: null);
        }
        catch (HttpRequestException httpEx)
        {
            Logger.Error(httpEx, "[AUTH_API] Network error during token refresh");
            return new RefreshResult(RefreshOutcome.Unavailable, Response: null);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AUTH_API] Unexpected error during token refresh");
            return new RefreshResult(RefreshOutcome.Unavailable, Response: null);
        }
    }

    /// <summary>
    /// Does nothing when both tokens are empty. Any exception from the sign-out call is reduced to
    /// a warning that logs only the exception's type name, so no token or message text reaches the
    /// log.
    /// </summary>
    public async Task RevokeQuietlyAsync(string? token, string? refreshToken)
    {
        if (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(refreshToken))
        {
            return;
        }

        try
        {
            await SignOutAsync(token, refreshToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning("[AUTH_API] Revoking an unused token pair failed: {Error}", ex.GetType().Name);
        }
    }

    public Task<bool> SignOutAsync()
    {
        return SignOutAsync(_authService.AccessToken, _authService.StoredRefreshToken);
    }

    /// <summary>
    /// The refresh token goes in the body as "refresh_token" when present, and the access token,
    /// when present, goes in the Bearer header. An empty JSON object is sent when there is no
    /// refresh token.
    /// </summary>
    public async Task<bool> SignOutAsync(string? token, string? refreshToken)
    {
        string endpoint = $"{BaseUrl}auth/token/revoke";
        Logger.Info("[AUTH_API] Initiating user sign out at {Url}", endpoint);

        try
        {
            Dictionary<string, string>? requestData = null;

            if (!string.IsNullOrEmpty(refreshToken))
            {
                requestData = new Dictionary<string, string>
                {
                    { "refresh_token", refreshToken }
                };
                Logger.Info("[AUTH_API] Including refresh token in sign out request");
            }
            else
            {
                Logger.Warning("[AUTH_API] No refresh token found during sign out - proceeding without it");
            }

            using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(25));
            using HttpRequestMessage request = NewRequest(HttpMethod.Post, endpoint);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            request.Content = JsonContent.Create(requestData ?? new Dictionary<string, string>());
            using HttpResponseMessage response = await _httpClient.SendAsync(request, timeoutCts.Token);

            // A 401 usually means the access token has expired. If a different refresh token
            // exists, a second request authenticates with it and an empty body, sharing the same
            // 25-second budget.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (!string.IsNullOrEmpty(refreshToken) && refreshToken != token)
                {
                    using HttpRequestMessage retry = NewRequest(HttpMethod.Post, endpoint);
                    retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshToken);
                    retry.Content = JsonContent.Create(new Dictionary<string, string>());
                    using HttpResponseMessage retryResponse = await _httpClient.SendAsync(retry, timeoutCts.Token);
                    Logger.Info("[AUTH_API] Access token expired; refresh token revoke returned {Status}",
                        (int)retryResponse.StatusCode);
                    // This is the only path that can return false: the retry answered with neither
                    // a 2xx status nor 401.
                    return retryResponse.IsSuccessStatusCode
                        || retryResponse.StatusCode == HttpStatusCode.Unauthorized;
                }

                Logger.Info("[AUTH_API] Received 401 during sign out - token already expired, treating as success");
                return true;
            }

            if (response.IsSuccessStatusCode)
            {
                SignOutResponse? result = await response.Content.ReadFromJsonAsync<SignOutResponse>();

                if (result?.Success == true)
                {
                    Logger.Success("[AUTH_API] User signed out successfully");
                    return true;
                }

                Logger.Error($"[AUTH_API] Sign out failed: {result?.Message ?? "Unknown error"}");
                // A 2xx response without Success is logged as an error but still returns true, as
                // do the non-2xx and exception paths below.
                return true;
            }

            string errorContent = await response.Content.ReadAsStringAsync();
            Logger.Error($"[AUTH_API] Sign out API error: {response.StatusCode} - {errorContent}");
            return true;
        }
        catch (OperationCanceledException)
        {
            Logger.Warning("[AUTH_API] Sign out timed out or cancelled");
            return true;
        }
        catch (HttpRequestException httpEx)
        {
            Logger.Error(httpEx, "[AUTH_API] Network error during sign out");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AUTH_API] Unexpected error during sign out");
            return true;
        }
    }

    /// <summary>
    /// Checks only that both values are present locally; no request is made and the token may be
    /// expired.
    /// </summary>
    public bool IsAuthenticated()
    {
        string? token = _authService.AccessToken;
        string? userId = _authService.UserId;

        return !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(userId);
    }

    /// <summary>
    /// Created on first use and shared by every instance that has no client of its own. Automatic
    /// decompression is enabled for all supported encodings.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttpClient = new(() => new HttpClient(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        // Per-request bounds come from CancellationTokenSource in this class.
        Timeout = Timeout.InfiniteTimeSpan
    });

    /// <summary>
    /// UsedRefreshToken is set only on a successful server refresh; every other result leaves it
    /// null.
    /// </summary>
    private sealed record RefreshResult(
        RefreshOutcome Outcome,
        RefreshTokenResponse? Response,
        string? UsedRefreshToken = null);
}
