/*
 * Turns a raw monitor or window handle into a WinRT GraphicsCaptureItem by going through the COM
 * interop factory. Each create method asks ActivationFactory.Get for the GraphicsCaptureItem
 * factory and wraps it as IGraphicsCaptureItemInterop. It then asks that interface for an item
 * using the stored interface id and wraps the returned pointer with FromAbi. Every failure is
 * logged and becomes a null result: a zero pointer, a failed cast, or an exception raised from a
 * failing HRESULT. Once the factory pointer has been obtained, it is released in finally on every
 * path.
 */
using System;
using System.Runtime.InteropServices;
using Gartetix.Utilities;
using Windows.Graphics.Capture;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Helper class to create GraphicsCaptureItem for monitors and windows using COM interop
    /// </summary>
    public static class CaptureHelper
    {
        // GraphicsCaptureItem GUID
        private static readonly Guid GraphicsCaptureItemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        /// <summary>
        /// Creates a GraphicsCaptureItem for the specified monitor handle (HMONITOR) using COM factory
        /// </summary>
        public static GraphicsCaptureItem? CreateItemForMonitor(IntPtr hMonitor)
        {
            // Declared outside the try so finally can see it; if Get throws, it is still zero and
            // nothing is released.
            IntPtr factory = IntPtr.Zero;
            try
            {
                Logger.Debug($"[CAPTURE_HELPER] Creating GraphicsCaptureItem for monitor: 0x{hMonitor:X}");

                // Get the activation factory for GraphicsCaptureItem
                factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
                // A zero pointer is handled as a plain failure here; a failing HRESULT inside Get
                // arrives instead as an exception and is caught below.
                if (factory == IntPtr.Zero)
                {
                    Logger.Error("[CAPTURE_HELPER] Failed to get activation factory");
                    return null;
                }

                // Cast to IGraphicsCaptureItemInterop
                var interop = Marshal.GetObjectForIUnknown(factory) as IGraphicsCaptureItemInterop;
                if (interop == null)
                {
                    Logger.Error("[CAPTURE_HELPER] Failed to get IGraphicsCaptureItemInterop");
                    return null;
                }

                // Create the capture item for the monitor
                var iid = GraphicsCaptureItemGuid;
                // The interface id is passed by ref, and a static readonly field can't be passed
                // by ref outside a static constructor, so it is copied into a local first.
                interop.CreateForMonitor(hMonitor, ref iid, out IntPtr itemPtr);
                
                if (itemPtr == IntPtr.Zero)
                {
                    Logger.Error("[CAPTURE_HELPER] CreateForMonitor returned null");
                    return null;
                }

                // Convert IntPtr to GraphicsCaptureItem
                var item = GraphicsCaptureItem.FromAbi(itemPtr);
                Logger.Success($"[CAPTURE_HELPER] GraphicsCaptureItem created for monitor: {item.DisplayName}");
                return item;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[CAPTURE_HELPER] Failed to create GraphicsCaptureItem for monitor");
                return null;
            }
            finally
            {
                if (factory != IntPtr.Zero)
                {
                    // Balances the reference handed out by RoGetActivationFactory; the object
                    // built by GetObjectForIUnknown keeps its own reference, so this release
                    // doesn't invalidate it.
                    Marshal.Release(factory);
                }
            }
        }

        /// <summary>
        /// Creates a GraphicsCaptureItem for the specified window handle (HWND)
        /// </summary>
        public static GraphicsCaptureItem? CreateItemForWindow(IntPtr hWnd)
        {
            // Mirrors CreateItemForMonitor step for step; only the interop call and the log text
            // differ.
            IntPtr factory = IntPtr.Zero;
            try
            {
                Logger.Debug($"[CAPTURE_HELPER] Creating GraphicsCaptureItem for window: 0x{hWnd:X}");

                // Get the activation factory for GraphicsCaptureItem
                factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
                if (factory == IntPtr.Zero)
                {
                    Logger.Error("[CAPTURE_HELPER] Failed to get activation factory");
                    return null;
                }

                // Cast to IGraphicsCaptureItemInterop
                var interop = Marshal.GetObjectForIUnknown(factory) as IGraphicsCaptureItemInterop;
                if (interop == null)
                {
                    Logger.Error("[CAPTURE_HELPER] Failed to get IGraphicsCaptureItemInterop");
                    return null;
                }

                // Create the capture item for the window
                var iid = GraphicsCaptureItemGuid;
                // A thrown exception and a zero itemPtr both end in a null return for the window
                // case.
                interop.CreateForWindow(hWnd, ref iid, out IntPtr itemPtr);
                
                if (itemPtr == IntPtr.Zero)
                {
                    Logger.Error("[CAPTURE_HELPER] CreateForWindow returned null");
                    return null;
                }

                // Convert IntPtr to GraphicsCaptureItem
                var item = GraphicsCaptureItem.FromAbi(itemPtr);
                Logger.Success($"[CAPTURE_HELPER] GraphicsCaptureItem created for window: {item.DisplayName}");
                return item;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[CAPTURE_HELPER] Failed to create GraphicsCaptureItem for window");
                return null;
            }
            finally
            {
                if (factory != IntPtr.Zero)
                {
                    Marshal.Release(factory);
                }
            }
        }
    }

    /// <summary>
    /// Helper class for WinRT activation factories
    /// </summary>
    internal static class ActivationFactory
    {
        /// <summary>
        /// With PreserveSig false, a failing HRESULT from each of these imports is thrown as an
        /// exception instead of returned, so Get has no status codes to check.
        /// </summary>
        [DllImport("api-ms-win-core-winrt-l1-1-0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void RoGetActivationFactory(
            IntPtr runtimeClassId,
            [In] ref Guid iid,
            out IntPtr factory);

        [DllImport("api-ms-win-core-winrt-string-l1-1-0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void WindowsCreateString(
            [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
            int length,
            out IntPtr hstring);

        [DllImport("api-ms-win-core-winrt-string-l1-1-0.dll", ExactSpelling = true, PreserveSig = false)]
        private static extern void WindowsDeleteString(IntPtr hstring);

        /// <summary>
        /// Gets the activation factory for the specified WinRT type
        /// </summary>
        public static IntPtr Get(string typeName)
        {
            // Only hString is released here; the factory pointer goes back to the caller, who owns
            // it and must call Marshal.Release, as both create methods do.
            IntPtr hString = IntPtr.Zero;
            IntPtr factory = IntPtr.Zero;

            try
            {
                // Create HSTRING from the type name
                WindowsCreateString(typeName, typeName.Length, out hString);

                // Get activation factory (IID for IActivationFactory)
                var iid = new Guid("00000000-0000-0000-C000-000000000046");
                // If this throws, finally still deletes the HSTRING and the exception reaches the
                // caller's catch.
                RoGetActivationFactory(hString, ref iid, out factory);

                return factory;
            }
            finally
            {
                if (hString != IntPtr.Zero)
                {
                    WindowsDeleteString(hString);
                }
            }
        }
    }
}
