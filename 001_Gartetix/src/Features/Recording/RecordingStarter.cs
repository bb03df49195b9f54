using System.Drawing;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Localization;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.Services.WindowManagement;
using Gartetix.Services.Workspace;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Overlays;
using Gartetix.Views.Recording;
using Gartetix.Views.Workspace;
using Gartetix.Windows.Core.Exceptions;

namespace Gartetix.Features.Recording;

/// <summary>
/// The start every picker shares (the launcher, the area selector): settle the account and the
/// workspace, turn the picked target into what the recording manager records, run the countdown
/// over it, then start the recording.
/// </summary>
public static class RecordingStarter
{
    /// <summary>Call on the UI thread: the account question and the countdown are windows.</summary>
    public static async Task StartAsync(RecordingTarget target)
    {
        if (CountdownController.Shared.IsShowing || RecordingManager.Instance.HasLiveRecording)
        {
            DsToasts.Show(CountdownController.Shared.IsShowing ? S.Toast_StartBusy : S.Launcher_StartBlocked_Running, null, BannerKind.Info);
            return;
        }

        // A link made for another account is settled before the account or its target is read.
        if (!AccountMismatchPrompt.ConfirmBeforeRecorder())
        {
            return;
        }

        if (!AuthService.Instance.IsSignedIn)
        {
            await RecordingErrorHandler.Instance.ShowErrorAsync(
                new AuthenticationRequiredException("Sign in to record"), nameof(RecordingStarter));
            return;
        }

        var source = Resolve(target);
        if (source == null)
        {
            await RecordingErrorHandler.Instance.ShowErrorAsync(
                new RecordingManagerError(ErrorCategory.Recording, S.Bar_InterruptionWindow_Title, S.Bar_InterruptionWindow_Title),
                nameof(RecordingStarter));
            return;
        }

        var teamId = await ResolveTeamAsync();
        if (string.IsNullOrWhiteSpace(teamId))
        {
            await RecordingErrorHandler.Instance.ShowErrorAsync(
                new RecordingManagerError(ErrorCategory.Configuration, S.Launcher_StartBlocked_Workspace, S.Launcher_StartBlocked_Workspace),
                nameof(RecordingStarter));
            return;
        }

        Logger.Info("[RECORDING] Starting a {Region} recording of {Width}x{Height} px", source.Region, source.Area.Width, source.Area.Height);
        // The launcher's camera preview carries on as the recording's bubble.
        CameraPreviewManager.Instance.HandoffLauncherPreviewToRecording();
        await RecordingResourceManager.Instance.CloseRecordingUIExceptBarAsync();
        CountdownController.Shared.Show(
            source.Area,
            Configuration.CountdownShownAs(Configuration.CountdownDuration),
            () => RecordingManager.Instance.StartRecordingAsync(teamId, source.DisplayId, source.Width, source.Height,
                source.Region, source.Name, source.Area, source.Window),
            () =>
            {
                // Called off while still counting, nothing has started that would take the
                // handed-on bubble down with it.
                if (!RecordingManager.Instance.HasLiveRecording) CameraPreviewManager.Instance.ClosePreview();
                _ = RecordingManager.Instance.CancelRecordingAsync();
            },
            source.Caption);
    }

    /// <summary>The recording's team: a link's workspace, else the account's current one.</summary>
    private static async Task<string?> ResolveTeamAsync()
    {
        if (WorkspaceTargetStore.Instance.RequestedTeamId is { Length: > 0 } requested)
        {
            return requested;
        }

        if (AuthService.Instance.CurrentTeamId is { Length: > 0 } current)
        {
            return current;
        }

        try
        {
            return (await WorkspaceTargetService.ResolveAsync())?.TeamId;
        }
        catch (Exception ex)
        {
            Logger.Warning("[RECORDING] Could not resolve the workspace to record to: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Where and what to record: the area in physical pixels, its display, its size in logical
    /// pixels. Null when a picked window is gone.
    /// </summary>
    private static Source? Resolve(RecordingTarget target)
    {
        switch (target)
        {
            case RecordingTarget.Display display:
            {
                var name = Displays.Name(display.Info);
                return Source.Of(display.Info, display.Info.Bounds, display.Info.DpiScale, "display", name,
                    S.Countdown_Caption_Display(name));
            }

            case RecordingTarget.Area area:
            {
                var name = Displays.Name(area.Monitor);
                return Source.Of(area.Monitor, area.Pixels, area.Monitor.DpiScale, "area", name,
                    S.Countdown_Caption_Area(name));
            }

            case RecordingTarget.Window picked:
            {
                // Brought forward first: a minimised window has no frame to record until it is restored.
                WindowCatalog.BringForward(picked.Info.Handle);
                if (WindowCatalog.Current(picked.Info.Handle) is not { } window)
                {
                    return null;
                }

                var manager = DisplayManager.Instance;
                manager.Refresh();
                var monitor = manager.GetDisplayForWindow(window.Handle)
                              ?? manager.GetDisplayFromRectangle(window.FramePixels)
                              ?? manager.GetPrimaryDisplay();
                if (monitor == null)
                {
                    return null;
                }

                // The capture crops the window's monitor, so the part of the window off that
                // monitor can't be recorded.
                var frame = Rectangle.Intersect(window.FramePixels, monitor.Bounds);
                if (frame.Width < 2 || frame.Height < 2)
                {
                    return null;
                }

                return Source.Of(monitor, frame, window.Scale, "application", window.AppName,
                    S.Countdown_Caption_Window(window.Name)) with { Window = window.Handle };
            }

            default:
                return null;
        }
    }

    private sealed record Source(string DisplayId, Rectangle Area, int Width, int Height, string Region, string Name,
        string Caption, IntPtr Window = default)
    {
        public static Source Of(DisplayInfo display, Rectangle pixels, double scale, string region, string name, string caption)
        {
            // H.264 frames are 4:2:0, so the recorded area has even sides.
            var area = new Rectangle(pixels.X, pixels.Y, pixels.Width & ~1, pixels.Height & ~1);
            var dpi = scale > 0 ? scale : 1;
            return new Source(display.DeviceName, area, (int)Math.Round(area.Width / dpi), (int)Math.Round(area.Height / dpi),
                region, name, caption);
        }
    }
}
