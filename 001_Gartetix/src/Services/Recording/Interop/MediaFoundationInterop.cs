using SharpDX;
using SharpDX.MediaFoundation;
using Gartetix.Utilities;
using System;
using System.Runtime.InteropServices;

namespace Gartetix.Services.Recording.Interop
{
    /// <summary>
    /// Manual Media Foundation and Direct3D interop for calls SharpDX doesn't wrap.
    /// </summary>
    public static class MediaFoundationInterop
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetServiceForStreamDelegate(
            nint sinkWriter,
            int streamIndex,
            ref Guid serviceGuid,
            ref Guid interfaceGuid,
            out nint ppvObject);

        /// <remarks>
        ///   HRESULT GetServiceForStream(DWORD dwStreamIndex, REFGUID guidService,
        ///                               REFIID riid, PVOID *ppvObject);
        /// Called through the IMFSinkWriter vtable, slot 12.
        /// </remarks>
        public static int GetServiceForStream(nint sinkWriter, int streamIndex, Guid serviceGuid, Guid interfaceGuid, out nint ppvObject)
        {
            ppvObject = IntPtr.Zero;
            try
            {
                var vtable = Marshal.ReadIntPtr(sinkWriter);
                // Slot index is fixed by the IMFSinkWriter vtable layout; IUnknown fills slots 0
                // to 2, and any change in interface order breaks this call.
                var methodPtr = Marshal.ReadIntPtr(vtable, 12 * IntPtr.Size); // IMFSinkWriter::GetServiceForStream
                var fn = Marshal.GetDelegateForFunctionPointer<GetServiceForStreamDelegate>(methodPtr);
                // The native pointer must be an IMFSinkWriter, not an arbitrary COM object, or the
                // slot read calls an unrelated method.
                return fn(sinkWriter, streamIndex, ref serviceGuid, ref interfaceGuid, out ppvObject);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[MF_INTEROP] Failed to call GetServiceForStream via vtable");
                // Exceptions become E_FAIL so callers only need to test the HRESULT.
                return unchecked((int)0x80004005); // E_FAIL
            }
        }

        // MF_SINK_WRITER_CODECAPI - service GUID used as the fallback when asking the encoder for ICodecAPI.
        public static readonly Guid MF_SINK_WRITER_CODECAPI = new Guid("9B37BA4B-9EFC-4D0A-8A8D-048EFACA485A");

        // MF_SINK_WRITER_DISABLE_THROTTLING
        public static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new Guid("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");

        /// <summary>
        /// The HRESULT is returned directly; the Unicode charset has no effect because the
        /// signature takes no strings.
        /// </summary>
        [DllImport("d3d11.dll", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern uint CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        /// <summary>Container type attribute and the fragmented MP4 container type.</summary>
        public static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new Guid("150FF23F-4ABC-478B-AC4F-E1916FBA1CCA");
        public static readonly Guid MFTranscodeContainerType_FMPEG4 = new Guid("9BA876F1-419F-4B77-A1E0-35959D9D4004");

        /// <summary>Maximum coded video sequences per fragment.</summary>
        public static readonly Guid MF_MPEG4SINK_MAX_CODED_SEQUENCES_PER_FRAGMENT = new Guid("FC1B3BD6-692D-4CE5-9299-738AA5463E9A");

        /// <summary>
        /// Request a fragmented MP4, so flushed fragments of a recording that was never finalized
        /// remain playable.
        /// </summary>
        public static void ApplyFragmentedMp4(MediaAttributes attributes)
        {
            attributes.Set(MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType_FMPEG4);
            // One coded sequence per fragment: every sync sample starts a new fragment.
            attributes.Set(MF_MPEG4SINK_MAX_CODED_SEQUENCES_PER_FRAGMENT, 1);
        }

        /// <summary>
        /// Creates a WinRT IDirect3DDevice from a DXGI device, for use with Windows.Graphics.Capture.
        ///
        /// Uses P/Invoke to Windows API function: CreateDirect3D11DeviceFromDXGIDevice (d3d11.dll).
        /// </summary>
        /// <param name="dxgiDevice">Raw pointer to IDXGIDevice</param>
        /// <returns>IDirect3DDevice pointer, or zero on failure</returns>
        public static IntPtr CreateDirect3DDeviceFromDXGI(IntPtr dxgiDevice)
        {
            try
            {
                // Call Windows API to create WinRT Direct3D device from DXGI device
                uint result = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out IntPtr graphicsDevice);

                // Any nonzero HRESULT, including success codes other than S_OK, is treated as
                // failure.
                if (result != 0)
                {
                    Logger.Error($"[D3D_INTEROP] CreateDirect3D11DeviceFromDXGIDevice failed with HRESULT: 0x{result:X8}");
                    return IntPtr.Zero;
                }

                if (graphicsDevice == IntPtr.Zero)
                {
                    Logger.Error("[D3D_INTEROP] CreateDirect3D11DeviceFromDXGIDevice returned null pointer");
                    return IntPtr.Zero;
                }

                Logger.Debug($"[D3D_INTEROP] Successfully created IDirect3DDevice from DXGI device");
                // The caller owns the returned reference and must release it.
                return graphicsDevice;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[D3D_INTEROP] Exception in CreateDirect3DDeviceFromDXGI");
                return IntPtr.Zero;
            }
        }
    }
}
