/*
 * Gives names to the numbers the encoder's rate control setting takes, so code passes a mode
 * rather than a bare integer.
 */
namespace Gartetix.Services.Recording.Interop;

/// <summary>eAVEncCommonRateControlMode (codecapi.h): the values CODECAPI_AVEncCommonRateControlMode takes.</summary>
public enum AVEncCommonRateControlMode
{
    /// <summary>
    /// The encoder reads only the number, so each value must stay as written even if members are
    /// reordered or added.
    /// </summary>
    CBR = 0,
    PeakConstrainedVBR = 1,
    UnconstrainedVBR = 2,
    Quality = 3,
    LowDelayVBR = 4,
    GlobalVBR = 5,
    GlobalLowDelayVBR = 6,
}
