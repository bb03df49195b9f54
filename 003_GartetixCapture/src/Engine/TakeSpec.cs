using Gartetix.Capture.Encoding;

namespace Gartetix.Capture.Engine;

/// <summary>
/// Full specification for one take — the input to <see cref="CaptureEngine.StartTakeAsync"/>.
/// Pipelines close over immutable snapshots, which is why this carries everything up
/// front: the screen geometry, the DRM-approved audio devices, the camera, the taken files.
/// </summary>
/// <param name="DrawCursor">
/// Whether the main-video pipeline was *able* to draw the pointer onto the
/// frames it captures (the PipeWire cursor overlay is in place). This drives ONE
/// decision only: migrating/seeding the cursor-overlay mode. The click-highlight toggle itself
/// stays on regardless. False when the portal did not grant the cursor overlay.
/// </param>
/// <param name="CameraPreview">
/// Shared camera-preview plumbing. When non-null, the ACTIVE camera pipeline
/// (PiP/both mode) publishes its display-rate frames into this hub, and a camera-preview
/// fault surfaces as a failed start. Null = no preview wiring.
/// </param>
/// <param name="AiErrorFailsStart">
/// True when the camera pipeline is built on the error-handling provider (AI mode)
/// — a locked camera then fails the take start instead of silently downgrading.
/// </param>
public sealed record TakeSpec(
    ScreenStream Screen,
    TakeFiles Files,
    VideoEncoderKind VideoEncoder,
    AacEncoderKind? AacEncoder,
    string? Microphone,          // DRM-approved capture device name
    bool SystemAudio,
    string? Camera,              // DRM-approved camera device path, PiP/Both only
    string? CursorImagePath,     // absolute path to the xcursor-composited ARGB PNG
    bool DrawCursor = true,      // main-video pipeline can draw the overlay
    CameraPreviewHub? CameraPreview = null,
    bool AiErrorFailsStart = false)
{
    /// <summary>
    /// Deterministic source for regression tests: videotestsrc replaces pipewiresrc, so
    /// the whole take graph runs DRM-free. Only the main-video portion is swapped.
    /// </summary>
    public const string TestSource = "test";
}
