using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace Gartetix.Utilities;

/// <summary>
/// The file sink behind <see cref="Logger"/>: one file per day ("gartetix-yyyyMMdd.log"),
/// split into _001, _002, ... when a part would exceed the size cap, and only the newest
/// few files (current one included) are kept.
/// </summary>
public sealed partial class LogFile : IDisposable
{
	public const string FilePrefix = "gartetix-";
	public const long DefaultMaxBytes = 10_000_000;
	public const int DefaultRetainedFiles = 7;

	const UnixFileMode PrivateFolder = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
	const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

	readonly object _lock = new();
	readonly Func<DateTimeOffset> _now;
	FileStream? _stream;
	string? _day; // yyyyMMdd currently open; a write on another day closes and reopens
	long _bytes;
	bool _disposed;

	public LogFile(string folder, Func<DateTimeOffset>? now = null,
		long maxBytes = DefaultMaxBytes, int retainedFiles = DefaultRetainedFiles)
	{
		if (maxBytes < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(maxBytes));
		}

		if (retainedFiles < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(retainedFiles));
		}

		Folder = folder;
		_now = now ?? (() => DateTimeOffset.Now);
		MaxBytes = maxBytes;
		RetainedFiles = retainedFiles;
	}

	public string Folder { get; }
	public long MaxBytes { get; }
	public int RetainedFiles { get; }
	public string? CurrentPath { get; private set; }

	/// <summary>"gartetix-yyyyMMdd.log" or "..._NNN.log"; "day" and "part" give the ordering.</summary>
	[GeneratedRegex(@"^gartetix-(?<day>\d{8})(?:_(?<part>\d{3}))?\.log$")]
	private static partial Regex FileNamePattern();

	/// <summary>
	/// One line per event: local timestamp with zone, level, message, and the exception's
	/// type/message plus stack. Redaction happens in <see cref="FormatLine"/>.
	/// </summary>
	public void Write(LogLevel level, string message, Exception? exception)
		=> WriteLine(FormatLine(_now(), level, message, exception));

	public static string FormatLine(DateTimeOffset time, LogLevel level, string message, Exception? exception)
	{
		var sb = new StringBuilder()
			.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
			.Append(" [").Append(LevelName(level)).Append("] ").Append(message);

		if (exception is not null)
		{
			sb.Append(" (").Append(exception.GetType().Name).Append(": ").Append(exception.Message).Append(')');
			var stack = exception.StackTrace;
			if (stack is not null)
			{
				sb.Append('\n').Append(stack);
			}
		}

		// Redaction is centralized here, so every caller of this formatter gets it.
		return Logger.RedactSensitiveText(sb.ToString());
	}

	public static string LevelName(LogLevel level) => level switch
	{
		LogLevel.Debug => "DBG",
		LogLevel.Info => "INF",
		LogLevel.Warning => "WRN",
		_ => "ERR",
	};

	/// <summary>Rotated log files, newest first. Anything that doesn't match the naming scheme isn't ours.</summary>
	public static IReadOnlyList<FileInfo> Files(string folder)
	{
		if (!Directory.Exists(folder))
		{
			return Array.Empty<FileInfo>();
		}

		return new DirectoryInfo(folder).EnumerateFiles(FilePrefix + "*.log")
			.Select(f => (f, m: FileNamePattern().Match(f.Name)))
			.Where(x => x.m.Success)
			.OrderByDescending(x => x.m.Groups["day"].Value, StringComparer.Ordinal)
			.ThenByDescending(x => x.m.Groups["part"].Success ? int.Parse(x.m.Groups["part"].Value, CultureInfo.InvariantCulture) : 0)
			.Select(x => x.f)
			.ToList();
	}

	private void WriteLine(string line)
	{
		var bytes = Encoding.UTF8.GetBytes(line + "\n");
		lock (_lock)
		{
			if (_disposed)
			{
				return;
			}

			try
			{
				var now = _now();
				var day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
				// Re-check the path each write too, so a file that vanished since the last
				// write never leaves logging dead; reopening recreates it.
				if (_stream is null || day != _day || (_bytes > 0 && _bytes + bytes.Length > MaxBytes) || !File.Exists(CurrentPath))
				{
					Open(day, bytes.Length);
				}

				_stream!.Write(bytes);
				_stream.Flush();
				_bytes += bytes.Length;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				// Full disk, deleted folder, etc.: diagnostics never take the app down.
				Close();
			}
		}
	}

	private void Open(string day, long lineBytes)
	{
		Close();
		if (OperatingSystem.IsWindows())
		{
			Directory.CreateDirectory(Folder);
		}
		else
		{
			Directory.CreateDirectory(Folder, PrivateFolder);
		}

		// Continue in the highest part already on disk for this day, and move on to the
		// next part when this line would push it past the size cap.
		var part = Files(Folder).Select(f => FileNamePattern().Match(f.Name))
			.Where(m => m.Groups["day"].Value == day)
			.Select(m => m.Groups["part"].Success ? int.Parse(m.Groups["part"].Value, CultureInfo.InvariantCulture) : 0)
			.DefaultIfEmpty(0).Max();
		var path = PathFor(day, part);
		if (File.Exists(path))
		{
			var size = new FileInfo(path).Length;
			if (size > 0 && size + lineBytes > MaxBytes)
			{
				path = PathFor(day, part + 1);
			}
		}

		_stream = new FileStream(path, new FileStreamOptions
		{
			Mode = FileMode.Append,
			Access = FileAccess.Write,
			Share = FileShare.Read | FileShare.Write | FileShare.Delete,
			UnixCreateMode = OperatingSystem.IsWindows() ? null : PrivateFile,
		});
		_bytes = _stream.Length;
		_day = day;
		CurrentPath = path;

		Prune();
	}

	private string PathFor(string day, int part)
		=> Path.Combine(Folder, part == 0 ? $"{FilePrefix}{day}.log" : $"{FilePrefix}{day}_{part:000}.log");

	/// <summary>Keeps the newest <see cref="RetainedFiles"/> files (current part included). Called when a file opens.</summary>
	private void Prune()
	{
		foreach (var old in Files(Folder).Skip(RetainedFiles))
		{
			if (old.FullName == CurrentPath)
			{
				continue;
			}

			try
			{
				old.Delete();
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				// In use or already gone; the next file open prunes again.
			}
		}
	}

	private void Close()
	{
		try
		{
			_stream?.Dispose();
		}
		catch (IOException)
		{
			// A failed final flush must not escape from closing.
		}

		_stream = null;
	}

	public void Dispose()
	{
		// Under the lock so a write in flight finishes before the handle goes away.
		lock (_lock)
		{
			_disposed = true;
			Close();
		}
	}
}
