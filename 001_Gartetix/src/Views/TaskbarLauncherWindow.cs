using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gartetix.Services.UI;

using Gartetix.Utilities;

namespace Gartetix.Views;

/// <summary>
/// The app's button on the Windows taskbar. Gartetix otherwise lives in the tray and as a
/// floating launcher, and the taskbar is where someone without either looks first.
///
/// The window itself is kept out of sight - one pixel, minimized, never activated. Its whole
/// purpose is to own a taskbar entry: the entry and its progress are attached where the window
/// handle lives. The window is put back to minimized the moment its state changes.
///
/// The icon is the app's logo - the same artwork as the tray and the file's own icon.
///
/// Activity draws onto it, through the same AppActivity.Changed every other surface follows:
/// the bar fills while an upload is running, the tooltip names the current activity, and a
/// badge sits on the icon while recording or paused. A click on it runs the launcher's action,
/// or opens the tray menu while something is running.
/// </summary>
public sealed class TaskbarLauncherWindow : Window
{
    /// <summary>
    /// Win32 message and system-command values. System commands are compared only after the low
    /// four bits of wParam are masked off.
    /// </summary>
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_RESTORE = 0xF120;
    private const int SC_MAXIMIZE = 0xF030;
    private const int SC_CLOSE = 0xF060;
    private const int WM_DWMSENDICONICTHUMBNAIL = 0x0323;
    private const int WM_DWMSENDICONICLIVEPREVIEWBITMAP = 0x0326;
    private const int DWMWA_FORCE_ICONIC_REPRESENTATION = 7;
    private const int DWMWA_DISALLOW_PEEK = 11;

    private readonly Action _onClick;
    private bool _allowClose;
    /// <summary>
    /// The kind whose overlay is on the icon now. It is null until the first snapshot, so the first
    /// snapshot always sets an overlay.
    /// </summary>
    private ActivityKind? _shownKind;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public bool IsClosed { get; private set; }

