/*
 * Builds the WPF pieces of the recording control bar (text, buttons, shortcut chips, status boxes,
 * glyphs and a pulsing live dot), taking each look from application resources by key so theme
 * changes reach them through resource references. It also formats durations and shortcut labels
 * from the configured bindings, and sends screen-reader notifications. It also reads the peak
 * level of the microphone chosen in settings. That probe resolves its device lazily on the first
 * Read, reuses it afterwards, returns 0 for good once any read fails, and must be disposed to
 * release its audio handles.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace Gartetix.Views.Recording;

internal static class HudParts
{
    // Shared builders for the bar's controls; styles and brushes come from the
    // application resources, so the constructors themselves stay shape-free.
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    public static TextBlock Text(string text, string style, string? brush = null,
        double? size = null, FontWeight? weight = null) {
        // Null text becomes an empty string, so callers can pass optional labels directly.
        var t = new TextBlock { Text = text ?? string.Empty, Style = Style(style) };
        if (brush != null)
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Line height follows the size at a fixed ratio, rounded to whole pixels; for example,
        // size 12 gives 16.08, which rounds to 16.
        if (size is { } px) { t.FontSize = px; t.LineHeight = Math.Round(px * 1.34); }
        if (weight is { } w)
            t.FontWeight = w;
        return t;
    }

    // WPF raises Click on Space and Enter, so keyboard activation needs no extra wiring.
    public static Button Button(string style, object content, Action onClick,
        double height = 30, double padding = 12, double radius = 8, double fontSize = 13) {
        var button = new Button { Style = Style(style), Content = content, Height = height, Padding = new(padding, 0, padding, 0), FontSize = fontSize };
        Ds.SetCornerRadius(button, new(radius));
        // Only string content gets an explicit automation name here; callers passing other content
        // must name the button themselves.
        if (content is string label)
            AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    // Label followed by a keyboard-shortcut chip.
    public static FrameworkElement WithKey(string label, string key, bool onPrimary) {
        var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        p.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var kbd = new Kbd { Text = key, Margin = new(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        if (onPrimary) {
            // On a primary-coloured button the chip swaps to the on-primary brushes so it stays
            // readable; otherwise it keeps the Kbd style's own colours.
            kbd.SetResourceReference(Control.BackgroundProperty, "Gartetix.Brush.Hud.KbdOnPrimary");
            kbd.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.OnPrimary");
        }
        p.Children.Add(kbd);
        // The panel's spoken name is the label alone, so the shortcut chip is not read out as part
        // of it.
        AutomationProperties.SetName(p, label);
        return p;
    }

    public static ButtonBase IconButton(DsIcon icon, string name, Action onClick, double size = 34,
        bool toggle = false, string? tooltip = null, string style = "Gartetix.Hud.IconButton") {
        // Both types derive from ButtonBase, so the rest of the setup is shared. A ToggleButton
        // flips IsChecked before raising Click, so onClick sees the new state.
        ButtonBase b = toggle ? new ToggleButton() : new Button();
        b.Style = Style(style);
        b.Width = size; b.Height = size;
        Ds.SetIcon(b, icon);
        AutomationProperties.SetName(b, name);
        if (tooltip != null)
            b.ToolTip = tooltip;
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Border VDivider() => new() { Style = Style("Gartetix.Hud.VDivider") };

    // Red source-is-recording dot, pulsing steadily. Animation runs only while the
    // dot is visible and the theme allows it — restore is a single repeating animation.
    public static Ellipse LiveDot(double size = 10) {
        var dot = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        dot.SetResourceReference(Shape.FillProperty, "Gartetix.Brush.Hud.Rec");
        // Re-run on every visibility or theme change. Passing a null animation to BeginAnimation
        // removes the pulse and returns opacity to its base value.
        void Animate() {
            DoubleAnimation? a = null;
            if (dot.IsVisible && !Themes.ThemeManager.ReduceMotion) {
                // Opacity goes from 1 to 0.4 over one second and back again, so one full pulse
                // takes two seconds.
                a = new DoubleAnimation(1, 0.4, TimeSpan.FromSeconds(1)) {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                // Ten frames per second is enough for a slow fade and keeps the endless animation
                // from driving full-rate rendering.
                Timeline.SetDesiredFrameRate(a, 10);
            }
            dot.BeginAnimation(UIElement.OpacityProperty, a);
        }
        void OnThemeChanged(Themes.GartetixTheme _) => Animate();
        dot.IsVisibleChanged += (_, _) => Animate();
        // The static ThemeChanged event is joined on Loaded and left on Unloaded, so a removed dot
        // is not kept alive by the theme manager.
        dot.Loaded += (_, _) => { Themes.ThemeManager.ThemeChanged += OnThemeChanged; Animate(); };
        dot.Unloaded += (_, _) => Themes.ThemeManager.ThemeChanged -= OnThemeChanged;
        return dot;
    }

    // Two-bar pause glyph drawn as geometry rather than a font glyph, so it does not
    // depend on the user's icon font.
    public static FrameworkElement PauseGlyph(string brush = "Gartetix.Brush.Hud.Warn", double size = 12) {
        Canvas canvas = new() { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // Each bar is 30% wide, with the bars placed at 10% and 60%, which leaves 10% at each
        // side. At size 12 the bars sit at 1.2 and 7.2, are 3.6 wide and 9.6 tall, with their top
        // at 1.2.
        foreach (var left in new[] { size * 0.1, size * 0.6 }) {
            Rectangle bar = new() { Width = size * 0.3, Height = size * 0.8, RadiusX = size * 0.1, RadiusY = size * 0.1 };
            bar.SetResourceReference(Shape.FillProperty, brush);
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, size * 0.1);
            canvas.Children.Add(bar);
        }
        return canvas;
    }

    // Status strip: a tinted box with a thin border in the tone of the issue.
    public static Border NoteBox(BarIssueKind kind, UIElement child, Thickness padding, double radius = 9) {
        // Any kind other than Info or Error falls back to the warning brushes.
        var (bg, line) = kind switch {
            BarIssueKind.Info => ("Gartetix.Brush.Hud.InfoBg", "Gartetix.Brush.Hud.InfoLine"),
            BarIssueKind.Error => ("Gartetix.Brush.Hud.DangerBg", "Gartetix.Brush.Hud.DangerLine"),
            _ => ("Gartetix.Brush.Hud.WarnBg", "Gartetix.Brush.Hud.WarnLine"),
        };
        var b = new Border { BorderThickness = new(1), CornerRadius = new(radius), Padding = padding, Child = child, SnapsToDevicePixels = true };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        b.SetResourceReference(Border.BorderBrushProperty, line);
        return b;
    }

    /// <summary>
    /// This uses the same fallback as NoteBox, so text tone and box tone stay matched for every
    /// kind.
    /// </summary>
    public static string ToneBrush(BarIssueKind kind) => kind switch {
        BarIssueKind.Info => "Gartetix.Brush.Hud.Info",
        BarIssueKind.Error => "Gartetix.Brush.Hud.Danger",
        _ => "Gartetix.Brush.Hud.Warn",
    };

    public static Glyph Glyph(DsIcon icon, double size, string brush, double stroke = 2) {
        var g = new Glyph { Icon = icon, Size = size, StrokeWidth = stroke, VerticalAlignment = VerticalAlignment.Center };
        g.SetResourceReference(UI.DesignSystem.Glyph.ForegroundProperty, brush);
        return g;
    }

    // Tabular m:ss, no AM/PM semantics — these are durations, not times of day.
    public static string Clock(int seconds) {
        // Negative input clamps to zero. Minutes are unpadded below an hour: 75 gives "1:15", and
        // 3725 gives "1:02:05".
        var s = Math.Max(0, seconds);
        return s < 3600
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1:00}", s / 60, s % 60)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", s / 3600, (s % 3600) / 60, s % 60);
    }

    public static string WithShortcut(string title, Core.Models.Shortcuts.ShortcutAction action) {
        var combo = ShortcutText(action);
        // Actions with no usable binding get the bare title, without any empty shortcut
        // decoration.
        return combo == null ? title : Localization.S.Common_WithShortcut(title, combo);
    }

    public static string? ShortcutText(Core.Models.Shortcuts.ShortcutAction action) {
        try {
            // If several bindings share an action, the first one wins.
            var binding = Utilities.Configuration.Shortcuts.FirstOrDefault(b => b.Action == action);
            // A binding with Key.None counts as unbound.
            return binding is null or { Key: System.Windows.Input.Key.None }
                ? null
                : Services.Shortcuts.ShortcutFormatter.Format(binding.Key, binding.Modifiers);
        }
        catch {
            // Any failure reading or formatting the shortcuts just drops the shortcut text instead
            // of breaking the caller.
            return null;
        }
    }
}

/// <summary>Polite status change for screen readers.</summary>
internal static class HudAnnouncer
{
    public static void Announce(UIElement? source, string text, bool important = false) {
        if (source == null || string.IsNullOrWhiteSpace(text))
            return;
        try {
            // An existing peer is reused; otherwise one is created so elements that have never
            // been inspected can still announce.
            var peer = UIElementAutomationPeer.FromElement(source) ?? UIElementAutomationPeer.CreatePeerForElement(source);
            // Important messages use ImportantMostRecent, other messages use MostRecent. Either
            // way, a newer notification under the same activity id supersedes a pending one.
            peer?.RaiseNotificationEvent(
                important ? AutomationNotificationKind.ActionAborted : AutomationNotificationKind.ActionCompleted,
                important ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.MostRecent,
                text, "Gartetix.Recording");
        }
        catch (Exception ex) {
            // Failures are only logged at debug level, because announcing is best-effort.
            Utilities.Logger.Debug("[HUD] Announcement failed: {Message}", ex);
        }
    }
}

/// <summary>Peak of the microphone that will actually be recorded. Not the OS default,
/// because recording uses the specific device chosen in settings.</summary>
internal sealed class MicrophoneLevelProbe : IDisposable
{
    private NAudio.CoreAudioApi.MMDeviceEnumerator? _enumerator;
    private NAudio.CoreAudioApi.MMDevice? _device;
    /// <summary>
    /// Once set, this flag is never cleared, so the probe stays silent for the rest of its life.
    /// </summary>
    private bool _failed;

    public double Read() {
        if (_failed)
            return 0;
        try {
            // A null result from Resolve leaves _device null, so every later Read searches the
            // devices again until one appears.
            _device ??= Resolve();
            // The raw peak is boosted by 1.4 and then capped at 1. For example, 0.5 gives 0.7, and
            // 0.8 gives 1.12, which is capped to 1.
            return _device == null ? 0 : Math.Min(1, _device.AudioMeterInformation.MasterPeakValue * 1.4);
        }
        catch (Exception ex) {
            // A missing device must not knock the control bar over; stop polling it.
            _failed = true;
            Utilities.Logger.Debug("[BAR] Microphone meter unavailable: {Message}", ex.Message);
            return 0;
        }
    }

    private NAudio.CoreAudioApi.MMDevice? Resolve() {
        _enumerator ??= new();
        string? id = Configuration.SelectedMicrophoneId;
        if (!string.IsNullOrWhiteSpace(id)) {
            foreach (var device in _enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active)) {
                // The configured id only has to contain the endpoint ID, ignoring case. Endpoints
                // that do not match are disposed at once, and only the matched one is kept.
                if (id.Contains(device.ID, StringComparison.OrdinalIgnoreCase))
                    return device;
                device.Dispose();
            }
        }
        // Without a matching configured device, the probe falls back to the default console
        // capture endpoint, or null if there is none.
        return _enumerator.HasDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Console)
            ? _enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Console)
            : null;
    }

    public void Dispose() {
        // The device is released before the enumerator that produced it. Nulling both means a
        // later Read would build a fresh enumerator.
        _device?.Dispose();
        _enumerator?.Dispose();
        _device = null;
        _enumerator = null;
    }
}
