namespace Gartetix.Capture.Engine;

/// <summary>
/// One pointer location sample, timestamped on the monotonic clock.
/// </summary>
public readonly record struct CursorSample(int X, int Y, long MonotonicTicks);
