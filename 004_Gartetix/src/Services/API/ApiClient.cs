/*
 * Sends authenticated JSON requests to a backend whose base URL, headers and access token come
 * from the AuthService's context. Each protected verb method builds the full URL, links the
 * caller's token with a deadline, and passes a request factory to SendJsonAsync or
 * SendNoContentAsync. Those call SendWithPolicyAsync, which rebuilds the request on every attempt,
 * refreshes the token once on 401, retries one 429, and for GET and DELETE retries transient
 * statuses and network errors. Responses that are not successful become
 * AuthenticationRequiredException, ApiForbiddenException or HttpRequestException, carrying the
 * parsed message and error code.
 */
using Gartetix.Services.Authentication;
using Gartetix.Utilities;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gartetix.Services.API;

/// <summary>
/// API client for communicating with the backend
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Process-wide fallback client, used when the context carries no client of its own.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttpClient = new(() => new HttpClient(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        // The timeout is infinite so that only each call's linked CancellationTokenSource sets the
        // deadline; the default 100-second HttpClient limit would otherwise cut short a multipart
        // upload given a longer requestTimeout.
        Timeout = Timeout.InfiniteTimeSpan
    });

    /// <summary>
    /// Sent with the value "true" only on the attempt that follows a successful token refresh, so
    /// that retry is marked.
    /// </summary>
    private const string TokenRefreshedHeaderName = "X-Gartetix-Token-Refreshed";
    /// <summary>
    /// Two retries means up to three sends for a transient failure, and only where
    /// allowTransientRetries is true, which here is GET and DELETE.
    /// </summary>
    private const int MaxTransientRetries = 2;
    /// <summary>
    /// The single 429 retry applies to every verb, whatever allowTransientRetries is.
    /// </summary>
    private const int MaxRateLimitRetries = 1;

    private readonly HttpClient _httpClient;
    private readonly AuthService _authService;
    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added, so a base ending "api//" or "api"
    /// both give "api/"; the endpoint is appended as is. The property is read on each call, so it
    /// follows the current context.
    /// </summary>
    private string BaseUrl => _authService.Context.Server.ApiBaseUrl.TrimEnd('/') + "/";

    public ApiClient(AuthService authService)
    {
        _authService = authService;
        // A client supplied by the context wins; the lazy shared one is created only when first
        // needed.
        _httpClient = authService.Context.ApiHttpClient ?? SharedHttpClient.Value;
    }

    /// <summary>
    /// Make an authenticated GET request to a protected endpoint
    /// </summary>
    protected async Task<T> GetAsync<T>(string endpoint, CancellationToken cancellationToken = default) where T : class
    {
        // Built before the try so every catch block can log the URL.
        var fullUrl = BaseUrl + endpoint;

        try
        {
            // Add timeout of 25 seconds
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One 25-second budget covers every retry, backoff wait and the body read, since the
            // same token flows down; two transient retries spend 2 s + 4 s of it waiting, leaving
            // about 19 s for three sends.
            cts.CancelAfter(TimeSpan.FromSeconds(25));
            // GET passes true, so 408, 502, 503 and 504 responses and HttpRequestExceptions are
            // retried.
            return await SendJsonAsync<T>(
                wasTokenRefreshed => CreateRequest(HttpMethod.Get, fullUrl, wasTokenRefreshed),
                cts.Token,
                allowTransientRetries: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Both caller cancellation and the 25-second deadline arrive here as
            // OperationCanceledException, and both are logged the same way and rethrown unchanged.
            Logger.Warning($"GET {fullUrl} - Timeout or cancelled");
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            // Auth-specific failures propagate for global handling without being logged here.
            throw;
        }
        catch (Exception ex)
        {
            // Everything else, such as an HttpRequestException built from an error response or a
            // JSON read failure, is logged with its exception and rethrown.
            Logger.Error(ex, $"GET {fullUrl} - Failed");
            throw;
        }
    }

    /// <summary>
    /// Make an authenticated POST request to a protected endpoint
    /// </summary>
    protected async Task<TResponse> PostAsync<TRequest, TResponse>(
        string endpoint,
        TRequest body,
        CancellationToken cancellationToken = default,
        TimeSpan? requestTimeout = null) where TResponse : class
    {
        var fullUrl = BaseUrl + endpoint;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // With no requestTimeout the deadline is 25 seconds, as for GET.
            cts.CancelAfter(requestTimeout ?? TimeSpan.FromSeconds(25));
            // POST passes false, so a transient status or network error is not resent; only a 401
            // refresh or one 429 causes a second send.
            return await SendJsonAsync<TResponse>(
                wasTokenRefreshed => CreateRequest(HttpMethod.Post, fullUrl, body, wasTokenRefreshed),
                cts.Token,
                allowTransientRetries: false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"POST {fullUrl} - Timeout or cancelled");
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"POST {fullUrl} - Failed");
            throw;
        }
    }

    /// <summary>
    /// Make an authenticated POST request expecting no response body
    /// </summary>
    protected async Task PostAsync<TRequest>(
        string endpoint,
        TRequest body,
        CancellationToken cancellationToken = default,
        TimeSpan? requestTimeout = null)
    {
        var fullUrl = BaseUrl + endpoint;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(requestTimeout ?? TimeSpan.FromSeconds(25));
            // The same policy as the POST above, but no response body is read.
            await SendNoContentAsync(
                wasTokenRefreshed => CreateRequest(HttpMethod.Post, fullUrl, body, wasTokenRefreshed),
                cts.Token,
                allowTransientRetries: false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"POST {fullUrl} - Timeout or cancelled");
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"POST {fullUrl} - Failed");
            throw;
        }
    }

    /// <summary>
    /// Content comes from a factory because each attempt builds a new request that is disposed,
    /// with its content, after sending; after a 401 refresh the factory runs again, so it must
    /// return fresh content on every call.
    /// </summary>
    protected async Task<TResponse> PostMultipartAsync<TResponse>(
        string endpoint,
        Func<HttpContent?> content,
        TimeSpan requestTimeout,
        CancellationToken cancellationToken = default) where TResponse : class
    {
        var fullUrl = BaseUrl + endpoint;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Unlike the other POSTs, the deadline has no default and must be given.
        cts.CancelAfter(requestTimeout);
        try
        {
            return await SendJsonAsync<TResponse>(
                wasTokenRefreshed =>
                {
                    var request = CreateRequest(HttpMethod.Post, fullUrl, wasTokenRefreshed);
                    request.Content = content();
                    return request;
                },
                cts.Token,
                allowTransientRetries: false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"POST {fullUrl} - Timeout or cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not UnauthorizedAccessException)
        {
            Logger.Error(ex, $"POST {fullUrl} - Failed");
            throw;
        }
    }

    /// <summary>
    /// Make an authenticated PUT request to a protected endpoint
    /// </summary>
    protected async Task<TResponse> PutAsync<TRequest, TResponse>(string endpoint, TRequest body, CancellationToken cancellationToken = default) where TResponse : class
    {
        var fullUrl = BaseUrl + endpoint;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(25));
            // PUT, like POST, is not retried on transient failures.
            return await SendJsonAsync<TResponse>(
                wasTokenRefreshed => CreateRequest(HttpMethod.Put, fullUrl, body, wasTokenRefreshed),
                cts.Token,
                allowTransientRetries: false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"PUT {fullUrl} - Timeout or cancelled");
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"PUT {fullUrl} - Failed");
            throw;
        }
    }

    /// <summary>
    /// Make an authenticated DELETE request to a protected endpoint
    /// </summary>
    protected async Task DeleteAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        var fullUrl = BaseUrl + endpoint;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(25));
            // DELETE passes true, so transient statuses and network errors are retried like GET.
            await SendNoContentAsync(
                wasTokenRefreshed => CreateRequest(HttpMethod.Delete, fullUrl, wasTokenRefreshed),
                cts.Token,
                allowTransientRetries: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"DELETE {fullUrl} - Timeout or cancelled");
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"DELETE {fullUrl} - Failed");
            throw;
        }
    }

    /// <summary>
    /// Handle HTTP response, checking for errors and authentication issues
    /// </summary>
    private async Task EnsureSuccessOrThrowAsync(HttpResponseMessage response)
    {
        // On success the body is left unread for SendJsonAsync to deserialize.
        if (response.IsSuccessStatusCode)
            return;

        // The whole error body is read without a cancellation token, and each parser below reads
        // it separately.
        var content = await response.Content.ReadAsStringAsync();
        var errorMessage = ParseErrorMessage(content, response.StatusCode);
        var errorCode = ParseErrorCode(content);

        // Truncation to 500 characters only affects the log line; the thrown message is parsed
        // from the full body.
        var truncatedContent = content.Length > 500
            ? content.Substring(0, 500) + "..."
            : content;
        Logger.Error($"API error: {response.StatusCode} - {truncatedContent}");

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new AuthenticationRequiredException(errorMessage);
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            // A 403 becomes ApiForbiddenException, built from the parsed message and the raw body.
            throw ApiForbiddenException.FromResponse(errorMessage, content);
        }

        // The status code stays on the exception, and the envelope code goes into Data["code"]; a
        // 400 body {"error":" quota_exceeded ","message":"Too many"} yields message "Too many" and
        // code "quota_exceeded".
        var exception = new HttpRequestException(errorMessage, null, response.StatusCode);
        if (errorCode != null)
        {
            exception.Data["code"] = errorCode;
        }
        throw exception;
    }

    /// <summary>
    /// Extracts the stable <c>error</c> code from the server's error envelope, or null when the body
    /// isn't our JSON contract (e.g. an HTML error page) or carries no code.
    /// </summary>
    private static string? ParseErrorCode(string content)
    {
        try
        {
            // An empty or non-JSON body throws JsonException and yields null; a JSON literal null
            // yields no object and so also null.
            var code = JsonSerializer.Deserialize<ErrorResponse>(content, GetJsonOptions())?.Error;
            return string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parse error message from response content, falling back to provided message
    /// </summary>
    private string ParseErrorMessage(string content, HttpStatusCode statusCode)
    {
        // An empty body gets a fixed message chosen from the status code.
        if (string.IsNullOrEmpty(content))
        {
            return GetDefaultErrorMessage(statusCode);
        }

        try
        {
            // The order of preference is the error envelope's message, then the wrapper's message,
            // then, for 422 only, the validation fields.
            var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(content, GetJsonOptions());
            if (errorResponse != null && !string.IsNullOrEmpty(errorResponse.Message))
            {
                return errorResponse.Message;
            }

            // Some endpoints return success-style wrappers even with non-2xx status.
            var wrapped = JsonSerializer.Deserialize<ApiResponseWrapper<object>>(content, GetJsonOptions());
            if (wrapped != null && !string.IsNullOrEmpty(wrapped.Message))
            {
                return wrapped.Message;
            }

            // 422 validation response:
            // { "message": "...", "errors": { "field": ["msg"] } }
            if (statusCode == HttpStatusCode.UnprocessableEntity)
            {
                var validationError = JsonSerializer.Deserialize<ValidationErrorResponse>(content, GetJsonOptions());
                if (validationError != null)
                {
                    if (!string.IsNullOrEmpty(validationError.Message))
                    {
                        return validationError.Message;
                    }

                    if (validationError.Errors != null && validationError.Errors.Count > 0)
                    {
                        // Field lists are flattened in dictionary order;
                        // {"errors":{"email":["Taken"],"name":["Too long","Empty"]}} yields
                        // "Taken\nToo long\nEmpty".
                        var allErrorMessages = validationError.Errors
                            .SelectMany(kvp => kvp.Value)
                            .ToList();
                        if (allErrorMessages.Count > 0)
                        {
                            return string.Join("\n", allErrorMessages);
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Invalid JSON body should still surface some readable message.
            return content;
        }

        // JSON with no usable message, such as a 500 whose body holds only other fields, is
        // returned raw as the message.
        return content;
    }

    /// <summary>
    /// Get default error message based on HTTP status code
    /// </summary>
    private string GetDefaultErrorMessage(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.BadRequest => "Bad request",
        HttpStatusCode.Unauthorized => "Unauthorized access",
        HttpStatusCode.Forbidden => "Forbidden access",
        HttpStatusCode.NotFound => "Resource not found",
        HttpStatusCode.UnprocessableEntity => "Validation failed",
        HttpStatusCode.TooManyRequests => "Rate limit exceeded",
        HttpStatusCode.InternalServerError => "Internal server error",
        HttpStatusCode.BadGateway => "Bad Gateway",
        HttpStatusCode.ServiceUnavailable => "Service Unavailable",
        HttpStatusCode.GatewayTimeout => "Gateway Timeout",
        _ => $"HTTP {statusCode}: Server error"
    };

    /// <summary>
    /// A refresh failure means this client's access token is dead for good. Sign the session
    /// out. Any failure while doing that must not replace the authentication failure with an
    /// unrelated error.
    /// </summary>
    private void HandleAuthenticationFailure()
    {
        // Reached only when the refresh was rejected, just before AuthenticationRequiredException
        // is thrown.
        Logger.Info("[API_CLIENT] The session ended; signing out");
        try
        {
            _authService.SignOut();
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed so the caller still receives the authentication
            // exception.
            Logger.Error(ex, "[API_CLIENT] Error handling authentication failure");
        }
    }

    /// <summary>
    /// A new options object is built per call: property names match case-insensitively when
    /// reading, and null properties are left out of request bodies.
    /// </summary>
    private static JsonSerializerOptions GetJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    private async Task<T> SendJsonAsync<T>(
        Func<bool, HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken,
        bool allowTransientRetries) where T : class
    {
        // The using disposes the response only after the body has been read.
        using var response = await SendWithPolicyAsync(requestFactory, cancellationToken, allowTransientRetries)
            .ConfigureAwait(false);
        await EnsureSuccessOrThrowAsync(response).ConfigureAwait(false);
        // The linked token is passed, so the deadline also limits deserialization.
        return await response.Content.ReadFromJsonAsync<T>(GetJsonOptions(), cancellationToken).ConfigureAwait(false);
    }

    private async Task SendNoContentAsync(
        Func<bool, HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken,
        bool allowTransientRetries)
    {
        // Any success body is disposed unread.
        using var response = await SendWithPolicyAsync(requestFactory, cancellationToken, allowTransientRetries)
            .ConfigureAwait(false);
        await EnsureSuccessOrThrowAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// The three counters are independent, so one GET can be sent up to five times: the first send,
    /// one after a refresh, one after a 429, and two transient retries, all within the caller's
    /// deadline.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithPolicyAsync(
        Func<bool, HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken,
        bool allowTransientRetries)
    {
        var transientAttempt = 0;
        var rateLimitAttempt = 0;
        var tokenRefreshed = false;

        while (true)
        {
            // A new request per loop is required because HttpClient does not resend a sent
            // message; the flag makes the factory add the refreshed header, and the factory reads
            // the token anew.
            using var request = requestFactory(tokenRefreshed);
            try
            {
                var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // A 401 is handled here and never returned to the caller.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    response.Dispose();
                    // A second 401 after a refresh fails without another refresh or a sign-out.
                    if (tokenRefreshed)
                    {
                        Logger.Error("[API_CLIENT] Still unauthorized after a token refresh; failing this request");
                        throw new AuthenticationRequiredException("Authentication failed after token refresh");
                    }

                    Logger.Info("[API_CLIENT] Access token expired, refreshing");
                    // The token actually sent is taken from this request's header, and is null if
                    // none was set.
                    var expiredAccessToken = request.Headers.Authorization?.Parameter;
                    var refreshOutcome = await _authService.Api.RefreshAccessTokenAsync(expiredAccessToken)
                        .ConfigureAwait(false);
                    // Refreshed loops so the factory rebuilds the request with the new token;
                    // Rejected signs out and throws; any other outcome throws
                    // HttpRequestException, which for GET and DELETE with retries left is caught
                    // below and retried after backoff, trying the refresh again.
                    switch (refreshOutcome)
                    {
                        case AuthAPIService.RefreshOutcome.Refreshed:
                            tokenRefreshed = true;
                            continue;
                        case AuthAPIService.RefreshOutcome.Rejected:
                            HandleAuthenticationFailure();
                            throw new AuthenticationRequiredException("Authentication failed");
                        default:
                            throw new HttpRequestException(
                                "Couldn't refresh the session; check the connection and try again.");
                    }
                }

                // A second 429 falls through, is not a transient status, and is returned for
                // EnsureSuccessOrThrowAsync to turn into an exception.
                if (response.StatusCode == HttpStatusCode.TooManyRequests
                    && rateLimitAttempt < MaxRateLimitRetries)
                {
                    // Without a usable Retry-After, the wait is 2 seconds; a wait longer than the
                    // remaining deadline ends in OperationCanceledException.
                    var delay = GetRetryAfterDelay(response) ?? TimeSpan.FromSeconds(2);
                    Logger.Warning("[API_CLIENT] Received 429. Retrying after {DelayMs}ms", delay.TotalMilliseconds);
                    response.Dispose();
                    rateLimitAttempt++;
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Once retries run out or are not allowed, the failing response is returned, and
                // the caller throws from it.
                if (allowTransientRetries
                    && transientAttempt < MaxTransientRetries
                    && IsTransientStatusCode(response.StatusCode))
                {
                    var delay = GetBackoffDelay(transientAttempt);
                    Logger.Warning("[API_CLIENT] Transient API status {StatusCode}. Retrying in {DelayMs}ms",
                        (int)response.StatusCode, delay.TotalMilliseconds);
                    response.Dispose();
                    transientAttempt++;
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The caller owns and disposes the returned response.
                return response;
            }
            catch (HttpRequestException ex) when (allowTransientRetries
                                                  && transientAttempt < MaxTransientRetries)
            {
                var delay = GetBackoffDelay(transientAttempt);
                Logger.Warning("[API_CLIENT] Transient network error: {Message}. Retrying in {DelayMs}ms",
                    ex.Message, delay.TotalMilliseconds);
                transientAttempt++;
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// 500 and 429 are not counted as transient; 429 has its own branch.
    /// </summary>
    private static bool IsTransientStatusCode(HttpStatusCode statusCode)
    {
        return statusCode is HttpStatusCode.RequestTimeout
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;
    }

    private static TimeSpan GetBackoffDelay(int attempt)
    {
        // transientAttempt is read before it is incremented, so with two retries only attempts 0
        // and 1 occur.
        var seconds = Math.Pow(2, attempt + 1); // 2s then 4s
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Retry-After may be a number of seconds or an HTTP date; null when the header is absent or
    /// has neither form, and the caller then waits 2 seconds.
    /// </summary>
    private static TimeSpan? GetRetryAfterDelay(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter == null)
        {
            return null;
        }

        if (retryAfter.Delta.HasValue)
        {
            return retryAfter.Delta.Value > TimeSpan.Zero ? retryAfter.Delta.Value : TimeSpan.Zero;
        }

        if (retryAfter.Date.HasValue)
        {
            // A date already past gives zero, so the retry goes out at once.
            var delay = retryAfter.Date.Value - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }

        return null;
    }

    /// <summary>
    /// Create an HTTP request message with authentication headers
    /// </summary>
    private HttpRequestMessage CreateRequest(
        HttpMethod method,
        string url,
        bool tokenRefreshed = false)
    {
        var request = new HttpRequestMessage(method, url);
        // Headers and token are applied on each build, so every attempt uses the current context
        // and token.
        ApplyDefaultHeaders(request, _authService.Context);
        ApplyAuthorizationHeader(request, tokenRefreshed);

        return request;
    }

    /// <summary>
    /// The identity headers every request leaves the app with.
    /// </summary>
    internal static void ApplyDefaultHeaders(HttpRequestMessage request, ApiContext context)
    {
        // TryAddWithoutValidation adds the values without header parsing; Accept-Language comes
        // from the context's language mapping at request time.
        request.Headers.TryAddWithoutValidation("User-Agent", context.Platform.UserAgent);
        request.Headers.TryAddWithoutValidation("Accept-Language", context.LanguageServerCode);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
    }

    /// <summary>
    /// Create an HTTP request message with JSON body and authentication headers
    /// </summary>
    private HttpRequestMessage CreateRequest<TRequest>(
        HttpMethod method,
        string url,
        TRequest body,
        bool tokenRefreshed = false)
    {
        var request = CreateRequest(method, url, tokenRefreshed);
        // The body is serialized again on every attempt, because the factory runs once per send.
        request.Content = JsonContent.Create(body, options: GetJsonOptions());

        return request;
    }

    private void ApplyAuthorizationHeader(
        HttpRequestMessage request,
        bool tokenRefreshed)
    {
        var accessToken = _authService.AccessToken;
        // With no token, the request goes out without Authorization, and a resulting 401 passes
        // null to the refresh.
        if (!string.IsNullOrEmpty(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        // Marks the one send that follows a successful refresh.
        if (tokenRefreshed)
        {
            request.Headers.TryAddWithoutValidation(TokenRefreshedHeaderName, "true");
        }
    }

    public void Dispose()
    {
        // Do not dispose the HttpClient - it is shared and outlives this client
    }
}

/// <summary>
/// API error response
/// </summary>
public class ApiError
{
    public string? Message { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Error response from API
/// </summary>
internal class ErrorResponse
{
    /// <summary>
    /// error holds the stable code read by ParseErrorCode; message holds the text shown in
    /// exceptions.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>
/// Response from API with multiple validation errors
/// </summary>
internal class ValidationErrorResponse
{
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Maps each field name to its list of messages, which are flattened when the 422 body has no
    /// message.
    /// </summary>
    [JsonPropertyName("errors")]
    public Dictionary<string, List<string>>? Errors { get; set; }
}

/// <summary>
/// Generic API response wrapper
/// </summary>
internal class ApiResponseWrapper<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// ParseErrorMessage reads only Message from this wrapper.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }
}
