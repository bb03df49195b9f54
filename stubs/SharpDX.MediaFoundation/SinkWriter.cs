// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only.
namespace SharpDX.MediaFoundation;

/// <summary>
/// An IMFSinkWriter; made by MediaFactory.CreateSinkWriterFromURL. NativePointer is the IMFSinkWriter
/// interface itself, which the program's GetServiceForStream call (vtable slot 12) relies on.
/// </summary>
public sealed class SinkWriter : ComObject
{
    // IMFSinkWriter vtable slots (mfreadwrite.h).
    private const int AddStreamSlot = 3;
    private const int SetInputMediaTypeSlot = 4;
    private const int BeginWritingSlot = 5;
    private const int WriteSampleSlot = 6;
    private const int FinalizeSlot = 11;

    internal SinkWriter(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    public unsafe void AddStream(MediaType targetMediaType, out int streamIndex)
    {
        uint index;
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint*, int>)Native.Slot(NativePointer, AddStreamSlot))(NativePointer, targetMediaType.NativePointer, &index));
        streamIndex = (int)index;
    }

    /// <summary>The encoding parameters may be null (the encoder's defaults).</summary>
    public unsafe void SetInputMediaType(int streamIndex, MediaType inputMediaType, MediaAttributes? encodingParameters) =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, IntPtr, int>)Native.Slot(NativePointer, SetInputMediaTypeSlot))(
            NativePointer, (uint)streamIndex, inputMediaType.NativePointer, encodingParameters?.NativePointer ?? IntPtr.Zero));

    public unsafe void BeginWriting() =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, int>)Native.Slot(NativePointer, BeginWritingSlot))(NativePointer));

    public unsafe void WriteSample(int streamIndex, Sample sample) =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, int>)Native.Slot(NativePointer, WriteSampleSlot))(NativePointer, (uint)streamIndex, sample.NativePointer));

#pragma warning disable CS0465 // IMFSinkWriter::Finalize, named as the callers call it; the destructor is DisposeBase's.
    /// <summary>Drains the encoder and completes the file.</summary>
    public unsafe void Finalize() =>
        Native.Check(((delegate* unmanaged[Stdcall]<IntPtr, int>)Native.Slot(NativePointer, FinalizeSlot))(NativePointer));
#pragma warning restore CS0465
}
