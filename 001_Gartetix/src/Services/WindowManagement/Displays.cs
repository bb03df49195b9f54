using System.Runtime.InteropServices;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Localization;

namespace Gartetix.Services.WindowManagement;

/// <summary>Cross-window display queries (Launcher and Record).</summary>
public static class Displays
{
    /// <summary>Live list of displays; primary first. Refreshes hit-rects (window moves).</summary>
    public static List<DisplayInfo> All()
    {
        DisplayManager.Instance.Refresh();
        var all = DisplayManager.Instance.GetAllDisplays();
        // OrderByDescending on a bool puts true first and is stable, so the primary leads and the
        // rest keep the manager's order.
        return all.OrderByDescending(d => d.IsPrimary).ToList();
    }

    /// <summary>Display the cursor is on, else primary, else the first.</summary>
    public static DisplayInfo? AtPointer(IReadOnlyList<DisplayInfo> displays)
    {
        GetCursorPos(out var p);
        // A cursor on no listed display (e.g. a gap between monitors) falls to primary, then the
        // first; an empty list gives null.
        return displays.FirstOrDefault(d => d.Bounds.Contains(p.X, p.Y))
            ?? displays.FirstOrDefault(d => d.IsPrimary)
            ?? displays.FirstOrDefault();
    }

    /// <summary>
    /// Stable display identity: the PnP device path (e.g. <c>\\?\DISPLAY#DELA057#…#{e6f07b5f…}</c>)
    /// from the EDD_GET_DEVICE_INTERFACE_NAME query — unique per physical monitor. Device name on failure.
    /// </summary>
    public static string StableId(DisplayInfo display)
    {
        // cb must be set to the struct size before the call, or EnumDisplayDevices rejects the
        // buffer.
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };

        // Querying with the adapter device name and index 0 returns the first monitor on it; the
        // flag makes DeviceID the interface path instead of the hardware id.
        if (EnumDisplayDevices(display.DeviceName, 0, ref dd, EDD_GET_DEVICE_INTERFACE_NAME)
          && !string.IsNullOrEmpty(dd.DeviceID))
            return dd.DeviceID;

        // Device names like \\.\DISPLAY1 can move between monitors after replugging, so this
        // fallback id may resolve to a different screen.
        return display.DeviceName;
    }

    /// <summary>Display with this id; null if absent/unplugged.</summary>
    public static DisplayInfo? WithStableId(IReadOnlyList<DisplayInfo> displays, string? id)
        => !string.IsNullOrEmpty(id)
            ? displays.FirstOrDefault(d => string.Equals(StableId(d), id, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>Point subtitle detail: resolution, " — main" on the primary in multi-monitor.</summary>
    public static string Detail(DisplayInfo display, int count)
    {
        // The label is in the display's bounds units, not rescaled for DPI as AreaSizeText does.
        var size = SizeTexts.Of(display.Bounds.Width, display.Bounds.Height);
        return count > 1 && display.IsPrimary
            ? S.Launcher_Display_MainSubtitle(size)
            : size;
    }

    /// <summary>Friendly name, else "Display 2". Strips the system's DISPLAY prefix.</summary>
    public static string Name(DisplayInfo display)
    {
        if (!string.IsNullOrEmpty(display.FriendlyName)) return display.FriendlyName!;

        var device = display.DeviceName;
        // "\\.\DISPLAY2" yields "2" for the numbered label; any other device name is shown
        // verbatim.
        return device.StartsWith(@"\\.\DISPLAY", StringComparison.OrdinalIgnoreCase)
            ? S.Sources_DisplayNumber(device[@"\\.\DISPLAY".Length..])
            : device;
    }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);

    /// <summary>EnumDisplayDevices flag: return the PnP device interface in DeviceID.</summary>
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x00000001;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplayDevices(string device, uint index, ref DISPLAY_DEVICE info, uint flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DISPLAY_DEVICE
    {
        /// <summary>
        /// The field order and SizeConst values must match the native layout, or cb and the offsets
        /// of DeviceID go wrong.
        /// </summary>
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    private struct POINT { public int X, Y; }
}
