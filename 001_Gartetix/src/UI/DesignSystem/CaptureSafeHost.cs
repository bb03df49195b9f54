namespace Gartetix.UI.DesignSystem;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

/// <summary>
/// Applies a window's rounded-corner silhouette as a native window region
/// (<c>SetWindowRgn</c>).
/// </summary>
public static class CaptureSafeHost
{
  /// <summary>
  /// Passed to CombineRgn so the result is the union of both source regions.
  /// </summary>
  private const int RGN_OR = 2;

  [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
  private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

  [DllImport("gdi32.dll", EntryPoint = "CreateEllipticRgn")]
  private static extern IntPtr CreateEllipticRgn(int x1, int y1, int x2, int y2);

  [DllImport("gdi32.dll", EntryPoint = "CombineRgn")]
  private static extern int CombineRgn(IntPtr dest, IntPtr src1, IntPtr src2, int mode);

  [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
  private static extern bool DeleteObject(IntPtr obj);

  [DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
  private static extern int SetWindowRgn(IntPtr hwnd, IntPtr region, bool redraw);

  /// <summary>Computed once per process: never changes within one.</summary>
  public static bool UseOpaqueWindows { get; } = Compute();

  private static bool Compute()
  {
    // True only when the OS build number is below 22000; the value is fixed at type
    // initialisation.
    return Environment.OSVersion.Version.Build < 22000;
  }

  /// <summary>
  /// Host-clips <paramref name="window"/> to the rounded-rect outline.
  /// </summary>
  /// <param name="window">Its HWND must already exist, otherwise nothing
  ///   happens; the dpi is taken from the window's visual.</param>
  /// <param name="bounds">Silhouette within DIPs — usually the
  ///   rounded border's rect at (0,0).</param>
  /// <param name="radius">Corner radius in DIPs.</param>
  public static void ClipToRoundRect(Window window, Rect bounds, double radius)
  {
    // GDI leaves the right and bottom edges out of a region, so +1 keeps the last pixel column and
    // row. The corner ellipse is the diameter: radius 8 at 150% gives 24 px.
    Apply(window, scale => CreateRoundRectRgn(
      Px(bounds.Left, scale), Px(bounds.Top, scale),
      Px(bounds.Right, scale) + 1, Px(bounds.Bottom, scale) + 1,
      Px(radius * 2, scale), Px(radius * 2, scale)));
  }

  /// <summary>
  /// Host-clips to an ellipse, optionally unioned with a rounded rect.
  /// </summary>
  public static void ClipToEllipse(Window window, Rect ellipse, Rect? plus = null)
  {
    Apply(window, scale =>
    {
      var region = CreateEllipticRgn(
        Px(ellipse.Left, scale), Px(ellipse.Top, scale),
        Px(ellipse.Right, scale) + 1, Px(ellipse.Bottom, scale) + 1);
      // A null or empty extra rect skips the union and leaves the plain ellipse.
      if (plus is { IsEmpty: false } p)
      {
        var extra = CreateRoundRectRgn(
          Px(p.Left, scale), Px(p.Top, scale),
          Px(p.Right, scale) + 1, Px(p.Bottom, scale) + 1,
          Px(18, scale), Px(18, scale));
        // CombineRgn writes into region, so extra is no longer needed and is freed at once; region
        // itself passes to Apply.
        CombineRgn(region, region, extra, RGN_OR);
        DeleteObject(extra);
      }
      return region;
    });
  }

  private static void Apply(Window window, Func<double, IntPtr> makeRegion)
  {
    var handle = new WindowInteropHelper(window).Handle;
    if (handle == IntPtr.Zero)
      return;
    // Only the horizontal scale is read and used for both axes.
    double scale = VisualTreeHelper.GetDpi(window).DpiScaleX;
    var region = makeRegion(scale);
    // On success the system owns the region; only free it when it was refused.
    if (SetWindowRgn(handle, region, redraw: true) == 0)
      DeleteObject(region);
  }

  /// <summary>
  /// Math.Round rounds halves to even: 12 DIPs at 1.25 gives 15 px, 2.5 px gives 2.
  /// </summary>
  private static int Px(double dip, double scale)
    => (int)Math.Round(dip * scale);
}
