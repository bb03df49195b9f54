// Stand-in for the Gartetix web backend and its browser sign-in page, for running and testing the
// program here. It serves the API the program calls under /api/v1/, the sign-in pages at the root,
// presigned-style uploads under /storage/ and the update feed under /updates/windows/.
//
//   dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080
//
// Settings (argument or environment variable):
//   --data DIR           GARTETIX_STUB_DATA           upload folder (default: stubs/backend/data)
//   --access-ttl SECS    GARTETIX_STUB_ACCESS_TTL     access token lifetime (default 3600)
//   --feed-version V     GARTETIX_STUB_FEED_VERSION   version the update feed offers (default 1.0.0)
//   --feed-build N       GARTETIX_STUB_FEED_BUILD     its build number (default 100)
//   --feed-minimum V     GARTETIX_STUB_FEED_MINIMUM   its minimum_version (default: none)
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gartetix.Stubs.Backend;

// Builds one minimal-API app whose state lives only in the in-memory Accounts, Workspaces and
// Recordings objects and the consent dictionary made in this process, so a restart forgets earlier
// tokens, recordings and agreements, while uploaded files stay in the storage folder. Requests
// pass through nested endpoint filters, each storing what it found in HttpContext.Items for the
// handlers. The app group needs a live access token, the user group checks that the route's user
// id matches that token's user, the team group looks up the workspace, and the recording group
// checks that the recording belongs to that workspace. Every handler under the recording group
// locks the recording before it reads or changes it.
var builder = WebApplication.CreateBuilder(args);
string? Setting(string arg, string env) => builder.Configuration[arg] ?? Environment.GetEnvironmentVariable(env);

var projectDir = typeof(Accounts).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "ProjectDir").Value!;
var storage = new Storage(Path.GetFullPath(Setting("data", "GARTETIX_STUB_DATA") ?? Path.Combine(projectDir, "data")));
var accounts = new Accounts(TimeSpan.FromSeconds(int.Parse(Setting("access-ttl", "GARTETIX_STUB_ACCESS_TTL") ?? "3600")));
var workspaces = new Workspaces();
var recordings = new Recordings();

var feedVersion = Setting("feed-version", "GARTETIX_STUB_FEED_VERSION") ?? "1.0.0";
var feedBuild = int.Parse(Setting("feed-build", "GARTETIX_STUB_FEED_BUILD") ?? "100");
var feedMinimum = Setting("feed-minimum", "GARTETIX_STUB_FEED_MINIMUM");
var feedFile = $"Gartetix-Setup-{feedVersion}.exe";
// Not an installer and not signed: the program's verifier must refuse it.
var feedBytes = Encoding.UTF8.GetBytes($"Backend stand-in package for Gartetix {feedVersion} (build {feedBuild}); unsigned.\n");
var feedDate = DateTime.UtcNow;

// Videos go up in one PUT of up to 500 MB.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});

var app = builder.Build();
app.Logger.LogInformation("Backend stand-in: users {UserId} and {SecondUserId}, storage {Root}", accounts.UserId, accounts.SecondUserId, storage.Root);

static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
static string? Bearer(HttpRequest r)
{
    var header = r.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
}
static IResult Ok(object? data = null, string message = "OK") => Results.Json(new { success = true, message, data });
static IResult Fail(int status, string message, string? error = null, object? data = null) =>
    Results.Json(new { success = false, error, message, data }, statusCode: status);
static IResult Invalid(string field, string message) =>
    Results.Json(new { success = false, message, errors = new Dictionary<string, string[]> { [field] = [message] } }, statusCode: 422);
static object TeamRef(Team t) => new { public_id = t.PublicId, name = t.Name };
static string Html(string text) => WebUtility.HtmlEncode(text);

