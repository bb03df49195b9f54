/*
 * Calls the workspace endpoints of the app's API for the signed-in user: listing teams, finding
 * where to record, and switching the current team. One lazily created instance is built on
 * AuthService.Instance. Each call first takes the user ID from AuthService.Instance and escapes it
 * into the request path. The two read calls log and return null for unsuccessful or empty replies,
 * while the switch call throws.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Localization;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;
using Gartetix.Windows.Core.Models.API;

namespace Gartetix.Services.API;

public class WorkspaceApiService : ApiClient
{
    private static readonly object _lock = new();
    private static WorkspaceApiService? _instance;

    public static WorkspaceApiService Instance
    {
        get
        {
            // Double-checked locking: the unlocked check skips the lock once the instance exists,
            // and ??= inside the lock stops two racing threads from each building one.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new WorkspaceApiService(AuthService.Instance);
                }
            }
            return _instance;
        }
    }

    private WorkspaceApiService(AuthService authService)
        : base(authService)
    {
    }

    public async Task<UserWorkspacesData?> GetWorkspacesAsync(CancellationToken cancellationToken = default)
    {
        var userId = RequireUserId();
        var response = await GetAsync<UserWorkspacesResponse>($"app/user/{Uri.EscapeDataString(userId)}/teams", cancellationToken);
        // A null response, Success not true, and missing Data all give null, so callers must
        // handle having no team list.
        if (response?.Success != true || response.Data == null)
        {
            Logger.Warning("[WORKSPACE_API] Teams request returned no data: " + (response?.Message ?? "no response"));
            return null;
        }
        return response.Data;
    }

    /// <summary>Where to record; null when the server returns no team or has not
    /// deployed the recording-target route yet.</summary>
    public async Task<RecordingTargetData?> GetRecordingTargetAsync(
        string? teamId,
        string? projectId,
        CancellationToken cancellationToken = default)
    {
        var userId = RequireUserId();
        // Blank IDs are left out of the query, and kept IDs are trimmed and escaped, so teamId "
        // t1 " with no projectId gives "recording-target?team_id=t1".
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(teamId))
            query.Add("team_id=" + Uri.EscapeDataString(teamId.Trim()));
        if (!string.IsNullOrWhiteSpace(projectId))
            query.Add("project_id=" + Uri.EscapeDataString(projectId.Trim()));

        var endpoint = $"app/user/{Uri.EscapeDataString(userId)}/recording-target";
        if (query.Count > 0)
            endpoint += "?" + string.Join("&", query);

        // Only a 404 is caught below and turned into null; other failures from GetAsync reach the
        // caller.
        try
        {
            var response = await GetAsync<RecordingTargetResponse>(endpoint, cancellationToken);
            // A reply with no team, or a team whose PublicId is blank, counts as no target.
            if (response?.Success != true || response.Data?.Team == null ||
                string.IsNullOrWhiteSpace(response.Data.Team.PublicId))
            {
                Logger.Warning("[WORKSPACE_API] Recording target returned no team: " + (response?.Message ?? "no response"));
                return null;
            }
            return response.Data;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Older server without the recording-target route — fall back.
            Logger.Info("[WORKSPACE_API] recording-target not available on this server; falling back to current_team");
            return null;
        }
    }

    public async Task SwitchCurrentTeamAsync(string teamId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(teamId))
            throw new ArgumentException("Team ID is required", nameof(teamId));

        var userId = RequireUserId();
        var response = await PutAsync<SwitchCurrentTeamRequest, SwitchCurrentTeamResponse>(
            $"app/user/{Uri.EscapeDataString(userId)}/current_team",
            new SwitchCurrentTeamRequest { TeamId = teamId },
            cancellationToken);

        // A null response is taken as success; only an explicit Success of false throws, with the
        // server message or the localized fallback when that message is blank.
        if (response != null && !response.Success)
            throw new HttpRequestException(string.IsNullOrWhiteSpace(response.Message) ? S.Workspace_SwitchFailed : response.Message);
    }

    private static string RequireUserId()
    {
        var userId = AuthService.Instance.UserId;
        // Every request path embeds this ID, so a blank one fails here before any request is sent.
        if (string.IsNullOrWhiteSpace(userId))
            throw new UnauthorizedAccessException("User ID is missing - please log in again");
        return userId;
    }
}
