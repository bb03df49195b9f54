using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// A team or project as the server names it.
/// </summary>
public class WorkspaceRef
{
    [JsonPropertyName("public_id")] public string PublicId { get; set; } = string.Empty;
    [JsonPropertyName("name")] public string? Name { get; set; }
}
