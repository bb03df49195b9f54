namespace Gartetix.Core.Models.Recording;

/// <summary>
/// A manifest frame taken from the video as JPEG, with the pointer position at that time when
/// known. Kept in memory only.
/// </summary>
public class SequenceFrameRender
{
    public int TimestampMs { get; set; }
    public byte[] JpegData { get; set; } = [];
    public int EventOrder { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string SequenceType { get; set; } = string.Empty;
    public int? CursorX { get; set; }
    public int? CursorY { get; set; }
}
