namespace Gartetix.Services.Diagnostics;

/// <summary>Sends a problem report (with the redacted logs when the user allows) and returns the reference to quote.</summary>
public interface IProblemReporter
{
    Task<string> SendAsync(string description, bool includeLogs, CancellationToken cancellationToken = default);
}
