namespace Gartetix.Services.Recording;

/// <summary>
/// Why screen capture stopped on its own.
/// </summary>
public enum CaptureInterruption
{
    /// <summary>The captured display was unplugged or turned off.</summary>
    DisplayLost,

    /// <summary>The system ended the capture session.</summary>
    CaptureStopped,

    /// <summary>The recorded window was closed; the area it filled is still captured.</summary>
    WindowClosed,

    /// <summary>The PC went to sleep.</summary>
    Sleep
}
