namespace Gartetix.Core.Capture;

/// <summary>
/// Mean and peak H.264 bitrates (bits per second) for the two recorded streams. The main stream
/// scales with pixels × frame rate; the AI stream runs at a few frames a second and must keep text
/// legible in each frame, so it scales with pixels alone.
/// </summary>
public static class BitrateCalculator
{
    private const int MinBitrate = 1_000_000;
    private const int MaxBitrate = 40_000_000;
    private const int AiMinBitrate = 500_000;
    private const int AiMaxBitrate = 8_000_000;

    /// <summary>Bits per pixel per second of the AI stream.</summary>
    private const double AiBitsPerPixel = 1.0;

    /// <summary>The AI stream's key frames come in bursts at its low frame rate; its peak may double the mean.</summary>
    private const double AiPeakMultiplier = 2.0;

    public static int CalculateBitrate(int width, int height, BitrateProfile profile, int fps)
    {
        double bitsPerPixelPerFrame = profile switch
        {
            BitrateProfile.Low => 0.04,
            BitrateProfile.High => 0.10,
            _ => 0.07
        };
        double bits = Pixels(width, height) * Math.Max(1, fps) * bitsPerPixelPerFrame;
        return (int)Math.Clamp(Math.Round(bits), MinBitrate, MaxBitrate);
    }

    /// <summary>The ceiling for peak-constrained VBR: never below the mean, never past int range.</summary>
    public static int CalculatePeakBitrate(int averageBitrate, double multiplier)
    {
        double peak = Math.Round(Math.Max(0, averageBitrate) * Math.Max(1.0, multiplier));
        return (int)Math.Min(int.MaxValue, peak);
    }

    public static int CalculateAiInferenceBitrate(int width, int height)
    {
        double bits = Pixels(width, height) * AiBitsPerPixel;
        return (int)Math.Clamp(Math.Round(bits), AiMinBitrate, AiMaxBitrate);
    }

    public static int CalculateAiInferencePeakBitrate(int averageBitrate)
        => CalculatePeakBitrate(averageBitrate, AiPeakMultiplier);

    private static double Pixels(int width, int height) => (double)Math.Max(0, width) * Math.Max(0, height);
}
