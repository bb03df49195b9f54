using Gartetix.Services.Authentication;
using Gartetix.Windows.Core.Models.API;

namespace Gartetix.Services.API;

/// <summary>The signed-in user's current workspace (team), as the server has it.</summary>
public sealed class UserAPIService(AuthService auth) : ApiClient(auth)
{
    private static readonly Lazy<UserAPIService> Shared = new(() => new UserAPIService(AuthService.Instance));
    public static UserAPIService Instance => Shared.Value;

    /// <summary>Asked each time, since the workspace can be switched from another device; the answer is kept on AuthService too.</summary>
    public async Task<CurrentUserTeam> GetCurrentUserTeamAsync(CancellationToken cancellationToken = default)
    {
        var userId = auth.UserId ?? throw new AuthenticationRequiredException("Not signed in");
        var response = await GetAsync<ApiResponseWrapper<CurrentUserTeam>>(
            $"app/user/{Uri.EscapeDataString(userId)}/current_team", cancellationToken).ConfigureAwait(false);
        var team = response.Data is { PublicId.Length: > 0 } data
            ? data
            : throw new InvalidOperationException("Team information is missing.");
        auth.SetCurrentTeam(team);
        return team;
    }
}