// ── Browser sign-in ───────────────────────────────────────────────────────────
// Issues a pair and sends the browser to the program's protocol URL, handing state back unchanged.
// With switch=1 (the program's "switch account") it signs in the run's second account.
async Task SignInPage(HttpContext ctx, bool register)
{
    var q = ctx.Request.Query;
    string state = q["state"].ToString();
    if (string.IsNullOrWhiteSpace(state) || (register && q["desktop_login"] != "1"))
    {
        ctx.Response.StatusCode = 400;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.WriteAsync("<!doctype html><p>This page signs in the Gartetix desktop program; open it from the program.</p>");
        return;
    }

    var second = q["switch"] == "1";
    var email = string.IsNullOrWhiteSpace(q["email"]) ? (second ? "second@localhost" : "demo@localhost") : q["email"].ToString().Trim();
    var pair = accounts.Issue(second ? accounts.SecondUserId : accounts.UserId, email, q["device_name"]);
    var callback = "gartetix-windows://auth"
        + "?state=" + Uri.EscapeDataString(state)
        + "&token=" + Uri.EscapeDataString(pair.Access)
        + "&refresh_token=" + Uri.EscapeDataString(pair.Refresh)
        + "&user_id=" + Uri.EscapeDataString(pair.UserId)
        + "&email=" + Uri.EscapeDataString(email);
    app.Logger.LogInformation("Signed in {Email} on {Device} ({Platform})", email, q["device_name"].ToString(), q["platform"].ToString());
    ctx.Response.StatusCode = 302;
    ctx.Response.Headers.Location = callback;
    ctx.Response.ContentType = "text/html; charset=utf-8";
    await ctx.Response.WriteAsync($"<!doctype html><p>Signed in as {Html(email)}. <a href=\"{Html(callback)}\">Open Gartetix</a></p>");
}
app.MapGet("/auth/desktop-login", ctx => SignInPage(ctx, register: false));
app.MapGet("/register", ctx => SignInPage(ctx, register: true));

// ── Auth API ──────────────────────────────────────────────────────────────────
var api = app.MapGroup("/api/v1");

api.MapGet("/auth/user/{userId}/token/validate", (string userId, HttpRequest req) =>
    accounts.ByAccess(Bearer(req)) is not { } pair ? Fail(401, "The token is not valid.")
    : userId != pair.UserId ? Fail(401, "The token belongs to another user.")
    : Ok(message: "The token is valid."));

api.MapPost("/auth/token/refresh", (HttpRequest req, RefreshBody? body) =>
{
    var next = accounts.Rotate(Bearer(req), body?.Device);
    return next == null
        ? Fail(401, "The refresh token is not valid.")
        : Ok(new { token = next.Access, user_id = next.UserId, refresh_token = next.Refresh, user_email = next.Email }, "Token refreshed.");
});

// The program sends its access token, or, once that has expired, its refresh token.
api.MapPost("/auth/token/revoke", (HttpRequest req, RevokeBody? body) =>
{
    var pair = accounts.ByAccess(Bearer(req)) ?? accounts.ByRefresh(Bearer(req));
    if (pair == null) return Fail(401, "Unauthenticated.");
    accounts.Revoke(pair);
    if (accounts.ByRefresh(body?.RefreshToken) is { } named) accounts.Revoke(named);
    return Ok(message: "Signed out.");
});

// ── App API: a live access token on every call ────────────────────────────────
var appApi = api.MapGroup("/app").AddEndpointFilter(async (ctx, next) =>
{
    var pair = accounts.ByAccess(Bearer(ctx.HttpContext.Request));
    if (pair == null) return Fail(401, "Unauthenticated.");
    ctx.HttpContext.Items["pair"] = pair;
    return await next(ctx);
});

var userApi = appApi.MapGroup("/user/{userId}").AddEndpointFilter(async (ctx, next) =>
    (string?)ctx.HttpContext.Request.RouteValues["userId"] != ((TokenPair)ctx.HttpContext.Items["pair"]!).UserId
        ? Fail(403, "This is not your account.")
        : await next(ctx));

userApi.MapGet("/teams", (HttpContext ctx) => Ok(new
{
    teams = workspaces.Teams.Select(t => new
    {
        public_id = t.PublicId,
        name = t.Name,
        role = t.Role,
        is_recordable = t.IsRecordable,
        is_current = t.PublicId == workspaces.CurrentTeamId,
    }),
    user = ctx.Items["pair"] is TokenPair pair ? new { public_id = pair.UserId, email = pair.Email } : null,
}));

