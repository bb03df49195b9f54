/*
 * Names the AAC and H.264 encoder choices the capture code can select.
 */
namespace Gartetix.Capture.Encoding;

public enum AacEncoderKind { FdkAac, Avenc, VoAac }

public enum VideoEncoderKind { VaH264, NvH264, OpenH264, X264 }
