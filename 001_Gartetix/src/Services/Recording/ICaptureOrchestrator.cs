using Gartetix.Core.Models.Recording;
using SharpDX.Direct3D11;

namespace Gartetix.Services.Recording;

/// <summary>
/// The two screen-capture streams of a recording (main without cursor, AI with cursor), as the
/// recording manager drives them; <see cref="CaptureOrchestrator"/> is the one implementation.
/// </summary>
public interface ICaptureOrchestrator : IDisposable
{
    event EventHandler<CapturedFrameData>? FrameReceived;
    event EventHandler<CapturedFrameData>? AiFrameReceived;
    event EventHandler<CaptureInterruption>? CaptureInterrupted;

    void Initialize();
    Device GetMainCaptureDevice();
    Device GetAiCaptureDevice();
    Task StartCaptureAsync(RecordingSession session, string displayId, System.Drawing.Rectangle recordingArea);
    Task StartAiCaptureAfterMainReadyAsync();
    void Pause();
    void Resume();
    void Stop();
    Task<bool> RestartCaptureAsync();
    (int width, int height) GetCaptureDimensions();
}