userApi.MapGet("/current_team", () => Ok(TeamRef(workspaces.Current)));

userApi.MapPut("/current_team", (TeamBody body) =>
{
    var team = workspaces.Find(body.TeamId);
    if (team == null) return Invalid("team_id", "You are not a member of that workspace.");
    workspaces.CurrentTeamId = team.PublicId;
    return Ok(message: $"Switched to {team.Name}.");
});

// The agreement to how the program records (its Setup step), kept per account.
var consentVersions = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
userApi.MapGet("/recording-consent", (string userId) => Ok(new { version = consentVersions.GetValueOrDefault(userId) }));
userApi.MapPost("/recording-consent", (string userId, ConsentBody body) =>
{
    if (body.Version < 1) return Invalid("version", "The version must be 1 or more.");
    consentVersions.AddOrUpdate(userId, body.Version, (_, known) => Math.Max(known, body.Version));
    return Ok(message: "Agreement recorded.");
});

// Where a recording would go: the asked team when the user may record there, else a team they may.
userApi.MapGet("/recording-target", (string? team_id, string? project_id) =>
{
    string? notice = null;
    var asked = string.IsNullOrWhiteSpace(team_id) ? null : workspaces.Find(team_id);
    Team target;
    if (asked is { IsRecordable: true })
        target = asked;
    else
    {
        var current = workspaces.Current;
        target = workspaces.Recordable!;
        var refused = !string.IsNullOrWhiteSpace(team_id) ? asked : current.IsRecordable ? null : current;
        if (refused != null)
            notice = $"You can't record in {refused.Name}; recordings go to {target.Name}.";
        else if (!string.IsNullOrWhiteSpace(team_id))
            notice = $"That workspace was not found; recordings go to {target.Name}.";
    }

    var project = string.IsNullOrWhiteSpace(project_id) ? null : target.Projects.FirstOrDefault(p => p.PublicId == project_id.Trim());
    if (project == null && !string.IsNullOrWhiteSpace(project_id))
        notice ??= $"That project was not found; recordings go to {target.Name}.";
    return Ok(new
    {
        team = TeamRef(target),
        project = project == null ? null : new { public_id = project.PublicId, name = project.Name },
        notice = notice == null ? null : new { message = notice },
    });
});

var teamApi = appApi.MapGroup("/team/{teamId}").AddEndpointFilter(async (ctx, next) =>
{
    var found = workspaces.Find((string?)ctx.HttpContext.Request.RouteValues["teamId"]);
    if (found == null) return Fail(404, "Workspace not found.");
    ctx.HttpContext.Items["team"] = found;
    return await next(ctx);
});

// ── Problem reports ───────────────────────────────────────────────────────────
teamApi.MapPost("/logs/upload", async (HttpContext ctx) =>
{
    var req = ctx.Request;
    if (!req.HasFormContentType) return Fail(415, "Send the report as multipart/form-data.");
    var form = await req.ReadFormAsync(ctx.RequestAborted);
    var file = form.Files["log_file"];
    string include = form["include_logs"].ToString(), platform = form["platform"].ToString(), description = form["description"].ToString();
    if (file == null || file.Length == 0) return Invalid("log_file", "The log file is required.");
    if (string.IsNullOrWhiteSpace(platform)) return Invalid("platform", "The platform is required.");
    if (include is not ("0" or "1")) return Invalid("include_logs", "include_logs must be 0 or 1.");
    if (description.Length > 5000) return Invalid("description", "The description may have at most 5000 characters.");
    var head = new byte[4];
    await using (var s = file.OpenReadStream()) await s.ReadAtLeastAsync(head, 4, throwOnEndOfStream: false);
    if (include == "1" && !head.AsSpan().SequenceEqual("PK\u0003\u0004"u8))
        return Invalid("log_file", "With include_logs 1 the file must be a zip archive.");
    JsonElement details;
    try { details = JsonDocument.Parse(form["platform_details"].ToString()).RootElement; }
    catch (JsonException) { return Invalid("platform_details", "platform_details must be a JSON object."); }
    if (details.ValueKind != JsonValueKind.Object) return Invalid("platform_details", "platform_details must be a JSON object.");

    var logId = recordings.NextLogId();
    var teamId = ((Team)ctx.Items["team"]!).PublicId;
    // The time keeps reports of earlier runs, whose ids began at 1 too, apart.
    var dir = storage.PathOf($"logs/{teamId}/{DateTime.UtcNow:yyyyMMdd-HHmmss}-{logId}");
    Directory.CreateDirectory(dir);
    var name = Path.GetFileName(file.FileName.Replace('\\', '/'));
    await using (var target = File.Create(Path.Combine(dir, string.IsNullOrWhiteSpace(name) ? "log_file" : name)))
        await file.CopyToAsync(target, ctx.RequestAborted);
    await File.WriteAllTextAsync(Path.Combine(dir, "report.json"), JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["platform"] = platform, ["include_logs"] = include, ["description"] = description,
        ["platform_details"] = details, ["received_at"] = DateTime.UtcNow,
    }));
    var reference = "CLV-" + ToBase36(logId).PadLeft(4, '0');
    app.Logger.LogInformation("Problem report {Reference} stored in {Dir}", reference, dir);
    return Ok(new { is_valid = true, reference, log_id = logId }, "Report received.");
});

