using Gartetix.Core.Capture;

namespace Gartetix.Services.Recording.Configuration;

public sealed class RecordingConfiguration
{
    public CaptureConfiguration Capture { get; } = new();
    public EncoderConfiguration Encoder { get; } = new();
}

/// <summary>GPU buffers of the screen capture and of the encoder's NV12 conversion.</summary>
public sealed class CaptureConfiguration
{
    /// <summary>Windows Graphics Capture buffers: one frame in processing while the next arrives.</summary>
    public int FramePoolSize { get; } = 2;

    /// <summary>Cropped/copied capture textures: the encoder may hold two while the third is filled.</summary>
    public int TexturePoolSize { get; } = 3;

    public int NV12PoolSize { get; } = 3;
}

public sealed class EncoderConfiguration
{
    public int TargetFPS { get; } = 60;

    /// <summary>The AI stream only needs a few frames a second.</summary>
    public int AiTargetFPS { get; } = 4;

    /// <summary>Delay of the AI capture after the main capture is ready; none by default.</summary>
    public int AiStartupDelayMs { get; } = 0;

    /// <summary>Two seconds at TargetFPS, matching the forced key frame at each fragment.</summary>
    public int KeyframeIntervalFrames { get; } = 120;

    /// <summary>Two seconds at AiTargetFPS.</summary>
    public int AiKeyframeIntervalFrames { get; } = 8;

    public BitrateProfile BitrateProfile { get; } = BitrateProfile.Balanced;

    public bool PreferHardwareEncoder { get; } = true;

    public bool AllowHardwareFallbackToSoftware { get; } = true;

    /// <summary>Consecutive hardware write failures before the switch to the software encoder.</summary>
    public int HardwareFailureThreshold { get; } = 3;

    /// <summary>A startup frame whose sampled luma averages at or below this (0-255) counts as black.</summary>
    public int StartupBlackFrameLumaThreshold { get; } = 10;

    public int StartupDiagnosticsFrameCount { get; } = 5;

    /// <summary>Black frames are dropped only this long after the first frame, at most StartupMaxDiscardFrames of them.</summary>
    public int StartupWarmupMs { get; } = 1000;

    public int StartupMaxDiscardFrames { get; } = 30;

    /// <summary>How long a software-encoder fallback is kept before hardware is tried again.</summary>
    public int HardwareEncoderPreferenceMaxAgeDays { get; } = 7;
}
