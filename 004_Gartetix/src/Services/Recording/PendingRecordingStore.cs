using System.Text.Json;
using Gartetix.Core.Models.Events;
using Gartetix.Core.Storage;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// The app's private line of accounting: every recording lives as its own
/// folder under <c>&lt;data&gt;/Pending</c> from the moment its first bytes hit the disk until
/// the server holds all of it.
///
/// The manifest is rewritten at every state change. At launch, folders still stamped Recording
/// whose writer lock is free belong to a run that ended without stopping: their newest playable
/// video is repaired and the folder is handed back to the upload path. Folders older than
/// <see cref="Retention"/> are deleted.
/// </summary>
public sealed class PendingRecordingStore
{
    public const string ManifestFileName = "manifest.json";
    public const string RawEventsFileName = "raw-events.json";
    /// <summary>Held for the whole life of the recorder writing a folder; zero bytes, content stable.</summary>
    public const string WriterLockFileName = "writer.lock";
    public const string FolderName = "Pending";
    /// <summary>
    /// Owner-only access (read, write, enter); outside Windows it is set when the folder is
    /// created.
    /// </summary>
    private const UnixFileMode PrivateFolder = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>The 7-day clock: local, next to the manifest.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    /// <summary>
    /// How old a folder with no manifest must be before startup recovery deletes it. Recent ones
    /// may still be the first instant of a recording.
    /// </summary>
    private static readonly TimeSpan IncompleteFolderGrace = TimeSpan.FromDays(1);

    /// <summary>
    /// Manifest format. Nulls are left out when writing, so an absent field reads back as its
    /// default. States are written as camelCase names, and numeric state values still parse.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(
            JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>
    /// Event files use the declared property names and, unlike manifests, are read
    /// case-sensitively. A naming change here would leave fields of existing raw-events files at
    /// their defaults.
    /// </summary>
    private static readonly JsonSerializerOptions EventsJsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serializes manifest writes and deletes within this instance only. Other processes are kept
    /// out by the writer lock, and the static members never take it.
    /// </summary>
    private readonly object _sync = new();

    public PendingRecordingStore(string root)
    {
        Root = root;
    }

    public static PendingRecordingStore ForDataFolder(string dataFolder, string? serverOrigin = null)
        => new(Path.Combine(dataFolder, FolderName)) { ServerOrigin = serverOrigin };

    /// <summary>
    /// The server a held recording's bytes belong with — <see cref="PendingRecordingManifest.Server"/>,
    /// and production for any folder stamped before that field existed.
    /// </summary>
    public static string ServerOf(PendingRecordingManifest manifest)
        => ServerEnvironment.OriginOf(string.IsNullOrEmpty(manifest.Server)
            ? ServerEnvironment.Production.Origin
            : manifest.Server);

    public string Root { get; }

    /// <summary>
    /// The server the process running now is signed in to. Every recording folder this store
    /// creates is stamped with it.
    /// </summary>
    public string? ServerOrigin { get; init; }

    /// <summary>
    /// Creates the folder, readable only by this user outside Windows, since it holds the user's
    /// recordings, events and manifests.
    /// </summary>
    public string DirectoryFor(string recordingId)
    {
        // Every id maps to a folder directly under Root: separators and dots become '_', so an id
        // cannot name a path outside it. Ids that differ only in replaced characters, such as
        // "a.b" and "a_b", share one folder.
        var directory = Path.Combine(Root, SafeName(recordingId));
        // The mode overload is unavailable on Windows. On Unix the mode applies only when the
        // folder is new.
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(directory);
        else Directory.CreateDirectory(directory, PrivateFolder);
        return directory;
    }

    /// <summary>The recorder's cross-process claim on <paramref name="recordingId"/>; see <see cref="FileLock"/>.</summary>
    public FileLock AcquireWriterLock(string recordingId)
        => FileLock.AcquireExclusive(Path.Combine(DirectoryFor(recordingId), WriterLockFileName));

    private static string SafeName(string recordingId)
    {
        var safe = new string((recordingId ?? string.Empty)
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_')
            .ToArray());
        if (string.IsNullOrEmpty(safe))
            throw new ArgumentException("Recording id is empty", nameof(recordingId));
        return safe;
    }