// ── Recordings (v2) ───────────────────────────────────────────────────────────
// Fresh presigned targets for every file of a recording; the keys stay the same for its life.
Dictionary<string, object> Targets(Recording r, string origin)
{
    var expires = DateTimeOffset.UtcNow + Storage.UrlLifetime;
    object Multipart(string kind) => new { upload_id = r.Uploads[kind].UploadId, s3_key = r.Uploads[kind].Key, content_type = "video/mp4" };
    object Single(string file) => new { upload_url = storage.Url(origin, r.Key(file), expires), file_path = r.Key(file), expires_at = expires.UtcDateTime.ToString("o") };
    var urls = new Dictionary<string, object>
    {
        ["audio"] = Single("audio.m4a"),
        ["ai_inference_video"] = Single(Recordings.AiVideo + ".mp4"),
        ["events"] = Single("events.json"),
        ["normalized_events"] = Single("normalized-events.json"),
        ["segments_manifest"] = Single("segments-manifest.json"),
        ["thumbnail"] = Single("thumbnail.jpg"),
    };
    if (r.Microphone) urls["microphone_audio"] = Single("microphone-audio.m4a");
    if (r.SystemAudio) urls["system_audio"] = Single("system-audio.m4a");
    var targets = new Dictionary<string, object>
    {
        ["main_video"] = Multipart(Recordings.MainVideo),
        ["ai_inference_video_multipart"] = Multipart(Recordings.AiVideo),
        ["upload_urls"] = urls,
    };
    if (r.Uploads.ContainsKey(Recordings.CameraVideo)) targets["camera_video_multipart"] = Multipart(Recordings.CameraVideo);
    return targets;
}

// Called under lock (r): the open uploads go, their parts with them.
void AbortUploads(Recording r)
{
    foreach (var u in r.Uploads.Values.Where(u => u.Open))
    {
        u.Open = false;
        storage.DropParts(u.UploadId);
    }
}

IResult? NotStarted(Recording r) => r.Status switch
{
    "completed" => Fail(409, "This recording was already completed.", "recording_already_completed"),
    "cancelled" => Fail(409, "This recording was cancelled."),
    _ => null,
};

