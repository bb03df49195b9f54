using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xaml;

namespace Gartetix.UI.Theme;

/// <summary>
/// Gartetix — Garnobex Design System (Brand K-100 + Neutrals + State).
/// Primary #2138FF (K-400), Primary 400 #162AE5, scale 50→950 per design system.
/// Light = Neutral 50–950 (#F7F8FA→#111620).
/// </summary>
public static class GartetixLightTheme
{
    /// <summary>
    /// Extra space kept around the launcher so its drop shadow is not clipped by the window edge.
    /// </summary>
    public const double LauncherShadowMargin = 34;
    public const double LauncherCornerRadius = 18;

    /// <summary>Drop menu / prompts — wide enough for language + text rows.</summary>
    public const double LauncherWidth = 300;

    /// <summary>
    /// Type scale from largest to smallest; each step is 1 to 5 units below the one before it.
    /// </summary>
    public const double FontSizeDisplay    = 22;
    public const double FontSizeTitle      = 20;
    public const double FontSizeSubtitle   = 15;
    public const double FontSizeBody       = 13;
    public const double FontSizeCaption    = 12;
    public const double FontSizeSmall      = 11;

    /// <summary>
    /// Frozen brushes are read-only, so these shared static instances can be used from any thread
    /// and by many elements at once.
    /// </summary>
    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Same as Freeze but with alpha, for callers that need translucent tints outside the fixed
    /// palette.
    /// </summary>
    public static SolidColorBrush BrushFromArgb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    // Light theme — primary UI cards use pure white; dividers Neutral 200 (#E5E6E8)
    public static readonly SolidColorBrush Surface                = Freeze(255, 255, 255);
    public static readonly SolidColorBrush SurfaceAlt             = Freeze(0xF7, 0xF8, 0xFA);
    public static readonly SolidColorBrush SurfaceMuted            = Freeze(0xF7, 0xF8, 0xFA);
    public static readonly SolidColorBrush SurfaceHover        = Freeze(0xF2, 0xF3, 0xF5);
    public static readonly SolidColorBrush Border              = Freeze(0xE5, 0xE6, 0xE8);
    /// <summary>Neutral 300 — links, outlines, active control strokes.</summary>
    public static readonly SolidColorBrush BorderStrong        = Freeze(0xD3, 0xD5, 0xDA);
    public static readonly SolidColorBrush TextPrimary         = Freeze(0x11, 0x16, 0x20);
    public static readonly SolidColorBrush TextSecondary       = Freeze(0x63, 0x69, 0x77);
    public static readonly SolidColorBrush TextTertiary        = Freeze(0x99, 0x9E, 0xAA);
    /// <summary>Garnobex primary-400 accent (default CTA, links, active states).</summary>
    public static readonly SolidColorBrush Accent              = Freeze(0x21, 0x38, 0xFF);  // #2138FF — primary-400
    public static readonly SolidColorBrush AccentHover         = Freeze(0x16, 0x2A, 0xE5);  // #162AE5
    public static readonly SolidColorBrush AccentSoft          = Freeze(0xED, 0xF0, 0xFF);  // #EDF0FF

    /// <summary>State Positive 400.</summary>
    public static readonly SolidColorBrush Success         = Freeze(0x1C, 0xB5, 0x66);  // #1CB566
    /// <summary>State Positive 50.</summary>
    public static readonly SolidColorBrush SuccessSoft     = Freeze(0xE4, 0xF6, 0xEB);  // #E4F6EB

    /// <summary>State Warning 400.</summary>
    public static readonly SolidColorBrush Warning         = Freeze(0xC8, 0x77, 0x10);  // #C87710
    /// <summary>State Warning 50.</summary>
    public static readonly SolidColorBrush WarningSoft     = Freeze(0xFD, 0xF2, 0xDC);  // #FDF2DC

    /// <summary>State Negative 400.</summary>
    public static readonly SolidColorBrush Danger          = Freeze(0xF6, 0x53, 0x4A);  // #F6534A
    /// <summary>State Negative 50.</summary>
    public static readonly SolidColorBrush DangerSoft      = Freeze(0xFF, 0xEF, 0xED);  // #FFEFED

    public static readonly SolidColorBrush RowBackground   = Freeze(0xE8, 0xE9, 0xEB);
    /// <summary>Garnobex Row/Action row BG #E0E2E5.</summary>
    public static readonly SolidColorBrush RowHover        = Freeze(0xE0, 0xE2, 0xE5);
    /// <summary>Garnobex device card border B2 #E5E6E8.</summary>
    public static readonly SolidColorBrush RowBorder       = Freeze(0xE5, 0xE6, 0xE8);

    /// <summary>Microphone &amp; speakers card body (Garnobex F7F8FA).</summary>
    public static readonly SolidColorBrush FooterBackground = Freeze(0xF7, 0xF8, 0xFA);
    /// <summary>Microphone &amp; speakers card label (Garnobex 383E4B).</summary>
    public static readonly SolidColorBrush FooterLabel      = Freeze(0x38, 0x3E, 0x4B);

    // -----------------------------------------------------------------------
    // Shared brand icon badge — PNG if bundled, fallback monochrome C

    public static FrameworkElement CreateLogoBadge(double size = 44, double corner = 0)
    {
        // Primary: embedded PNG (avoids BVID ICO bundle, which breaks WPF DPI downscaling)
        try
        {
            // Any failure here, such as a missing resource or a decode error, falls through to the
            // ICO lookup below instead of surfacing to the caller.
            var uri = new Uri("pack://application:,,,/Resources/Images/logo.png", UriKind.Absolute);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            // OnLoad decodes the whole file during EndInit, so decode errors are caught by this
            // try, and the frozen bitmap can be shared across threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            var img = new Image
            {
                Source = bmp,
                Width = size,
                Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // A zero or negative corner returns the bare image, so the caller gets an Image rather
            // than a Border and no clipping is applied.
            if (corner <= 0) return img;
            var border = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(corner),
                ClipToBounds = true,
                Child = img,
            };
            return border;
        }
        catch { }

        // Second: AppIconTransparent.ico (if present)
        try
        {
            // The transparent ICO is preferred; AppIcon.ico is checked only when it is absent, and
            // if neither exists the text badge is built.
            var icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AppIconTransparent.ico");
            if (!File.Exists(icoPath))
                icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AppIcon.ico");
            if (File.Exists(icoPath))
            {
                // Unlike the PNG path, this border does not clip, so a non-zero corner radius only
                // rounds the border and leaves the icon's own corners unclipped.
                var frame = BitmapFrame.Create(new Uri(icoPath));
                var border = new Border
                {
                    Width = size,
                    Height = size,
                    CornerRadius = new CornerRadius(corner),
                    Child = new Image
                    {
                        Source = frame,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                    },
                };
                return border;
            }
        }
        catch { }

        // Last resort: accent badge with "C"
        var fallback = new Border
        {
            Width = size,
            Height = size,
            Background = Accent,
            CornerRadius = new CornerRadius(corner > 0 ? corner : size / 4.0),
            Child = new TextBlock
            {
                Text = "C",
                FontSize = size * 0.55,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        return fallback;
    }

    /// <summary>
    /// Returns null when the icon file is missing or cannot be read, so callers keep the window's
    /// default icon.
    /// </summary>
    public static ImageSource? TryLoadWindowIcon()
    {
        try
        {
            var icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AppIcon.ico");
            if (File.Exists(icoPath))
                return BitmapFrame.Create(new Uri(icoPath));
        }
        catch { }
        return null;
    }
}
