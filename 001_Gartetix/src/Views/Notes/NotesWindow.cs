/*
 * Shows a resizable notes panel whose text and font size live in Configuration. The editor is
 * loaded from Configuration.NotesBody, and edits are written back 500 ms after the last change and
 * again when the window closes. Font size changes come from the header buttons or Ctrl with plus
 * or minus, and all of them go through ChangeFontSize, which clamps the size, stores it and
 * reapplies it to the editor, the placeholder and the buttons. Sizes are given for the visible
 * surface and padded by the HudWindow shadow margin. A WM_NCHITTEST hook, attached once the window
 * handle exists, turns a thin band around that surface into native resize edges.
 */
namespace Gartetix.Views.Notes;

using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Recording;
using Gartetix.Views.Settings;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

/// <summary>Presenter notes window: editable text persisted to configuration, adjustable font size and edge resizing.</summary>
public sealed class NotesWindow : HudWindow
{
    /// <summary>
    /// Surface sizes are in device-independent units and leave out the shadow margin; the
    /// constructor and SetSurfacePixels add that margin to get the window size.
    /// </summary>
    public const double MinSurfaceWidth = 240, MinSurfaceHeight = 200;
    public const double DefaultSurfaceWidth = 320, DefaultSurfaceHeight = 380;
    /// <summary>
    /// These bounds are shared by the constructor, the keyboard shortcuts and the buttons; a stored
    /// size of zero or less falls back to DefaultFontSize.
    /// </summary>
    public const double MinFontSize = 13, MaxFontSize = 24, DefaultFontSize = 15;
    private const int WM_NCHITTEST = 0x84;
    /// <summary>
    /// WndProc returns these Win32 hit-test codes so the system treats the band around the surface
    /// as a resize border.
    /// </summary>
    private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// These flags move the window without changing its size, z-order or activation; the size is
    /// set through Width and Height instead.
    /// </summary>
    private const uint SWP_NOSIZE = 1, SWP_NOZORDER = 4, SWP_NOACTIVATE = 16;
    /// <summary>
    /// Escape and the close button only raise this event; neither path closes the window itself.
    /// </summary>
    public event Action? CloseRequested;
    private readonly TextBox _editor = new();
    private readonly TextBlock _placeholder;
    private readonly ButtonBase _smaller, _larger;
    /// <summary>
    /// Each text change restarts this timer, so the save happens 500 ms after the last edit rather
    /// than on every keystroke.
    /// </summary>
    private readonly DispatcherTimer _saveTextTimer;
    /// <summary>
    /// This is the current clamped size, which ChangeFontSize keeps in step with
    /// Configuration.NotesFontSize.
    /// </summary>
    private double _fontSize;

