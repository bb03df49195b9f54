using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// Request body for switching the current team.
/// </summary>
public class SwitchCurrentTeamRequest
{
    /// <summary>
    /// Defaults to empty so serialization never writes a null team_id.
    /// </summary>
    [JsonPropertyName("team_id")]
    public string TeamId { get; set; } = string.Empty;
}