teamApi.MapPost("/recording/v2/start", (HttpContext ctx, StartBody body) =>
{
    // A team the user may only watch files the recording in one they may record in, and says so.
    var asked = (Team)ctx.Items["team"]!;
    var t = asked.IsRecordable ? asked : workspaces.Recordable;
    if (t == null)
        return Fail(403, $"Your role in {asked.Name} ({asked.Role}) can't record.", "no_recordable_workspace", new { reason = "insufficient_team_role" });
    var notice = ReferenceEquals(t, asked) ? null : $"You can't record in {asked.Name}; the recording goes to {t.Name}.";
    if (body.Version < 1) return Invalid("version", "The version must be at least 1.");
    if (string.IsNullOrWhiteSpace(body.RecordingType)) return Invalid("recording_type", "The recording type is required.");

    var project = string.IsNullOrWhiteSpace(body.ProjectId) ? null : t.Projects.FirstOrDefault(p => p.PublicId == body.ProjectId);
    var r = recordings.Start(t, project?.PublicId, body.MicrophoneEnabled, body.CameraEnabled, body.SystemAudioEnabled);
    var data = Targets(r, Origin(ctx.Request));
    data["recording_id"] = r.Id;
    data["team_public_id"] = t.PublicId;
    data["team_name"] = t.Name;
    if (project != null)
    {
        data["project_public_id"] = project.PublicId;
        data["project_name"] = project.Name;
    }
    else if (!string.IsNullOrWhiteSpace(body.ProjectId))
        notice ??= $"That project was not found; the recording goes to {t.Name}.";
    if (notice != null) data["workspace_notice"] = new { message = notice };
    app.Logger.LogInformation("Recording {Id} started in {Team} ({Type})", r.Id, t.Name, body.RecordingType);
    return Ok(data, "Recording started.");
});

var recordingApi = teamApi.MapGroup("/recording/v2/{recordingId}").AddEndpointFilter(async (ctx, next) =>
{
    var r = recordings.Find((string)ctx.HttpContext.Request.RouteValues["recordingId"]!);
    if (r == null || !ReferenceEquals(r.Team, ctx.HttpContext.Items["team"])) return Fail(404, "Recording not found.");
    ctx.HttpContext.Items["recording"] = r;
    return await next(ctx);
});
static Recording Rec(HttpContext ctx) => (Recording)ctx.Items["recording"]!;

recordingApi.MapPost("/complete", (HttpContext ctx, JsonElement body) =>
{
    var r = Rec(ctx);
    lock (r)
    {
        if (NotStarted(r) is { } refused) return refused;
        if (body.ValueKind != JsonValueKind.Object) return Invalid("main_video_s3_key", "The body must be a JSON object.");
        var main = body.TryGetProperty("main_video_s3_key", out var m) ? m.GetString() : null;
        if (main != r.Uploads[Recordings.MainVideo].Key || !storage.Exists(main))
            return Invalid("main_video_s3_key", "The main video was not uploaded to this recording's key.");
        // Every file the program names must be one of this recording's and be uploaded.
        foreach (var p in body.EnumerateObject().Where(p => p.Name.EndsWith("_file_path") && p.Value.ValueKind == JsonValueKind.String))
        {
            var key = p.Value.GetString()!;
            if (key.Length > 0 && (!key.StartsWith(r.Prefix) || !storage.Exists(key)))
                return Invalid(p.Name, $"No file was uploaded at {key}.");
        }
        if (!body.TryGetProperty("duration", out var d) || d.ValueKind != JsonValueKind.Number || !d.TryGetInt32(out var ms) || ms < 0)
            return Invalid("duration", "The duration must be a whole number of milliseconds.");
        if (body.TryGetProperty("viewport_dimensions", out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } vs)
        {
            try { if (JsonDocument.Parse(vs).RootElement.ValueKind != JsonValueKind.Object) throw new JsonException(); }
            catch (JsonException) { return Invalid("viewport_dimensions", "viewport_dimensions must hold a JSON object."); }
        }
        r.Status = "completed";
    }
    app.Logger.LogInformation("Recording {Id} completed", r.Id);
    return Ok(new { edit_url = $"{Origin(ctx.Request)}/recordings/{r.Id}", team_name = r.Team.Name }, "Recording completed.");
});

recordingApi.MapDelete("/cancel", (HttpContext ctx) =>
{
    var r = Rec(ctx);
    lock (r)
    {
        if (r.Status == "completed") return NotStarted(r)!;
        r.Status = "cancelled";
        AbortUploads(r);
        storage.DeletePrefix(r.Prefix);
    }
    return Ok(message: "Recording cancelled.");
});

