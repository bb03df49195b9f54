using Gartetix.Core.Capture;

namespace Gartetix.Tests.Recording;

public class BitrateCalculatorTests
{
    [Fact]
    public void The_main_rate_follows_pixels_frame_rate_and_profile()
    {
        int balanced60 = BitrateCalculator.CalculateBitrate(1920, 1080, BitrateProfile.Balanced, 60);

        Assert.Equal(8_709_120, balanced60);
        Assert.Equal(balanced60 / 2, BitrateCalculator.CalculateBitrate(1920, 1080, BitrateProfile.Balanced, 30));
        Assert.True(BitrateCalculator.CalculateBitrate(1920, 1080, BitrateProfile.Low, 60) < balanced60);
        Assert.True(BitrateCalculator.CalculateBitrate(1920, 1080, BitrateProfile.High, 60) > balanced60);
    }

    [Fact]
    public void The_main_rate_stays_between_1_and_40_Mbps()
    {
        Assert.Equal(40_000_000, BitrateCalculator.CalculateBitrate(3840, 2160, BitrateProfile.High, 60));
        Assert.Equal(1_000_000, BitrateCalculator.CalculateBitrate(320, 240, BitrateProfile.Low, 60));
    }

    [Fact]
    public void The_ai_rate_follows_pixels_alone_up_to_8_Mbps()
    {
        Assert.Equal(2_073_600, BitrateCalculator.CalculateAiInferenceBitrate(1920, 1080));
        Assert.Equal(8_000_000, BitrateCalculator.CalculateAiInferenceBitrate(3840, 2160));
    }

    [Fact]
    public void Peaks_are_the_mean_times_the_encoders_factor_and_never_overflow()
    {
        Assert.Equal(13_063_680, BitrateCalculator.CalculatePeakBitrate(8_709_120, 1.5));
        Assert.Equal(4_147_200, BitrateCalculator.CalculateAiInferencePeakBitrate(2_073_600));
        Assert.Equal(int.MaxValue, BitrateCalculator.CalculatePeakBitrate(2_000_000_000, 1.5));
    }
}
