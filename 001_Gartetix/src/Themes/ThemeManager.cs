/*
 * Keeps the application's color and motion resources in line with the Windows theme. Start merges
 * the control styles once, applies the theme, then listens to preference events, SystemParameters
 * changes and messages on a hidden window, each of which posts Apply to the dispatcher. Apply
 * picks high contrast, dark or light from system settings, swaps the merged token and HUD
 * dictionaries in place, updates open windows' title bars and raises ThemeChanged. The Scope
 * attached property lets one element carry its own theme dictionaries apart from the app-wide
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Gartetix.Utilities;

namespace Gartetix.Themes;

public static class ThemeManager
{
    /// <summary>
    /// Pack URI prefix for theme XAML in this assembly; Load appends a file name to it.
    /// </summary>
    private const string Base = "pack://application:,,,/Gartetix;component/Themes/";

    private const int WM_SETTINGCHANGE = 0x001A;
    private const int WM_SYSCOLORCHANGE = 0x0015;
    private const int WM_THEMECHANGED = 0x031A;

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;
    private const int DWMWA_COLOR_DEFAULT = -1;

    /// <summary>
    /// The token and HUD dictionaries Apply merged last, held so the next Apply can find, replace
    /// and compare them.
    /// </summary>
    private static ResourceDictionary? _tokens;
    private static ResourceDictionary? _hud;
    private static HwndSource? _listener;
    private static bool _started;
    private static bool _simulated;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static GartetixTheme Current { get; private set; } = GartetixTheme.Light;

    public static event Action<GartetixTheme>? ThemeChanged;

    public static readonly DependencyProperty ScopeProperty =
        DependencyProperty.RegisterAttached(
            "Scope", typeof(GartetixTheme?), typeof(ThemeManager),
            new PropertyMetadata(null, OnScopeChanged));

    public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

    public static void Start()
    {
        // Repeat calls return here, so handlers and the listener window are set up only once.
        if (_started) return;
        _started = true;

        var merged = Application.Current.Resources.MergedDictionaries;
        if (!merged.Any(d => d.Source?.OriginalString.EndsWith("Themes/Controls.xaml", StringComparison.OrdinalIgnoreCase) == true))
            merged.Add(Load("Controls.xaml"));

        Apply();

        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Apply is posted to the dispatcher rather than called here, so it runs on the UI
            // thread at background priority.
            if (e.Category is UserPreferenceCategory.Color
                or UserPreferenceCategory.VisualStyle
                or UserPreferenceCategory.Accessibility
                or UserPreferenceCategory.General)
            {
                Post(Apply);
            }
        };

        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SystemParameters.HighContrast)
                                or nameof(SystemParameters.ClientAreaAnimation))
            {
                Post(Apply);
            }
        };

        // A zero-size window with no style bits exists only so ListenerHook receives
        // WM_SETTINGCHANGE, WM_SYSCOLORCHANGE and WM_THEMECHANGED; the static field keeps it
        // referenced.
        var parameters = new HwndSourceParameters("Gartetix.ThemeListener")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };
        _listener = new HwndSource(parameters);
        _listener.AddHook(ListenerHook);
    }

    public static GartetixTheme SystemTheme()
    {
        if (SystemParameters.HighContrast) return GartetixTheme.Contrast;
        return AppsUseDarkTheme() ? GartetixTheme.Dark : GartetixTheme.Light;
    }

    public static void Apply()
    {
        var app = Application.Current;
        if (app is null) return;

        // Resolve always reports simulateContrast as false, so _simulated stays false after any
        // Apply.
        var theme = Resolve(out bool simulateContrast);
        // Motion resources are refreshed before the skip check, so toggling animations takes
        // effect even when the theme stays the same.
        ApplyMotion(app.Resources);

        // Skips the rebuild when dictionaries exist, the theme and simulation flag are unchanged
        // and the theme isn't Contrast; Contrast dictionaries are rebuilt on every Apply.
        if (_tokens is not null && theme == Current && theme != GartetixTheme.Contrast && _simulated == simulateContrast)
            return;

        _simulated = simulateContrast;
        var merged = app.Resources.MergedDictionaries;
        var (tokens, hud) = CreateColors(theme, simulateContrast);

        // New dictionaries take the old tokens' slot to keep their position. Example: [Controls,
        // Tokens, Hud, X] gives at = 1, removal leaves [Controls, X], and the inserts give
        // [Controls, Tokens', Hud', X]. On the first Apply at is 0, placing them ahead of
        // Controls.xaml; if the old tokens were no longer merged, IndexOf's -1 is clamped to 0.
        var at = _tokens is not null ? merged.IndexOf(_tokens) : 0;
        if (_tokens is not null) merged.Remove(_tokens);
        if (_hud is not null) merged.Remove(_hud);
        at = Math.Clamp(at, 0, merged.Count);
        merged.Insert(at, tokens);
        merged.Insert(at + 1, hud);
        _tokens = tokens;
        _hud = hud;

        var changed = theme != Current;
        Current = theme;
        foreach (Window window in app.Windows)
            ApplyTitleBar(window);

        if (changed)
            Logger.Info("[THEME] {Theme}{Simulated}", theme, simulateContrast ? " (simulated contrast palette)" : string.Empty);

        ThemeChanged?.Invoke(theme);
    }

    public static (ResourceDictionary Tokens, ResourceDictionary Hud) CreateColors(
        GartetixTheme theme, bool simulateContrast = false)
    {
        return theme switch
        {
            GartetixTheme.Dark => (Load("Tokens.Dark.xaml"), Load("Hud.T1.xaml")),
            GartetixTheme.Contrast => HighContrastPalette.Create(simulateContrast || !SystemParameters.HighContrast),
            _ => (Load("Tokens.Light.xaml"), Load("Hud.Light.xaml"))
        };
    }

    public static void ApplyTitleBar(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero) return;

        // Only Dark asks for a dark title bar; Light and Contrast both pass 0.
        int dark = Current == GartetixTheme.Dark ? 1 : 0;
        // A non-zero result from the newer attribute id triggers a retry with the BEFORE_20H1 id.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref dark, sizeof(int));
    }

    /// <summary>
    ///   Sets a window's native title-bar (caption) and title-text color via DWM. Only takes
    ///   effect on Windows 11; a null value restores the system default for that attribute.
    ///   Colors are <c>COLORREF</c> ints (0x00BBGGRR).
    /// </summary>
    public static void ApplyCaptionColor(Window window, Color? caption, Color? text)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero) return;

        // Example: R=0x10, G=0x20, B=0x30 packs to 0x00302010; alpha is ignored.
        int captionRef = caption is { } c ? c.R | (c.G << 8) | (c.B << 16) : DWMWA_COLOR_DEFAULT;
        int textRef = text is { } t ? t.R | (t.G << 8) | (t.B << 16) : DWMWA_COLOR_DEFAULT;
        DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionRef, sizeof(int));
        DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textRef, sizeof(int));
    }

    public static void SetScope(FrameworkElement element, GartetixTheme? value) =>
        element.SetValue(ScopeProperty, value);

    public static GartetixTheme? GetScope(FrameworkElement element) =>
        (GartetixTheme?)element.GetValue(ScopeProperty);

    private static void OnScopeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        var merged = element.Resources.MergedDictionaries;
        // Scoped dictionaries are recognized by the ScopeMarker key, so only ones this method
        // added are removed and the element's other merged dictionaries stay; a null new value
        // just removes them.
        var existing = merged.Where(m => m.Contains(ScopeMarker)).ToList();
        foreach (var stale in existing)
            merged.Remove(stale);

        if (e.NewValue is not GartetixTheme theme)
            return;

        var (tokens, hud) = CreateColors(theme, simulateContrast: theme == GartetixTheme.Contrast && !SystemParameters.HighContrast);
        tokens[ScopeMarker] = true;
        hud[ScopeMarker] = true;
        merged.Add(tokens);
        merged.Add(hud);
    }

    private static GartetixTheme Resolve(out bool simulateContrast)
    {
        simulateContrast = false;
        return SystemTheme();
    }

#pragma warning disable CA1416
    private static bool AppsUseDarkTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // Only an int 0 in AppsUseLightTheme counts as dark; a missing key, a missing value or
            // another type reads as light.
            return value is int i && i == 0;
        }
        catch (Exception ex)
        {
            Logger.Warning("[THEME] Could not read AppsUseLightTheme: {Message}", ex.Message);
            // A registry error is logged and falls back to light.
            return false;
        }
    }
#pragma warning restore CA1416

    private static void ApplyMotion(ResourceDictionary resources)
    {
        bool animate = !ReduceMotion;
        resources["Gartetix.Motion.Scale"] = animate ? 1.0 : 0.0;
        resources["Gartetix.Duration.Fast"] = new Duration(TimeSpan.FromMilliseconds(animate ? 100 : 0));
        resources["Gartetix.Duration.Base"] = new Duration(TimeSpan.FromMilliseconds(animate ? 150 : 0));
        resources["Gartetix.Duration.Enter"] = new Duration(TimeSpan.FromMilliseconds(animate ? 200 : 0));
        resources["Gartetix.Duration.Exit"] = new Duration(TimeSpan.FromMilliseconds(animate ? 150 : 0));
    }

    private static nint ListenerHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_SETTINGCHANGE)
        {
            var area = lParam != nint.Zero ? Marshal.PtrToStringUni(lParam) : null;
            // Apply is posted for the two named setting areas, or when wParam equals 0x43 whatever
            // lParam holds.
            if (area is "ImmersiveColorSet" or "WindowsThemeElement" || wParam == 0x43)
                Post(Apply);
        }
        else if (msg is WM_SYSCOLORCHANGE or WM_THEMECHANGED)
        {
            Post(Apply);
        }
        // handled is never set, so the message continues to other hooks and default processing.
        return nint.Zero;
    }

    /// <summary>
    /// Nothing is posted when Application.Current is null. Repeated events queue repeated Apply
    /// calls, and the skip check stops non-Contrast repeats from rebuilding.
    /// </summary>
    private static void Post(Action action)
        => Application.Current?.Dispatcher.BeginInvoke(action, DispatcherPriority.Background);

    /// <summary>
    /// Each call builds a new dictionary instance, which is why Apply keeps references to the
    /// instances it merged.
    /// </summary>
    internal static ResourceDictionary Load(string file)
        => new() { Source = new Uri(Base + file, UriKind.Absolute) };

    private const string ScopeMarker = "Gartetix.ThemeScope";
}
