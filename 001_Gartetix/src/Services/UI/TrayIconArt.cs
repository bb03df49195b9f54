/*
 * Renders the app's tray and taskbar icons from vector art and caches each result. Get folds the
 * glyph, quantised progress and pulse, pixel size and taskbar theme into a string key. Under a
 * lock on the shared cache, it either returns the stored Icon or calls Render. Render picks
 * colours for the theme, draws the glyph on a 16-unit canvas scaled to the pixel size, rasterises
 * it and hands the pixels to ToIcon, which goes through GDI and user32 to produce a managed Icon.
 * The logomark geometry is built on first use and kept for every later render.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gartetix.Themes;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Icon = System.Drawing.Icon;

namespace Gartetix.Services.UI
{
    /// <summary>
    /// The tray and taskbar icons. Each render is a pure function of
    /// (glyph, progress, pulse, size, theme), drawn from WPF geometry and
    /// cached under those values.
    /// </summary>
    public static class TrayIconArt
    {
        // The logomark's four paths.
        private const string Front = "M228.678 102.326C243.007 115.771 242.25 138.504 227.913 151.94C201.957 176.264 179.407 190.415 145.115 200.015C127.671 204.898 109.441 195.044 104.23 177.696C94.2334 144.415 94.2789 116.344 104.366 79.9896C109.505 61.4698 128.919 50.8936 147.301 56.5049C180.965 66.7811 205.318 80.4081 228.678 102.326Z";
        /// <summary>
        /// Path data in the mark's own units: BuildMark parses each string, and DrawMark maps the
        /// result onto the 16-unit canvas.
        /// </summary>
        private const string Middle = "M148.1 110.341C158.783 120.535 158.218 137.772 147.529 147.96C128.178 166.403 111.365 177.133 85.7996 184.412C72.7944 188.115 59.2025 180.644 55.3174 167.489C47.8647 142.254 47.8986 120.969 55.4192 93.4041C59.2504 79.3616 73.7247 71.3422 87.4295 75.5969C112.528 83.3889 130.684 93.7214 148.1 110.341Z";
        private const string BackA = "M53.7795 99.8136C48.5754 121.68 48.4161 139.859 53.3016 160.008C53.3371 159.99 53.3727 159.973 53.4083 159.956C49.0155 162.096 44.2769 163.896 38.9386 165.454C30.6626 167.869 22.0132 162.996 19.5409 154.417C14.7982 137.96 14.8198 124.078 19.6056 106.101C22.0437 96.9428 31.2546 91.7128 39.9758 94.4876C44.9686 96.0761 49.5296 97.8266 53.7795 99.8136Z";
        private const string BackB = "M53.7795 99.8136C63.1249 104.183 70.9658 109.696 78.5842 117.147C85.3824 123.795 85.0232 135.037 78.2211 141.681C69.9146 149.794 62.3433 155.619 53.3016 160.008C48.4161 139.859 48.5754 121.68 53.7795 99.8136Z";

        /// <summary>
        /// Keyed by the string built in Get; entries stay until Reset, and one Icon instance is
        /// handed to every caller asking for the same key.
        /// </summary>
        private static readonly Dictionary<string, Icon> Cache = new();

        /// <summary>
        /// Size and theme are read afresh on each call, so a DPI or colour-mode change produces a
        /// new key and a new render.
        /// </summary>
        public static Icon Get(TrayGlyph glyph, double? progress = null, double pulse = 1)
        {
            int size = IconPixels();
            var theme = TaskbarTheme();
            // Progress is bucketed to 1/40 and pulse to 1/10, e.g. progress 0.5 gives 20, pulse
            // 0.73 gives 7 and no progress gives -1; values landing in one bucket share whichever
            // icon was rendered first for it.
            string key = $"{glyph}|{(progress.HasValue ? Math.Round(progress.Value * 40) : -1)}|{Math.Round(pulse * 10)}|{size}|{theme}";

            // The lock spans lookup, render and insert, so two threads asking for one key cannot
            // both render, and the lazy mark geometry in DrawMark is built under it too.
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out var cached))
                    return cached;

                var icon = Render(glyph, progress, pulse, size, theme);
                Cache[key] = icon;
                return icon;
            }
        }

        /// <summary>
        /// Drops every cached render.
        /// </summary>
        public static void Reset()
        {
            lock (Cache)
                Cache.Clear();
        }

        /// <summary>
        /// The taskbar follows the system colour mode (SystemUsesLightTheme);
        /// high contrast wins over it, and dark is the fallback.
        /// </summary>
        public static GartetixTheme TaskbarTheme()
        {
            // High contrast is checked before the registry, so the Contrast palette applies
            // whatever the light/dark setting says.
            if (SystemParameters.HighContrast)
                return GartetixTheme.Contrast;
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // The value must read back as an int; a missing key, missing value or other type
                // falls through to Dark, and any nonzero value counts as light.
                if (key?.GetValue("SystemUsesLightTheme") is int light)
                    return light == 0 ? GartetixTheme.Dark : GartetixTheme.Light;
            }
            catch (Exception ex)
            {
                Logger.Debug("[TRAY] Could not read the taskbar theme: {Message}", ex.Message);
            }
            return GartetixTheme.Dark;
        }

        /// <summary>
        /// Taskbar icon size for the primary monitor's scale, never below 16px.
        /// </summary>
        public static int IconPixels()
        {
            // The scaled size is rounded, then floored at 16, e.g. 1.25 gives 20, 1.5 gives 24 and
            // 0.9 gives 14, lifted to 16.
            double scale = HudScreens.Scale(HudScreens.PrimaryMonitor());
            return Math.Max(16, (int)Math.Round(16 * scale));
        }

        private static Icon Render(TrayGlyph glyph, double? progress, double pulse, int size, GartetixTheme theme)
        {
            var (ink, accent, attention) = Colors(theme);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Glyphs are drawn in 16-unit coordinates; this factor, e.g. 24 / 16 = 1.5, maps
                // them onto the bitmap, and the matching Pop follows the switch.
                double s = size / 16.0;
                dc.PushTransform(new ScaleTransform(s, s));

                // A glyph value with no case here leaves the canvas transparent.
                switch (glyph)
                {
                    case TrayGlyph.Mark:
                        DrawMark(dc, ink);
                        break;
                    case TrayGlyph.Starting:
                        // The Pop right after DrawMark ends the dimming, so only the mark is
                        // faded.
                        dc.PushOpacity(0.55);
                        DrawMark(dc, ink);
                        dc.Pop();
                        break;
                    case TrayGlyph.Attention:
                        DrawMark(dc, ink);
                        // Centred at (13, 3.5) with radius 3, the dot sits in the top-right
                        // corner, spanning x 10 to 16 and y 0.5 to 6.5.
                        dc.DrawEllipse(new SolidColorBrush(attention), null, new Point(13, 3.5), 3, 3);
                        break;
                    case TrayGlyph.Live:
                        // Clamping keeps the dot visible at 40% even when pulse reaches 0; this
                        // glyph draws no mark.
                        var dotBrush = new SolidColorBrush(accent) { Opacity = Math.Clamp(pulse, 0.4, 1) };
                        dc.DrawEllipse(dotBrush, null, new Point(8, 8), 5, 5);
                        break;
                    case TrayGlyph.Paused:
                        var barBrush = new SolidColorBrush(attention);
                        // Two 3.5-wide bars, from x 3.5 and x 9, leave a 2-unit gap and run from y
                        // 2.5 to 13.5.
                        dc.DrawRoundedRectangle(barBrush, null, new Rect(3.5, 2.5, 3.5, 11), 1, 1);
                        dc.DrawRoundedRectangle(barBrush, null, new Rect(9, 2.5, 3.5, 11), 1, 1);
                        break;
                    case TrayGlyph.Ring:
                        DrawRing(dc, ink, progress);
                        break;
                }

                dc.Pop();
            }

            // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size by
            // size.
            var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);

            // RenderTargetBitmap holds premultiplied alpha; converting to Bgra32 gives straight
            // alpha, the layout copied into the icon's colour bitmap.
            var bgra = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);
            return ToIcon(bgra);
        }

        /// <summary>
        /// Foreground, live dot, attention — from a throwaway scope at the
        /// theme's keys.
        /// </summary>
        private static (Color Ink, Color Accent, Color Attention) Colors(GartetixTheme theme)
        {
            // The Border never enters a visual tree; it exists only to be handed to
            // ThemeManager.SetScope and queried by Find.
            var scope = new Border();

            Color Find(string key, Color fallback)
                => scope.TryFindResource(key) is Color c ? c : fallback;

            ThemeManager.SetScope(scope, theme);

            // In high contrast every part uses the system's window text colour.
            var ink = theme == GartetixTheme.Contrast ? SystemColors.WindowTextColor : Find("Gartetix.Color.Foreground", System.Windows.Media.Colors.White);
            // Accent and attention fall back to ink, so a theme lacking those keys draws
            // everything in the foreground colour.
            var accent = theme == GartetixTheme.Contrast ? ink : Find("Gartetix.Color.Recording", ink);
            var attention = theme == GartetixTheme.Contrast ? ink : Find("Gartetix.Color.Warning", ink);
            return (ink, accent, attention);
        }

        private static void DrawMark(DrawingContext dc, Color ink)
        {
            var geometry = _mark ??= BuildMark();
            // The mark spans 232 x 152 units: its width is scaled to 16 and
            // it is centred vertically on the canvas.
            double scale = 16.0 / 232.0;
            // Transforms apply innermost first: the last translate moves (14, 52) to the origin,
            // the scale shrinks by 16/232 ≈ 0.069, and this offset of (16 − 152 × 0.069) / 2 ≈
            // 2.76 centres the mark, about 10.5 units tall.
            dc.PushTransform(new TranslateTransform(0, (16 - 152 * scale) / 2));
            dc.PushTransform(new ScaleTransform(scale, scale));
            dc.PushTransform(new TranslateTransform(-14, -52));
            dc.DrawGeometry(new SolidColorBrush(ink), null, geometry);
            // Three Pops, one per push, restore the 16-unit transform Render set up.
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// The ring's progress arc, from 12 o'clock clockwise: the faint
        /// track, then the arc over it.
        /// </summary>
        private static void DrawRing(DrawingContext dc, Color ink, double? progress)
        {
            var center = new Point(8, 8);
            var track = new SolidColorBrush(ink) { Opacity = 0.30 };
            dc.DrawEllipse(null, new Pen(track, 2), center, 5.5, 5.5);

            // No progress draws a quarter arc; the 0.02 floor keeps a small round-capped stub at
            // zero, and values above 1 are capped.
            double fraction = Math.Clamp(progress ?? 0.25, 0.02, 1.0);
            var arc = new Pen(new SolidColorBrush(ink), 2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };

            // An arc ending where it starts draws nothing, so near-complete progress is drawn as a
            // full circle instead.
            if (fraction >= 0.999)
            {
                dc.DrawEllipse(null, arc, center, 5.5, 5.5);
                return;
            }

            double sweep = fraction * 2 * Math.PI;
            var start = new Point(center.X, center.Y - 5.5);
            // The angle runs clockwise from 12 o'clock, e.g. fraction 0.25 gives sweep π/2 and end
            // (13.5, 8).
            var end = new Point(center.X + 5.5 * Math.Sin(sweep), center.Y - 5.5 * Math.Cos(sweep));

            var geometry = new StreamGeometry();
            using (var gc = geometry.Open())
            {
                // The figure is neither filled nor closed, so only the pen stroke shows.
                gc.BeginFigure(start, false, false);
                // The large-arc flag must be set past half a turn, otherwise the shorter of the
                // two arcs between the same points would be drawn.
                gc.ArcTo(end, new Size(5.5, 5.5), 0, fraction > 0.5, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, arc, geometry);
        }

        // Built once: the middle lobe with a 22-unit gap cut around the front
        // one, the back lobes with a gap cut around the middle one, then all
        // three in one frozen group.
        private static Geometry? _mark;

        internal static Geometry BuildMark()
        {
            Geometry Parse(string d)
            {
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                    SvgPath.Draw(ctx, d, true);
                g.Freeze();
                return g;
            }

            Geometry WithGap(Geometry shape)
            {
                // A 22-unit pen reaches 11 units past each side of the outline, so the union is
                // the shape grown by 11 units, about 0.76 px at 16 px.
                var pen = new Pen(Brushes.Black, 22) { LineJoin = PenLineJoin.Round };
                return Geometry.Combine(shape, shape.GetWidenedPathGeometry(pen), GeometryCombineMode.Union, null);
            }

            var front = Parse(Front);
            // Excluding the grown front from the middle lobe carves clearance where they overlap;
            // the back lobes are cut against the grown middle the same way.
            var gapped = Geometry.Combine(Parse(Middle), WithGap(front), GeometryCombineMode.Exclude, null);
            var back = Geometry.Combine(Geometry.Combine(Parse(BackA), Parse(BackB), GeometryCombineMode.Union, null), WithGap(Parse(Middle)), GeometryCombineMode.Exclude, null);

            // Children are added back to front so later shapes paint over earlier ones; freezing
            // lets the single cached group be reused across renders.
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            group.Children.Add(back);
            group.Children.Add(gapped);
            group.Children.Add(front);
            group.Freeze();
            return group;
        }

        // A 32-bit top-down DIB with an empty mask, made into an icon by
        // CreateIconIndirect; a managed clone is returned and the native
        // handle destroyed.
        private static Icon ToIcon(BitmapSource bgra)
        {
            int width = bgra.PixelWidth;
            int height = bgra.PixelHeight;
            // The stride is four bytes per pixel, e.g. a 20-pixel icon needs 1,600 bytes, filled
            // top row first.
            byte[] pixels = new byte[width * height * 4];
            bgra.CopyPixels(pixels, width * 4, 0);

            // A negative height makes a top-down DIB whose row order matches CopyPixels;
            // compression left at 0 means uncompressed BI_RGB.
            var bi = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
            };

            // With no device context and DIB_RGB_COLORS (0), CreateDIBSection returns the bitmap
            // plus a pointer to its pixel memory, into which the managed pixels are copied.
            IntPtr dib = CreateDIBSection(IntPtr.Zero, ref bi, 0, out var bits, IntPtr.Zero, 0);
            Marshal.Copy(pixels, 0, bits, pixels.Length);
            // A 1-bit monochrome bitmap of the same size, created with no initial bits.
            IntPtr mask = CreateBitmap(width, height, 1, 1, IntPtr.Zero);

            try
            {
                // fIcon set to true marks an icon rather than a cursor, so the hotspot fields are
                // ignored.
                var info = new ICONINFO { fIcon = true, hbmMask = mask, hbmColor = dib };
                // CreateIconIndirect copies both bitmaps into the icon, which is why the finally
                // block can delete them whether or not it succeeds.
                IntPtr handle = CreateIconIndirect(ref info);

                // Icon.FromHandle does not own the handle; the clone holds its own copy, so
                // destroying the handle and disposing the wrapper leave the returned icon intact.
                using var owned = Icon.FromHandle(handle);
                var clone = (Icon)owned.Clone();
                DestroyIcon(handle);
                return clone;
            }
            finally
            {
                DeleteObject(dib);
                DeleteObject(mask);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateBitmap(int w, int h, uint planes, uint bitCount, IntPtr bits);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool fIcon;

            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr CreateIconIndirect(ref ICONINFO info);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);
    }
}
