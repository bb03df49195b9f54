using Gartetix.Utilities;

namespace Gartetix.Services.Diagnostics;

using System.IO.Compression;
using System.Text;
using System.Text.Json;

/// <summary>
/// Zips redacted log tails plus a system-info.json, with one byte budget shared by all log files.
/// </summary>
public static class ProblemReportBundle
{
    public const long DefaultMaxLogBytes = 8_000_000;
    public const string SystemInfoName = "system-info.json";

    public static async Task<string> CreateAsync(
        string logsFolder,
        IReadOnlyDictionary<string, string> details,
        string folder,
        long maxLogBytes = DefaultMaxLogBytes,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(folder);
        // The timestamp and GUID keep names distinct, since CreateNew throws if the file already
        // exists.
        var path = Path.Combine(folder, $"gartetix-logs-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");

        // The file is opened exclusively. On non-Windows it is created readable and writable by
        // the owner only.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        try
        {
            // The archive is disposed first, which writes the zip directory into the still-open
            // stream. The stream is disposed after it.
            await using (var stream = new FileStream(path, options))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                var budget = maxLogBytes;
                foreach (var file in LogFile.Files(logsFolder))
                {
                    if (budget <= 0) break;
                    // This is checked before reading. A file larger than the remaining budget
                    // contributes only its tail and ends the loop.
                    var whole = file.Length <= budget;
                    var text = await ReadTailAsync(file.FullName, budget, cancellationToken);
                    if (text is null) continue;      // concurrently removed; try the next segment
                    if (text.Length == 0)            // an empty log, or whatever budget remains is under a line
                    {
                        if (whole) continue;
                        break;
                    }
                    var contents = Logger.RedactSensitiveText(text);

                    var bundleEntry = archive.CreateEntry(file.Name, CompressionLevel.Optimal);
                    await using (var entryStream = bundleEntry.Open())
                        await entryStream.WriteAsync(Encoding.UTF8.GetBytes(contents), cancellationToken);
                    // Charge for the bytes read from the log.
                    budget -= Encoding.UTF8.GetByteCount(text);
                    if (!whole) break;
                }

                // This entry is written last, so it is present only when every log entry was
                // written.
                var infoEntry = archive.CreateEntry(SystemInfoName);
                await using (var entryStream = infoEntry.Open())
                    await JsonSerializer.SerializeAsync(entryStream, details,
                        new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
            }

            return path;
        }
        catch
        {
            // The zip is half-written (partial logs entry, no system-info.json); don't leave it for
            // the caller's cleanup, which deletes only returned paths.
            try { File.Delete(path); } catch (IOException) { }
            throw;
        }
    }

    /// Reads at most the last <paramref name="maxBytes"/> bytes of the log, skipping the partial
    /// first line when the read doesn't start at the beginning of the file.
    /// Returns null when the file can't be read right now — it may have been removed by a
    /// concurrent writer's purge; the caller skips it rather than failing the report, including
    /// the races where <see cref="FileStream"/> itself throws (e.g. the platform's "File not
    /// found" check).
    internal static async Task<string?> ReadTailAsync(string path, long maxBytes, CancellationToken cancellationToken)
    {
        try
        {
            // Shared read, write and delete let the logger keep appending or purging while the
            // tail is read. Bytes appended after Length is taken are not included.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var length = stream.Length;
            var start = Math.Max(0, length - maxBytes);
            stream.Seek(start, SeekOrigin.Begin);
            var buffer = new byte[length - start];
            await stream.ReadExactlyAsync(buffer, cancellationToken);
            var offset = 0;
            if (start > 0)
            {
                // We joined mid-line; drop the tail of that line.
                var newline = Array.IndexOf(buffer, (byte)'\n');
                // A tail with no newline yields an empty string, which the caller treats as an
                // exhausted budget.
                offset = newline < 0 ? buffer.Length : newline + 1;
            }
            return Encoding.UTF8.GetString(buffer, offset, buffer.Length - offset);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
