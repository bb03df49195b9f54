namespace Gartetix.Capture.Engine;

/// <summary>
/// Thrown when the take start sequence fails: main-video portal not granted, portal dialog
/// cancelled, camera failed to open. No partial recording exists.
/// </summary>
public sealed class CaptureStartException(string message, Exception? inner = null)
    : Exception(message, inner);
