/*
 * Classifies the health of a Direct3D 11 device from its removed reason, and runs capped,
 * spaced-out recovery attempts whose outcome is reported through events. AttemptRecoveryAsync
 * first refuses once the attempt count reaches its cap. It then waits out the spacing since the
 * previous attempt, counts the attempt, checks the device with CheckDeviceHealth and raises
 * DeviceLost before acting on the chosen strategy. The attempt counter and last-attempt time
 * persist across calls on one instance until ResetRecoveryAttempts clears them. Each path that
 * returns false also raises RecoveryCompleted, carrying the attempt count at that moment.
 */
using SharpDX;
using SharpDX.Direct3D11;
using Gartetix.Utilities;
using System;
using System.Threading.Tasks;

namespace Gartetix.Services.Recording.Management
{
    /// <summary>
    /// GPU device recovery manager
    ///
    /// FEATURES:
    /// - Checks D3D11 device health
    /// - Detects device loss (GPU driver crash, TDR, device removal)
    /// - Throttles and limits recovery attempts
    /// - Reports device loss and recovery outcomes through events
    /// </summary>
    public class DeviceRecoveryManager
    {
        private const string RestartEncoderNotImplementedMessage = "RestartEncoder recovery is not implemented; VideoEncoder integration is still required.";
        private const string RecreateDeviceNotImplementedMessage = "RecreateDevice recovery is not implemented; full recording pipeline integration is still required.";

        /// <summary>
        /// Attempts counted since construction or the last ResetRecoveryAttempts. With
        /// MaxRecoveryAttempts at 3, the fourth call is refused at once, before any delay, health
        /// check or DeviceLost event.
        /// </summary>
        private int _recoveryAttempts;
        private const int MaxRecoveryAttempts = 3;
        private const int RecoveryThrottleSeconds = 5;
        /// <summary>
        /// DateTime.MinValue makes the elapsed time on the first attempt huge, so that attempt is
        /// never delayed.
        /// </summary>
        private DateTime _lastRecoveryAttempt = DateTime.MinValue;

        /// <summary>
        /// Raised on every attempt that gets past the cap, whatever the status, including Healthy
        /// and Unknown.
        /// </summary>
        public event EventHandler<DeviceLostEventArgs>? DeviceLost;
        public event EventHandler<DeviceRecoveryEventArgs>? RecoveryCompleted;

        public enum RecoveryStrategy
        {
            RestartEncoder,
            RecreateDevice,
            FailRecording
        }

        /// <summary>
        /// Unknown means there is no device or its state could not be read. DeviceLost is used for
        /// a nonzero removed reason that matches none of the three named codes.
        /// </summary>
        public enum HealthStatus
        {
            Healthy,
            DeviceLost,
            DeviceRemoved,
            DeviceReset,
            DriverInternalError,
            Unknown
        }

        /// <summary>
        /// Check if D3D11 device is healthy
        /// </summary>
        public HealthStatus CheckDeviceHealth(Device device)
        {
            // A null device is not logged; callers get Unknown rather than an exception.
            if (device == null)
            {
                return HealthStatus.Unknown;
            }

            try
            {
                // Result.Ok from the removed reason maps to Healthy; any other value is classified
                // by its code below.
                var reason = device.DeviceRemovedReason;

                // DXGI_ERROR_DEVICE_REMOVED = -2005270523 (0x887A0005)
                const int DXGI_ERROR_DEVICE_REMOVED = unchecked((int)0x887A0005);

                // DXGI_ERROR_DEVICE_RESET = -2005270522 (0x887A0006)
                const int DXGI_ERROR_DEVICE_RESET = unchecked((int)0x887A0006);

                // DXGI_ERROR_DRIVER_INTERNAL_ERROR = -2005270496 (0x887A0020)
                const int DXGI_ERROR_DRIVER_INTERNAL_ERROR = unchecked((int)0x887A0020);

                if (reason == Result.Ok)
                {
                    return HealthStatus.Healthy;
                }

                // The HRESULT codes are compared as signed ints, which is why the constants above
                // use unchecked casts of the hex values.
                if (reason.Code == DXGI_ERROR_DEVICE_REMOVED)
                {
                    Logger.Warning($"[DEVICE_RECOVERY] Device removed detected: {reason}");
                    return HealthStatus.DeviceRemoved;
                }

                if (reason.Code == DXGI_ERROR_DEVICE_RESET)
                {
                    Logger.Warning($"[DEVICE_RECOVERY] Device reset detected: {reason}");
                    return HealthStatus.DeviceReset;
                }

                if (reason.Code == DXGI_ERROR_DRIVER_INTERNAL_ERROR)
                {
                    Logger.Error($"[DEVICE_RECOVERY] Driver internal error: {reason}");
                    return HealthStatus.DriverInternalError;
                }

                // Any other failure code lands here as the generic DeviceLost.
                Logger.Warning($"[DEVICE_RECOVERY] Device lost with unknown reason: {reason} (0x{reason.Code:X8})");
                return HealthStatus.DeviceLost;
            }
            catch (Exception ex)
            {
                // An exception while reading the reason maps to Unknown, the same status as a null
                // device.
                Logger.Error(ex, "[DEVICE_RECOVERY] Error checking device health");
                return HealthStatus.Unknown;
            }
        }