// Starts the recording over: what was uploaded goes, and new multipart uploads are opened (the
// program fetches them with refresh-upload-targets).
recordingApi.MapPost("/restart", (HttpContext ctx) =>
{
    var r = Rec(ctx);
    lock (r)
    {
        if (NotStarted(r) is { } refused) return refused;
        AbortUploads(r);
        storage.DeletePrefix(r.Prefix);
        Recordings.OpenUploads(r);
    }
    return Ok(message: "Recording restarted.");
});

recordingApi.MapPost("/refresh-upload-targets", (HttpContext ctx) =>
{
    var r = Rec(ctx);
    lock (r)
    {
        if (NotStarted(r) is { } refused) return refused;
        AbortUploads(r);
        Recordings.OpenUploads(r);
        return Ok(Targets(r, Origin(ctx.Request)), "Upload targets refreshed.");
    }
});

recordingApi.MapPost("/report-failure", (HttpContext ctx, FailureBody body) =>
{
    if (string.IsNullOrWhiteSpace(body.ErrorMessage)) return Invalid("error_message", "The error message is required.");
    if (body.ErrorMessage.Length > 2000) return Invalid("error_message", "The error message may have at most 2000 characters.");
    var r = Rec(ctx);
    lock (r) r.Failures.Add($"{body.ErrorPhase}: {body.ErrorMessage}");
    app.Logger.LogWarning("Recording {Id} failed ({Phase}, {Os}, {Version}): {Message}", r.Id, body.ErrorPhase, body.Os, body.AppVersion, body.ErrorMessage);
    return Ok(message: "Failure recorded.");
});

// ── Multipart uploads: main-video | ai-inference-video | camera-video ─────────
// The upload the body names, if it is this recording's current one for that kind.
static Upload? UploadOf(Recording r, string kind, string? uploadId, string? key) =>
    r.Uploads.TryGetValue(kind, out var u) && u.UploadId == uploadId && u.Key == key ? u : null;
static IResult NoSuchUpload() => Fail(404, "No such upload.", "no_such_upload");

recordingApi.MapPost("/{kind}/part-urls", (HttpContext ctx, string kind, PartUrlsBody body) =>
{
    var r = Rec(ctx);
    lock (r)
    {
        if (NotStarted(r) is { } refused) return refused;
        if (UploadOf(r, kind, body.UploadId, body.S3Key) is not { Open: true } u) return NoSuchUpload();
        var numbers = body.PartNumbers ?? [];
        if (numbers.Count is 0 or > 100) return Invalid("part_numbers", "Ask for 1 to 100 parts at a time.");
        if (numbers.Any(n => n is < 1 or > 10000)) return Invalid("part_numbers", "Part numbers run from 1 to 10000.");
        var expires = DateTimeOffset.UtcNow + Storage.UrlLifetime;
        var origin = Origin(ctx.Request);
        return Ok(new
        {
            parts = numbers.Distinct().Select(n => new { part_number = n, upload_url = storage.Url(origin, u.Key, expires, u.UploadId, n) }),
        });
    }
});

recordingApi.MapPost("/{kind}/complete-multipart", (HttpContext ctx, string kind, CompleteMultipartBody body) =>
{
    var r = Rec(ctx);
    lock (r)
    {
        if (NotStarted(r) is { } refused) return refused;
        var u = UploadOf(r, kind, body.UploadId, body.S3Key);
        // A repeat of a completion that went through answers as the first did.
        if (u is { Completed: true } && storage.Exists(u.Key)) return Ok(new { s3_key = u.Key });
        if (u is not { Open: true }) return NoSuchUpload();
        var error = storage.Join(u.UploadId, u.Key, (body.Parts ?? []).Select(p => (p.PartNumber, p.Etag ?? "")).ToList());
        if (error != null) return Fail(400, error, "invalid_part");
        u.Open = false;
        u.Completed = true;
        return Ok(new { s3_key = u.Key });
    }
});

recordingApi.MapPost("/{kind}/abort-multipart", (HttpContext ctx, string kind, AbortMultipartBody body) =>
{
    var r = Rec(ctx);
    lock (r)
    {
        if (UploadOf(r, kind, body.UploadId, body.S3Key) is not { Open: true } u) return NoSuchUpload();
        u.Open = false;
        storage.DropParts(u.UploadId);
    }
    return Ok(message: "Upload aborted.");
});

