// Stand-in for the Gartetix web backend, for running and testing the program here: what it keeps in
// memory (the two accounts of this run, their tokens and workspaces, the recordings and their multipart
// uploads) and the folder that plays the upload storage behind the presigned URLs.
using System.Security.Cryptography;
using System.Text;

namespace Gartetix.Stubs.Backend;

/// <summary>One sign-in: an access token that expires and the refresh token that replaces it.</summary>
public sealed class TokenPair
{
    public required string Access { get; init; }
    public required string Refresh { get; init; }
    public required string UserId { get; init; }
    public required string Email { get; init; }
    public string? Device { get; init; }
    public DateTime AccessExpiresUtc { get; init; }
    public bool Revoked { get; set; }
}

/// <summary>
/// The two users of this run (the second is the one a switch of account signs in) and every token
/// pair issued to them. No passwords: whoever opens the sign-in page gets a pair, which is all the
/// program needs from the real page.
/// </summary>
public sealed class Accounts(TimeSpan accessLifetime)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, TokenPair> _byAccess = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TokenPair> _byRefresh = new(StringComparer.Ordinal);

    public string UserId { get; } = "u" + RandomNumberGenerator.GetHexString(8, lowercase: true);
    public string SecondUserId { get; } = "u" + RandomNumberGenerator.GetHexString(8, lowercase: true);

    public TokenPair Issue(string userId, string email, string? device)
    {
        var pair = new TokenPair
        {
            Access = RandomNumberGenerator.GetHexString(48, lowercase: true),
            Refresh = RandomNumberGenerator.GetHexString(48, lowercase: true),
            UserId = userId,
            Email = email,
            Device = device,
            AccessExpiresUtc = DateTime.UtcNow + accessLifetime,
        };
        lock (_gate)
        {
            _byAccess[pair.Access] = pair;
            _byRefresh[pair.Refresh] = pair;
        }
        return pair;
    }

    /// <summary>Null for an unknown, revoked or expired access token: the caller answers 401.</summary>
    public TokenPair? ByAccess(string? token)
    {
        lock (_gate)
            return token != null && _byAccess.TryGetValue(token, out var p) && !p.Revoked && p.AccessExpiresUtc > DateTime.UtcNow ? p : null;
    }

    public TokenPair? ByRefresh(string? token)
    {
        lock (_gate)
            return token != null && _byRefresh.TryGetValue(token, out var p) && !p.Revoked ? p : null;
    }

    /// <summary>Refresh tokens are single-use: the old pair dies with the one it is traded for.</summary>
    public TokenPair? Rotate(string? refreshToken, string? device)
    {
        lock (_gate)
        {
            var old = ByRefresh(refreshToken);
            if (old == null) return null;
            old.Revoked = true;
            return Issue(old.UserId, old.Email, string.IsNullOrWhiteSpace(device) ? old.Device : device);
        }
    }

    public void Revoke(TokenPair pair)
    {
        lock (_gate) pair.Revoked = true;
    }
}

public sealed record Project(string PublicId, string Name);

public sealed record Team(string PublicId, string Name, bool IsRecordable, string Role, IReadOnlyList<Project> Projects);

/// <summary>Two workspaces: one the user may record in, one where the user only watches.</summary>
public sealed class Workspaces
{
    public IReadOnlyList<Team> Teams { get; } =
    [
        new("tm_demo", "Demo Workspace", true, "owner", [new("pj_onboarding", "Onboarding")]),
        new("tm_viewing", "Shared Viewing", false, "viewer", []),
    ];

    public string CurrentTeamId { get; set; } = "tm_demo";

    public Team Current => Find(CurrentTeamId)!;

    /// <summary>Where a recording goes when the asked team can't take it: the current team, else any the user may record in.</summary>
    public Team? Recordable => Current.IsRecordable ? Current : Teams.FirstOrDefault(t => t.IsRecordable);

