/*
 * Holds fixed GUIDs as shared read-only fields. The encoder properties code uses them as
 * IMFAttributes keys when it builds encoder parameters, and as ICodecAPI property identifiers when
 * it reads and sets values on the live encoder.
 */
using System;
using System.Runtime.InteropServices;

namespace Gartetix.Services.Recording.Interop
{
    /// <summary>
    /// ICodecAPI property GUIDs and related Media Foundation attribute GUIDs used with the encoder.
    /// </summary>
    public static class CodecApiGuids
    {
        /// <summary>
        /// Each value is passed unchanged as a lookup key, so it has to match exactly the
        /// identifier the encoder recognizes.
        /// </summary>
        public static readonly Guid AVEncMPVGOPSize = new Guid("95f31b26-95a4-41aa-9303-246a7fc6eef1");
        public static readonly Guid AVEncVideoForceKeyFrame = new Guid("398c1b98-8353-475a-9ef2-8f265d260345");
        public static readonly Guid AVEncMPVDefaultBPictureCount = new Guid("8d390aac-dc5c-4200-b57f-814d04babab2");
        public static readonly Guid AVEncCommonRateControlMode = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423");
        public static readonly Guid AVEncCommonQuality = new Guid("fcbf57a3-7ea5-4b0c-9644-69b40c39c391");
        public static readonly Guid AVEncCommonMeanBitRate = new Guid("f7222374-2144-4815-b550-a37f8e12ee52");
        public static readonly Guid AVEncCommonMaxBitRate = new Guid("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
        public static readonly Guid MF_MT_PEAK_BITRATE = new Guid("703F16A9-3D48-44A1-A947-6FDCFB0E6981");
    }
}
