using Gartetix.Services.Recording.Configuration;
using Gartetix.Utilities;
using Serilog.Events;
using System;

namespace Gartetix.Services.Recording.Management
{
    using Configuration = global::Gartetix.Utilities.Configuration;

    /// <summary>
    /// Software-encoder fallback preference: versioned, time-bounded, self-clearing.
    ///
    /// The `ForceSoftwareEncoder` flag is set after a hardware-encoder failure (mid-recording
    /// fallback). It must never be permanent.
    ///
    /// Lifecycle:
    /// - A genuine upgrade (running AppVersion differs from LastLaunchedAppVersion) clears it,
    ///   on the theory that a fix shipped with the update.
    /// - A preference without a timestamp is cleared.
    /// - Otherwise the preference survives until HardwareEncoderPreferenceMaxAgeDays elapses
    ///   after it was set, after which hardware is re-tried once.
    /// - A new mid-recording failure simply re-latches it (and refreshes the timestamp).
    /// </summary>
    public static class EncoderPreferenceManager
    {
        /// <summary>
        /// Call once at application startup, before recording can start. Performs the version/age
        /// check and records the current version.
        /// </summary>
        public static void RefreshForAppLaunch()
        {
            var currentVersion = AppVersion.Version;
            var lastLaunchedVersion = Configuration.LastLaunchedAppVersion;
            // Clamped to at least one day so a zero or negative setting cannot expire the
            // preference on every launch.
            var maxAgeDays = Math.Max(1, ConfigurationManager.Instance.Configuration.Encoder.HardwareEncoderPreferenceMaxAgeDays);

            if (Configuration.ForceSoftwareEncoder)
            {
                string? expireReason = null;
                // An empty last version, such as on first launch, is not treated as an upgrade.
                if (!string.IsNullOrEmpty(lastLaunchedVersion) && !string.Equals(lastLaunchedVersion, currentVersion, StringComparison.Ordinal))
                {
                    expireReason = $"app version changed ({lastLaunchedVersion} → {currentVersion})";
                }
                else if (Configuration.ForceSoftwareEncoderSetAtUtc == null)
                {
                    // Preference predates timestamp tracking.
                    expireReason = "legacy software-encoder preference without timestamp";
                }
                else if (DateTime.UtcNow - Configuration.ForceSoftwareEncoderSetAtUtc.Value >= TimeSpan.FromDays(maxAgeDays))
                {
                    expireReason = $"software-encoder preference expired after {maxAgeDays} days";
                }

                if (expireReason != null)
                {
                    ClearSoftwareEncoderPreference();
                    Logger.Info("[ENCODER_PREF] Cleared ForceSoftwareEncoder for hardware re-evaluation: {Reason}", expireReason);
                }
                else
                {
                    // Safe to dereference: the branch above cleared the preference when the
                    // timestamp was null.
                    var ageDays = (DateTime.UtcNow - Configuration.ForceSoftwareEncoderSetAtUtc!.Value).TotalDays;
                    Logger.Info("[ENCODER_PREF] Keeping ForceSoftwareEncoder (set {AgeDays:F0} day(s) ago, re-evaluates in {RemainingDays:F0} day(s) or on next app version)",
                        ageDays, Math.Max(0, maxAgeDays - ageDays));
                }
            }

            // Written on every launch, after the check, so the next launch compares against this
            // version.
            Configuration.LastLaunchedAppVersion = currentVersion;
        }

        /// <summary>
        /// Call when a mid-recording hardware encoder failure triggers the software fallback.
        /// Logs when the preference is first set and re-latches it with a fresh timestamp.
        /// </summary>
        public static void RecordMidRecordingSoftwareFallback()
        {
            // Logs only on the first latch; later failures just refresh the timestamp below.
            if (!Configuration.ForceSoftwareEncoder)
            {
                Configuration.ForceSoftwareEncoder = true;
                Logger.Warning("[ENCODER_PREF] ForceSoftwareEncoder persisted after mid-recording hardware failure (version {Version})", AppVersion.Version);
            }

            // Refreshing restarts the expiry window from this failure.
            Configuration.ForceSoftwareEncoderSetAtUtc = DateTime.UtcNow;
        }

        private static void ClearSoftwareEncoderPreference()
        {
            Configuration.ForceSoftwareEncoder = false;
            Configuration.ForceSoftwareEncoderSetAtUtc = null;
        }
    }
}