    /// <summary>
    /// The manifest is the recording's identity record. Persisted atomically at every state
    /// change. Saving stamps <see cref="ServerOrigin"/> on a manifest that was never stamped with one.
    /// </summary>
    public void Save(PendingRecordingManifest manifest)
    {
        var file = Path.Combine(DirectoryFor(manifest.RecordingId), ManifestFileName);
        // Monitor is reentrant, so Update can call this while already holding the lock.
        lock (_sync)
        {
            // A folder already on disk without a stamp was written before the field existed and
            // is a production one. Only a folder that has nothing on it at all is this build's to claim.
            if (manifest.Server == null && ServerOrigin != null)
                manifest.Server = File.Exists(file) || File.Exists(file + ".tmp")
                    ? ServerEnvironment.Production.Origin
                    : ServerOrigin;
            // When this write leaves no readable manifest.json, TryRead falls back to
            // manifest.json.tmp.
            DurableFile.WriteAllText(file, JsonSerializer.Serialize(manifest, JsonOptions));
        }
    }

    /// <summary>Loads one recording by id; null when its folder or manifest is gone.</summary>
    public PendingRecording? Load(string recordingId)
        => TryRead(Path.Combine(Root, SafeName(recordingId)));

    /// <summary>
    /// Applies <paramref name="change"/> and persists the manifest under the store lock.
    /// </summary>
    public void Update(string recordingId, Action<PendingRecordingManifest> change)
    {
        // The lock is held across load, change and save, so two updates on this instance can't
        // lose each other's change. A recording with no readable manifest is skipped, and change
        // never runs.
        lock (_sync)
        {
            var entry = Load(recordingId);
            if (entry == null) return;
            change(entry.Manifest);
            Save(entry.Manifest);
        }
    }

    /// <summary>Every recording folder on disk, oldest first.</summary>
    public IReadOnlyList<PendingRecording> All()
    {
        if (!Directory.Exists(Root)) return [];
        // Folders without a readable manifest are left out. OrderBy is stable, so equal timestamps
        // keep the directory listing order.
        return Directory.GetDirectories(Root)
            .Select(TryRead)
            .Where(e => e != null)
            .Select(e => e!)
            .OrderBy(e => e.Manifest.CreatedAtUtc)
            .ToList();
    }

    /// <summary>
    /// Drops the local copy. Called only after the server has confirmed the whole recording:
    /// the local copy exists for crash safety — not as a second library.
    /// </summary>
    public void Remove(string recordingId)
    {
        // SafeName's throw on an empty id lands in the catch below, so an empty id is logged
        // rather than thrown.
        try
        {
            var directory = Path.Combine(Root, SafeName(recordingId));
            lock (_sync)
            {
                if (!Directory.Exists(directory)) return;
                Directory.Delete(directory, recursive: true);
                Logger.Info("[PENDING] Removed local copy of {RecordingId}", recordingId);
            }
        }
        catch (Exception e)
        {
            // A stale folder is re-offered at the next launch, so this fails soft on purpose.
            Logger.Error(e, "[PENDING] Could not remove local copy of {RecordingId}", recordingId);
        }
    }

    /// <summary>
    /// Writes every captured input event the moment the recording stops; uploading follows, so an
    /// upload that fails before its first byte still has its events on the machine.
    /// </summary>
    public void SaveRawEvents(string recordingId, IReadOnlyList<TrackedEventData> events)
        => DurableFile.WriteAllText(Path.Combine(DirectoryFor(recordingId), RawEventsFileName),
            JsonSerializer.Serialize(events, EventsJsonOptions));

    /// <summary>
    /// Reads a saved event list back. A file that can't be read is a degraded input, never a fatal
    /// one: the upload still moves the video, which is the only part that may not be lost.
    /// </summary>
    public static List<TrackedEventData> LoadRawEvents(PendingRecording entry)
    {
        var path = entry.PathOf(entry.Manifest.RawEventsFile);
        if (path == null || !File.Exists(path)) return [];
        try
        {
            // A file holding JSON null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<List<TrackedEventData>>(File.ReadAllText(path), EventsJsonOptions)
                   ?? [];
        }
        catch (Exception e)
        {
            Logger.Error(e, "[PENDING] Raw events of {RecordingId} are unreadable; uploading without them",
                entry.Manifest.RecordingId);
            return [];
        }
    }

