using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// Response to switching the current team.
/// </summary>
public class SwitchCurrentTeamResponse
{
    /// <summary>
    /// Carries no data; Success and Message are the whole result.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
