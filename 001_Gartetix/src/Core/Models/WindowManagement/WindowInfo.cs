using System.Drawing;

namespace Gartetix.Core.Models.WindowManagement;

/// <summary>
/// A top-level window to record. Bounds are in physical pixels.
/// </summary>
public class WindowInfo
{
    public IntPtr Handle { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public Rectangle Bounds { get; set; }
    public int ProcessId { get; set; }
    public bool IsMinimized { get; set; }

    /// <summary>False for a window on another virtual desktop.</summary>
    public bool IsVisible { get; set; }
}
