using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// The team and project recordings go into, plus a notice (null when there's nothing to flag).
/// </summary>
public class RecordingTargetData
{
    /// <summary>
    /// Team and Project may each be null when the server omits them.
    /// </summary>
    [JsonPropertyName("team")] public WorkspaceRef? Team { get; set; }
    [JsonPropertyName("project")] public WorkspaceRef? Project { get; set; }
    [JsonPropertyName("notice")] public WorkspaceNotice? Notice { get; set; }
}
