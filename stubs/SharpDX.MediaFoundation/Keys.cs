// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only. Values are NAudio's where it has them, else those of the
// Windows SDK headers (mfapi.h).
using NAudioMF = NAudio.MediaFoundation;

namespace SharpDX.MediaFoundation;

/// <summary>An attribute key; the callers read only its Guid.</summary>
public sealed class MediaAttributeKey
{
    internal MediaAttributeKey(Guid guid) => Guid = guid;

    public Guid Guid { get; }
}

public static class SinkWriterAttributeKeys
{
    public static readonly MediaAttributeKey ReadwriteEnableHardwareTransforms = new(NAudioMF.MediaFoundationAttributes.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS);

    /// <summary>MF_LOW_LATENCY.</summary>
    public static readonly MediaAttributeKey LowLatency = new(new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee"));
}

public static class MediaTypeAttributeKeys
{
    public static readonly MediaAttributeKey MajorType = new(NAudioMF.MediaFoundationAttributes.MF_MT_MAJOR_TYPE);
    public static readonly MediaAttributeKey Subtype = new(NAudioMF.MediaFoundationAttributes.MF_MT_SUBTYPE);
    public static readonly MediaAttributeKey AvgBitrate = new(NAudioMF.MediaFoundationAttributes.MF_MT_AVG_BITRATE);

    /// <summary>MF_MT_INTERLACE_MODE (UINT32, a VideoInterlaceMode).</summary>
    public static readonly MediaAttributeKey InterlaceMode = new(new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"));

    /// <summary>MF_MT_FRAME_SIZE (UINT64: width high, height low).</summary>
    public static readonly MediaAttributeKey FrameSize = new(new Guid("1652c33d-d6b2-4012-b834-72030849a37d"));

    /// <summary>MF_MT_FRAME_RATE (UINT64: numerator high, denominator low).</summary>
    public static readonly MediaAttributeKey FrameRate = new(new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"));

    /// <summary>MF_MT_PIXEL_ASPECT_RATIO (UINT64 pair).</summary>
    public static readonly MediaAttributeKey PixelAspectRatio = new(new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"));

    /// <summary>MF_MT_DEFAULT_STRIDE (UINT32 holding a signed stride).</summary>
    public static readonly MediaAttributeKey DefaultStride = new(new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6"));

    /// <summary>MF_MT_MPEG2_PROFILE (UINT32; for H.264 an eAVEncH264VProfile).</summary>
    public static readonly MediaAttributeKey Mpeg2Profile = new(new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036"));
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = NAudioMF.MediaTypes.MFMediaType_Video;
}

/// <summary>Video subtypes: a FOURCC (or D3DFORMAT) in the first field of the media-type base GUID.</summary>
public static class VideoFormatGuids
{
    /// <summary>MFVideoFormat_H264, FCC('H264').</summary>
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");

    /// <summary>MFVideoFormat_RGB32, D3DFMT_X8R8G8B8 (22).</summary>
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");

    /// <summary>MFVideoFormat_NV12, FCC('NV12').</summary>
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

/// <summary>MFVideoInterlaceMode; the callers store it as a UINT32.</summary>
public enum VideoInterlaceMode
{
    Progressive = 2,
}
