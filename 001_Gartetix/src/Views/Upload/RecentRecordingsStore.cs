using System.IO;
using System.Text.Json;
using Gartetix.Utilities;

namespace Gartetix.Views.Upload;

/// <summary>The small, local list of the recordings this computer saved: a JSON file beside the other
/// sidecars in the app-data folder, capped at five</summary>
public sealed class RecentRecordingsStore
{
    /// <summary>
    /// Add and Save both cut the list to this many, so a file edited by hand can hold more until
    /// the next add.
    /// </summary>
    public const int MaxItems = 5;

    public static RecentRecordingsStore Shared => _shared.Value;

    private static readonly Lazy<RecentRecordingsStore> _shared = new(() => new RecentRecordingsStore(Path.Combine(
        Configuration.GetAppDataFolderPath(), "recent-recordings.json")));

    private readonly string _path;
    private List<RecentRecording>? _items;
    private readonly object _sync = new();

    public RecentRecordingsStore(string path) => _path = path;

    /// <summary>Raised after the list changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Newest first.</summary>
    public IReadOnlyList<RecentRecording> Items { get { lock (_sync) return Load().ToList(); } }

    /// <summary>Prepends (or moves to the front — a re-upload shows again), caps at <see cref="MaxItems"/>.</summary>
    public void Add(string id, string title, int? durationSeconds, string url)
    {
        lock (_sync)
        {
            // Dropping any entry with the same id first means a re-upload moves to the front
            // instead of appearing twice.
            var list = Load().Where(r => r.Id != id).ToList();
            list.Insert(0, new RecentRecording(id, title, durationSeconds, url, DateTime.UtcNow));
            Save(list.Take(MaxItems).ToList());
        }
        // Raised outside the lock, so a handler that reads Items cannot deadlock against this
        // call.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sign-out forgets the list.</summary>
    public void Clear()
    {
        // An already-empty list neither writes the file nor raises Changed.
        lock (_sync) { if (Load().Count == 0) return; Save(new List<RecentRecording>()); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Open the recording's page in the browser.</summary>
    public static void Open(RecentRecording item)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = item.Url, UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Opening a recent recording failed: {Message}", ex.Message);
        }
    }

    /// <summary>Copy the recording's link. A clipboard failure is logged, never thrown — a secondary
    /// action must never crash the menu it sits in</summary>
    public static void CopyLink(RecentRecording item)
    {
        try { System.Windows.Clipboard.SetText(item.Url); }
        catch (Exception ex) { Logger.Warning("[UPLOAD] Copying a recent recording's link failed: {Message}", ex.Message); }
    }

    private List<RecentRecording> Load()
    {
        // The file is read once and then cached; later changes to the file on disk are not seen.
        if (_items != null) return _items;
        try
        {
            // A file holding JSON null gives an empty list rather than a null one.
            _items = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<RecentRecording>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Recent recordings unreadable, starting empty: {Message}", ex.Message);
            _items = [];
        }
        return _items;
    }

    private void Save(List<RecentRecording> list)
    {
        // The cache is updated before the write, so a failed save still leaves the new list in
        // memory for this session.
        _items = list;
        try
        {
            // Write to a temp file, then move it over the real one.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list));
            // The move replaces the real file in one step, so a crash during the write leaves the
            // old list intact rather than a truncated one.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Logger.Warning("[UPLOAD] Saving recent recordings failed: {Message}", ex.Message);
        }
    }
}
