using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// Reply to a problem report: the id the server filed it under, and the reference to quote.
/// </summary>
public class LogUploadResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("data")] public LogUploadData? Data { get; set; }
}

public class LogUploadData
{
    [JsonPropertyName("reference")] public string? Reference { get; set; }
    [JsonPropertyName("log_id")] public long LogId { get; set; }

    /// <summary>The report was filed: the reply names it by id or by reference.</summary>
    [JsonIgnore] public bool IsValid => LogId > 0 || !string.IsNullOrWhiteSpace(Reference);
}
