using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// Response envelope {success, message, data} for the user's workspaces.
/// </summary>
public class UserWorkspacesResponse
{
    /// <summary>
    /// Success carries the outcome; Message and Data may be absent, so Data is null when the server
    /// sends no payload.
    /// </summary>
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")]  public string? Message { get; set; }
    [JsonPropertyName("data")]     public UserWorkspacesData? Data { get; set; }
}