    public NotesWindow()
    {
        Title = "Notes";
        AutomationProperties.SetName(this, S.Common_Notes);
        CanActivate = true;
        SizeToContent = SizeToContent.Manual; ResizeMode = ResizeMode.CanResize;
        // HudWindow owns the transparent shadow inset around the surface.
        MinWidth = MinSurfaceWidth + ShadowMargin.Left + ShadowMargin.Right;
        MinHeight = MinSurfaceHeight + ShadowMargin.Top + ShadowMargin.Bottom;
        Width = DefaultSurfaceWidth + ShadowMargin.Left + ShadowMargin.Right;
        Height = DefaultSurfaceHeight + ShadowMargin.Top + ShadowMargin.Bottom;
        // For example, a stored 0 becomes 15, a stored 30 is clamped to 24 and a stored 10 is
        // raised to 13.
        _fontSize = Math.Clamp(Configuration.NotesFontSize > 0 ? Configuration.NotesFontSize : DefaultFontSize, MinFontSize, MaxFontSize);

        var header = new Grid { Height = 44, Margin = new(14, 0, 6, 0) };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var title = HudParts.Text(S.Common_Notes, "Gartetix.Hud.Text.Title"); title.VerticalAlignment = VerticalAlignment.Center; title.TextWrapping = TextWrapping.NoWrap; title.TextTrimming = TextTrimming.CharacterEllipsis; AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1); header.Children.Add(title);
        var commands = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _smaller = TextIconButton(S.Notes_Smaller, S.Notes_SmallerText, 12, () => ChangeFontSize(-1));
        _larger = TextIconButton(S.Notes_Larger, S.Notes_LargerText, 14, () => ChangeFontSize(1));
        var close = HudParts.IconButton(DsIcon.Close, S.Notes_Close, () => CloseRequested?.Invoke(), 28, tooltip: HudParts.WithShortcut(S.Notes_Close, Gartetix.Core.Models.Shortcuts.ShortcutAction.ToggleSpeakerNotes));
        Ds.SetCornerRadius(close, new(7)); Ds.SetIconSize(close, 14);
        commands.Children.Add(_smaller); commands.Children.Add(_larger); commands.Children.Add(close); Grid.SetColumn(commands, 1); header.Children.Add(commands);
        var divider = new Border { Style = HudParts.Style("Gartetix.Hud.HDivider"), VerticalAlignment = VerticalAlignment.Bottom };
        var subtitle = HudParts.Text(S.Notes_Subtitle, "Gartetix.Hud.Text.Caption"); subtitle.Margin = new(14, 12, 14, 12);
        _editor.AcceptsReturn = true; _editor.AcceptsTab = false; _editor.TextWrapping = TextWrapping.Wrap; _editor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; _editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; _editor.BorderThickness = new(0); _editor.Background = Brushes.Transparent; _editor.Padding = new(12, 0, 12, 0); _editor.SpellCheck.IsEnabled = false;
        _editor.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.Fg"); _editor.SetResourceReference(TextBoxBase.CaretBrushProperty, "Gartetix.Brush.Hud.Fg"); _editor.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Gartetix.Brush.Hud.SelRing"); _editor.SetResourceReference(Control.FontFamilyProperty, "Gartetix.Font.Family.Text"); _editor.FocusVisualStyle = null;
        _editor.Text = Configuration.NotesBody; AutomationProperties.SetName(_editor, S.Common_Notes);
        // The placeholder shares the editor's grid cell and ignores hit-testing, so clicks pass
        // through to the TextBox beneath it.
        _placeholder = HudParts.Text(S.Notes_Placeholder, "Gartetix.Hud.Text.Caption"); _placeholder.IsHitTestVisible = false; _placeholder.Margin = new(14, 0, 14, 0); _placeholder.VerticalAlignment = VerticalAlignment.Top;
        var editorArea = new Grid { Margin = new(0, 0, 0, 16) }; editorArea.Children.Add(_editor); editorArea.Children.Add(_placeholder);

        var rows = new Grid();
        rows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rows.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        rows.Children.Add(header); rows.Children.Add(divider);
        Grid.SetRow(subtitle, 1); rows.Children.Add(subtitle);
        Grid.SetRow(editorArea, 2); rows.Children.Add(editorArea);
        // The resize mark is added last and then spans all three rows through the ^1 index, so it
        // draws above the editor in the bottom-right corner; it is only visual, because WndProc
        // does the actual resizing.
        rows.Children.Add(ResizeMark());
        Grid.SetRowSpan(rows.Children[^1], 3);
        HudContent = rows;

        // The DispatcherTimer constructor that takes a callback starts the timer at once, so the
        // Stop below keeps a save from firing 500 ms after construction when nothing was edited.
        _saveTextTimer = new(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) => SaveText(), Dispatcher);
        _saveTextTimer.Stop();
        // Stop followed by Start resets the countdown, so continuous typing delays the save until
        // there is a 500 ms pause.
        _editor.TextChanged += (_, _) => { UpdatePlaceholder(); _saveTextTimer.Stop(); _saveTextTimer.Start(); };
        // This runs after the buttons exist because ApplyFontSize also sets their enabled state.
        ApplyFontSize();
        UpdatePlaceholder();
        PreviewKeyDown += OnKey;
        // Saving on Closing flushes any edit that is still waiting on the timer.
        Closing += (_, _) => SaveText();
        // The hook needs the native handle, and that handle is available only from
        // SourceInitialized on.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
    }

    /// <summary>
    /// Placing the caret after the last character lets typing continue the existing notes.
    /// </summary>
    public void FocusEditor() { _editor.Focus(); _editor.CaretIndex = _editor.Text.Length; }
    /// <summary>
    /// The text is assigned only when the stored value differs, because assigning Text raises
    /// TextChanged and restarts the save timer; the later SaveText then finds the two texts equal
    /// and writes nothing.
    /// </summary>
    public void ReloadText() { if (_editor.Text != Configuration.NotesBody) _editor.Text = Configuration.NotesBody; }

    /// <summary>
    /// Reuses IconButton for the click handler and tooltip, then replaces its template and content
    /// with a semibold text label.
    /// </summary>
    private static ButtonBase TextIconButton(string text, string tooltip, double fontSize, Action onClick)
    {
        var button = HudParts.IconButton(DsIcon.None, tooltip, onClick, 28, tooltip: tooltip);
        button.Template = (ControlTemplate)Application.Current.FindResource("Gartetix.Template.Button");
        Ds.SetCornerRadius(button, new(7));
        button.Content = new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        button.Padding = new(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        return button;
    }

    private static FrameworkElement ResizeMark()
    {
        // The geometry draws an L-shaped stroke with a rounded bend inside a 12 by 12 box.
        var mark = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 12,0 L 12,8 Q 12,12 8,12 L 0,12"), StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Width = 12, Height = 12, Opacity = .5, Margin = new(4), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        mark.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Gartetix.Brush.Hud.Muted");
        return mark;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Because HasFlag is used, Ctrl held together with other modifiers such as Shift still
        // counts as the command key.
        bool command = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Escape raises CloseRequested whatever modifiers are held.
        if (e.Key is Key.Escape) { e.Handled = true; CloseRequested?.Invoke(); return; }
        // The pattern groups as Key.OemMinus or Key.Subtract, so both the main-row minus key and
        // the keypad minus key require Ctrl.
        if (command && e.Key is Key.OemMinus or Key.Subtract) { e.Handled = true; ChangeFontSize(-1); return; }
        if (command && e.Key is Key.Add or Key.OemPlus) { e.Handled = true; ChangeFontSize(1); }
    }
    private void ChangeFontSize(double delta)
    {
        // For example, at 24 a step of +1 clamps back to 24, and the check below returns without
        // touching configuration; at 15 a step of -1 gives 14, which is stored and applied.
        double next = Math.Clamp(_fontSize + delta, MinFontSize, MaxFontSize);
        if (Math.Abs(next - _fontSize) < .01) return;
        _fontSize = next; Configuration.NotesFontSize = next; ApplyFontSize();
    }
    private void ApplyFontSize()
    {
        // Line height is 1.6 times the size, rounded: 15 gives 24, and 13 gives 20.8, which rounds
        // to 21. BlockLineHeight makes every line use exactly that height.
        _editor.FontSize = _fontSize; TextBlock.SetLineHeight(_editor, Math.Round(_fontSize * 1.6)); TextBlock.SetLineStackingStrategy(_editor, LineStackingStrategy.BlockLineHeight);
        // The placeholder takes the same size and line height so its text sits where typed text
        // would.
        _placeholder.FontSize = _fontSize; _placeholder.LineHeight = Math.Round(_fontSize * 1.6);
        // The buttons disable at the bounds, so at 13 only the larger button stays enabled.
        _smaller.IsEnabled = _fontSize > MinFontSize; _larger.IsEnabled = _fontSize < MaxFontSize;
    }
    private void UpdatePlaceholder() => _placeholder.Visibility = _editor.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    private void SaveText()
    {
        // Stopping the timer here also cancels a pending tick when the save comes from Closing.
        _saveTextTimer.Stop();
        if (Configuration.NotesBody != _editor.Text) Configuration.NotesBody = _editor.Text;
    }

    /// <summary>
    /// These are the bounds of the visible surface in physical pixels, without the shadow margin.
    /// </summary>
    public Rectangle SurfacePixels => SurfaceBoundsPixels;
    public void SetSurfacePixels(Rectangle rect)
    {
        // The scale comes from the monitor under the rectangle's centre. For example, at scale 1.5
        // a rectangle 600 pixels wide gives 400 units plus the shadow margin, and any width below
        // MinSurfaceWidth is raised to it.
        double scale = HudScreens.Scale(HudScreens.MonitorFromPixel(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2));
        Width = Math.Max(MinSurfaceWidth, rect.Width / scale) + ShadowMargin.Left + ShadowMargin.Right; Height = Math.Max(MinSurfaceHeight, rect.Height / scale) + ShadowMargin.Top + ShadowMargin.Bottom;
        // The window origin is shifted up and left by the shadow margin in pixels so the surface,
        // not the shadow, lands on the rectangle's corner; SWP_NOSIZE leaves the size to the Width
        // and Height just set.
        SetWindowPos(Handle, 0, rect.Left - Px(ShadowMargin.Left, scale), rect.Top - Px(ShadowMargin.Top, scale), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Returning 0 without setting handled leaves every other message to default processing,
        // and the same holds for points outside the bands.
        if (msg != WM_NCHITTEST) return 0;
        // Screen coordinates are packed as signed 16-bit values, so the short casts keep negative
        // positions on monitors to the left of or above the primary one.
        short x = (short)(lParam.ToInt64() & 0xffff), y = (short)(lParam.ToInt64() >> 16);
        Rectangle r = SurfaceBoundsPixels;
        // Before the surface has bounds there is nothing to hit-test, so default processing takes
        // over.
        if (r.IsEmpty) return 0;
        // The band reaches 6 units to each side of every surface edge, converted to pixels for the
        // window's monitor, which is 9 pixels at scale 1.5.
        int b = Px(6, HudScreens.Scale(HudScreens.MonitorFromWindowHandle(hwnd)));
        bool l = x >= r.Left - b && x < r.Left + b, rt = x > r.Right - b && x <= r.Right + b, t = y >= r.Top - b && y < r.Top + b, bo = y > r.Bottom - b && y <= r.Bottom + b;
        // hx and vy confine the straight edges to the extended surface, so a point inside one band
        // but far away along the other axis gets no hit.
        bool hx = x >= r.Left - b && x <= r.Right + b, vy = y >= r.Top - b && y <= r.Bottom + b;
        // Corners are tested first, so a point that lies in two bands resizes diagonally.
        int hit = t && l ? HTTOPLEFT : t && rt ? HTTOPRIGHT : bo && l ? HTBOTTOMLEFT : bo && rt ? HTBOTTOMRIGHT : l && vy ? HTLEFT : rt && vy ? HTRIGHT : t && hx ? HTTOP : bo && hx ? HTBOTTOM : 0;
        if (hit == 0) return 0;
        handled = true;
        return new(hit);
    }
    /// <summary>
    /// For example, 6 units at scale 1.25 gives 7.5, which rounds to 8 pixels.
    /// </summary>
    private static int Px(double dip, double scale) => (int)Math.Round(dip * scale);
}
