// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only.
using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation;

/// <summary>
/// The calls into Media Foundation. An object's methods are called through its vtable, as SharpDX
/// does: the encoders set an object up on one thread and feed it from others, and a runtime-callable
/// wrapper would tie the object to the apartment that made it.
/// </summary>
internal static unsafe class Native
{
    /// <summary>The function in the given slot of a COM object's vtable (IUnknown fills slots 0 to 2).</summary>
    internal static void* Slot(IntPtr comObject, int slot) => (*(void***)comObject)[slot];

    /// <summary>A failed HRESULT becomes SharpDXException, the type the callers catch.</summary>
    internal static void Check(int hr) => new Result(hr).CheckError();

    /// <summary>
    /// Runs a call of NAudio's MF interop. NAudio declares those without PreserveSig, so a failed
    /// HRESULT comes back as a .NET exception; it is thrown again as SharpDXException with that code.
    /// </summary>
    internal static T Call<T>(Func<T> call)
    {
        try
        {
            return call();
        }
        catch (Exception ex) when (ex is not TypeLoadException)
        {
            throw new SharpDXException(new Result(ex.HResult), ex.Message);
        }
    }

    /// <summary>
    /// Takes one reference to the native interface out of an RCW that NAudio returned and drops the
    /// RCW, so the wrapper alone owns the object and Dispose frees it at once.
    /// </summary>
    internal static IntPtr Detach<T>(T rcw) where T : class
    {
        try
        {
            return Marshal.GetComInterfaceForObject(rcw, typeof(T));
        }
        finally
        {
            Marshal.ReleaseComObject(rcw);
        }
    }

    /// <summary>mfapi.h; NAudio has no DXGI buffer.</summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFCreateDXGISurfaceBuffer(
        in Guid riid, IntPtr punkSurface, int uSubresourceIndex, [MarshalAs(UnmanagedType.Bool)] bool fBottomUpWhenLinear, out IntPtr ppBuffer);
}
