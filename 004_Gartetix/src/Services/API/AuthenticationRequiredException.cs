namespace Gartetix.Services.API;

// The session is signed out or its tokens were rejected: only signing in again helps.
public sealed class AuthenticationRequiredException : UnauthorizedAccessException
{
    /// <summary>
    /// Derives from UnauthorizedAccessException, so handlers for that type also catch this one.
    /// </summary>
    public AuthenticationRequiredException(string message) : base(message)
    {
    }
}
