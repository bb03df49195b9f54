using System.Text.RegularExpressions;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Gartetix.Utilities;

/// <summary>The levels <see cref="LogFile"/> writes; Success is written as Info.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>
/// The app's log. Serilog renders the <c>{Name}</c> message templates; the lines go to
/// <see cref="LogFile"/>, one file a day in <c>&lt;app data&gt;/logs</c>, redacted as they are written.
/// </summary>
public static partial class Logger
{
    /// <summary>Built on first use, so nothing is opened before the app data folder is known.</summary>
    private static readonly Lazy<Serilog.ILogger> Log = new(() => new Serilog.LoggerConfiguration()
        .MinimumLevel.Debug()
        .WriteTo.Sink(new LogFileSink(new LogFile(Path.Combine(Configuration.GetAppDataFolderPath(), "logs"))))
        .CreateLogger());

    public static void Debug(string template, params object?[] args) => Log.Value.Debug(template, args);
    public static void Info(string template, params object?[] args) => Log.Value.Information(template, args);

    /// <summary>A step that finished; the file has no level of its own for it, so it is written as Info.</summary>
    public static void Success(string template, params object?[] args) => Log.Value.Information(template, args);

    public static void Warning(string template, params object?[] args) => Log.Value.Warning(template, args);
    public static void Warning(Exception? exception, string template, params object?[] args) => Log.Value.Warning(exception, template, args);
    public static void Error(string template, params object?[] args) => Log.Value.Error(template, args);
    public static void Error(Exception? exception, string template, params object?[] args) => Log.Value.Error(exception, template, args);

    /// <summary>
    /// Blanks what would let a reader act as the user: bearer tokens, token-like fields in JSON or a
    /// query string, presigned URL signatures, JWTs and e-mail addresses. Must not log (LogFile calls it).
    /// </summary>
    public static string RedactSensitiveText(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = BearerPattern().Replace(text, "Bearer [redacted]");
        text = SecretFieldPattern().Replace(text, m => m.Groups["key"].Value + m.Groups["sep"].Value + "[redacted]");
        text = JwtPattern().Replace(text, "[redacted]");
        return EmailPattern().Replace(text, "[email]");
    }

    /// <summary>
    /// Scheme, host and path of a URI with every query value blanked: protocol links carry the
    /// sign-in state and tokens in their query.
    /// </summary>
    public static string SanitizeUriForLog(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return string.Empty;
        var q = uri.IndexOfAny(['?', '#']);
        if (q < 0) return RedactSensitiveText(uri);
        var names = uri[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2)[0] + "=…");
        return RedactSensitiveText(uri[..q]) + "?" + string.Join("&", names);
    }

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/=]+", RegexOptions.IgnoreCase)]
    private static partial Regex BearerPattern();

    [GeneratedRegex(@"(?<key>""?\b(?:access_token|refresh_token|current_token|token|password|secret|signature|sig|X-Amz-Signature|X-Amz-Credential|X-Amz-Security-Token)""?)(?<sep>\s*[:=]\s*""?)[^""&\s,}]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretFieldPattern();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+")]
    private static partial Regex JwtPattern();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();

    /// <summary>Hands each rendered event to the day's file.</summary>
    private sealed class LogFileSink(LogFile file) : ILogEventSink
    {
        // ":lj" renders strings without quotes and objects as JSON, the way the templates read.
        private readonly MessageTemplateTextFormatter _message = new("{Message:lj}");

        public void Emit(LogEvent logEvent)
        {
            var text = new StringWriter();
            _message.Format(logEvent, text);
            var level = logEvent.Level switch
            {
                LogEventLevel.Verbose or LogEventLevel.Debug => LogLevel.Debug,
                LogEventLevel.Information => LogLevel.Info,
                LogEventLevel.Warning => LogLevel.Warning,
                _ => LogLevel.Error,
            };
            file.Write(level, text.ToString(), logEvent.Exception);
            System.Diagnostics.Debug.WriteLine(text.ToString());
        }
    }
}
