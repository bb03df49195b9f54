namespace Gartetix.Core.Models.Recording;

/// <summary>
/// The single-file upload targets of a recording. Audio, Events and Thumbnail are always present,
/// empty when the server gave none.
/// </summary>
public class UploadUrls
{
    public UploadUrlInfo? Video { get; set; }
    public UploadUrlInfo Audio { get; set; } = new();
    public UploadUrlInfo Events { get; set; } = new();
    public UploadUrlInfo? NormalizedEvents { get; set; }
    public UploadUrlInfo? SegmentsManifest { get; set; }
    public UploadUrlInfo Thumbnail { get; set; } = new();
    public UploadUrlInfo? AiInferenceVideo { get; set; }
}
