// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only.
namespace SharpDX.MediaFoundation;

/// <summary>An IMFSample; made by MediaFactory.CreateSample.</summary>
public sealed class Sample : ComObject
{
    // IMFSample vtable slots (mfobjects.h): the 33 of IUnknown and IMFAttributes come first.
    private const int SetSampleTimeSlot = 36;
    private const int SetSampleDurationSlot = 38;
    private const int GetBufferCountSlot = 39;
    private const int AddBufferSlot = 42;

    internal Sample(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>Presentation time in 100 ns units.</summary>
    public unsafe long SampleTime
    {
        set => Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)Native.Slot(NativePointer, SetSampleTimeSlot))(NativePointer, value));
    }

    /// <summary>Duration in 100 ns units.</summary>
    public unsafe long SampleDuration
    {
        set => Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)Native.Slot(NativePointer, SetSampleDurationSlot))(NativePointer, value));
    }

    public unsafe int BufferCount
    {
        get
        {
            uint count;
            Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)Native.Slot(NativePointer, GetBufferCountSlot))(NativePointer, &count));
            return (int)count;
        }
    }

    /// <summary>The sample takes its own reference, so the caller may dispose its buffer afterwards.</summary>
    public unsafe void AddBuffer(MediaBuffer buffer) =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Native.Slot(NativePointer, AddBufferSlot))(NativePointer, buffer.NativePointer));
}