    public TaskbarLauncherWindow(Action onClick)
    {
        _onClick = onClick ?? throw new ArgumentNullException(nameof(onClick));

        Title = "Gartetix";
        ShowInTaskbar = true;
        // Showing the button must not take focus from whatever the user is working in.
        ShowActivated = false;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Minimized and one pixel, so the window never shows on screen.
        WindowState = WindowState.Minimized;
        Width = 1;
        Height = 1;
        Icon = LoadIcon();
        // This has to exist before the first OnActivity, which returns early while it is null.
        TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();

        SourceInitialized += OnSourceInitialized;
        // Any restore or maximize that gets past the hook is undone here, so the window stays
        // minimized.
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Minimized)
            {
                WindowState = WindowState.Minimized;
            }
        };
        // AppActivity.Shared outlives this window, so the handler is removed on close. Otherwise
        // the window would stay referenced and keep receiving activity.
        Closed += (_, _) =>
        {
            IsClosed = true;
            AppActivity.Shared.Changed -= OnActivity;
        };
        AppActivity.Shared.Changed += OnActivity;
    }

    /// <summary>
    /// Besides dispatcher shutdown, this is the only close that OnClosing lets through. Any other
    /// close becomes a quit request.
    /// </summary>
    public void CloseForShutdown()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Shows or hides the taskbar button, on the UI thread.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (Dispatcher.CheckAccess())
        {
            ApplyVisible(visible);
        }
        else
        {
            // Invoke blocks, so the change has been applied when SetVisible returns.
            Dispatcher.Invoke(() => ApplyVisible(visible));
        }
    }

    private void ApplyVisible(bool visible)
    {
        // A closed window cannot be shown again, so a late call is ignored.
        if (IsClosed)
        {
            return;
        }

        if (visible)
        {
            ShowInTaskbar = true;
            if (!IsVisible)
            {
                Show();
            }

            // Show can bring the window up in another state, so it is minimized again.
            WindowState = WindowState.Minimized;
            Logger.Info("[TASKBAR] Taskbar button shown");
        }
        else
        {
            // The handle has to exist before hiding, or the next show starts a new one.
            new WindowInteropHelper(this).EnsureHandle();
            Hide();
            Logger.Info("[TASKBAR] Taskbar button hidden");
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Once the dispatcher is shutting down, the close goes through instead of being cancelled.
        var dispatcherIsDown = Application.Current?.Dispatcher.HasShutdownStarted ?? false;
        if (!_allowClose && !dispatcherIsDown)
        {
            e.Cancel = true;
            // The taskbar's close verb: Gartetix is a tray app, so this quits, the native
            // way a taskbar button is closed.
            Logger.Info("[TASKBAR] Close window from the taskbar - quitting");
            // Quit is queued, so it runs after this closing handler returns rather than inside it.
            Dispatcher.BeginInvoke((Action)ShellCommands.Quit);
            return;
        }

        base.OnClosing(e);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);

        // An iconic representation for the taskbar thumbnail, and no peek preview.
        int value = 1; // TRUE
        DwmSetWindowAttribute(hwnd, DWMWA_FORCE_ICONIC_REPRESENTATION, ref value, sizeof(int));
        DwmSetWindowAttribute(hwnd, DWMWA_DISALLOW_PEEK, ref value, sizeof(int));

        // Draws the activity that is current when the handle is created. Otherwise nothing would
        // be drawn until the next Changed event.
        OnActivity(AppActivity.Shared.Current);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_SYSCOMMAND:
                // The shell maximizes or restores a window when the taskbar button is
                // clicked; the hidden window catches both and turns them into a click.
                // Closing it quits, the same verb the tray's Quit item uses.
                var command = wParam.ToInt32() & 0xFFF0;
                // The low four bits of wParam belong to the system, which is why the command was
                // masked with 0xFFF0.
                if (command is SC_MAXIMIZE or SC_RESTORE)
                {
                    handled = true;
                    Logger.Info("[TASKBAR] Taskbar button clicked");
                    // Queued, so the window procedure returns before the click opens any window or
                    // menu.
                    Dispatcher.BeginInvoke((Action)Click);
                }
                else if (command == SC_CLOSE)
                {
                    handled = true;
                    Logger.Info("[TASKBAR] Close window from the taskbar - quitting");
                    Dispatcher.BeginInvoke((Action)ShellCommands.Quit);
                }

                break;
        }

        // Every other message, and every other system command such as minimize, goes on to the
        // default handling.
        return nint.Zero;
    }

    private void Click()
    {
        try
        {
            if (AppActivity.Shared.Current.Kind != ActivityKind.Idle)
            {
                // The whole reaction to activity is the tray's - the same menu, so the two
                // surfaces cannot say different things about a running recording or upload.
                SystemTrayService.Instance.ShowMenu();
                return;
            }

            _onClick();
        }
        catch (Exception ex)
        {
            // A failing click is logged here so the queued callback does not throw.
            Logger.Error(ex, "[TASKBAR] Taskbar click failed");
        }
    }

    private void OnActivity(ActivitySnapshot activity)
    {
        var info = TaskbarItemInfo;
        if (info is null || IsClosed)
        {
            return;
        }

        info.Description = SystemTrayService.Tooltip(activity);

        switch (activity.Kind)
        {
            // Only an upload with a known fraction gets a filling bar. The taskbar reads
            // ProgressValue as a fraction from 0 to 1, so 0.25 fills a quarter of the bar.
            case ActivityKind.Uploading when activity.UploadProgress is { } progress:
                info.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                info.ProgressValue = progress;
                break;

            // An upload with no known fraction falls through to here and gets the moving bar.
            case ActivityKind.Uploading:
            case ActivityKind.Starting:
            case ActivityKind.Saving:
                info.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
                break;

            default:
                info.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                break;
        }

        // The overlay is only redrawn on a change of state - redrawing an icon on every
        // progress tick is wasted work.
        if (_shownKind == activity.Kind)
        {
            return;
        }

        _shownKind = activity.Kind;
        // Only recording and paused get a badge; every other kind clears it.
        info.Overlay = activity.Kind switch
        {
            ActivityKind.Recording => Overlay(TrayGlyph.Live),
            ActivityKind.Paused => Overlay(TrayGlyph.Paused),
            _ => null
        };
    }

    /// <summary>
    /// The shared glyph as the badge the taskbar shows over a button - the tray's own
    /// overlay, so the two surfaces read as one.
    /// </summary>
    private static ImageSource? Overlay(TrayGlyph glyph)
    {
        try
        {
            // Works on a copy, which is disposed here, so the icon TrayIconArt hands out is left
            // as it is.
            using var source = TrayIconArt.Get(glyph).Clone() as System.Drawing.Icon;
            if (source is null)
            {
                return null;
            }

            // Int32Rect.Empty takes the whole icon.
            var frame = Imaging.CreateBitmapSourceFromHIcon(
                source.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so the image cannot change and can be used from any thread.
            frame.Freeze();
            return frame;
        }
        catch (Exception ex)
        {
            Logger.Warning("[TASKBAR] Could not draw the overlay: {Message}", ex.Message);
            return null;
        }
    }

    private static ImageSource? LoadIcon()
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AppIcon.ico");
            if (File.Exists(path))
            {
                // The largest frame - the shell scales it down, where a low-resolution
                // frame picked up at random goes blurry.
                return BitmapDecoder.Create(
                        new Uri(path),
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad)
                    .Frames
                    .OrderByDescending(f => f.PixelWidth)
                    .FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[TASKBAR] Could not load the app icon: {Message}", ex.Message);
        }

        // A missing or unreadable file leaves Icon unset; the failure is only logged.
        return null;
    }
}
