namespace Gartetix.Core.Models.Authentication;

/// <summary>
/// The tokens of the signed-in session as last received.
/// </summary>
public class AuthToken
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string? UserEmail { get; set; }
    public DateTime ExpiresAt { get; set; }
}
