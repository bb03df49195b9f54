using System.Runtime.InteropServices;

namespace Gartetix.Services.Recording.Interop;

/// <summary>
/// ID3D10Multithread (d3d10.h), which a D3D11 device also answers: turns on the lock that
/// serializes calls on its immediate context. Enter and Leave hold their vtable slots.
/// </summary>
[ComImport]
[Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ID3D10Multithread
{
    [PreserveSig]
    void Enter();

    [PreserveSig]
    void Leave();

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Bool)]
    bool SetMultithreadProtected([MarshalAs(UnmanagedType.Bool)] bool protect);
}

/// <summary>
/// IDirect3DDxgiInterfaceAccess (windows.graphics.directx.direct3d11.interop.h): reaches the DXGI
/// or D3D11 object behind a WinRT Direct3D surface. The returned pointer carries a reference.
/// </summary>
[ComImport]
[Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDirect3DDxgiInterfaceAccess
{
    IntPtr GetInterface([In] ref Guid iid);
}
