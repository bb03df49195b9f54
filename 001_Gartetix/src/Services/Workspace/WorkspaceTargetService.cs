/*
 * Builds the tray menu's recording target in stages. It loads the user's workspaces, then asks the
 * server for a target using the team and project ids of the stored hand-off. When no team comes
 * back, it falls back to the hand-off team found in the loaded list, then to the account's current
 * team. Each stage logs and continues on failure, except that cancellation of the caller's token
 * is rethrown. A resolved snapshot is saved as the store's last target, and picking a workspace
 * clears the store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;
using Gartetix.Windows.Core.Models.API;

namespace Gartetix.Services.Workspace;

/// <summary>
///   The resolved recording target: the team id and name for the menu label, the optional
///   project name, an optional notice, and the user's workspaces for the in-menu switcher.
/// </summary>
public sealed record WorkspaceTargetSnapshot(
    string? TeamId,
    string? TeamName,
    string? ProjectName,
    string? NoticeMessage,
    IReadOnlyList<UserWorkspace> Workspaces);

/// <summary>
///   Resolves the menu workspace label from the signed-in account and the stored hand-off.
/// </summary>
public static class WorkspaceTargetService
{
    /// <summary>
    ///   Resolves the target for the tray menu and stores it as the last target.
    ///   Throws <see cref="System.OperationCanceledException"/> when the caller cancels; other
    ///   failures fall back to the current workspace.
    /// </summary>
    public static async Task<WorkspaceTargetSnapshot?> ResolveAsync(CancellationToken cancellationToken = default)
    {
        // Signed-out users get no target, and nothing is fetched or stored.
        if (!AuthService.Instance.IsSignedIn)
            return null;

        var store = WorkspaceTargetStore.Instance;
        var handOff = store.HandOff;

        IReadOnlyList<UserWorkspace> workspaces = System.Array.Empty<UserWorkspace>();
        try
        {
            var data = await WorkspaceApiService.Instance.GetWorkspacesAsync(cancellationToken);
            // Only teams with a non-blank public id are kept; the server email is remembered
            // whenever the call returns, even with no teams.
            if (data?.Teams != null)
                workspaces = data.Teams.Where(t => !string.IsNullOrWhiteSpace(t.PublicId)).ToList();
            store.RememberServerEmail(data?.User?.Email);
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rethrown only when this caller's token asked for cancellation; any other
            // OperationCanceledException falls to the general catch and is logged.
            throw;
        }
        catch (System.Exception ex)
        {
            Logger.Warning("[WORKSPACE] Could not load workspaces: " + ex.Message);
        }

        string? teamId = null;
        string? teamName = null;
        string? projectName = null;
        string? notice = null;

        try
        {
            // With no stored hand-off both ids are passed as null.
            var targeted = await WorkspaceApiService.Instance.GetRecordingTargetAsync(
                handOff?.TeamId, handOff?.ProjectId, cancellationToken);
            if (targeted?.Team != null)
            {
                teamId = targeted.Team.PublicId;
                teamName = targeted.Team.Name;
                // Blank project names and notice messages become null, so FormatLabel shows the
                // team alone and no empty notice is carried.
                projectName = string.IsNullOrWhiteSpace(targeted.Project?.Name) ? null : targeted.Project!.Name;
                notice = string.IsNullOrWhiteSpace(targeted.Notice?.Message) ? null : targeted.Notice!.Message;
            }
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (System.Exception ex)
        {
            Logger.Warning("[WORKSPACE] Could not resolve the recording target: " + ex.Message);
        }

        if (string.IsNullOrWhiteSpace(teamId))
        {
            // The hand-off team counts only if it appears in the loaded list, compared ignoring
            // case; if workspaces failed to load, the list is empty and this always falls through
            // to the current team.
            var handed = string.IsNullOrWhiteSpace(handOff?.TeamId)
                ? null
                : workspaces.FirstOrDefault(w => string.Equals(w.PublicId, handOff!.TeamId, System.StringComparison.OrdinalIgnoreCase));
            if (handed != null)
            {
                teamId = handed.PublicId;
                teamName = handed.Name;
            }
            else
            {
                try
                {
                    // This call gets no cancellation token, and its catch logs every exception,
                    // cancellation included.
                    var user = await UserAPIService.Instance.GetCurrentUserTeamAsync();
                    AuthService.Instance.SetCurrentTeam(user);
                    teamId = user.PublicId;
                    teamName = user.Name;
                }
                catch (System.Exception ex)
                {
                    Logger.Warning("[WORKSPACE] Could not load the current workspace: " + ex.Message);
                }
            }
        }

        // A snapshot needs only an id or a name; a team with a name but a blank id still yields
        // one.
        if (string.IsNullOrWhiteSpace(teamId) && string.IsNullOrWhiteSpace(teamName))
            return null;

        var snapshot = new WorkspaceTargetSnapshot(teamId, teamName, projectName, notice, workspaces);
        store.SetLastTarget(snapshot);
        return snapshot;
    }

    /// <summary>
    ///   Switches the active workspace, clears the stored target, and refreshes the current team.
    /// </summary>
    public static async Task SwitchWorkspaceAsync(string teamId)
    {
        // If the switch throws, the exception reaches the caller before the store is cleared; only
        // a failure of the later refresh is swallowed.
        await WorkspaceApiService.Instance.SwitchCurrentTeamAsync(teamId);
        WorkspaceTargetStore.Instance.Clear("workspace picked");
        try
        {
            var user = await UserAPIService.Instance.GetCurrentUserTeamAsync();
            AuthService.Instance.SetCurrentTeam(user);
        }
        catch (System.Exception ex)
        {
            Logger.Warning("[WORKSPACE] Could not refresh the current workspace after switching: " + ex.Message);
        }
    }

    public static string FormatLabel(WorkspaceTargetSnapshot? snapshot)
    {
        // No snapshot or a blank team name gives "Workspace: …"; team "Team A" with project
        // "Alpha" gives "Workspace: Team A · Alpha".
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.TeamName))
            return "Workspace: …";
        return string.IsNullOrWhiteSpace(snapshot.ProjectName)
            ? "Workspace: " + snapshot.TeamName
            : "Workspace: " + snapshot.TeamName + " · " + snapshot.ProjectName;
    }
}
