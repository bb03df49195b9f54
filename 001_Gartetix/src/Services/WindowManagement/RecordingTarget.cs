using Gartetix.Core.Models.WindowManagement;
using System.Drawing;

namespace Gartetix.Services.WindowManagement;

/// <summary>
/// Represents what should be recorded: a display, a window, or a region.
/// </summary>
public abstract record RecordingTarget
{
    /// <summary>
    /// Records an entire display.
    /// </summary>
    public sealed record Display(DisplayInfo Info) : RecordingTarget;

    /// <summary>
    /// Records a single application window, by the handle the window picker resolved.
    /// </summary>
    public sealed record Window(PickerWindow Info) : RecordingTarget;

    /// <summary>
    /// Records a rectangular region on a display, given in pixels.
    /// </summary>
    public sealed record Area(DisplayInfo Monitor, Rectangle Pixels) : RecordingTarget;
}
