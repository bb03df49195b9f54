namespace Gartetix.Features.Recording;

/// <summary>
/// What the last recording captured, so the record shortcut can start the same kind again; Display
/// comes first as the default.
/// </summary>
public enum CaptureMode
{
    Display,
    Window,
    Area
}
