namespace Gartetix.Capture.Engine;

using System;

/// <summary>
/// The externally supplied stream of a picked display or window that the screen-capture engine
/// records from.
/// </summary>
/// <param name="PipeWireFd">
/// The PipeWire remote fd from <c>org.freedesktop.portal.ScreenCast</c>.
/// </param>
/// <param name="NodeId">PipeWire node id.</param>
/// <param name="Kind">Display or window.</param>
/// <param name="FrameWidth">Decoded frame width in pixels.</param>
/// <param name="FrameHeight">Decoded frame height in pixels.</param>
/// <param name="LogicalX">Logical x on the desktop.</param>
/// <param name="LogicalY">Logical y on the desktop.</param>
/// <param name="LogicalWidth">
/// Logical width in points; see <see cref="PixelRatio"/> for its relation to
/// <paramref name="FrameWidth"/>.
/// </param>
/// <param name="LogicalHeight">Logical height in points.</param>
/// <param name="IsTestPattern">
/// True when no real capture source could be opened and a test pattern is recording instead.
/// </param>
/// <param name="Crop">
/// Window-only. The part of the full decoded frame that is the window's content; <c>null</c>
/// crops nothing.
/// </param>
public sealed record ScreenStream(
    int PipeWireFd,
    uint NodeId,
    CaptureSourceKind Kind,
    int FrameWidth,
    int FrameHeight,
    int LogicalX,
    int LogicalY,
    int LogicalWidth,
    int LogicalHeight,
    bool IsTestPattern = false,
    FrameCrop? Crop = null)
{
    /// <summary>
    /// Decoded pixels per logical point - what a thumbnail or an overlay needs to turn
    /// point-sized geometry into image pixels.
    /// </summary>
    /// <returns>1 over a zero-width stream rather than a division by zero.</returns>
    public double PixelRatio
    {
        // For example, a 2560-pixel frame over 1280 logical points gives 2.0. A negative logical
        // width also falls back to 1.
        get => LogicalWidth <= 0 ? 1.0 : (double)FrameWidth / LogicalWidth;
    }
}

/// <summary>
/// WHICH part of a full-surface window frame is actually the window - see
/// <see cref="ScreenStream.Crop"/>.
///
/// <para>
/// In full-frame pixel coordinates, top-left origin. The right/bottom margins are derived
/// (<see cref="Right"/>, <see cref="Bottom"/>) rather than stored, so they cannot drift out from
/// under the stored values.
/// </para>
/// </summary>
public readonly record struct FrameCrop(
    int X,
    int Y,
    int Width,
    int Height,
    int FullWidth,
    int FullHeight)
{
    /// <summary>Pixels cut from the left.</summary>
    public int X { get; init; } = X;

    /// <summary>Pixels cut from the top.</summary>
    public int Y { get; init; } = Y;

    /// <summary>Width kept.</summary>
    public int Width { get; init; } = Width;

    /// <summary>Height kept.</summary>
    public int Height { get; init; } = Height;

    /// <summary>The full frame's width before this crop.</summary>
    public int FullWidth { get; init; } = FullWidth;

    /// <summary>The full frame's height before this crop.</summary>
    public int FullHeight { get; init; } = FullHeight;

    /// <summary>
    /// Pixels cut from the right.
    /// </summary>
    /// <returns><see cref="FullWidth"/> minus <see cref="X"/> minus <see cref="Width"/>.</returns>
    public int Right => FullWidth - X - Width;

    /// <summary>
    /// Pixels cut from the bottom.
    /// </summary>
    /// <returns><see cref="FullHeight"/> minus <see cref="Y"/> minus <see cref="Height"/>.</returns>
    public int Bottom => FullHeight - Y - Height;

    /// <summary>
    /// The stream with its decoded size and its content rectangle corrected to account for
    /// <paramref name="crop"/>.
    ///
    /// <list type="bullet">
    /// <item>A <c>null</c> or degenerate crop returns the stream with only its frame size set to
    /// the measured one - the common case, a display.</item>
    /// <item>Only a <see cref="CaptureSourceKind.Window"/> is ever cropped: a display's stream is
    /// the whole monitor by definition, nothing to cut.</item>
    /// <item>The returned stream's frame IS the content rectangle, carrying a
    /// <see cref="FrameCrop"/> that places it within the ORIGINAL full frame.</item>
    /// </list>
    /// </summary>
    /// <param name="stream">The stream as the screencast reported it.</param>
    /// <param name="fullWidth">Measured frame width in pixels.</param>
    /// <param name="fullHeight">Measured frame height in pixels.</param>
    /// <param name="crop">
    /// The content rectangle in full-frame pixels as x, y, width and height; <c>null</c> for no crop.
    /// </param>
    /// <returns>The stream to record from; carrying the measured frame size when nothing is cropped.</returns>
    public static ScreenStream Apply(
        ScreenStream stream,
        int fullWidth,
        int fullHeight,
        (int x, int y, int width, int height)? crop)
    {
        // The measured size replaces the reported one even when no crop applies, so every return
        // path carries it.
        var effective = stream with { FrameWidth = fullWidth, FrameHeight = fullHeight };

        // Croppable only for a window, with a non-empty rectangle that lies inside the frame and
        // is smaller than it - anything else is no crop, not a crop to fail about.
        if (stream.Kind != CaptureSourceKind.Window || crop is not (var x, var y, var width, var height) ||
            width <= 0 || height <= 0 || x < 0 || y < 0 ||
            x + width > fullWidth || y + height > fullHeight ||
            (width == fullWidth && height == fullHeight))
        {
            // A crop equal to the whole frame, or one reaching past an edge by even one pixel,
            // returns here uncropped and throws nothing.
            return effective;
        }

        // The full frame's pixels per logical point, so the cropped logical size follows the
        // same ratio.
        var ratio = stream.LogicalWidth > 0 ? (double)fullWidth / stream.LogicalWidth : 1.0;

        // Example: a measured full width of 2560 over 1280 logical points gives a ratio of 2.0. A
        // 1600x1000 crop at (100, 80) then becomes 800x500 points, and Right = 2560 - 100 - 1600 =
        // 860. The ratio uses the measured width, not the stream's reported FrameWidth. The
        // logical origin becomes 0,0 because the recorded frame now starts at the crop's corner,
        // and its place in the full frame is kept only in Crop.
        return effective with
        {
            FrameWidth = width,
            FrameHeight = height,
            LogicalX = 0,
            LogicalY = 0,
            LogicalWidth = (int)Math.Round(width / ratio),
            LogicalHeight = (int)Math.Round(height / ratio),
            Crop = new FrameCrop(x, y, width, height, fullWidth, fullHeight),
        };
    }
}
