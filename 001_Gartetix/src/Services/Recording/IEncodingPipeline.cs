using Gartetix.Core.Models.Recording;
using Gartetix.Windows.Core.Exceptions;

namespace Gartetix.Services.Recording;

/// <summary>
/// The encoders of a recording (main video, AI video, microphone and spoken track), as the
/// recording manager drives them; <see cref="EncodingPipeline"/> is the one implementation.
/// </summary>
public interface IEncodingPipeline : IDisposable
{
    event EventHandler? FirstFrameReceived;
    event EventHandler<EncoderTimingResetEventArgs>? EncoderTimingReset;
    event EventHandler<RecordingManagerError>? DeviceLost;
    event EventHandler? MicrophoneLost;

    long FirstFrameQpcTicks { get; }
    long AiFirstFrameQpcTicks { get; }
    TimeSpan VideoDuration { get; }
    bool IsAudioRecording { get; }
    int? MicrophoneOffsetMs { get; }
    string MainVideoOutputPath { get; }
    string AiVideoOutputPath { get; }
    string MicrophoneAudioOutputPath { get; }

    Task InitializeAsync(EncodingPipelineInitializeRequest request);
    void StartEncoders();
    Task StartAudioAsync(string? selectedMicrophoneId, bool hasMicrophonePermission);
    Task PauseAsync();
    Task ResumeAsync();
    Task RestartAsync();
    void MarkStopRequested();
    Task<IReadOnlyList<string>> CompleteAsync();
    Task CancelAsync();
    Task EncodeMainFrameAsync(CapturedFrameData frameData);
    Task EncodeAiFrameAsync(CapturedFrameData frameData);
}
