/*
 * Envelope for the recording-target reply, read with System.Text.Json. Data holds the team,
 * project and notice and may be null.
 */
using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

public class RecordingTargetResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")]  public string? Message { get; set; }

    [JsonPropertyName("data")] public RecordingTargetData? Data { get; set; }
}