// ── Storage: the presigned PUTs ───────────────────────────────────────────────
app.MapPut("/storage/{**key}", async (HttpContext ctx, string key, long? expires, string? sig, string? upload_id, int? part_number) =>
{
    if (expires == null || DateTimeOffset.FromUnixTimeSeconds(expires.Value) < DateTimeOffset.UtcNow)
        return Results.Text("Request has expired.", statusCode: 403);
    if (!storage.Verify(key, upload_id, part_number ?? 0, expires.Value, sig))
        return Results.Text("The request signature does not match.", statusCode: 403);
    if (ctx.Request.ContentLength == null) return Results.Text("Content-Length is required.", statusCode: 411);

    string path;
    if (upload_id != null)
    {
        var found = recordings.FindUpload(upload_id);
        if (found is not { Upload: { Open: true } u } || u.Key != key) return Results.Text("No such upload.", statusCode: 404);
        if (part_number is not (>= 1 and <= 10000)) return Results.Text("Part numbers run from 1 to 10000.", statusCode: 400);
        path = storage.PartPath(upload_id, part_number.Value);
    }
    else
        path = storage.PathOf(key);

    var md5 = await storage.WriteAsync(ctx.Request.Body, path, ctx.RequestAborted);
    ctx.Response.Headers.ETag = $"\"{md5}\"";
    return Results.Ok();
});

// The pages the program opens once a recording is complete: the edit_url, and the watch link it
// builds itself when the edit_url is not https (as on this stand-in over http).
IResult RecordingPage(string? id, string? teamId = null)
{
    var r = id == null ? null : recordings.Find(id);
    if (r == null || (teamId != null && r.Team.PublicId != teamId)) return Results.NotFound();
    var dir = storage.PathOf(r.Prefix.TrimEnd('/'));
    var files = Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles().Select(f => $"<li>{Html(f.Name)}: {f.Length} bytes</li>") : [];
    return Results.Content($"<!doctype html><h1>Recording {Html(r.Id)}</h1><p>{Html(r.Team.Name)}: {r.Status}</p><ul>{string.Concat(files)}</ul>", "text/html; charset=utf-8");
}
app.MapGet("/recordings/{id}", (string id) => RecordingPage(id));
app.MapGet("/team/{teamId}/recordings", (string teamId, string? watch) => RecordingPage(watch, teamId));

// ── Update feed ───────────────────────────────────────────────────────────────
app.MapGet("/updates/windows/latest.json", (HttpRequest req) => Results.Json(new
{
    tag_name = "v" + feedVersion,
    package_url = $"{Origin(req)}/updates/windows/{feedFile}",
    build_number = feedBuild,
    release_date = feedDate,
    sha256 = Convert.ToHexStringLower(SHA256.HashData(feedBytes)),
    package_length = feedBytes.LongLength,
    signature = "",
    minimum_version = feedMinimum,
}));
app.MapGet("/updates/windows/{file}", (string file) =>
    file == feedFile ? Results.Bytes(feedBytes, "application/octet-stream", feedFile) : Results.NotFound());

app.Run();

static string ToBase36(long value)
{
    var digits = new StringBuilder();
    for (; value > 0; value /= 36) digits.Insert(0, "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(value % 36)]);
    return digits.ToString();
}

record RefreshBody(string? Device, string? CurrentToken);
record RevokeBody(string? RefreshToken);
record TeamBody(string? TeamId);
record ConsentBody(int Version);
record StartBody(int Version, string? RecordingType, string? RecordingTypeDetails, string? Environment, string? Os,
    string? AppVersion, string? ProjectId, bool MicrophoneEnabled, bool CameraEnabled, bool SystemAudioEnabled);
record FailureBody(string? ErrorMessage, string? ErrorPhase, string? LogData, string? AppVersion, string? Os);
record PartUrlsBody(string? UploadId, string? S3Key, List<int>? PartNumbers);
record UploadedPart(int PartNumber, string? Etag);
record CompleteMultipartBody(string? UploadId, string? S3Key, List<UploadedPart>? Parts);
record AbortMultipartBody(string? UploadId, string? S3Key);
