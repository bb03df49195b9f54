using System;

namespace Gartetix.Services.Updates;

/// <summary>
/// Decides whether an update may be installed now: the app must have been idle for a full quiet period, so the install never
/// lands mid-recording, mid-upload, or just after the user did something with Gartetix.
/// </summary>
public sealed class IdleInstallGate
{
    /// <summary>
    /// Default quiet period before installing. Short enough to feel prompt while not racing an active session.
    /// </summary>
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(10);

    private readonly TimeSpan _quietPeriod;
    private DateTime? _lastBusyUtc;

    public IdleInstallGate(TimeSpan? quietPeriod = null) => _quietPeriod = quietPeriod ?? QuietPeriod;

    /// <summary>
    /// True when the app is idle and has been for the full quiet period. Any busy observation resets the clock, so the quiet
    /// period is always measured from the last moment the app was busy.
    /// </summary>
    public bool CanInstall(bool busy, DateTime nowUtc)
    {
        if (busy)
        {
            // Every busy observation pushes the earliest possible install time out by the quiet
            // period.
            _lastBusyUtc = nowUtc;
            return false;
        }

        // With no busy observation since the last reset, installing is allowed at once without
        // waiting for the quiet period.
        return _lastBusyUtc is not { } lastBusy || nowUtc - lastBusy >= _quietPeriod;
    }

    /// <summary>Forget the last observation, for example once an install has been requested.</summary>
    public void Reset() => _lastBusyUtc = null;
}