        /// <summary>
        /// Attempt device recovery using specified strategy
        /// </summary>
        public async Task<bool> AttemptRecoveryAsync(Device device, RecoveryStrategy strategy)
        {
            // The cap is checked before throttling or counting. A refused call therefore returns
            // immediately, and its RecoveryCompleted event reports AttemptNumber equal to
            // MaxRecoveryAttempts.
            if (_recoveryAttempts >= MaxRecoveryAttempts)
            {
                Logger.Error($"[DEVICE_RECOVERY] Max recovery attempts ({MaxRecoveryAttempts}) exceeded - failing recording");
                OnRecoveryCompleted(success: false, message: "Max recovery attempts exceeded");
                return false;
            }

            // Throttle recovery attempts
            var timeSinceLastAttempt = DateTime.UtcNow - _lastRecoveryAttempt;
            // Example: if the previous attempt started 2 s ago, this one waits the remaining 3 s.
            // A negative elapsed time, as after a clock change, also counts as too soon: at -10 s
            // the wait is 15 s.
            if (timeSinceLastAttempt.TotalSeconds < RecoveryThrottleSeconds)
            {
                Logger.Warning($"[DEVICE_RECOVERY] Recovery throttled - waiting {RecoveryThrottleSeconds}s between attempts");
                await Task.Delay(TimeSpan.FromSeconds(RecoveryThrottleSeconds - timeSinceLastAttempt.TotalSeconds));
            }

            // The timestamp and counter are updated only after any wait, so the spacing is
            // measured between the starts of attempts, not from when the previous one finished.
            _lastRecoveryAttempt = DateTime.UtcNow;
            _recoveryAttempts++;

            Logger.Info($"[DEVICE_RECOVERY] Attempting recovery (attempt {_recoveryAttempts}/{MaxRecoveryAttempts}) using strategy: {strategy}");

            var healthStatus = CheckDeviceHealth(device);
            // OnDeviceLost runs outside the try, so an exception thrown by a DeviceLost subscriber
            // reaches the caller after the attempt has already been counted.
            OnDeviceLost(healthStatus);

            try
            {
                switch (strategy)
                {
                    case RecoveryStrategy.RestartEncoder:
                        return await RestartEncoderAsync(device);

                    case RecoveryStrategy.RecreateDevice:
                        return await RecreateDeviceAsync();

                    // FailRecording still uses up one of the capped attempts and raises DeviceLost
                    // before reporting failure.
                    case RecoveryStrategy.FailRecording:
                        Logger.Error("[DEVICE_RECOVERY] FailRecording strategy - ending recording session");
                        OnRecoveryCompleted(success: false, message: "Recovery strategy is FailRecording");
                        return false;

                    default:
                        Logger.Error($"[DEVICE_RECOVERY] Unknown recovery strategy: {strategy}");
                        OnRecoveryCompleted(success: false, message: "Unknown recovery strategy");
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Turns any exception escaping the strategy branch into a false result, with its
                // message in the RecoveryCompleted event.
                Logger.Error(ex, "[DEVICE_RECOVERY] Recovery failed with exception");
                OnRecoveryCompleted(success: false, message: $"Exception: {ex.Message}");
                return false;
            }
        }

        private async Task<bool> RestartEncoderAsync(Device device)
        {
            Logger.Info("[DEVICE_RECOVERY] Attempting encoder restart...");

            try
            {
                Logger.Warning($"[DEVICE_RECOVERY] {RestartEncoderNotImplementedMessage}");
                OnRecoveryCompleted(success: false, message: RestartEncoderNotImplementedMessage);

                await Task.CompletedTask;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[DEVICE_RECOVERY] Encoder restart failed");
                OnRecoveryCompleted(success: false, message: $"Encoder restart failed: {ex.Message}");
                return false;
            }
        }

        private async Task<bool> RecreateDeviceAsync()
        {
            Logger.Info("[DEVICE_RECOVERY] Attempting full device recreation...");

            try
            {
                Logger.Warning($"[DEVICE_RECOVERY] {RecreateDeviceNotImplementedMessage}");
                Logger.Warning("[DEVICE_RECOVERY] Recommended current behavior: fail gracefully and ask the user to restart recording.");

                OnRecoveryCompleted(success: false, message: RecreateDeviceNotImplementedMessage);

                await Task.CompletedTask;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[DEVICE_RECOVERY] Device recreation failed");
                OnRecoveryCompleted(success: false, message: $"Device recreation failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reset recovery attempt counter (call when recording successfully restarts)
        /// </summary>
        public void ResetRecoveryAttempts()
        {
            // Logs only when there was something to clear. Resetting the timestamp to MinValue
            // also removes the wait before the next attempt.
            if (_recoveryAttempts > 0)
            {
                Logger.Info($"[DEVICE_RECOVERY] Resetting recovery attempt counter (was {_recoveryAttempts})");
            }
            _recoveryAttempts = 0;
            _lastRecoveryAttempt = DateTime.MinValue;
        }

        /// <summary>
        /// Get human-readable description of device loss reason
        /// </summary>
        public static string GetDeviceLostDescription(Result reason)
        {
            // Recognizes the same three codes as CheckDeviceHealth. Any other code, including
            // success, falls to the generic description with the hex value.
            const int DXGI_ERROR_DEVICE_REMOVED = unchecked((int)0x887A0005);
            const int DXGI_ERROR_DEVICE_RESET = unchecked((int)0x887A0006);
            const int DXGI_ERROR_DRIVER_INTERNAL_ERROR = unchecked((int)0x887A0020);

            return reason.Code switch
            {
                DXGI_ERROR_DEVICE_REMOVED => "Device Removed (DXGI_ERROR_DEVICE_REMOVED) - GPU was physically removed, driver crashed, or TDR occurred",
                DXGI_ERROR_DEVICE_RESET => "Device Reset (DXGI_ERROR_DEVICE_RESET) - GPU reset due to driver update or sleep/wake",
                DXGI_ERROR_DRIVER_INTERNAL_ERROR => "Driver Internal Error (DXGI_ERROR_DRIVER_INTERNAL_ERROR) - GPU driver encountered internal error",
                _ => $"Unknown device-lost reason: {reason} (0x{reason.Code:X8})"
            };
        }

        private void OnDeviceLost(HealthStatus status)
        {
            DeviceLost?.Invoke(this, new DeviceLostEventArgs { Status = status });
        }

        private void OnRecoveryCompleted(bool success, string message)
        {
            // AttemptNumber is read from the counter when the event is raised. It is the number of
            // the attempt just made, or the cap on a refused call.
            RecoveryCompleted?.Invoke(this, new DeviceRecoveryEventArgs
            {
                Success = success,
                Message = message,
                AttemptNumber = _recoveryAttempts
            });
        }
    }

    public class DeviceLostEventArgs : EventArgs
    {
        public DeviceRecoveryManager.HealthStatus Status { get; set; }
    }

    public class DeviceRecoveryEventArgs : EventArgs
    {
        public bool Success { get; set; }
        /// <summary>
        /// Message is empty by default rather than null.
        /// </summary>
        public string Message { get; set; } = string.Empty;
        public int AttemptNumber { get; set; }
    }
}
