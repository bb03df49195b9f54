namespace Gartetix.Core.Models.Authentication;

/// <summary>
/// The result of matching a sign-in callback's state against the sign-in this app started.
/// </summary>
public enum SignInCallbackCheck
{
    NoSignInPending,
    Expired,
    StateMismatch,
    Valid
}
