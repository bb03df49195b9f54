/*
 * Defines a source that can be started and stopped and raises Typed with typed input.
 */
namespace Gartetix.Capture.Events;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface ITypedTextSource : IAsyncDisposable
{
    Task<bool> StartAsync(CancellationToken cancellationToken);
    Task StopAsync();
    event EventHandler<TypedInput>? Typed;
}
