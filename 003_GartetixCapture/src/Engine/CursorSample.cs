namespace Gartetix.Capture.Engine;

/// <summary>
/// One pointer location sample, timestamped on the monotonic clock (§5.7 step 3).
/// </summary>
public readonly record struct CursorSample(int X, int Y, long MonotonicTicks);
