using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Gartetix.Debugging;
using Gartetix.Localization;
using Gartetix.Themes;
using Gartetix.Utilities;

namespace Gartetix.UI.DesignSystem;

/// <summary>The shell a window is drawn on. <c>Hud</c> is the dark glass surface
/// every HUD window uses, so a window never carries a raw dark colour of its own.</summary>
public enum DsWindowSurface { Standard, Hud }

/// <summary>
/// A themed window: the right ground and ink, system theming built in (the window
/// chrome follows the app theme), <c>Ctrl+W</c> / <c>Esc</c> closing, and a remembered,
/// screen-clamped size. Every window in the app derives from this.
/// </summary>
public class DsWindow : Window
{
  /// <summary>Keep a non-HUD window this far from the work-area edge — clear of the taskbar.</summary>
  public const double PlacementMargin = 24;

  private DsWindowSurface _surface;
  private bool _placed;
  private Size? _centeredOpenSize;

  public DsWindow()
  {
    ApplySurface();

    // The "text" family is the ground type. A window doesn't know what's in it,
    // so it names the role — never a face.
    SetResourceReference(Control.FontFamilyProperty, "Gartetix.Font.Family.Text");
    FontSize = 13;
    FlowDirection = Loc.FlowDirection;
    UseLayoutRounding = true;
    TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

    // open at the size it is opening at, calm on the monitor it will live on, not
    // wherever the parent or the taskbar happens to be
    WindowStartupLocation = WindowStartupLocation.CenterScreen;

    // Both keys share one command, which tells Escape apart by reading the keyboard state.
    InputBindings.Add(new KeyBinding(new RelayCloseCommand(this), Key.W, ModifierKeys.Control));
    InputBindings.Add(new KeyBinding(new RelayCloseCommand(this), Key.Escape, ModifierKeys.None));

    // re-apply the chrome whenever the app theme changes
    ThemeManager.ThemeChanged += OnThemeChanged;
    // The static ThemeChanged event holds a reference to this window, so it is unhooked on Closed
    // to let a closed window go.
    Closed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
  }

  /// <summary>The surface this window is drawn on — <c>Hud</c> for every HUD window.</summary>
  public DsWindowSurface Surface
  {
    get => _surface;
    // Setting the surface re-binds the brushes and the caption colour, so a window may switch
    // surface after construction.
    set { _surface = value; ApplySurface(); ApplyChrome(); }
  }

  /// <summary>Set to a window's size when it is opening, so it centres the window
  /// resting on that size — where it is being placed — rather than a stale remembered
  /// one, which would be corrected a beat later. Null on a window that only resizes.
  /// Setting a size switches the window to manual startup placement.</summary>
  public Size? CenteredOpenSize
  {
    get => _centeredOpenSize;
    set
    {
      _centeredOpenSize = value;
      // CenterScreen would fight the explicit SetWindowPos in PlaceCentered, so startup placement
      // is switched to manual.
      if (value.HasValue) WindowStartupLocation = WindowStartupLocation.Manual;
    }
  }

  protected override void OnSourceInitialized(EventArgs e)
  {
    base.OnSourceInitialized(e);
    ApplyChrome();
    // The order matters: the remembered size is applied first, then PlaceCentered overrides it
    // with CenteredOpenSize when one is set.
    RestoreSize();
    PlaceCentered();
  }

  /// <summary>
  /// Moved across monitors with different scales: WPF settles the layout at a transient
  /// DPI for a couple of moves and only catches up after. Place again now that the DPI is
  /// the real one — once placed and shown, a window stays where the user moved it.
  /// </summary>
  protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
  {
    base.OnDpiChanged(oldDpi, newDpi);
    // Only a window not yet visible or not yet rendered is re-placed, so a window the user has
    // moved is never snapped back.
    if (!IsVisible || !_placed) PlaceCentered();
  }

