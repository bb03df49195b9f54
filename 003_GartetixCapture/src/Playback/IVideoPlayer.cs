namespace Gartetix.Capture.Playback;

using System;

/// <param name="pixels">BGRA by default. The player pipeline forces this negotiation.</param>
public unsafe delegate void VideoFrameCopy(int width, int height, int stride, nint pixels);

public interface IVideoPlayer : IDisposable
{
    TimeSpan Position { get; }
    /// <summary>
    /// This is null when no duration is available.
    /// </summary>
    TimeSpan? Duration { get; }
    bool IsPlaying { get; }
    void Play();
    void Pause();
    void Seek(TimeSpan position);
    void SetVideoSize(int width, int height);

    /// <summary>
    /// Drains the GStreamer bus and the decoder's output from the GTK main-loop tick.
    /// </summary>
    void Poll();

    /// <summary>
    /// Writes the current frame under the player lock, so a draw in flight can't see it destroyed.
    /// </summary>
    bool CopyFrame(VideoFrameCopy copy);

    event EventHandler? Ended;
    event EventHandler<string>? Failed;
}
