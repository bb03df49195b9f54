using SharpDX.Direct3D11;

namespace Gartetix.Core.Models.Recording;

/// <summary>
/// One captured frame on its way to an encoder. Every path that receives a frame disposes it once,
/// which hands a pooled texture back to the capture (ReleaseAction) or frees an owned one.
/// </summary>
public sealed class CapturedFrameData : IDisposable
{
    private int _disposed;

    public Texture2D Texture { get; init; } = null!;
    public int Width { get; init; }
    public int Height { get; init; }
    public bool IsNV12 { get; init; }

    /// <summary>Capture time in 100 ns ticks of the system-relative (QPC) clock.</summary>
    public long QpcTimestamp { get; init; }

    public TimeSpan CaptureTimestamp { get; init; }

    /// <summary>True when the texture belongs to this frame alone and is disposed with it.</summary>
    public bool OwnsTexture { get; init; }

    public Action? ReleaseAction { get; init; }

    public void Dispose()
    {
        // Frames are disposed from several drop paths; a second call must not release the pooled
        // texture again while the next frame already holds it.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        if (OwnsTexture)
            Texture?.Dispose();
        ReleaseAction?.Invoke();
    }
}
