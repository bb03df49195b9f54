using System.Text.Json.Serialization;

namespace Gartetix.Windows.Core.Models.API;

/// <summary>
/// The teams the user can pick, and the account the server answered for.
/// </summary>
public class UserWorkspacesData
{
    [JsonPropertyName("teams")] public List<UserWorkspace>? Teams { get; set; }
    [JsonPropertyName("user")] public UserInfo? User { get; set; }

    public class UserInfo
    {
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}

/// <summary>
/// One team; a team the user may not record into is listed but can't be picked.
/// </summary>
public class UserWorkspace
{
    [JsonPropertyName("public_id")] public string PublicId { get; set; } = string.Empty;
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("is_recordable")] public bool IsRecordable { get; set; }

    /// <summary>The team the user is working in, when the server marks it.</summary>
    [JsonPropertyName("is_current")] public bool IsCurrent { get; set; }
}
