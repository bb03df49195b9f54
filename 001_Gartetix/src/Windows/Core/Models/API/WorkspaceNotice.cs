using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// A line the server wants shown about the workspace a recording goes to.
/// </summary>
public class WorkspaceNotice
{
    [JsonPropertyName("message")] public string? Message { get; set; }
}
