using Gartetix.Services.Recording;

namespace Gartetix.Capture.Engine;

/// <summary>Observable start of a take.</summary>
public sealed record TakeStarted(long VideoStartTicks, IReadOnlyList<RecordingTrack> LostAtStart);
