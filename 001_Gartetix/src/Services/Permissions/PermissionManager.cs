using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Capture;
using Windows.Media.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;
using Gartetix.Utilities;
using Gartetix.Services.EventTracking;
using Gartetix.Services.Recording;
using Gartetix.Views.WindowManagers;
using StreamingCaptureMode = Windows.Media.Capture.StreamingCaptureMode;

namespace Gartetix.Services.Permissions
{
    /// <summary>
    /// Manages permission states and requests
    /// </summary>
    public partial class PermissionManager : ObservableObject
    {
        private static readonly object _lock = new object();
        private static PermissionManager _instance;
        /// <summary>
        /// Starting at MinValue means the first call is never throttled.
        /// </summary>
        private DateTime _lastPermissionCheck = DateTime.MinValue;
        private readonly TimeSpan _permissionCheckThrottle = TimeSpan.FromMilliseconds(500);
        private readonly object _permissionCheckLock = new object();

        public static PermissionManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from
                // creating two instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new PermissionManager();
                        }
                    }
                }
                return _instance;
            }
        }

        [ObservableProperty]
        private bool isAccessibilityPermissionGranted;

        [ObservableProperty]
        private bool isScreenRecordingPermissionGranted;

        [ObservableProperty]
        private bool isMicrophonePermissionGranted;

        [ObservableProperty]
        private bool isCameraPermissionGranted;

        [ObservableProperty]
        private bool isPermissionWindowShown;

        private Task _currentCheckTask;

        // Win32 API for multi-monitor support
        private const uint MONITOR_DEFAULTTOPRIMARY = 1u;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern nint GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

        private PermissionManager()
        {
            // The constructor starts a check and does not wait for it. Properties read right after
            // the first access to Instance may still hold their false defaults.
            CheckAllPermissions();
        }

        /// <summary>
        /// Outcome of the Graphics Capture capability probe used as the
        /// fallback path in <see cref="CheckScreenRecordingPermissionAsync"/>
        /// when <c>AppCapability</c> cannot be used. The probe asks Windows to
        /// create a <see cref="GraphicsCaptureItem"/> for the primary monitor.
        /// </summary>
        private enum CapabilityProbeResult
        {
            /// <summary>
            /// <see cref="CaptureHelper.CreateItemForMonitor"/> returned a valid
            /// <see cref="GraphicsCaptureItem"/>; screen capture is usable.
            /// </summary>
            Succeeded,

            /// <summary>
            /// Windows rejected the probe with
            /// <see cref="UnauthorizedAccessException"/>; programmatic screen
            /// capture is disabled for this app.
            /// </summary>
            ExplicitlyDenied,

            /// <summary>
            /// The probe could not be performed (for example, the primary
            /// monitor is unavailable) or returned an unexpected result;
            /// treat as inconclusive and keep the permission optimistic.
            /// </summary>
            Inconclusive,
        }

        /// <summary>
        /// Microphone is included here, unlike in the required set. Camera is in neither set, so
        /// its state never affects these results.
        /// </summary>
        public bool AreAllPermissionsGranted()
        {
            return IsAccessibilityPermissionGranted &&
                   IsScreenRecordingPermissionGranted &&
                   IsMicrophonePermissionGranted;
        }

        /// <summary>
        /// This pair decides the revoke warning and whether the welcome window is shown.
        /// </summary>
        public bool AreRequiredPermissionsGranted()
        {
            // Accessibility and Screen Recording are required for Gartetix to function
            // Microphone is optional and requested only when recording audio
            return IsScreenRecordingPermissionGranted &&
                   IsAccessibilityPermissionGranted;
        }

        public Task CheckAllPermissionsAsync()
        {
            lock (_permissionCheckLock)
            {
                // If a check is already in progress, return that task
                if (_currentCheckTask != null && !_currentCheckTask.IsCompleted)
                {
                    // While a check is running, every caller shares the running task, even inside
                    // the throttle window. This prevents two checks from writing the same
                    // properties at once.
                    return _currentCheckTask;
                }

                // Throttle: don't check too frequently
                var now = DateTime.Now;
                // If a check started at 10:00:00.000, any call before 10:00:00.500 is skipped. A
                // call at 10:00:00.500 or later starts a new check, provided the earlier one has
                // finished.
                if (now - _lastPermissionCheck < _permissionCheckThrottle)
                {
                     // A skipped call gets an already-completed task, so awaiting it does not mean
                     // the states were refreshed.
                     return Task.CompletedTask;
                }

                _lastPermissionCheck = now;
                // The task is stored inside the lock so that callers arriving while it runs get
                // this same task. The timestamp is set before the check starts, so the 500 ms
                // window counts from when a check begins, not when it ends.
                _currentCheckTask = CheckAllPermissionsInternalAsync();
                return _currentCheckTask;
            }
        }

        private async Task CheckAllPermissionsInternalAsync()
        {
            // This is read before any individual check runs, so the comparison is against the
            // states left by the previous run. The window flag is raised only on a change from
            // granted to not granted. If required access was missing from the start, this method
            // raises nothing; ShowPermissionWindowIfNeeded handles that case.
            bool previousRequiredStatus = AreRequiredPermissionsGranted();

            CheckAccessibilityPermission();
            // The checks run one after another. The accessibility check is synchronous and runs on
            // the calling thread, while screen recording runs on a pool thread.
            await CheckScreenRecordingPermissionAsync();
            await CheckMicrophonePermissionAsync();
            await CheckCameraPermissionAsync();

            // Log summary only if status changed significantly
            bool currentRequiredStatus = AreRequiredPermissionsGranted();
            if (!previousRequiredStatus && currentRequiredStatus)
            {
                Logger.Success("[PERMISSIONS] Required permissions granted");
            }
            else if (previousRequiredStatus && !currentRequiredStatus)
            {
                Logger.Warning("[PERMISSIONS] Required permissions were revoked");
                // If we were granted before and now we're not, show the window
                IsPermissionWindowShown = true;
            }
        }

        public void CheckAllPermissions()
        {
            // Fire and forget - don't await to avoid blocking UI thread
            _ = CheckAllPermissionsAsync().ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    Logger.Error(t.Exception, "[PERMISSIONS] Error in async permission check");
                }
            });
        }

        public void CheckAccessibilityPermission()
        {
            var previous = IsAccessibilityPermissionGranted;
            // The accessibility state comes entirely from whether the global mouse and keyboard
            // hook reports it can run.
            IsAccessibilityPermissionGranted = GlobalEventMonitor.Instance.CheckPermissions();
            
            // Only log on status change
            if (previous != IsAccessibilityPermissionGranted)
            {
                Logger.Info($"[PERMISSIONS] Mouse / keyboard hook: {(IsAccessibilityPermissionGranted ? "Available" : "Unavailable")}");
            }
        }

        public async Task CheckScreenRecordingPermissionAsync()
        {
            // Task.Run keeps the capture probes off the caller's thread. As a result, property
            // change notifications from this method are raised on a pool thread.
            await Task.Run(() =>
            {
                bool isBuild20348OrLater = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0);
                bool previousGrantedState = IsScreenRecordingPermissionGranted;

                // Check if Graphics Capture is supported on this system
                // This is a prerequisite but doesn't guarantee permission
                bool graphicsCaptureSupported;
                try
                {
                    graphicsCaptureSupported = GraphicsCaptureSession.IsSupported();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[PERMISSIONS] GraphicsCaptureSession.IsSupported() threw; treating as unsupported");
                    graphicsCaptureSupported = false;
                }

                // Without Graphics Capture support, the state is set to not granted with no
                // further probing. The warning appears only when the state was previously granted.
                if (!graphicsCaptureSupported)
                {
                    IsScreenRecordingPermissionGranted = false;
                    if (previousGrantedState)
                    {
                        Logger.Warning("[PERMISSIONS] Graphics Capture not supported on this system");
                    }
                    return;
                }

                // On build 20348 and newer try AppCapability first; if it can
                // be queried, its answer is final
                if (isBuild20348OrLater && TryCheckPermissionViaAppCapability(previousGrantedState))
                {
                    return;
                }

                // AppCapability is not available: fall back to the monitor
                // capability probe
                var probeResult = ProbeScreenCaptureCapability();
                // Only an explicit UnauthorizedAccessException counts as denial. Inconclusive
                // results and any unlisted value report granted, so a failed probe never pushes
                // the user into the permission flow.
                bool currentGrantedState = probeResult switch
                {
                    CapabilityProbeResult.Succeeded => true,

                    // Explicit deny: Windows told us "no" in a supported way,
                    // so surface that as not-granted to drive the UI flow.
                    CapabilityProbeResult.ExplicitlyDenied => false,

                    // Inconclusive (unexpected exception, primary monitor
                    // unresolvable, null item returned): stay optimistic
                    // until we have definitive evidence.
                    CapabilityProbeResult.Inconclusive => true,

                    _ => true,
                };

                IsScreenRecordingPermissionGranted = currentGrantedState;

                // Only log on actual status change
                if (previousGrantedState != currentGrantedState)
                {
                    if (currentGrantedState)
                    {
                        Logger.Success("[PERMISSIONS] Screen recording permission: Granted (Graphics Capture supported; verified via monitor capability probe)");
                    }
                    else
                    {
                        Logger.Warning("[PERMISSIONS] Screen recording permission: Denied (capability probe reported explicit denial)");
                    }
                }
            });
        }

        /// <summary>
        /// Probes Graphics Capture's programmatic capture capability by
        /// attempting to create a <see cref="GraphicsCaptureItem"/> for the
        /// primary monitor.
        /// </summary>
        /// <remarks>
        /// The three results map onto user-visible state as follows:
        /// <list type="bullet">
        /// <item>
        /// <description>
        /// <c>Succeeded</c> — capture is usable; flip
        /// <see cref="IsScreenRecordingPermissionGranted"/> to <c>true</c>.
        /// </description>
        /// </item>
        /// <item>
        /// <description>
        /// <c>ExplicitlyDenied</c> — Windows rejected the probe with
        /// <see cref="UnauthorizedAccessException"/>; the caller reports
        /// not-granted.
        /// </description>
        /// </item>
        /// <item>
        /// <description>
        /// <c>Inconclusive</c> — the primary monitor could not be resolved,
        /// Windows returned <c>null</c>, or another exception occurred; the
        /// caller keeps the optimistic default.
        /// </description>
        /// </item>
        /// </list>
        /// </remarks>
        private CapabilityProbeResult ProbeScreenCaptureCapability()
        {
            try
            {
                // Resolve the primary monitor and probe it
                nint primaryMonitor = MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);
                // Point (0,0) with MONITOR_DEFAULTTOPRIMARY falls back to the primary monitor. A
                // zero handle means no monitor could be resolved.
                if (primaryMonitor == IntPtr.Zero)
                {
                    Logger.Debug("[PERMISSIONS] Could not resolve primary monitor for capability probe; treating as inconclusive");
                    return CapabilityProbeResult.Inconclusive;
                }

                // Creating the item is the test itself. Any exception thrown here is sorted into
                // denied or inconclusive by the catch blocks below.
                var item = CaptureHelper.CreateItemForMonitor(primaryMonitor);
                if (item == null)
                {
                    // We could not make an item, but Windows did not
                    // explicitly deny either.
                    Logger.Debug("[PERMISSIONS] Monitor capability probe returned null; treating as inconclusive");
                    return CapabilityProbeResult.Inconclusive;
                }

                return CapabilityProbeResult.Succeeded;
            }
            catch (UnauthorizedAccessException)
            {
                // Windows refused to create the capture item: programmatic
                // screen capture is disabled for this app.
                return CapabilityProbeResult.ExplicitlyDenied;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PERMISSIONS] Error during screen recording capability probe; treating as inconclusive");
                return CapabilityProbeResult.Inconclusive;
            }
        }

        /// <summary>
        /// Tries to check screen recording permission using AppCapability API.
        /// Returns true if check was successful, false if AppCapability is not supported.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.20348.0")]
        private bool TryCheckPermissionViaAppCapability(bool previousGrantedState)
        {
            try
            {
                // Any status other than Allowed is reported as not granted. The raw status is
                // written to the warning log so the reason stays visible.
                var capability = AppCapability.Create("graphicsCaptureProgrammatic");
                var status = capability.CheckAccess();

                // Check if status is Allowed (consent granted)
                bool currentGrantedState = status == AppCapabilityAccessStatus.Allowed;

                // Update permission state
                IsScreenRecordingPermissionGranted = currentGrantedState;

                // Only log on actual status change
                if (previousGrantedState != currentGrantedState)
                {
                    if (currentGrantedState)
                    {
                        Logger.Success("[PERMISSIONS] Screen recording permission: Granted (checked via AppCapability)");
                    }
                    else
                    {
                        Logger.Warning($"[PERMISSIONS] Screen recording permission: Not granted (Status: {status}, checked via AppCapability)");
                    }
                }

                // Successfully checked via AppCapability
                return true;
            }
            catch (PlatformNotSupportedException)
            {
                // AppCapability is not supported on this platform/unpackaged apps
                Logger.Debug("[PERMISSIONS] AppCapability not supported, using capability test");
                return false;
            }
            catch (Exception ex)
            {
                // Other unexpected errors, fall back to capability test
                Logger.Error(ex, "[PERMISSIONS] Failed to check permission using AppCapability API, falling back to capability test");
                return false;
            }
        }

        // Synchronous version for backward compatibility
        public void CheckScreenRecordingPermission()
        {
            // Fire and forget - don't await to avoid blocking UI thread
            _ = CheckScreenRecordingPermissionAsync().ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    Logger.Error(t.Exception, "[PERMISSIONS] Error in async screen recording permission check");
                }
            });
        }

        public async Task CheckMicrophonePermissionAsync()
        {
            try
            {
                bool currentMicrophonePermission = false;
                bool previousState = IsMicrophonePermissionGranted;

                try
                {
                    // The MediaCapture is disposed right after initialization succeeds.
                    // Initializing audio only tests access and does not keep the device open.
                    using (var mediaCapture = new MediaCapture())
                    {
                        var settings = new MediaCaptureInitializationSettings
                        {
                            StreamingCaptureMode = StreamingCaptureMode.Audio
                        };

                        await mediaCapture.InitializeAsync(settings);

                        // If we can initialize MediaCapture, microphone permission is granted
                        currentMicrophonePermission = true;
                        IsMicrophonePermissionGranted = currentMicrophonePermission;

                        if (!previousState)
                        {
                            Logger.Info($"[PERMISSIONS] Microphone permission: Granted (can initialize MediaCapture)");
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Permission denied - UnauthorizedAccessException occurs when permission is denied
                    currentMicrophonePermission = false;
                    IsMicrophonePermissionGranted = currentMicrophonePermission;
                    if (previousState)
                    {
                        Logger.Warning($"[PERMISSIONS] Microphone permission: Not granted (UnauthorizedAccessException)");
                    }
                }
                catch (Exception ex)
                {
                    // Other exceptions (device not available, etc.) - assume permission not available
                    currentMicrophonePermission = false;
                    IsMicrophonePermissionGranted = currentMicrophonePermission;
                    if (previousState)
                    {
                        Logger.Warning($"[PERMISSIONS] Microphone permission: Not granted - {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Outer catch for unexpected errors - assume permission not granted
                bool previousState = IsMicrophonePermissionGranted;
                IsMicrophonePermissionGranted = false;
                if (previousState != IsMicrophonePermissionGranted)
                {
                    Logger.Warning($"[PERMISSIONS] Microphone permission check failed: {ex.Message}");
                }
            }
        }

        public async Task CheckCameraPermissionAsync()
        {
            try
            {
                var previousState = IsCameraPermissionGranted;

                bool currentCameraPermission = false;
                try
                {
                    // This uses the same probe as the microphone check, but for video.
                    // Initialization succeeding is what counts as granted.
                    using (var mediaCapture = new MediaCapture())
                    {
                        var settings = new MediaCaptureInitializationSettings
                        {
                            StreamingCaptureMode = StreamingCaptureMode.Video,
                        };

                        await mediaCapture.InitializeAsync(settings);

                        currentCameraPermission = true;
                        IsCameraPermissionGranted = currentCameraPermission;

                        if (!previousState)
                        {
                            Logger.Info($"[PERMISSIONS] Camera permission: Granted (can initialize MediaCapture video)");
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    currentCameraPermission = false;
                    IsCameraPermissionGranted = currentCameraPermission;
                }
                catch (Exception ex)
                {
                    currentCameraPermission = false;
                    IsCameraPermissionGranted = currentCameraPermission;
                    if (previousState)
                    {
                        Logger.Warning("[PERMISSIONS] Camera permission: Not granted - {Message}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the inner catches, this logs on every failure, not only when the state
                // changes.
                IsCameraPermissionGranted = false;
                Logger.Warning("[PERMISSIONS] Camera permission check failed: {Message}", ex.Message);
            }
        }

        public async Task RequestCameraPermissionAsync()
        {
            Logger.Info("[PERMISSIONS] Opening Windows Settings for camera permission");
            // This opens the system privacy page without updating IsCameraPermissionGranted. A
            // later check is needed to pick up any change the user makes.
            await OpenWindowsSettingsAsync("ms-settings:privacy-webcam");
        }

        public async Task RequestMicrophonePermissionAsync()
        {
            Logger.Info("[PERMISSIONS] Opening Windows Settings for microphone permission");
            await OpenWindowsSettingsAsync("ms-settings:privacy-microphone");
        }

        public async Task OpenWindowsSettingsAsync(string settingsUri)
        {
            try
            {
                Logger.Info($"Opening Windows Settings: {settingsUri}");
                // A malformed string makes the Uri constructor throw. That exception is caught
                // below and logged, so callers never see it.
                var uri = new Uri(settingsUri);
                await global::Windows.System.Launcher.LaunchUriAsync(uri);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to open Windows Settings: {settingsUri}");
            }
        }

        public void ShowPermissionWindowIfNeeded()
        {
            if (!AreRequiredPermissionsGranted())
            {
                IsPermissionWindowShown = true;
                Logger.Info("[PERMISSIONS] Showing permission window for required permissions");

                // Invoke blocks the calling thread until Show has run on the UI thread. With no
                // current Application, nothing is shown, but the flag above has already been set.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    PermissionsWelcomeWindowManager.Instance.Show();
                });
            }
        }

        public void ShowMicrophonePermissionWindow()
        {
            Logger.Info("[PERMISSIONS] Showing permission window for microphone");

            // Microphone and camera have no window of their own, so these methods open the same
            // welcome window used for required access.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                PermissionsWelcomeWindowManager.Instance.Show();
            });
        }

        public void ShowCameraPermissionWindow()
        {
            Logger.Info("[PERMISSIONS] Showing permission window for camera");

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                PermissionsWelcomeWindowManager.Instance.Show();
            });
        }
    }

}