    /// <summary>
    /// Launch-time bookkeeping: anything still marked recording whose writer lock is free is the
    /// wreckage of a run that ended without its finish line. Its newest video that reads back as
    /// playable after repair is kept for upload; when none can be read, the folder is marked
    /// Unrecoverable and returned. Folders without a manifest stay when they hold a video and are
    /// deleted after a day otherwise.
    /// <para>
    /// <paramref name="anotherInstanceRunning"/>: another Gartetix owns the same data folder
    /// right now, so the 7-day purge is skipped this launch.
    /// </para>
    /// </summary>
    public IReadOnlyList<PendingRecording> RecoverAfterLaunch(DateTime nowUtc, bool anotherInstanceRunning = false)
    {
        // This list holds only folders marked Unrecoverable here. Recordings recovered
        // successfully turn up later through Waiting, as Kept.
        var lost = new List<PendingRecording>();
        if (!Directory.Exists(Root)) return lost;

        // Purge runs first, so an expired crash folder is deleted rather than recovered and
        // reported.
        if (anotherInstanceRunning)
        {
            Logger.Info("[PENDING] Another Gartetix uses this data folder; skipping the 7-day purge");
        }
        else PurgeExpired(nowUtc);

        foreach (var dir in Directory.GetDirectories(Root))
        {
            try
            {
                // A held lock means a live recorder, whatever its manifest says; nothing in that
                // folder is touched.
                if (IsStillBeingWritten(dir))
                {
                    Logger.Info("[PENDING] {Dir} is still being recorded by another process; leaving it", Path.GetFileName(dir));
                    continue;
                }

                var entry = TryRead(dir);
                if (entry == null)
                {
                    // A folder with no manifest but a non-empty video stays on disk with its video
                    // for a human; anything else older than a day is noise startup owes the machine.
                    if (HoldsVideo(dir))
                    {
                        Logger.Error("[PENDING] {Dir} has a video but no readable manifest; leaving it on disk", Path.GetFileName(dir));
                        continue;
                    }
                    // Example: a folder with no manifest and no video, dated 30 hours ago, is
                    // deleted. One dated 20 hours ago waits for a later launch.
                    if (nowUtc - FolderDateUtc(dir) > IncompleteFolderGrace)
                    {
                        Directory.Delete(dir, recursive: true);
                        Logger.Info("[PENDING] Deleted folder without a manifest: {Dir}", Path.GetFileName(dir));
                    }
                    continue;
                }

                var manifest = entry.Manifest;
                // Any other state passes through unchanged.
                if (manifest.State == PendingRecordingState.Recording)
                {
                    if (RecoverCrashedRecording(entry))
                    {
                        Logger.Warning("[PENDING] Recovered {RecordingId} after an unexpected exit ({Video}, {Duration} ms)",
                            manifest.RecordingId, manifest.VideoFile, manifest.DurationMs);
                    }
                    else
                    {
                        manifest.State = PendingRecordingState.Unrecoverable;
                        lost.Add(entry);
                        Logger.Error("[PENDING] {RecordingId} was interrupted and its video can't be read", manifest.RecordingId);
                    }
                    // Saved in both branches: as Kept with its repaired files, or as
                    // Unrecoverable, so later launches don't retry the repair.
                    Save(manifest);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "[PENDING] Launch check failed for {Dir}", Path.GetFileName(dir));
            }
        }

        return lost;
    }

    /// <summary>
    /// <b>Storage policy, not backup:</b> a local copy whose CreatedAtUtc is more than 7 days old is
    /// deleted, whatever its state — verified on the server or still waiting for it.
    /// Runs at launch, before crashed folders are recovered; folders still held by a recorder are skipped.
    /// </summary>
    public IReadOnlyList<string> PurgeExpired(DateTime nowUtc)
    {
        var purged = new List<string>();
        if (!Directory.Exists(Root)) return purged;
        foreach (var dir in Directory.GetDirectories(Root))
        {
            var name = Path.GetFileName(dir);
            try
            {
                // Checked before reading: a live recorder's manifest may be mid-rewrite.
                if (IsStillBeingWritten(dir)) continue;
                var entry = TryRead(dir);
                // The manifest's own CreatedAtUtc; for a folder with none, the folder's date.
                var createdAt = entry?.Manifest.CreatedAtUtc is { } stamped && stamped != default
                    ? stamped
                    : FolderDateUtc(dir);
                // A folder is kept up to exactly seven days. One created 7 days ago stays; one
                // created 7 days and 1 second ago is deleted.
                if (nowUtc - createdAt <= Retention) continue;

                // Under the store lock, so the delete never interleaves with a manifest write.
                lock (_sync) { Directory.Delete(dir, recursive: true); }
                purged.Add(name);
                Logger.Info("[PENDING] Deleted the local copy {Dir}: older than {Days} days", name, Retention.TotalDays);
            }
            catch (Exception e)
            {
                // One folder's IO error never stops the rest of the purge.
                Logger.Error(e, "[PENDING] 7-day purge failed for {Dir}", name);
            }
        }
        return purged;
    }

