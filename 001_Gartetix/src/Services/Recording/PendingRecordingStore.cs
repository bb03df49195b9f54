using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text;
using Gartetix.Core.Models.Events;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording
{
   /// <summary>
   /// Recordings that could not be uploaded right away wait in the Pending folder under the app data folder.
   /// Each recording is a folder with a manifest.json plus the videos, so nothing needs a database and losing
   /// one folder never touches the others.
   /// </summary>
   public sealed class PendingRecordingStore
   {
      /// <summary>
      /// The manifest is what marks a folder as a recording; a folder without one is either still
      /// being created or left over.
      /// </summary>
      public const string ManifestFileName = "manifest.json";
      public const string RawEventsFileName = "raw-events.json";
      /// <summary>
      /// A folder with no readable manifest and no video is deleted only after it is older than
      /// this, so a folder another save is still filling is left alone.
      /// </summary>
      private static readonly TimeSpan IncompleteFolderGrace = TimeSpan.FromDays(1);
      /// <summary>
      /// An unrecoverable recording is kept this long after it was created, then removed at launch.
      /// </summary>
      private static readonly TimeSpan UnrecoverableRetention = TimeSpan.FromDays(7);

      private static readonly Lazy<PendingRecordingStore> _shared = new(() => new PendingRecordingStore(
         Path.Combine(Gartetix.Utilities.Configuration.GetAppDataFolderPath(), "Pending")));

      public static PendingRecordingStore Shared => _shared.Value;

      /// <summary>
      /// Shared with other readers of the manifest; camel-case names and enums as strings must stay
      /// the same on write and read, or older manifests stop parsing.
      /// </summary>
      internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
      {
         WriteIndented = true,
         PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
         PropertyNameCaseInsensitive = true,
         DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
         Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
      };

      /// <summary>
      /// Events use default naming, unlike the manifest, so both sides of the event file must use
      /// these options.
      /// </summary>
      private static readonly JsonSerializerOptions EventsJsonOptions = new JsonSerializerOptions
      {
         DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
      };

      private readonly object _sync = new object();

      public PendingRecordingStore(string root)
      {
         Root = root;
      }

      public string Root { get; }

      public string DirectoryFor(string recordingId)
      {
         // Creates the folder on every call, so callers can write into it without checking first.
         string directory = Path.Combine(Root, SafeName(recordingId));
         Directory.CreateDirectory(directory);
         return directory;
      }

      private static string SafeName(string recordingId)
      {
         // Every character that is not a letter, digit, '-' or '_' becomes '_', so an id can never
         // climb out of Root; "a/b" and "a_b" map to the same folder.
         string safe = new string((recordingId ?? string.Empty)
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
         // A null or empty id gives an empty name and would point at Root itself, so it is
         // refused.
         if (string.IsNullOrEmpty(safe))
         {
            throw new ArgumentException("Recording id is empty", nameof(recordingId));
         }

         return safe;
      }

      /// <summary>
      /// Writes the manifest to a temp file that is flushed to disk and only then replaces the old one,
      /// so an exit in the middle never leaves a half-written manifest behind.
      /// </summary>
      public void Save(PendingRecordingManifest manifest)
      {
         string path = Path.Combine(DirectoryFor(manifest.RecordingId), ManifestFileName);
         string temp = path + ".tmp";
         // The same lock is taken again by Update, which is fine because Monitor locks are
         // re-entrant on the same thread.
         lock (_sync)
         {
            WriteDurably(temp, JsonSerializer.Serialize(manifest, JsonOptions));
            // The move replaces the old manifest in one step, so a reader sees either the old file
            // or the new one.
            File.Move(temp, path, overwrite: true);
         }
      }

      /// <summary>Writes text the way the manifest and the event file are written.</summary>
      private static void WriteDurably(string path, string text)
      {
         using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
         {
            // UTF-8 without a byte order mark; the writer is disposed before the flush so its
            // buffer is already in the stream.
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 64 * 1024, leaveOpen: true))
            {
               writer.Write(text);
            }

            // Flushes through the OS cache, so the data is on disk before the caller renames the
            // temp file.
            stream.Flush(flushToDisk: true);
         }
      }

      public PendingRecording Load(string recordingId)
      {
         return TryRead(Path.Combine(Root, SafeName(recordingId)));
      }

      /// <summary>Updates a manifest on disk under the store lock, so a save in progress is not overwritten.</summary>
      public void Update(string recordingId, Action<PendingRecordingManifest> change)
      {
         // Load and Save both run inside the lock, so no other Save can land between the read and
         // the write.
         lock (_sync)
         {
            PendingRecording entry = Load(recordingId);
            // A recording whose folder or manifest is gone is skipped silently.
            if (entry == null)
            {
               return;
            }

            change(entry.Manifest);
            Save(entry.Manifest);
         }
      }

      /// <summary>Every folder with a readable manifest, oldest first (upload order).</summary>
      public IReadOnlyList<PendingRecording> All()
      {
         if (!Directory.Exists(Root))
         {
            return Array.Empty<PendingRecording>();
         }

         // Folders whose manifest can't be read are dropped here, so one bad folder never hides
         // the rest.
         return Directory.GetDirectories(Root)
            .Select(TryRead)
            .Where(e => e != null)
            .Select(e => e!)
            .OrderBy(e => e.Manifest.CreatedAtUtc)
            .ToList();
      }

      /// <summary>
      /// Deletes the local copy only.
      /// </summary>
      public void Remove(string recordingId)
      {
         // Failures are only logged; the caller never sees an exception from Remove.
         try
         {
            string directory = Path.Combine(Root, SafeName(recordingId));
            if (!Directory.Exists(directory))
            {
               return;
            }

            Directory.Delete(directory, recursive: true);
            Logger.Info("[PENDING] Removed local copy of {RecordingId}", recordingId);
         }
         catch (Exception ex)
         {
            Logger.Error(ex, "[PENDING] Could not remove local copy of {RecordingId}", recordingId);
         }
      }

      /// <summary>
      /// Stores the recording's events beside its videos.
      /// </summary>
      public void SaveRawEvents(string recordingId, IReadOnlyList<TrackedEventData> events)
      {
         // Makes sure the folder exists before the temp file is written into it.
         DirectoryFor(recordingId);
         string path = Path.Combine(Root, SafeName(recordingId), RawEventsFileName);
         string temp = path + ".tmp";
         // Same temp-then-move pattern as the manifest, but without the store lock.
         WriteDurably(temp, JsonSerializer.Serialize(events, EventsJsonOptions));
         File.Move(temp, path, overwrite: true);
      }

      public static List<TrackedEventData> LoadRawEvents(PendingRecording entry)
      {
         // A manifest without an events file, or a missing file, gives an empty list rather than
         // an error.
         string path = entry.PathOf(entry.Manifest.RawEventsFile);
         if (path == null || !File.Exists(path))
         {
            return new List<TrackedEventData>();
         }

         try
         {
            return JsonSerializer.Deserialize<List<TrackedEventData>>(File.ReadAllText(path), EventsJsonOptions)
                   ?? new List<TrackedEventData>();
         }
         catch (Exception ex)
         {
            // A broken events file must not block the upload, so the recording goes on with no
            // events.
            Logger.Error(ex, "[PENDING] Raw events of {RecordingId} are unreadable; uploading without them",
               entry.Manifest.RecordingId);
            return new List<TrackedEventData>();
         }
      }

      /// <summary>
      /// Runs once when the app starts and does everything recovery needs before any upload can be
      /// resumed: recordings that ended when the app did are turned back into recordings where their
      /// video allows it, and folders that are no longer needed are removed.
      /// </summary>
      public IReadOnlyList<PendingRecording> RecoverAfterLaunch(DateTime nowUtc)
      {
         List<PendingRecording> lost = new List<PendingRecording>();
         if (!Directory.Exists(Root))
         {
            return lost;
         }

         foreach (string directory in Directory.GetDirectories(Root))
         {
            try
            {
               PendingRecording? entry = TryRead(directory);
               if (entry == null)
               {
                  // A non-empty video without a manifest is never deleted, since it may be the
                  // only copy of a recording.
                  if (HoldsVideo(directory))
                  {
                     Logger.Error("[PENDING] {Dir} has a video but no readable manifest; leaving it on disk",
                        Path.GetFileName(directory));
                     continue;
                  }

                  // Uses the folder creation time, so an empty folder made in the last day
                  // survives.
                  if (nowUtc - Directory.GetCreationTimeUtc(directory) > IncompleteFolderGrace)
                  {
                     Directory.Delete(directory, recursive: true);
                     Logger.Info("[PENDING] Deleted folder without a manifest: {Dir}", Path.GetFileName(directory));
                  }

                  continue;
               }

               PendingRecordingManifest manifest = entry.Manifest;
               switch (manifest.State)
               {
                  case PendingRecordingState.Recording:
                     // A recording state with an mp4 held open elsewhere means another running
                     // instance owns it.
                     if (IsStillBeingWritten(directory))
                     {
                        Logger.Info("[PENDING] {RecordingId} is still being recorded by another process; leaving it",
                           manifest.RecordingId);
                        break;
                     }

                     if (RecoverCrashedRecording(entry))
                     {
                        Logger.Warning(
                           "[PENDING] Recovered {RecordingId} after an unexpected exit ({Video}, {Duration} ms)",
                           manifest.RecordingId, manifest.VideoFile, manifest.DurationMs);
                     }
                     else
                     {
                        manifest.State = PendingRecordingState.Unrecoverable;
                        lost.Add(entry);
                        Logger.Error("[PENDING] {RecordingId} was interrupted and its video can't be read",
                           manifest.RecordingId);
                     }

                     // Saved in both outcomes, so the next launch never tries to recover the same
                     // folder again.
                     Save(manifest);
                     break;

                  case PendingRecordingState.Uploading:
                     // The process that was uploading it has gone, so the upload is waiting again.
                     manifest.State = PendingRecordingState.Failed;
                     Save(manifest);
                     break;

                  case PendingRecordingState.Unrecoverable:
                     // Example: created on day 0, removed at the first launch after day 7.
                     if (nowUtc - manifest.CreatedAtUtc > UnrecoverableRetention)
                     {
                        Remove(manifest.RecordingId);
                     }

                     break;
               }
            }
            catch (Exception ex)
            {
               // One failing folder is logged and the loop goes on with the next.
               Logger.Error(ex, "[PENDING] Launch check failed for {Dir}", Path.GetFileName(directory));
            }
         }

         return lost;
      }

      /// <summary>Recordings whose upload still has to be done.</summary>
      public IReadOnlyList<PendingRecording> Waiting()
      {
         // Only Kept and Failed are uploaded; Recording and Unrecoverable stay out.
         return All().Where(e =>
               e.Manifest.State == PendingRecordingState.Kept || e.Manifest.State == PendingRecordingState.Failed)
            .ToList();
      }

      /// <summary>
      /// Rebuilds a recording that the app (or the machine) stopped in the middle of, as far as its
      /// video can still be played.
      /// </summary>
      internal static bool RecoverCrashedRecording(PendingRecording entry)
      {
         PendingRecordingManifest manifest = entry.Manifest;
         string directory = entry.Directory;

         // The newest non-empty video*.mp4 wins over the name in the manifest, since the recorder
         // may have started a new file before stopping.
         string? video = FindNewest(directory, "video*.mp4", manifest.VideoFile);
         Mp4Report report = video == null ? Mp4Report.Unreadable : Mp4Inspector.RepairAfterCrash(video);
         if (!report.IsPlayable)
         {
            return false;
         }

         manifest.State = PendingRecordingState.Kept;
         manifest.RecoveredAfterCrash = true;
         manifest.VideoFile = Path.GetFileName(video!);
         // The duration is taken only if it is positive and fits an int; otherwise the old value
         // stays.
         if (report.DurationMs.HasValue && report.DurationMs.Value > 0 && report.DurationMs.Value <= int.MaxValue)
         {
            manifest.DurationMs = (int)report.DurationMs.Value;
         }

         // Every extra track is checked on its own, after the main video has already passed: a
         // broken extra track must not cost the rest of the recording.
         manifest.AiVideoFile = PlayableOrNull(directory, FindNewest(directory, "ai*.mp4", manifest.AiVideoFile));
         // Old manifests may have no camera or microphone name, so the default file names are
         // tried; a restart moves the camera to a new camera-video-<ticks>.mp4, so the newest wins.
         manifest.CameraVideoFile = PlayableOrNull(directory, FindNewest(directory, "camera-video*.mp4", manifest.CameraVideoFile));
         manifest.MicrophoneAudioFile = PlayableOrNull(directory, Existing(directory, manifest.MicrophoneAudioFile ?? "microphone-audio.m4a"));
         manifest.AudioFile = PlayableOrNull(directory, Existing(directory, manifest.AudioFile));
         manifest.SystemAudioFile = PlayableOrNull(directory, Existing(directory, manifest.SystemAudioFile));

         string eventsFile = Path.Combine(directory, RawEventsFileName);
         // An events file already on disk is kept; the journal is read only when it is missing.
         if (!File.Exists(eventsFile))
         {
            List<TrackedEventData>? journal = EventJournal.Read(directory);
            if (journal != null)
            {
               // Written directly, not durably; a null journal leaves no events file.
               File.WriteAllText(eventsFile, JsonSerializer.Serialize(journal, EventsJsonOptions));
               Logger.Info("[PENDING] Rescued {Count} events of {RecordingId} from the journal",
                  journal.Count, manifest.RecordingId);
            }
         }

         // Points at the events file only when one exists after the rescue.
         manifest.RawEventsFile = File.Exists(eventsFile) ? RawEventsFileName : null;
         return true;
      }

      /// <summary>
      /// A folder whose video another launch still holds open must not be recovered by this one,
      /// so every mp4 in the recording folder is checked.
      /// </summary>
      private static bool IsStillBeingWritten(string directory)
      {
         foreach (string file in Directory.GetFiles(directory, "*.mp4"))
         {
            try
            {
               // Opening with FileShare.Read fails with IOException while a writer still has the
               // file open.
               using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
               {
               }
            }
            catch (IOException)
            {
               return true;
            }
         }

         return false;
      }

      private static bool HoldsVideo(string directory)
      {
         // Only non-empty videos count, so a zero-byte file does not stop cleanup.
         return Directory.GetFiles(directory, "*.mp4").Any(f => new FileInfo(f).Length > 0);
      }

      private static string? Existing(string directory, string name)
      {
         if (string.IsNullOrEmpty(name))
         {
            return null;
         }

         string path = Path.Combine(directory, name);
         // A zero-length file counts as missing.
         return File.Exists(path) && new FileInfo(path).Length > 0 ? path : null;
      }

      /// <summary>
      /// A track that was being written when the app stopped can be broken on its own. Its file name is
      /// kept only if it plays after repair; otherwise the upload goes on without it.
      /// </summary>
      private static string? PlayableOrNull(string directory, string? path)
      {
         if (path == null)
         {
            return null;
         }

         if (Mp4Inspector.RepairAfterCrash(path).IsPlayable)
         {
            return Path.GetFileName(path);
         }

         Logger.Warning("[PENDING] {File} in {Dir} can't be read after the crash; uploading without it",
            Path.GetFileName(path), Path.GetFileName(directory));
         return null;
      }

      /// <summary>
      /// The newest non-empty file that matches the pattern, else the preferred file if it exists.
      /// </summary>
      private static string? FindNewest(string directory, string pattern, string? preferred)
      {
         // Zero-byte files are ignored; the last written file comes first.
         List<string> candidates = Directory.GetFiles(directory, pattern)
            .Where(f => new FileInfo(f).Length > 0)
            .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
            .ToList();
         if (candidates.Count > 0)
         {
            return candidates[0];
         }

         // Used only when no file matches the pattern.
         string? preferredPath = preferred == null ? null : Path.Combine(directory, preferred);
         return preferredPath != null && File.Exists(preferredPath) ? preferredPath : null;
      }

      private static PendingRecording? TryRead(string directory)
      {
         try
         {
            string path = Path.Combine(directory, ManifestFileName);
            string temp = path + ".tmp";
            // A manifest that fails to parse falls back to the temp file, which holds the newer
            // copy if the exit came before the move.
            return ReadManifest(directory, path) ?? ReadManifest(directory, temp);
         }
         catch (Exception ex)
         {
            // An unreadable folder must not stop the other recordings from loading.
            Logger.Warning("[PENDING] Unreadable manifest in {Dir}: {Message}",
               Path.GetFileName(directory), ex.Message);
            return null;
         }
      }

      /// <summary>Only a manifest that fully parses counts; a half-written one is skipped.</summary>
      private static PendingRecording? ReadManifest(string directory, string path)
      {
         try
         {
            if (!File.Exists(path))
            {
               return null;
            }

            PendingRecordingManifest? manifest = JsonSerializer.Deserialize<PendingRecordingManifest>(
               File.ReadAllText(path), JsonOptions);
            // A manifest without a recording id is treated as unreadable.
            return manifest == null || string.IsNullOrWhiteSpace(manifest.RecordingId)
               ? null
               : new PendingRecording(manifest, directory);
         }
         catch (Exception ex)
         {
            Logger.Warning("[PENDING] Unreadable {File} in {Dir}: {Message}",
               Path.GetFileName(path), Path.GetFileName(directory), ex.Message);
            return null;
         }
      }
   }
}
