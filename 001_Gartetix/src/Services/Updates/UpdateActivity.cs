using System;
using System.IO;
using Gartetix.Services.Recording;
using Gartetix.Windows.AppShell;
using Gartetix.Features.Setup;
using System.Windows;
using Gartetix.Views.Sources;
using Gartetix.Views.Recording;
using Gartetix.Views.Tour;
using Gartetix.Views.WindowManagers;

namespace Gartetix.Services.Updates;

/// <summary>
/// Whether the user is using Gartetix right now, so an update install that restarts the app waits until it is idle instead of
/// interrupting what they are doing.
/// </summary>
public static class UpdateActivity
{
    /// <summary>
    /// True and a reason while installing would interrupt the user: recording, uploading, or a window the user has deliberately
    /// opened.
    /// </summary>
    public static bool IsBusy(out string? reason)
    {
        reason = null;

        // Recording and uploading block even a user-requested install; only the window checks
        // below yield to it.
        if (RecordingManager.Instance.HasLiveRecording || RecordingSessionCenter.Shared.HasLiveRecording) reason = "recording";
        else if (RecordingSessionCenter.Shared.HasActiveUpload) reason = "uploading";
        else if (!UpdateCoordinator.Shared.UserRequestedUpdate)
        {
            // A window the user opened means they are using Gartetix; an update they asked for is let through.
            if (RecordingLauncherWindowManager.Instance.IsVisible || IsChoosingWhatToRecord()) reason = "launcher open";
            else if (Shell.IsSettingsVisible) reason = "settings open";
            else if (IsSettingUp() is { } setup) reason = setup;
        }

        return reason != null;
    }

    /// <summary>
    /// Why Gartetix is busy inside the tour or setup, or null if it is not. An install would restart Gartetix under them
    /// mid-permission or mid sign-in, so each gets its own gate.
    /// </summary>
    private static string? IsSettingUp()
    {
        if (Shell.IsSetupVisible) return "setup open";
        if (SignInFlow.Shared.IsWaiting) return "signing in";
        if (TourWindow.IsOpen) return "tour open";
        return null;
    }

    /// <summary>
    /// The recording source picker or the countdown is on screen: the user is deciding what to record, which restarting
    /// Gartetix under them would discard. A user-requested update is allowed through.
    /// </summary>
    private static bool IsChoosingWhatToRecord()
    {
        Application? app = Application.Current;
        if (app is null) return false;
        foreach (Window window in app.Windows)
            if (window.IsVisible && (window is SourceOverlayWindow or CountdownWindow)) return true;
        return false;
    }

    /// <summary>True if the installer will be able to rewrite files in this folder (it usually sits in Program Files).</summary>
    public static bool CanWriteFolder(string folder)
    {
        // A unique name avoids clashing with a leftover probe or another running instance.
        var probe = Path.Combine(folder, $".gartetix-update-probe-{Guid.NewGuid():N}");
        try
        {
            // DeleteOnClose removes the probe when it is disposed, so a successful check leaves no
            // file behind.
            using var file = File.Create(probe, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
