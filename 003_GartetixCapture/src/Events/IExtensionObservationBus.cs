/*
 * Defines a connection that raises focus, pointer-button and owner changes, accepts named method
 * calls and reads back a version number.
 */
namespace Gartetix.Capture.Events;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IExtensionObservationBus : IAsyncDisposable
{
    Task<bool> ConnectAsync(CancellationToken cancellationToken);
    Task CallAsync(string method);
    Task<uint> ReadVersionAsync();
    event EventHandler<FocusChange>? FocusChanged;
    event EventHandler<PointerButton>? Pointer;
    event EventHandler<bool>? OwnerChanged;
}
