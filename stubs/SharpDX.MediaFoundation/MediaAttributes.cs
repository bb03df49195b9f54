// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only.
using NAudioMF = NAudio.MediaFoundation;

namespace SharpDX.MediaFoundation;

/// <summary>An IMFAttributes store (MFCreateAttributes, through NAudio).</summary>
public class MediaAttributes : ComObject
{
    // IMFAttributes vtable slots (mfobjects.h).
    private const int SetUINT32Slot = 21;
    private const int SetUINT64Slot = 22;
    private const int SetGUIDSlot = 24;

    public MediaAttributes(int capacity)
        : base(Native.Call(() => Native.Detach(NAudioMF.MediaFoundationApi.CreateAttributes(capacity))))
    {
    }

    /// <summary>For MediaType: IMFMediaType begins with the IMFAttributes methods.</summary>
    protected MediaAttributes(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>MF keeps a boolean attribute as a UINT32 of 0 or 1.</summary>
    public void Set(Guid guidKey, bool value) => Set(guidKey, value ? 1 : 0);

    public unsafe void Set(Guid guidKey, int value) =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)Native.Slot(NativePointer, SetUINT32Slot))(NativePointer, &guidKey, unchecked((uint)value)));

    /// <summary>UINT64, which also carries the packed pairs (frame size, frame rate, aspect ratio).</summary>
    public unsafe void Set(Guid guidKey, long value) =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)Native.Slot(NativePointer, SetUINT64Slot))(NativePointer, &guidKey, unchecked((ulong)value)));

    public unsafe void Set(Guid guidKey, Guid value) =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)Native.Slot(NativePointer, SetGUIDSlot))(NativePointer, &guidKey, &value));
}

/// <summary>An IMFMediaType (MFCreateMediaType, through NAudio).</summary>
public sealed class MediaType : MediaAttributes
{
    public MediaType()
        : base(Native.Call(() => Native.Detach(NAudioMF.MediaFoundationApi.CreateMediaType())))
    {
    }
}
