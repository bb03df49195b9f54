using System.Runtime.InteropServices;

namespace Gartetix.Services.Recording;

/// <summary>
/// IGraphicsCaptureItemInterop (windows.graphics.capture.interop.h), on the GraphicsCaptureItem
/// activation factory: makes a capture item for a window or a monitor handle.
/// </summary>
[ComImport]
[Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IGraphicsCaptureItemInterop
{
    void CreateForWindow(IntPtr window, ref Guid iid, out IntPtr result);

    void CreateForMonitor(IntPtr monitor, ref Guid iid, out IntPtr result);
}
