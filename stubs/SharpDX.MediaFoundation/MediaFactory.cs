// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only.
using System.Runtime.InteropServices;
using NAudioMF = NAudio.MediaFoundation;

namespace SharpDX.MediaFoundation;

/// <summary>The MF creation functions; NAudio's where it has them.</summary>
public static class MediaFactory
{
    /// <summary>MFCreateSinkWriterFromURL; the byte stream may be null (the writer opens the URL).</summary>
    public static SinkWriter CreateSinkWriterFromURL(string outputURL, ComObject? byteStream, MediaAttributes attributes)
    {
        // NAudio's declaration takes RCWs; they live only for this call.
        var attributesRcw = (NAudioMF.IMFAttributes)Marshal.GetObjectForIUnknown(attributes.NativePointer);
        var byteStreamRcw = byteStream == null ? null : (NAudioMF.IMFByteStream)Marshal.GetObjectForIUnknown(byteStream.NativePointer);
        try
        {
            return new SinkWriter(Native.Call(() =>
            {
                NAudioMF.MediaFoundationInterop.MFCreateSinkWriterFromURL(outputURL, byteStreamRcw, attributesRcw, out var writer);
                return Native.Detach(writer);
            }));
        }
        finally
        {
            Marshal.ReleaseComObject(attributesRcw);
            if (byteStreamRcw != null)
            {
                Marshal.ReleaseComObject(byteStreamRcw);
            }
        }
    }

    public static MediaBuffer CreateMemoryBuffer(int maxLength) =>
        new(Native.Call(() => Native.Detach(NAudioMF.MediaFoundationApi.CreateMemoryBuffer(maxLength))));

    public static Sample CreateSample() =>
        new(Native.Call(() => Native.Detach(NAudioMF.MediaFoundationApi.CreateSample())));

    /// <summary>MFCreateDXGISurfaceBuffer: a buffer over a GPU texture, so frames reach the encoder without a copy.</summary>
    public static void CreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear, out MediaBuffer buffer)
    {
        Native.Check(Native.MFCreateDXGISurfaceBuffer(in riid, surface.NativePointer, subresourceIndex, bottomUpWhenLinear, out var pointer));
        buffer = new MediaBuffer(pointer);
    }
}
