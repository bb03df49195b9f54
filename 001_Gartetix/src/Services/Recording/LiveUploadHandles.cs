using Gartetix.Core.Models.Recording;
using Gartetix.Services.Recording.Upload;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// v2 live-upload handoff: the per-file multipart uploaders already streaming while capture
    /// is still running, plus the companion URLs for the files written only at finish.
    /// </summary>
    public sealed record LiveUploadHandles(
        LiveMultipartUploader? Main,
        LiveMultipartUploader? Ai,
        LiveMultipartUploader? Camera,
        V2CompanionUploadUrls? Companion);
}
