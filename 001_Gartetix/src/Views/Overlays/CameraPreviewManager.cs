/*
 * Manages one camera preview window for the whole app through the shared Instance, showing it
 * before a recording (the launcher preview) or during one. Public calls and settings changes go
 * through RefreshPreviewIfNeeded, which checks the camera preference, permission and the hidden
 * flag, then hides the window, closes it, or creates and shows it. EnsureWindow builds the window
 * lazily and wires its size, hide, move and close events back into this manager. Window work runs
 * on the WPF dispatcher through OnUi. The bubble's top-left pixel position and size code are
 * stored in Configuration, so a new window can reopen where the last one was.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Gartetix.Core.Enums;
using Gartetix.Localization;
using Gartetix.Services.Permissions;
using Gartetix.Services.Recording;
using Gartetix.Services.Recording.Camera;
using Gartetix.Services.WindowManagement;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Recording;

namespace Gartetix.Views.Overlays;

public sealed class CameraPreviewManager
{
    /// <summary>
    /// The single live preview window, or null. TearDown clears it, and so does the window's own
    /// Closed handler, but only while it is still the current window.
    /// </summary>
    private CameraPreviewWindow? _window;
    /// <summary>
    /// True while the launcher has asked for a preview; it lets RefreshPreviewIfNeeded create a
    /// window when no recording is running.
    /// </summary>
    private bool _launcherPreviewActive;
    /// <summary>
    /// A 0/1 flag changed with Interlocked so only one dispatched refresh body runs at a time; a
    /// refresh that arrives while another is awaiting RestartPreviewAsync is dropped, not queued.
    /// </summary>
    private int _refreshPending;

    /// <summary>
    /// The constructor is private and runs only for Instance, so the settings subscription is made
    /// exactly once.
    /// </summary>
    private CameraPreviewManager()
    {
        Configuration.SettingsChanged += OnSettingsChanged;
    }

    public static CameraPreviewManager Instance { get; } = new();

    /// <summary>
    /// Paused counts as recording, so a paused recording hides the window instead of closing it and
    /// stopping capture.
    /// </summary>
    private static bool IsRecording =>
        RecordingManager.Instance.IsRecording || RecordingManager.Instance.State == RecordingState.Paused;

    public void StartLauncherPreviewIfNeeded()
    {
        _launcherPreviewActive = true;
        RefreshPreviewIfNeeded();
    }

    public void StopLauncherPreview()
    {
        _launcherPreviewActive = false;
        ClosePreview();
    }

    /// <summary>
    /// Clears the launcher flag without closing, so the same window carries into the recording, and
    /// stores its position now.
    /// </summary>
    public void HandoffLauncherPreviewToRecording()
    {
        _launcherPreviewActive = false;
        SavePosition();
    }

    public void StartOverlayPreviewIfNeeded()
    {
        // force lets the refresh create a window even when there is no launcher preview, no
        // recording and no existing window.
        RefreshPreviewIfNeeded(force: true);
    }

    public void PrepareHiddenPreviewShell()
    {
        if (!CanShowPreview()) return;

        OnUi(() =>
        {
            var window = EnsureWindow();
            // Shows the window fully transparent so it exists and is excluded from capture before
            // anyone can see it; ShowPreviewIfNeeded later sets opacity to 1.
            window.Opacity = 0;
            if (!window.IsVisible) window.Show();
            window.EnsureExcludedFromCapture();
        });
    }

    public void ShowPreviewIfNeeded()
    {
        if (!RecordingCapturePreferences.IsCameraEnabled) return;

        OnUi(() =>
        {
            if (Configuration.CameraPreviewHidden)
            {
                _window?.Hide();
                return;
            }

            if (!PermissionManager.Instance.IsCameraPermissionGranted) return;

            var window = EnsureWindow();
            window.Opacity = 1;
            if (!window.IsVisible) window.Show();
            window.EnsureExcludedFromCapture();
            window.BringToFrontAboveRecordingOverlay();
        });
    }

    public void BringPreviewAboveRecordingOverlay()
    {
        OnUi(() => _window?.BringToFrontAboveRecordingOverlay());
    }

    public void EnsureExcludedFromCapture()
    {
        OnUi(() => _window?.EnsureExcludedFromCapture());
    }

    public void HidePreviewForLostCamera()
    {
        OnUi(() => _window?.Hide());
    }

    /// <summary>
    /// The eye chip: show or hide the capsule without ending the recording.
    /// </summary>
    public void SetPreviewVisible(bool visible)
    {
        // The preference is stored first so any refresh triggered afterwards already respects it.
        Configuration.CameraPreviewHidden = !visible;

        // During a recording the window is only hidden or shown, and capture keeps running;
        // outside one, hiding closes the window and stops capture, and showing goes through the
        // normal refresh checks.
        if (IsRecording)
        {
            OnUi(() =>
            {
                if (visible)
                {
                    var window = EnsureWindow();
                    window.Opacity = 1;
                    window.Show();
                    window.EnsureExcludedFromCapture();
                    window.BringToFrontAboveRecordingOverlay();
                }
                else
                {
                    _window?.Hide();
                    HudAnnouncer.Announce(_window, Localization.S.Camera_A11y_PreviewHidden, false);
                }
            });
        }
        else if (!visible)
        {
            ClosePreview();
        }
        else
        {
            RefreshPreviewIfNeeded();
        }
    }

    public void ClosePreview()
    {
        // Clearing the launcher flag stops a later settings change from recreating the window.
        _launcherPreviewActive = false;
        OnUi(TearDown);
    }

    public void StopPreviewCapture()
    {
        ClosePreview();
    }

    public void HandleCameraPreferenceChanged()
    {
        if (!RecordingCapturePreferences.IsCameraEnabled)
        {
            // If the camera is turned off mid-recording, the window is left as it is here.
            if (!IsRecording) StopPreviewCapture();
            return;
        }

        RefreshPreviewIfNeeded();
    }

    private void OnSettingsChanged()
    {
        OnUi(HandleCameraPreferenceChanged);
    }

    private static bool CanShowPreview()
    {
        // All three must hold: camera enabled, permission granted, and not hidden by the user.
        return RecordingCapturePreferences.IsCameraEnabled
               && PermissionManager.Instance.IsCameraPermissionGranted
               && !Configuration.CameraPreviewHidden;
    }

    private void RefreshPreviewIfNeeded(bool force = false)
    {
        if (!CanShowPreview())
        {
            if (IsRecording)
                OnUi(() => _window?.Hide());
            else
                ClosePreview();
            return;
        }

        // Without force, nothing is created unless a launcher preview is active, a recording runs,
        // or a window already exists; for example, a settings change while idle with no window
        // does nothing.
        if (!force && !_launcherPreviewActive && !IsRecording && _window == null)
            return;

        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            if (Interlocked.CompareExchange(ref _refreshPending, 1, 0) != 0)
                return;

            try
            {
                var window = EnsureWindow();
                // The preview is restarted only outside a recording; during one, the existing
                // window is just made visible.
                if (!IsRecording)
                    await window.RestartPreviewAsync().ConfigureAwait(true);
                window.Opacity = 1;
                if (!window.IsVisible) window.Show();
                window.EnsureExcludedFromCapture();
            }
            finally
            {
                // Reset in finally so an exception from RestartPreviewAsync cannot block every
                // later refresh.
                Interlocked.Exchange(ref _refreshPending, 0);
            }
        });
    }

    private CameraPreviewWindow EnsureWindow()
    {
        if (_window != null) return _window;

        var window = new CameraPreviewWindow(CameraBubbleSizes.FromCode(Configuration.CameraPreviewSize));
        window.SizeRequested += size => SetSize(window, size);
        // The window's hide control takes the same path as the eye chip, so the hidden preference
        // is stored too.
        window.HideRequested += () => SetPreviewVisible(false);
        window.Moved += SavePosition;
        window.Closed += (_, _) =>
        {
            // Prevents an old window closing late from clearing the reference to a newer one.
            if (ReferenceEquals(_window, window))
                _window = null;
        };
        // Positioning waits for SourceInitialized, when the native window exists but before it is
        // first shown.
        window.SourceInitialized += (_, _) => PlaceInitially(window);
        window.Loaded += async (_, _) => await window.RestartPreviewAsync().ConfigureAwait(true);

        _window = window;
        return window;
    }

    private static void PlaceInitially(CameraPreviewWindow window)
    {
        window.UpdateLayout();
        // A saved origin is used only if the point 10 pixels inside it lies in the work area of
        // the monitor nearest that point; otherwise the default corner is used.
        if (TryParseOrigin(Configuration.CameraBubbleOrigin, out var x, out var y)
            && HudScreens.WorkArea(HudScreens.MonitorFromPixel(x + 10, y + 10)).Contains(x + 10, y + 10))
        {
            window.MoveBubbleTo(x, y);
            window.SnapToEdges();
            return;
        }

        // Default: bottom-right corner, 16pt from the edges.
        var display = DisplayManager.Instance.GetPrimaryDisplay();
        var monitor = display is { Handle: not 0 } ? display.Handle : HudScreens.PrimaryMonitor();
        var area = HudScreens.WorkArea(monitor);
        var scale = HudScreens.Scale(monitor);
        // For example, a medium bubble (180 + 8) at scale 1.5 gives a capsule of 282 and a margin
        // of 24, so a work area with right 2560 and bottom 1400 places it at 2254, 1094.
        var capsule = (int)Math.Round((window.BubbleSize.Diameter() + 8) * scale);
        var margin = (int)Math.Round(16 * scale);
        window.MoveBubbleTo(area.Right - capsule - margin, area.Bottom - capsule - margin);
    }

    private static void SetSize(CameraPreviewWindow window, CameraBubbleSize size)
    {
        // The size code is saved before the window changes, so it persists even if the window is
        // then closed.
        Configuration.CameraPreviewSize = size.Code();

        var before = window.BubbleBoundsPixels;
        window.ApplySize(size);
        window.UpdateLayout();

        // Grow or shrink about the bubble's own center, then keep it on-screen.
        if (!before.IsEmpty)
        {
            var scale = HudScreens.Scale(HudScreens.MonitorFromWindowHandle(window.Handle));
            var capsule = (int)Math.Round((size.Diameter() + 8) * scale);
            window.MoveBubbleTo(
                before.Left + (before.Width / 2) - (capsule / 2),
                before.Top + (before.Height / 2) - (capsule / 2));
            window.SnapToEdges();
        }

        // The stored origin reflects the position after the move and edge snap.
        SaveOrigin(window);
    }

    private void SavePosition()
    {
        if (_window != null) SaveOrigin(_window);
    }

    private static void SaveOrigin(CameraPreviewWindow window)
    {
        var bounds = window.BubbleBoundsPixels;
        // Empty bounds are skipped so a window not yet laid out does not overwrite the saved
        // origin.
        if (bounds.IsEmpty) return;
        // Stored as "left,top" in invariant culture, the format TryParseOrigin reads back.
        Configuration.CameraBubbleOrigin =
            $"{bounds.Left.ToString(CultureInfo.InvariantCulture)},{bounds.Top.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Returns false with x and y left at 0 for null, anything other than two comma-separated
    /// parts, or a non-integer part.
    /// </summary>
    private static bool TryParseOrigin(string? value, out int x, out int y)
    {
        x = y = 0;
        var parts = value?.Split(',');
        return parts is { Length: 2 }
               && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
               && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y);
    }

    private void TearDown()
    {
        var window = _window;
        // The field is cleared before Close, so the Closed handler's ReferenceEquals check finds
        // nothing to clear and any re-entrant call sees no window.
        _window = null;

        if (window != null)
        {
            SaveOrigin(window);
            try
            {
                window.Close();
            }
            catch (Exception ex)
            {
                Logger.Debug("[CAMERA_PREVIEW] Close failed: {Message}", ex.Message);
            }
        }

        // Runs without being awaited, and also when there was no window.
        _ = StopSharedCaptureAsync();
    }

    private static async Task StopSharedCaptureAsync()
    {
        try
        {
            // The shared session is left running while a recording uses it.
            if (!SharedCameraCaptureSession.Instance.IsRecording)
                await SharedCameraCaptureSession.Instance.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Debug("[CAMERA_PREVIEW] Shared capture stop failed: {Message}", ex.Message);
        }
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Does nothing when there is no application or the dispatcher is shutting down; otherwise
        // it runs inline on the UI thread or blocks in Invoke until the action finishes.
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }
}

/// <summary>
/// Diameter, settings code and labels for each preview capsule size.
/// </summary>
public static class CameraBubbleSizes
{
    /// <summary>
    /// Unknown values fall back to Medium in every mapping here, and Code and FromCode round-trip
    /// the three sizes.
    /// </summary>
    public static double Diameter(this CameraBubbleSize size) => size switch
    {
        CameraBubbleSize.Small => 120,
        CameraBubbleSize.Large => 240,
        _ => 180
    };

    public static string Code(this CameraBubbleSize size) => size switch
    {
        CameraBubbleSize.Small => "s",
        CameraBubbleSize.Large => "l",
        _ => "m"
    };

    public static CameraBubbleSize FromCode(string? code) => code switch
    {
        "s" => CameraBubbleSize.Small,
        "l" => CameraBubbleSize.Large,
        _ => CameraBubbleSize.Medium
    };

    public static string Short(this CameraBubbleSize size) => size switch
    {
        CameraBubbleSize.Small => S.Camera_Size_Small,
        CameraBubbleSize.Large => S.Camera_Size_Large,
        _ => S.Camera_Size_Medium
    };

    public static string Spoken(this CameraBubbleSize size) => size switch
    {
        CameraBubbleSize.Small => S.Camera_Size_SmallA11y,
        CameraBubbleSize.Large => S.Camera_Size_LargeA11y,
        _ => S.Camera_Size_MediumA11y
    };
}
