using System.Text;
using System.Text.Json;
using Gartetix.Core.Models.Events;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// The recording's cursor/click log, kept on disk while the recording is in flight.
///
/// The in-memory list grows with every tracking pass, and it was the only place the gestures
/// lived: an OOM, a crash, or a bad end to the process meant the editor opened onto a
/// recording with no cursor track, no clicks, and no markers. The reported case was an OOM
/// in native code (no .NET exception anywhere in the log), and the editor then showed "1
/// click" with no track, no AI-changed markers, and a flat zoom lane.
///
/// So the gestures are also written here, from the point the runtime hands over the shared
/// event buffer: one JSON object per line, buffered in the recording folder while the
/// recording runs and deleted with it when the recording stops. A run that dies without its
/// stop finds the file signed with its session id and asks to recover the cursor track
/// (<see cref="RecordingRecovery"/>).
///
/// It is a journal and not a checkpoint. The bound rebinds to a new collection when one
/// recording hands its events over to the next, so the only count that says "these are mine"
/// is the one the publish side believes — and when a pass fails and returns nothing, that
/// count is all still owed to this journal. Guessing "everything when we bound, nothing
/// after" drops those events, and it did: the second recording of a session came back from
/// recovery with four seconds of cursor track against a recording six seconds long.
/// </summary>
public sealed class EventJournal
{
    public const string FileName = "events.journal.ndjson";

    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    /// <summary>
    /// Count of events from the bound collection already on disk; the next Append asks for events
    /// past this index.
    /// </summary>
    private int _written;
    /// <summary>
    /// One lock covers reset, append and delete, so a flush never writes into a file being deleted.
    /// </summary>
    private readonly object _sync = new();

    public EventJournal(string directory)
    {
        // The file holds the recording's own data, so it goes where the recording goes:
        // never the global Logs directory, which is one folder shared by every recording.
        _path = Path.Combine(directory, FileName);
    }

    public string FilePath => _path;

    /// <summary>
    /// Restarts the journal for a fresh recording. The files that take part in a recording
    /// already sit in this folder, so a leftover from a previous run has to go — one this run
    /// never flushed to would otherwise read back as this recording's gestures if it died.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            _written = 0;
            TryDelete(_path);
        }
    }

    /// <summary>
    /// Appends whatever the session has recorded that is not in here yet. Called on the flush
    /// tick, so a crash — a native one included, which is what OOMs look like — costs at most
    /// the gestures of the last interval rather than the whole recording.
    /// </summary>
    public void Append(Func<int, IReadOnlyList<TrackedEventData>?> eventsSince)
    {
        lock (_sync)
        {
            try
            {
                // The callback gets the written count and returns only the newer events; null
                // means the collection rebound.
                var events = eventsSince(_written);

                // A null collection is the bound buffer rebinding to the next recording:
                // that recording's gestures start empty, so ours start empty with them.
                if (events is null)
                {
                    _written = 0;
                    TryDelete(_path);
                    events = eventsSince(0) ?? [];
                }

                if (events.Count == 0)
                {
                    return;
                }

                var builder = new StringBuilder();
                foreach (var evt in events)
                {
                    // One compact JSON object per line; events themselves contain no raw newlines,
                    // since the serializer escapes them.
                    builder.Append(JsonSerializer.Serialize(evt, Options)).Append('\n');
                }

                // Append mode + explicit flush: whatever this writes has to survive a crash, so
                // nothing rides on the buffer still being collected at the moment we die.
                using (var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                {
                    writer.Write(builder.ToString());
                    writer.Flush();
                    stream.Flush(flushToDisk: true);
                }

                // Advanced only after the flush succeeds; a failed write leaves the count alone,
                // so the same events are asked for again next tick.
                _written += events.Count;
            }
            catch (Exception ex)
            {
                // Best effort by design: losing the journal's copy is strictly better than
                // failing the recording it is shadowing.
                Logger.Warning("[EVENT_JOURNAL] Could not append events: {Message}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Removes the journal — the normal outcome, because keeping it would leave a folder
    /// <see cref="RecordingRecovery.Adopt"/> reads as an unattended recording and sweeps up.
    /// </summary>
    public void Delete()
    {
        lock (_sync)
        {
            TryDelete(_path);
        }
    }

    /// <summary>
    /// Reads a recording's journal back. A line a dead process cut off halfway is skipped
    /// rather than failing the read — one torn tail would otherwise cost the whole track.
    /// Returns null when there is no journal at all.
    /// </summary>
    public static List<TrackedEventData>? Read(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
        {
            return null;
        }

        var events = new List<TrackedEventData>();
        // Reads line by line, so a large journal is never loaded whole into memory.
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                // Must use the same options as writing, so fields omitted as null read back as
                // null.
                var evt = JsonSerializer.Deserialize<TrackedEventData>(line, Options);
                if (evt is not null)
                {
                    events.Add(evt);
                }
            }
            catch (JsonException)
            {
                // The tail line of a journal the process died writing into.
            }
        }

        return events;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[EVENT_JOURNAL] Could not delete {File}: {Message}", Path.GetFileName(path), ex.Message);
        }
    }
}
