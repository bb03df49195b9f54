namespace Gartetix.Core.Capture;

/// <summary>How many bits the main recording spends per pixel and frame (see BitrateCalculator).</summary>
public enum BitrateProfile
{
    Low,
    Balanced,
    High,
}
