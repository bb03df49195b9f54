using System.IO;

namespace Gartetix.UpdateVerification;

public static class UpdateDirectory
{
    /// <summary>Everything this product downloads lands below this.</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gartetix", "Updates");

    /// <summary>A fresh directory for one download — nothing previously placed there can already be in it.</summary>
    /// <remarks>
    /// Random, never derived from the version in the manifest. Returns the directory; the caller writes
    /// the installer below it.
    /// </remarks>
    public static string CreateFresh(string? root = null)
    {
        // A new GUID name means no earlier download or planted file can already share this
        // directory.
        var dir = Path.Combine(root ?? Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// True when <paramref name="path"/> is an existing file under <paramref name="root"/> with no component that is a link.
    /// </summary>
    /// <remarks>
    /// A normalized path under our directory containing a reparse point is refused:
    /// a directory junction turns "the file under Updates" into "the file wherever it leads".
    /// </remarks>
    public static bool Contains(string root, string path)
    {
        try
        {
            // The trailing separator stops a sibling such as "Updates2" from passing as inside
            // "Updates".
            var r = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var p = Path.GetFullPath(path);
            if (!p.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                return false;

            // Every directory from the file up to the root itself: a junction anywhere inside is refused.
            for (var d = Path.GetDirectoryName(p); d is not null && d.Length >= r.Length - 1; d = Path.GetDirectoryName(d))
            {
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                    return false;
            }
            // The file itself may not be a reparse point, and a directory at the path is refused.
            return File.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes download directories older than a day, except <paramref name="keep"/>.
    /// </summary>
    public static void CleanUp(string? keep = null, string? root = null)
    {
        try
        {
            var dir = new DirectoryInfo(root ?? Root);
            if (!dir.Exists) return;

            foreach (var sub in dir.GetDirectories())
            {
                // Compared without trailing separators and ignoring case, so both spellings of
                // keep are kept.
                if (keep is not null && string.Equals(
                        sub.FullName.TrimEnd('\\'), keep.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    continue;
                // Anything under a day old is kept, so a download still in progress is not
                // removed.
                if (DateTime.UtcNow - sub.CreationTimeUtc < TimeSpan.FromDays(1))
                    continue;
                try { sub.Delete(recursive: true); }
                catch (IOException) { /* in use — try again next time */ }
                catch (UnauthorizedAccessException) { /* in use — try again next time */ }
            }
        }
        catch (IOException) { /* best effort */ }
        catch (UnauthorizedAccessException) { /* best effort */ }
    }
}
