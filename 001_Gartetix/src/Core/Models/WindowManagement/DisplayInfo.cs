using System.Drawing;

namespace Gartetix.Core.Models.WindowManagement;

/// <summary>
/// One monitor as Windows reports it. Bounds and WorkingArea are in physical pixels.
/// </summary>
public class DisplayInfo
{
    /// <summary>The name shown in logs and sent as the recording's display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The monitor's own name (e.g. its model), when Windows has one.</summary>
    public string? FriendlyName { get; set; }

    /// <summary>The GDI device name, e.g. \\.\DISPLAY1.</summary>
    public string DeviceName { get; set; } = string.Empty;

    public Rectangle Bounds { get; set; }

    /// <summary>Bounds less the taskbar and docked bars.</summary>
    public Rectangle WorkingArea { get; set; }

    /// <summary>The HMONITOR.</summary>
    public IntPtr Handle { get; set; }

    public bool IsPrimary { get; set; }

    /// <summary>Physical pixels per logical pixel (1.5 at 144 dpi).</summary>
    public double DpiScale { get; set; } = 1.0;
}
