using Gartetix.Services.Recording;

namespace Gartetix.Capture.Engine;

/// <summary>
/// A fault surfaced mid-recording by one pipeline. The engine tears the take down on any
/// of these.
/// </summary>
public sealed record TakeFault(TakeFaultKind Kind, RecordingTrack? Track, string Detail);