    public Team? Find(string? id) => Teams.FirstOrDefault(t => string.Equals(t.PublicId, id?.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>A multipart upload of one video of a recording; one at a time per kind.</summary>
public sealed class Upload
{
    public required string Kind { get; init; }
    public required string UploadId { get; init; }
    public required string Key { get; init; }
    public bool Open { get; set; } = true;
    public bool Completed { get; set; }
}

public sealed class Recording
{
    public required string Id { get; init; }
    public required Team Team { get; init; }
    public string? ProjectId { get; init; }
    public bool Microphone { get; init; }
    public bool Camera { get; init; }
    public bool SystemAudio { get; init; }
    /// <summary>started, completed or cancelled.</summary>
    public string Status { get; set; } = "started";
    public Dictionary<string, Upload> Uploads { get; } = new();
    public List<string> Failures { get; } = new();

    public string Prefix => $"recordings/{Team.PublicId}/{Id}/";
    public string Key(string file) => Prefix + file;
}

public sealed class Recordings
{
    public const string MainVideo = "main-video", AiVideo = "ai-inference-video", CameraVideo = "camera-video";

    private readonly Dictionary<string, Recording> _byId = new(StringComparer.Ordinal);
    private long _lastLogId;

    public Recording Start(Team team, string? projectId, bool microphone, bool camera, bool systemAudio)
    {
        var recording = new Recording
        {
            Id = "rec_" + RandomNumberGenerator.GetHexString(12, lowercase: true),
            Team = team,
            ProjectId = projectId,
            Microphone = microphone,
            Camera = camera,
            SystemAudio = systemAudio,
        };
        OpenUploads(recording);
        lock (_byId) _byId[recording.Id] = recording;
        return recording;
    }

    public Recording? Find(string id)
    {
        lock (_byId) return _byId.GetValueOrDefault(id);
    }

    /// <summary>New multipart uploads for every video; the caller drops the old ones' parts.</summary>
    public static void OpenUploads(Recording r)
    {
        foreach (var kind in r.Camera ? new[] { MainVideo, AiVideo, CameraVideo } : [MainVideo, AiVideo])
        {
            r.Uploads[kind] = new Upload
            {
                Kind = kind,
                UploadId = RandomNumberGenerator.GetHexString(32, lowercase: true),
                Key = r.Key(kind + ".mp4"),
            };
        }
    }

    /// <summary>Finds the open or finished upload a presigned part URL names.</summary>
    public (Recording Recording, Upload Upload)? FindUpload(string uploadId)
    {
        lock (_byId)
        {
            foreach (var r in _byId.Values)
                lock (r)
                    foreach (var u in r.Uploads.Values)
                        if (u.UploadId == uploadId) return (r, u);
        }
        return null;
    }

    public long NextLogId() => Interlocked.Increment(ref _lastLogId);
}

/// <summary>
/// A folder standing in for the S3 bucket. URLs are signed with a key made at start, so only the URLs
/// this run handed out are accepted, and only until they expire.
/// </summary>
public sealed class Storage(string root)
{
    public const long MinPartSize = 5 * 1024 * 1024;
    public static readonly TimeSpan UrlLifetime = TimeSpan.FromHours(1);

    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

    public string Root { get; } = root;

    public string PathOf(string key)
    {
        var segments = key.Split('/');
        if (segments.Any(s => s.Length == 0 || s == "." || s == ".." || s.Contains('\\')))
            throw new ArgumentException("Bad storage key: " + key);
        return Path.Combine([Root, .. segments]);
    }

    public string PartPath(string uploadId, int partNumber) =>
        Path.Combine(Root, ".multipart", uploadId, partNumber.ToString("D5"));

    public bool Exists(string key) => File.Exists(PathOf(key));

    private string Sign(string key, string? uploadId, int partNumber, long expires) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes($"PUT\n{key}\n{uploadId}\n{partNumber}\n{expires}")));

    public string Url(string origin, string key, DateTimeOffset expiresAt, string? uploadId = null, int partNumber = 0)
    {
        var expires = expiresAt.ToUnixTimeSeconds();
        var url = $"{origin}/storage/{string.Join('/', key.Split('/').Select(Uri.EscapeDataString))}?expires={expires}";
        if (uploadId != null) url += $"&upload_id={uploadId}&part_number={partNumber}";
        return url + "&sig=" + Sign(key, uploadId, partNumber, expires);
    }

    public bool Verify(string key, string? uploadId, int partNumber, long expires, string? sig) =>
        sig != null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Sign(key, uploadId, partNumber, expires)), Encoding.ASCII.GetBytes(sig));

    /// <summary>Writes beside the target and moves it in, so a reader never sees half a file. Returns the MD5 (hex).</summary>
    public async Task<string> WriteAsync(Stream body, string path, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        try
        {
            await using (var file = File.Create(temp))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    md5.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            File.Delete(temp);
        }
        return Convert.ToHexStringLower(md5.GetHashAndReset());
    }

    /// <summary>
    /// Joins the parts into the object as S3's CompleteMultipartUpload does; null on success, else
    /// why not: parts must run 1..N, match their ETags, and all but the last be at least 5 MiB.
    /// </summary>
    public string? Join(string uploadId, string key, IReadOnlyList<(int Number, string Etag)> parts)
    {
        if (parts.Count == 0) return "The parts list is empty.";
        for (var i = 0; i < parts.Count; i++)
        {
            if (parts[i].Number != i + 1)
                return $"Parts must be numbered 1..N in order; entry {i + 1} is part {parts[i].Number}.";
            var path = PartPath(uploadId, parts[i].Number);
            if (!File.Exists(path)) return $"Part {parts[i].Number} was never uploaded.";
            using (var stream = File.OpenRead(path))
            {
                if (Convert.ToHexStringLower(MD5.HashData(stream)) != parts[i].Etag.Trim('"').ToLowerInvariant())
                    return $"The ETag of part {parts[i].Number} does not match the uploaded part.";
                if (i < parts.Count - 1 && stream.Length < MinPartSize)
                    return $"Part {parts[i].Number} is {stream.Length} bytes; every part but the last must be at least {MinPartSize}.";
            }
        }

        var target = PathOf(key);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        using (var output = File.Create(temp))
        {
            foreach (var (number, _) in parts)
                using (var input = File.OpenRead(PartPath(uploadId, number)))
                    input.CopyTo(output);
        }
        File.Move(temp, target, overwrite: true);
        DropParts(uploadId);
        return null;
    }

    public void DropParts(string uploadId)
    {
        var dir = Path.Combine(Root, ".multipart", uploadId);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    public void DeletePrefix(string prefix)
    {
        var dir = PathOf(prefix.TrimEnd('/'));
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }
}
