namespace Gartetix.Capture.Engine;

using System;
using System.Threading;
using System.Threading.Tasks;

public enum CaptureSourceKind { Monitor, Window }

/// <summary>
/// A screen cast session that outlives a single take.
/// Disposing it ends the cast, so every take must reuse the same instance or the compositor prompts in the middle of a recording.
/// </summary>
public interface IScreenSource : IAsyncDisposable
{
    ScreenStream Stream { get; }
    event EventHandler Closed;
}

public interface IScreenSourceProvider
{
    /// <summary>
    /// The returned source is meant to be kept across takes, because disposing it ends the cast.
    /// </summary>
    Task<IScreenSource> OpenAsync(CaptureSourceKind kind, CancellationToken cancellationToken);
}

/// <summary>
/// A single recording.
/// Every expectation has a deadline and every stop reports what actually happened rather than what was asked for.
/// </summary>
public interface ICaptureTakeFactory
{
    /// <summary>
    /// Ask the source what it delivers before StartAsync, because the capsfilter goes into the encoder as an exact
    /// fixate and one that doesn't match is not negotiated.
    /// </summary>
    Task<ScreenStream> ResolveFrameSizeAsync(ScreenStream stream, CancellationToken cancellationToken);
    ICaptureTake Create(TakeSpec spec);
}

public interface ICaptureTake : IAsyncDisposable
{
    Task<TakeStarted> StartAsync(TimeSpan firstFrameTimeout, CancellationToken cancellationToken);
    void Pause();
    /// <returns>how far the shift has moved, which is what the clock has to drop</returns>
    TimeSpan Resume();
    Task<TakeResult> FinishAsync(TimeSpan timeout);
    void Abort();

    bool TryGetCursor(out CursorSample sample);

    ///<summary>Raised at most once, on a GStreamer thread, and independently of FinishAsync.</summary>
    event EventHandler<TakeFault>? Faulted;
}

public interface ICameraPreviewTap
{
    void SetEnabled(bool enabled);
}

public enum TakeOutput { MainVideo, AiVideo, MicrophoneAudio, SpokenAudio, SystemAudio, CameraVideo }
/// <summary>
/// Faulted carries one of these, and it fires at most once per take.
/// </summary>
public enum TakeFaultKind { TrackLost, AiVideoLost, CaptureStopped, MainFailed }
