using SharpDX.MediaFoundation;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>
/// Singleton for managing Media Foundation lifecycle across all recording components.
/// Uses reference counting with thread-safe lock to ensure MediaManager.Startup/Shutdown
/// are called exactly once per application lifetime, regardless of how many recorders exist.
/// </summary>
public sealed class MediaFoundationManager
{
    /// <summary>
    /// Lazy gives thread-safe creation on first use by default.
    /// </summary>
    private static readonly Lazy<MediaFoundationManager> _instance = new(() => new());

    private int _refCount;
    private readonly object _lock = new();

    /// <summary>
    /// Gets the singleton instance.
    /// </summary>
    public static MediaFoundationManager Instance => _instance.Value;

    private MediaFoundationManager() { }

    /// <summary>
    /// Initializes Media Foundation on first call. Subsequent calls only increment reference count.
    /// Must be paired with Shutdown().
    /// </summary>
    public void Startup()
    {
        lock (_lock)
        {
            if (_refCount == 0)
            {
                try
                {
                    // Lite startup, without the full socket initialization.
                    MediaManager.Startup(fullStartup: false);
                    Logger.Info("[MF_MANAGER] Media Foundation started");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[MF_MANAGER] Failed to start Media Foundation");
                    // The count is not raised on failure, so the next Startup tries to start
                    // again.
                    throw;
                }
            }
            // Raised after a successful start, so it counts only callers that hold a running
            // engine.
            _refCount++;
            Logger.Debug($"[MF_MANAGER] Reference count: {_refCount}");
        }
    }

    /// <summary>
    /// Shuts down Media Foundation when reference count reaches zero.
    /// Must be called once for each Startup() call.
    /// </summary>
    public void Shutdown()
    {
        lock (_lock)
        {
            // Extra Shutdown calls are ignored instead of driving the count negative.
            if (_refCount == 0)
            {
                Logger.Warning("[MF_MANAGER] Shutdown called but refCount already 0");
                return;
            }

            _refCount--;
            Logger.Debug($"[MF_MANAGER] Reference count: {_refCount}");

            if (_refCount == 0)
            {
                try
                {
                    MediaManager.Shutdown();
                    Logger.Info("[MF_MANAGER] Media Foundation shutdown");
                }
                catch (Exception ex)
                {
                    // A failed shutdown is logged only; the count is already zero, so a later
                    // Startup starts the engine again.
                    Logger.Error(ex, "[MF_MANAGER] Error shutting down Media Foundation");
                }
            }
        }
    }

    /// <summary>
    /// Gets the current reference count (for debugging/testing).
    /// </summary>
    public int GetReferenceCount()
    {
        lock (_lock)
        {
            return _refCount;
        }
    }
}
