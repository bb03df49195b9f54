using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// Reply to a token refresh: the new pair and whom it belongs to.
/// </summary>
public class RefreshTokenResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("data")] public RefreshTokenData? Data { get; set; }
}

public class RefreshTokenData
{
    [JsonPropertyName("token")] public string Token { get; set; } = string.Empty;
    [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;

    /// <summary>Null when the server keeps the refresh token it was sent.</summary>
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }

    [JsonPropertyName("user_email")] public string? UserEmail { get; set; }
}
