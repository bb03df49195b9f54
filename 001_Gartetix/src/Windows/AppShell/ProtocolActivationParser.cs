/*
 * Recognizes activation URLs for either of the two app schemes by a case-insensitive prefix test.
 * It also picks the first such URL from an argument list.
 */
using System.Collections.Generic;

namespace Gartetix.Windows.AppShell;

/// <summary>
/// Parses protocol activation arguments for the application shell (command line, IPC, mutex handoff).
/// </summary>
public static class ProtocolActivationParser
{
    public static bool IsGartetixActivationUrl(string? argument)
    {
        // Null and empty strings both count as not a URL.
        if (string.IsNullOrEmpty(argument))
        {
            return false;
        }

        return argument.StartsWith("gartetix-windows://", StringComparison.OrdinalIgnoreCase)
            || argument.StartsWith("gartetix://", StringComparison.OrdinalIgnoreCase);
    }

    public static string? FindFirstGartetixUrl(IReadOnlyList<string> commandLineArgs)
    {
        if (commandLineArgs is null || commandLineArgs.Count == 0)
        {
            return null;
        }

        for (var i = 0; i < commandLineArgs.Count; i++)
        {
            var arg = commandLineArgs[i];
            if (IsGartetixActivationUrl(arg))
            {
                return arg;
            }
        }

        return null;
    }
}
