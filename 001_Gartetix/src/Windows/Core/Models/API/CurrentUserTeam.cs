using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// The team the user is working in on the server.
/// </summary>
public class CurrentUserTeam
{
    [JsonPropertyName("public_id")] public string PublicId { get; set; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
}
