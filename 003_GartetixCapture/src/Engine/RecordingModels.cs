namespace Gartetix.Capture.Engine;

using System.Threading;
using System.Threading.Tasks;

public enum StartFailure
{
    AlreadyRecording,
    NotEnoughDisk,
    NoVideoEncoder,
    NoAudioEncoder,
    /// <summary>Treated as cancellation everywhere rather than as an error.</summary>
    SourceCancelled,
    PortalUnavailable,
    RegistrationFailed,
    CaptureFailed,
}

/// <summary>
/// SourceCancelled ends up here rather than under Failed.
/// </summary>
public enum StartStatus { Recording, Cancelled, Failed }

public enum StopCause { User, TimeLimit, DiskFull, Failure }

public enum StopControl { None, Bar, TrayMenu }

public enum RecordingProblem
{
    EncoderFailed,
    VideoUnclean,
    MicrophoneAudioMissing,
    PauseFailed,
    ResumeFailed,
    RestartFailed,
}

/// <summary>
/// Keeps metadata out of the engine so the rules can be tested without the project store and headless recordings stay possible.
/// </summary>
public interface IRecordingRegistrar
{
    Task<RecordingRegistration> RegisterAsync(RecordingRequest request, CancellationToken cancellationToken);
    Task RestartAsync(string recordingId, CancellationToken cancellationToken);
    Task CancelAsync(string recordingId, CancellationToken cancellationToken);
}