  /// <summary>First render done: from here on the dimensions are final and the window
  /// is placed for keeps — DpiChanged stops re-placing it.</summary>
  protected override void OnContentRendered(EventArgs e)
  {
    base.OnContentRendered(e);
    _placed = true;
  }

  protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
  {
    base.OnClosing(e);
    // The size is saved only when closing goes ahead; a cancelled close keeps the window open and
    // writes nothing.
    if (!e.Cancel) SaveSize();
  }

  /// <summary>The window frames live in one file, the way the other app-state files do.</summary>
  private static readonly string FramesPath =
    Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      DebugInstance.AppDataFolderName, "window-frames.json");

  private void OnThemeChanged(GartetixTheme _) => ApplyChrome();

  private void ApplySurface()
  {
    var hud = _surface == DsWindowSurface.Hud;
    SetResourceReference(BackgroundProperty, hud ? TokenKeys.BrushHudPanel : TokenKeys.BrushBackground);
    SetResourceReference(ForegroundProperty, hud ? TokenKeys.BrushHudFg : TokenKeys.BrushForeground);
    SetResourceReference(TextElement.ForegroundProperty, hud ? TokenKeys.BrushHudFg : TokenKeys.BrushForeground);

    // drop the code-hex scrollbar so it is the themed one. The app resources are
    // keyed by type, so a style of the matching base kind lands on every ScrollBar in this window.
    if ((Application.Current?.TryFindResource(hud ? "Gartetix.Hud.ScrollBar" : "Gartetix.ScrollBar") as Style) is { } scrollBar)
      Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = scrollBar;
  }

  /// <summary>A HUD surface wears the dark Title Bar in every Theme, the themed Panel tint
  /// in the two dark Themes and black in High Contrast. A standard window has no share in
  /// the choice.</summary>
  private void ApplyChrome()
  {
    ThemeManager.ApplyTitleBar(this);
    if (_surface != DsWindowSurface.Hud) return;
    // In High Contrast the caption colours are passed as null and not as the HUD tint.
    var highContrast = ThemeManager.Current == GartetixTheme.Contrast;
    ThemeManager.ApplyCaptionColor(this,
      highContrast ? null : TryFindResource("Gartetix.Color.Hud.Panel") as System.Windows.Media.Color?,
      highContrast ? null : TryFindResource("Gartetix.Color.Hud.Fg") as System.Windows.Media.Color?);
  }

  /// <summary>Centre a window being opened as a dialog on the work area of the monitor the
  /// cursor is on, with a margin for breathing room, clear of the taskbar — so it never
  /// opens where the parent window is. Used only for windows that set
  /// <see cref="CenteredOpenSize"/>; that size takes the place of a remembered one.</summary>
  private void PlaceCentered()
  {
    if (CenteredOpenSize is not { } open) return;

    var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
    if (hwnd == IntPtr.Zero) return;                        // not yet hosted

    var monitor = HudScreens.MonitorFromCursor();
    var work = HudScreens.WorkArea(monitor);
    var scale = HudScreens.Scale(monitor);
    // An empty rectangle means GetMonitorInfo failed; centring on it would put the window at 0,0
    // with a zero size.
    if (work.Width <= 0 || work.Height <= 0) return;

    // clamp the size into the work area
    var fitted = CenteredFrame(open, new Size(MinWidth, MinHeight), new Size(work.Width / scale, work.Height / scale));
    // The minimums are written back before Width and Height, so a minimum larger than the fitted
    // size cannot push the window past the work area.
    MinWidth = fitted.MinWidth;
    MinHeight = fitted.MinHeight;
    Width = fitted.Width;
    Height = fitted.Height;

    // With 800×600 DIPs at 1.5 scale, the window is 1200×900 px, and the left edge is work.Left
    // plus (1920−1200)/2 = 360.
    var w = (int)Math.Round(fitted.Width * scale);          // the size is in DIPs, the move in pixels
    var h = (int)Math.Round(fitted.Height * scale);
    // This is the Win32 position in physical pixels, centred on the cursor's monitor. NOZORDER and
    // NOACTIVATE leave the stacking order and focus alone.
    SetWindowPos(hwnd, IntPtr.Zero,
      work.Left + (work.Width - w) / 2, work.Top + (work.Height - h) / 2, w, h,
      SWP_NOZORDER | SWP_NOACTIVATE);
  }

  /// <summary>Clamp the size of a window being centred on work to a margin from its edge.</summary>
  public static (double Width, double Height, double MinWidth, double MinHeight) CenteredFrame(
    Size open, Size min, Size work)
  {
    // Worked example: work 1000×700 DIPs, min 400×300, open 1200×500 gives a ceiling of 952×652,
    // so the result is 952×500 with minimums 400×300.
    const double margin = PlacementMargin * 2;               // a rest on either edge
    // A work area narrower than the two margins floors the ceiling at 0, never negative.
    var mw = Math.Max(0, work.Width - margin);
    var mh = Math.Max(0, work.Height - margin);
    // The minimum is lowered to fit the ceiling so that Math.Clamp never gets a lower bound above
    // its upper bound, which would throw.
    var minW = Math.Min(min.Width, mw);
    var minH = Math.Min(min.Height, mh);
    // Math.Max keeps the upper bound at or above minW even when the ceiling is 0.
    return (Math.Clamp(open.Width, minW, Math.Max(minW, mw)),
            Math.Clamp(open.Height, minH, Math.Max(minH, mh)), minW, minH);
  }

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

  private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

  private void RestoreSize()
  {
    if (FrameKey is null || !File.Exists(FramesPath)) return;
    try
    {
      // A damaged or foreign file lands in the catch and is only logged, so the window opens at
      // its default size.
      var frames = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(FramesPath));
      // Entries that do not hold exactly a width and a height are skipped.
      if (frames is not null && frames.TryGetValue(FrameKey, out var size) && size.Length == 2)
      {
        // Clamped to the minimums in case the minimums have grown since the size was saved.
        Width = Math.Max(MinWidth, size[0]);
        Height = Math.Max(MinHeight, size[1]);
      }
    }
    catch (Exception ex) { Logger.Warning("[WINDOW] Could not read saved frames: {Message}", ex.Message); }
  }

  private void SaveSize()
  {
    if (FrameKey is null) return;                          // not every window owns a frame
    if (WindowState != WindowState.Normal) return;          // a maximised/minimised size is not the user's
    try
    {
      // Other windows' entries are read back and kept, so saving one frame never drops the rest.
      var frames = File.Exists(FramesPath)
        ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(FramesPath)) ?? []
        : [];
      // ActualWidth and ActualHeight are the rendered size, rounded to whole DIPs.
      frames[FrameKey] = [Math.Round(ActualWidth), Math.Round(ActualHeight)];
      // The folder may not exist on a first run.
      Directory.CreateDirectory(Path.GetDirectoryName(FramesPath)!);
      File.WriteAllText(FramesPath, System.Text.Json.JsonSerializer.Serialize(frames));
    }
    catch (Exception ex) { Logger.Warning("[WINDOW] Could not save the window frame: {Message}", ex.Message); }
  }

  /// <summary>The key this window's remembered size is saved under; null keeps no size.</summary>
  public string? FrameKey { get; set; }

  /// <summary>Windows only closes on Escape if allowed; default true.</summary>
  public bool ClosesOnEscape { get; set; } = true;

  private sealed class RelayCloseCommand(DsWindow window) : ICommand
  {
    /// <summary>
    /// CanExecute is always true, so there is nothing to raise and the handlers are dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
      // When Escape closing is turned off, only the Escape key is ignored; Ctrl+W still closes.
      if (Keyboard.IsKeyDown(Key.Escape) && !window.ClosesOnEscape)
        return;

      window.Close();
    }
  }
}
