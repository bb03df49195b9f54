namespace Gartetix.Capture.Portal;

using Microsoft.Win32.SafeHandles;
using System;
using System.Threading;
using System.Threading.Tasks;

public static class PortalSourceTypes
{
    /// <summary>
    /// These are bit flags for the portal's types option, so Monitor | Window is 3.
    /// </summary>
    public const uint Monitor = 1;
    public const uint Window = 2;
}

/// <summary>
/// The narration picker asks for a window while the take itself only records monitors, so the two pickers cannot share a session.
/// </summary>
public interface IScreenCastSession : IAsyncDisposable
{
    event EventHandler? Closed;
    Task<PortalStartResult> StartAsync(uint sourceTypes, string? restoreToken, CancellationToken cancellationToken);
    Task<SafeFileHandle> OpenPipeWireRemoteAsync();
}
