namespace Gartetix.Debugging;

/// <summary>
/// A second, isolated copy of the app started with <c>--instance &lt;name&gt;</c>: it keeps its own
/// mutex, pipe, app data folder and taskbar identity, so it can run beside the installed one.
/// </summary>
public static class DebugInstance
{
    /// <summary>The name after <c>--instance</c>, or null for the normal app.</summary>
    public static string? Name { get; } = Parse(Environment.GetCommandLineArgs());

    public static bool IsIsolated => Name is not null;

    /// <summary>Appended to every per-process identity (mutex, pipe, AppUserModelID).</summary>
    public static string Suffix => Name is null ? string.Empty : "_" + Name;

    /// <summary>The folder under local app data that holds this instance's settings, logs and recordings.</summary>
    public static string AppDataFolderName => Name is null ? "Gartetix" : "Gartetix-" + Name;

    private static string? Parse(string[] args)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, "--instance", StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= args.Length) return null;
        // Only letters, digits and dashes: the name ends up in a mutex, a pipe and a folder name.
        var name = new string(args[i + 1].Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        return name.Length == 0 ? null : name;
    }
}
