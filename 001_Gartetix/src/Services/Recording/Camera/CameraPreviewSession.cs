/*
 * Gives each preview consumer its own handle on the process-wide shared capture session.
 * StartAsync subscribes to the shared preview frames and registers one preview consumer for a
 * device, while StopAsync and Dispose unsubscribe and remove that registration. Switching to
 * another device stops first and then re-adds, so a handle holds at most one registration at a
 * time. Frames are forwarded unchanged on whatever thread the shared session raises them.
 */
using System.Windows.Media.Imaging;

namespace Gartetix.Services.Recording.Camera;

/// <summary>
/// Disposable preview handle.
/// Delegates to SharedCameraCaptureSession for the heavy capture work.
/// </summary>
public sealed class CameraPreviewSession : IDisposable
{
    private readonly SharedCameraCaptureSession _shared = SharedCameraCaptureSession.Instance;
    private bool _subscribed;
    private bool _isActive;
    private string? _activeDeviceId;

    public event Action<BitmapSource>? FrameAvailable;

    public bool IsRunning => _shared.IsPreviewRunning && _isActive;

    public async Task StartAsync(string deviceId)
    {
        // Restarting with the active device does nothing, so no second consumer registration is
        // added.
        if (_isActive && string.Equals(_activeDeviceId, deviceId, StringComparison.Ordinal))
        {
            return;
        }

        if (_isActive)
        {
            await StopInternalAsync().ConfigureAwait(false);
        }

        if (!_subscribed)
        {
            _shared.PreviewFrameAvailable += OnPreviewFrameAvailable;
            _subscribed = true;
        }

        await _shared.AddPreviewConsumerAsync(deviceId).ConfigureAwait(false);
        _isActive = true;
        _activeDeviceId = deviceId;
    }

    public Task StopAsync() => StopInternalAsync();

    private Task StopInternalAsync()
    {
        if (!_isActive)
        {
            return Task.CompletedTask;
        }

        // Flags are cleared before the removal is awaited, so a repeated stop returns at once
        // instead of removing a consumer twice.
        _isActive = false;
        _activeDeviceId = null;

        if (_subscribed)
        {
            _shared.PreviewFrameAvailable -= OnPreviewFrameAvailable;
            _subscribed = false;
        }

        return _shared.RemovePreviewConsumerAsync();
    }

    private void OnPreviewFrameAvailable(BitmapSource frame) => FrameAvailable?.Invoke(frame);

    public void Dispose() => StopInternalAsync().GetAwaiter().GetResult();
}