    /// <summary>Recordings the upload path should still be pushing: finalized-local or kept.</summary>
    public IReadOnlyList<PendingRecording> Waiting()
        => All()
            .Where(e => e.Manifest.State is PendingRecordingState.Finalized or PendingRecordingState.Kept)
            .ToList();

    /// <summary>
    /// Returns false with the manifest untouched when no video can be read; the caller marks it
    /// Unrecoverable.
    /// </summary>
    public static bool RecoverCrashedRecording(PendingRecording entry)
    {
        var manifest = entry.Manifest;
        var dir = entry.Directory;

        // Newest non-empty video first, the manifest's own file when nothing else is there: the
        // first one that reads back as playable after repair is the one to upload.
        string? video = null;
        var videos = Newest(dir, "video*.mp4", manifest.VideoFile);
        Mp4Report report = Mp4Report.Unreadable;
        foreach (var path in videos)
        {
            // Candidates are repaired one at a time until one plays. The ones tried before it stay
            // on disk but aren't uploaded.
            report = Mp4Inspector.RepairAfterCrash(path);
            if (report.IsPlayable) { video = path; break; }
        }
        if (video == null) return false;

        manifest.State = PendingRecordingState.Kept;
        manifest.RecoveredAfterCrash = true;
        manifest.VideoFile = Path.GetFileName(video);
        // Only a positive duration that fits an int replaces the stored one; otherwise the earlier
        // DurationMs stands.
        if (report.DurationMs is > 0 and <= int.MaxValue)
            manifest.DurationMs = (int)report.DurationMs.Value;

        // The newest take gets the newest non-empty AI clip, or the manifest's own when none
        // exists. A video with no restart marker has an empty key, so it pairs only with an AI
        // clip that has none either.
        var aiVideo = video == videos[0]
            ? FindNewest(dir, "ai*.mp4", manifest.AiVideoFile)
            // An older video is paired with the AI clip of the same restart.
            : Newest(dir, "ai*.mp4", null).FirstOrDefault(f => TakeKey(f) == TakeKey(video));
        manifest.AiVideoFile = PlayableOrNull(dir, aiVideo);
        // A side file that is missing, empty or unplayable is dropped from the manifest but not
        // deleted, and the upload goes on without it. Camera and microphone fall back to their
        // default names when the manifest names none.
        manifest.CameraVideoFile = PlayableOrNull(dir, Existing(dir, manifest.CameraVideoFile ?? "camera-video.mp4"));
        manifest.MicrophoneAudioFile = PlayableOrNull(dir, Existing(dir, manifest.MicrophoneAudioFile ?? "microphone-audio.m4a"));
        manifest.AudioFile = PlayableOrNull(dir, Existing(dir, manifest.AudioFile));
        manifest.SystemAudioFile = PlayableOrNull(dir, Existing(dir, manifest.SystemAudioFile));

        // No events file was saved before the exit; the event journal still holds them.
        var raw = Path.Combine(dir, RawEventsFileName);
        // The journal is read only when no events file exists; an existing file is kept as it is.
        if (!File.Exists(raw))
            if (EventJournal.Read(dir) is { } rescued)
            {
                DurableFile.WriteAllText(raw, JsonSerializer.Serialize(rescued, EventsJsonOptions));
                Logger.Info("[PENDING] Rescued {Count} events of {RecordingId} from the journal",
                    rescued.Count, manifest.RecordingId);
            }
        // Set to null when neither the saved file nor the journal produced events.
        manifest.RawEventsFile = File.Exists(raw) ? RawEventsFileName : null;
        return true;
    }

    /// <summary>
    /// The date a folder is judged by where the manifest can't say: the earlier of created
    /// and written.
    /// </summary>
    private static DateTime FolderDateUtc(string dir)
    {
        // Writing into a folder moves its write time, so the earlier of the two usually marks when
        // the folder began. Example: created 9 days ago and written 2 days ago, it is judged 9
        // days old.
        var created = Directory.GetCreationTimeUtc(dir);
        var modified = Directory.GetLastWriteTimeUtc(dir);
        return created < modified ? created : modified;
    }

