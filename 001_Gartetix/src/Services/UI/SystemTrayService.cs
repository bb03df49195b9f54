using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Gartetix.Localization;
using Gartetix.Themes;
using Gartetix.Utilities;
using Gartetix.Views.Launcher;

namespace Gartetix.Services.UI;

/// <summary>
/// The notification-area icon: its glyph and tooltip follow <see cref="AppActivity"/>; a left click
/// opens the launcher (or, while something runs, the menu), a right click the menu.
/// </summary>
public sealed class SystemTrayService : IDisposable
{
    private static readonly Lazy<SystemTrayService> Shared = new(() => new SystemTrayService());
    public static SystemTrayService Instance => Shared.Value;

    /// <summary>The notification area cuts a tooltip at 127 characters.</summary>
    private const int MaxTooltip = 127;

    private System.Windows.Forms.NotifyIcon? _icon;
    private ContextMenu? _menu;
    private readonly DispatcherTimer _pulse = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private bool _pulseLow;

    /// <summary>Quit chosen from the menu; App runs its quit path (which asks first when needed).</summary>
    public event Action? OnQuitRequested;

    private SystemTrayService()
    {
        _pulse.Tick += (_, _) => { _pulseLow = !_pulseLow; Render(AppActivity.Shared.Current); };
    }

    public void Initialize()
    {
        if (_icon is not null) return;
        _icon = new System.Windows.Forms.NotifyIcon { Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right) ShowMenu();
            else if (AppActivity.Shared.Current.Kind == ActivityKind.Idle) RecordingLauncherWindow.ToggleFromTray();
            else ShowMenu();
        };
        // The tray is the first reader of the shared activity, so it is what starts it.
        AppActivity.Shared.Start();
        AppActivity.Shared.Changed += Render;
        ThemeManager.ThemeChanged += OnThemeChanged;
        Render(AppActivity.Shared.Current);
        Logger.Info("[TRAY] Icon shown");
    }

    /// <summary>The tray menu at the pointer, as the notification area opens menus.</summary>
    public void ShowMenu()
    {
        CloseContextMenu();
        _menu = TrayMenu.Build(() => OnQuitRequested?.Invoke());
        _menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        _menu.Closed += (_, _) => _menu = null;
        _menu.IsOpen = true;
        // Without the foreground, a click elsewhere would not close the menu.
        if (PresentationSource.FromVisual(_menu) is System.Windows.Interop.HwndSource source)
            SetForegroundWindow(source.Handle);
    }

    public void CloseContextMenu()
    {
        if (_menu is { } menu) menu.IsOpen = false;
        _menu = null;
    }

    /// <summary>What the icon says on hover, and what the taskbar button reads out.</summary>
    public static string Tooltip(ActivitySnapshot activity) => activity.Kind switch
    {
        ActivityKind.Starting => S.Tray_A11y_Starting,
        ActivityKind.Recording => S.Tray_A11y_Recording(AppActivity.Clock(activity.Elapsed)),
        ActivityKind.Paused => S.Tray_A11y_Paused(AppActivity.Clock(activity.Elapsed)),
        ActivityKind.Saving => S.Tray_A11y_Saving,
        ActivityKind.Uploading when activity.UploadProgress is { } progress =>
            S.Tray_A11y_UploadingPercent(progress.ToString("P0", Loc.Culture)),
        ActivityKind.Uploading => S.Tray_Header_Uploading,
        _ when activity.NeedsAttention => S.Tray_A11y_NeedsAttention,
        _ => "Gartetix",
    };

    public static TrayGlyph GlyphFor(ActivitySnapshot activity) => activity.Kind switch
    {
        ActivityKind.Starting => TrayGlyph.Starting,
        ActivityKind.Recording => TrayGlyph.Live,
        ActivityKind.Paused => TrayGlyph.Paused,
        ActivityKind.Saving or ActivityKind.Uploading => TrayGlyph.Ring,
        _ when activity.NeedsAttention => TrayGlyph.Attention,
        _ => TrayGlyph.Mark,
    };

    private void Render(ActivitySnapshot activity)
    {
        if (_icon is null) return;
        var glyph = GlyphFor(activity);
        var pulsing = glyph == TrayGlyph.Live && !ThemeManager.ReduceMotion;
        if (pulsing != _pulse.IsEnabled)
        {
            _pulseLow = false;
            if (pulsing) _pulse.Start(); else _pulse.Stop();
        }
        _icon.Icon = TrayIconArt.Get(glyph, activity.Kind == ActivityKind.Uploading ? activity.UploadProgress : null, _pulseLow ? 0.4 : 1);
        var text = Tooltip(activity);
        _icon.Text = text.Length > MaxTooltip ? text[..MaxTooltip] : text;
    }

    private void OnThemeChanged(GartetixTheme _)
    {
        // The taskbar's light or dark mode decides the ink; old renders are for the other mode.
        TrayIconArt.Reset();
        Render(AppActivity.Shared.Current);
    }

    public void Dispose()
    {
        CloseContextMenu();
        _pulse.Stop();
        AppActivity.Shared.Changed -= Render;
        ThemeManager.ThemeChanged -= OnThemeChanged;
        if (_icon is not null)
        {
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
