// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only.
namespace SharpDX.MediaFoundation;

/// <summary>An IMFMediaBuffer; made by MediaFactory (memory or DXGI surface).</summary>
public sealed class MediaBuffer : ComObject
{
    // IMFMediaBuffer vtable slots (mfobjects.h).
    private const int LockSlot = 3;
    private const int UnlockSlot = 4;
    private const int SetCurrentLengthSlot = 6;

    internal MediaBuffer(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>The start of the buffer's memory, writable until Unlock.</summary>
    public unsafe IntPtr Lock(out int maxLength, out int currentLength)
    {
        IntPtr data;
        uint max, current;
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, uint*, uint*, int>)Native.Slot(NativePointer, LockSlot))(NativePointer, &data, &max, &current));
        maxLength = (int)max;
        currentLength = (int)current;
        return data;
    }

    public unsafe void Unlock() =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, int>)Native.Slot(NativePointer, UnlockSlot))(NativePointer));

    /// <summary>Bytes of valid data; the encoder reads only this much.</summary>
    public unsafe int CurrentLength
    {
        set => Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)Native.Slot(NativePointer, SetCurrentLengthSlot))(NativePointer, (uint)value));
    }
}
