namespace Gartetix.Services.Recording;

/// <summary>
/// Why screen capture stopped on its own.
/// </summary>
public enum CaptureInterruption
{
    /// <summary>The captured display was unplugged or turned off.</summary>
    DisplayLost,

    /// <summary>The system ended the capture session.</summary>
    CaptureStopped
}
