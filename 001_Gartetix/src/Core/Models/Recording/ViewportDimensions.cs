namespace Gartetix.Core.Models.Recording;

/// <summary>
/// The recorded area's size in pixels and its display scale, sent with the completed recording.
/// </summary>
public class ViewportDimensions
{
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>1 until the recorder knows the display's scale.</summary>
    public double ScaleFactor { get; set; } = 1.0;
}