    /// <summary>
    /// True while a recorder holds the folder — its <see cref="WriterLockFileName"/> stamp is
    /// exclusively locked (the handle, and so the claim, dies with the process). A folder whose
    /// manifest still says Recording yet isn't held is one whose recorder is gone.
    /// </summary>
    internal static bool IsStillBeingWritten(string dir)
        => FileLock.IsHeld(Path.Combine(dir, WriterLockFileName));

    /// <summary>
    /// The file name a restarted recording's segment is written under: the main stream becomes
    /// <c>video</c>, any other stream keeps its name, and a millisecond stamp plus a random suffix
    /// distinguishes the restarts of one second.
    /// </summary>
    public static string RestartFileName(string streamName, long unixMilliseconds)
    {
        // Example: "main" at 1748131680123 gives "video-restarted-1748131680123-" plus 32 hex
        // digits and ".mp4". TakeKey reads the stamp back, so a video and its AI clip from one
        // restart must share it.
        var prefix = string.IsNullOrWhiteSpace(streamName) || string.Equals(streamName, "main", StringComparison.OrdinalIgnoreCase)
            ? "video"
            : streamName;
        return $"{prefix}-restarted-{unixMilliseconds}-{Guid.NewGuid():N}.mp4";
    }

    /// <summary>
    /// Any non-empty .mp4 counts, not only video*.mp4.
    /// </summary>
    private static bool HoldsVideo(string dir)
        => Directory.GetFiles(dir, "*.mp4").Any(f => new FileInfo(f).Length > 0);

    private static string? Existing(string dir, string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var path = Path.Combine(dir, name);
        // A zero-length file counts as absent.
        return File.Exists(path) && new FileInfo(path).Length > 0 ? path : null;
    }

    private static string? PlayableOrNull(string dir, string? path)
    {
        if (path == null) return null;
        // Returns the bare file name for the manifest; the file itself stays on disk either way.
        if (Mp4Inspector.RepairAfterCrash(path).IsPlayable)
            return Path.GetFileName(path);
        Logger.Warning("[PENDING] {File} in {Dir} can't be read after the crash; uploading without it",
            Path.GetFileName(path), Path.GetFileName(dir));
        return null;
    }

    private static string? FindNewest(string dir, string pattern, string? preferred)
        => Newest(dir, pattern, preferred).FirstOrDefault();

    private static List<string> Newest(string dir, string pattern, string? preferred)
    {
        var files = Directory.GetFiles(dir, pattern)
            .Where(f => new FileInfo(f).Length > 0)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();
        if (files.Count > 0) return files;

        // Nothing non-empty matches: the manifest's own file, if it exists.
        var path = preferred == null ? null : Path.Combine(dir, preferred);
        // This fallback checks only that the file exists, so a zero-length preferred file is still
        // handed to repair.
        return path != null && File.Exists(path) ? [path] : [];
    }

    // "video-restarted-1748131680123-123e4567e89b12d3a456426614174000.mp4" → "1748131680123"
    // No restart marker in a file name → no key.
    private static string TakeKey(string path)
    {
        const string marker = "-restarted-";
        var name = Path.GetFileNameWithoutExtension(path);
        var i = name.IndexOf(marker, StringComparison.Ordinal);
        if (i < 0) return string.Empty;
        var rest = name[(i + marker.Length)..];
        var dash = rest.IndexOf('-');
        return dash < 0 ? rest : rest[..dash];
    }

    private static PendingRecording? TryRead(string dir)
    {
        try
        {
            var manifestPath = Path.Combine(dir, ManifestFileName);
            // A publish that died between writing and renaming leaves the next one in its place.
            return ReadManifest(dir, manifestPath) ?? ReadManifest(dir, manifestPath + ".tmp");
        }
        catch (Exception e)
        {
            Logger.Warning("[PENDING] Unreadable manifest in {Dir}: {Message}", Path.GetFileName(dir), e.Message);
            return null;
        }
    }

    private static PendingRecording? ReadManifest(string dir, string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var parsed = JsonSerializer.Deserialize<PendingRecordingManifest>(File.ReadAllText(path), JsonOptions);
            // A manifest with a blank RecordingId counts as no manifest, so startup treats its
            // folder as having none.
            return parsed == null || string.IsNullOrWhiteSpace(parsed.RecordingId) ? null : new(parsed, dir);
        }
        catch (Exception e)
        {
            Logger.Warning("[PENDING] Unreadable {File} in {Dir}: {Message}",
                Path.GetFileName(path), Path.GetFileName(dir), e.Message);
            return null;
        }
    }
}
