using Gartetix.Services.Recording;

namespace Gartetix.Services.UI;

/// <summary>
/// What the app is doing right now, as one small value.
/// </summary>
/// <remarks>
/// The tray icon, menu and tooltip are a living reflection of the app. Rather than
/// every one of them wiring its own subscriptions and getting its own corner case wrong,
/// they all read one of these. <see cref="AppActivity"/> is what decides it, so the tray
/// and the main window cannot disagree.
/// </remarks>
public sealed record ActivitySnapshot(
    ActivityKind Kind,
    TimeSpan Elapsed,
    double? UploadProgress,
    bool NeedsAttention)
{
    /// <summary>A recording is running or coming up — starting, recording, paused, saving.</summary>
    public bool IsLive => Kind is ActivityKind.Starting or ActivityKind.Recording
        or ActivityKind.Paused or ActivityKind.Saving;

    /// <summary>Inside the last minute of the automatic stop.</summary>
    public bool IsNearTimeLimit => Kind == ActivityKind.Recording && RecordingLimits.ShouldWarnAboutTimeLimit(Elapsed);

    /// <summary>How long until the automatic stop. Negative once it has passed.</summary>
    public TimeSpan TimeLeft => RecordingLimits.MaxDuration - Elapsed;
}
