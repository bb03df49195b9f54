using Gartetix.Capture.Encoding;
using Gartetix.Capture.Events;
using Gartetix.Core.Platform;
using Gartetix.Services.Recording;

namespace Gartetix.Capture.Engine;

public sealed record RecordingRequest(
    CaptureSourceKind Source,
    string Microphone = "",
    bool SystemAudio = false,
    string? Camera = null,
    TimeSpan Countdown = default,
    string? TeamId = null,
    string? UserId = null,
    string? ProjectId = null,
    string RecordingType = "screencast");

public sealed record RecordingStartResult(
    StartStatus Status,
    StartFailure? Failure = null,
    string? Detail = null,
    string? RecordingId = null,
    string? VideoEncoder = null)
{
    public bool Started => Status == StartStatus.Recording;
}

public sealed record FinishedRecording(
    string RecordingId,
    PendingRecording? Recording,
    IReadOnlyList<RecordingProblem> Problems,
    StopCause Cause,
    bool Discarded,
    bool TooShort = false)
{
    public bool AskBeforeUpload => Problems.Count > 0;

    // Set by ProcessFinishAsync when the live part stream failed mid-take
    // but the on-disk video was clean enough for a remux. The UI still
    // presents the recording (it plays locally like any other) but routes
    // through the full local-file pipeline instead of relying on the now-
    // abandoned multipart upload.
    public bool LiveUploadUnusable { get; init; }

    /// <summary>
    /// A kept take has no Recording handed back but was not discarded, so it is picked up from the
    /// store on the next launch.
    /// </summary>
    public bool KeptForNextLaunch => !Discarded && Recording is null;
}

// Problems travel through the take's return values, but a recording kept for
// next launch has none of that: the result was handed over before the process
// ended. The manifest reason is the only record that survives, so the problems
// are written there and read back when the recording is reopened.
public static class RecordingProblems
{
    public const string Prefix = "problems:";

    /// <summary>
    /// Duplicates are removed before writing. For example, EncoderFailed, EncoderFailed,
    /// PauseFailed becomes "problems:encoder_failed,pause_failed", and an empty collection gives
    /// null.
    /// </summary>
    public static string? ToManifestReason(IReadOnlyCollection<RecordingProblem> problems) =>
        problems.Count == 0
            ? null
            : Prefix + string.Join(",", problems.Distinct().Select(Code));

    public static IReadOnlyList<RecordingProblem> FromManifestReason(string? reason)
    {
        // Reasons that are null, empty or lack the prefix yield no problems, so reasons written
        // for other purposes never parse as problems.
        if (string.IsNullOrEmpty(reason) || !reason.StartsWith(Prefix, StringComparison.Ordinal))
            return [];
        var found = new List<RecordingProblem>();
        // Each token is compared with the code of every enum value. Unknown tokens are dropped
        // silently, and a token that appears twice is added twice.
        foreach (var token in reason[Prefix.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            foreach (RecordingProblem problem in Enum.GetValues<RecordingProblem>())
                if (Code(problem) == token) found.Add(problem);
        return found;
    }

    /// <summary>
    /// These codes are what gets stored in manifest reasons, so renaming one leaves reasons already
    /// written unreadable by FromManifestReason. Values without a case are stored under their enum
    /// name.
    /// </summary>
    public static string Code(RecordingProblem problem) => problem switch
    {
        RecordingProblem.EncoderFailed => "encoder_failed",
        RecordingProblem.VideoUnclean => "video_unclean",
        RecordingProblem.MicrophoneAudioMissing => "microphone_audio_missing",
        RecordingProblem.PauseFailed => "pause_failed",
        RecordingProblem.ResumeFailed => "resume_failed",
        RecordingProblem.RestartFailed => "restart_failed",
        _ => problem.ToString(),
    };
}

public sealed record RecordingRegistration(string RecordingId, string TeamId);

public sealed class LocalRecordingRegistrar : IRecordingRegistrar
{
    /// <summary>
    /// Without a server the id is "local-" plus 32 hex digits. A missing TeamId falls back to
    /// "local".
    /// </summary>
    public Task<RecordingRegistration> RegisterAsync(RecordingRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new RecordingRegistration($"local-{Guid.NewGuid():N}", request.TeamId ?? "local"));

    /// <summary>
    /// There is no server-side registration, so restarting and cancelling have nothing to undo.
    /// </summary>
    public Task RestartAsync(string recordingId, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task CancelAsync(string recordingId, CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed class RecordingEngineDependencies
{
    public required PendingRecordingStore Store { get; init; }
    public required IScreenSourceProvider Sources { get; init; }
    public required ICaptureTakeFactory Takes { get; init; }
    public required Func<EncoderCapabilities> Encoders { get; init; }
    public IRecordingRegistrar Registrar { get; init; } = new LocalRecordingRegistrar();
    public Func<IInteractionSource> InteractionSources { get; init; } = () => new NoInteractionSource();
    public Func<ITypedTextSource> TypedTextSources { get; init; } = () => new NoTypedTextSource();
    public RecordingSessionCenter Center { get; init; } = RecordingSessionCenter.Shared;
    public required string CursorImagePath { get; init; }
    public Func<DateTime> UtcNow { get; init; } = () => RecordingClock.UtcNow;
    public Func<string, long> FreeBytes { get; init; } = RecordingLimits.FreeBytesAt;
    public TimeSpan FirstFrameTimeout { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan FinishTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan InteractionTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan ServerTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public bool RunLiveLoop { get; init; } = true;
    public CameraPreviewHub CameraPreview { get; init; } = new();
    public ISleepInhibitor? SleepInhibitor { get; init; }
}
