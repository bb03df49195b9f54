using System.Runtime.InteropServices;

namespace Gartetix.Services.Recording.Interop;

/// <summary>
/// The encoder MFT's ICodecAPI (strmif.h). Slots are declared in the SDK's order up to SetValue,
/// the last one called; a failed HRESULT throws (COMException), which the callers catch.
/// </summary>
[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICodecAPI
{
    // IsSupported and IsModifiable answer S_FALSE for "no", which must not be lost.
    [PreserveSig]
    int IsSupported(ref Guid api);

    [PreserveSig]
    int IsModifiable(ref Guid api);

    void GetParameterRange(ref Guid api, out PROPVARIANT valueMin, out PROPVARIANT valueMax, out PROPVARIANT steppingDelta);

    void GetParameterValues(ref Guid api, out IntPtr values, out uint valuesCount);

    void GetDefaultValue(ref Guid api, out PROPVARIANT value);

    void GetValue(ref Guid api, out PROPVARIANT value);

    void SetValue(ref Guid api, ref PROPVARIANT value);
}

/// <summary>
/// A VARIANT as ICodecAPI passes it: the type tag at 0 and the value at 8. Only the 32-bit
/// unsigned member is read or written; the size covers the largest member (two pointers on x64).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct PROPVARIANT
{
    [FieldOffset(0)]
    public ushort vt;

    [FieldOffset(8)]
    public uint ulVal;
}
