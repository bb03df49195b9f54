/*
 * Icon PNGs are loaded from pack URIs built from a kebab-case stem plus a tone suffix, have their
 * transparent border cropped, and are cached per stem and tone. Failed loads are also cached, as
 * null. Create wraps a cached source in a fixed-size Image with shared render options.
 * FromImagesFolder loads from a separate folder with no cache, no cropping and no exception
 * handling.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Gartetix.UI.Theme;

/// <summary>Loads monochrome Garnobex exports bundled as Resources/Icons/generated/{name}-{variant}.png (pack URI).</summary>
public static class IconImage
{
    /// <summary>Pack path must use the application URI of the compiled assembly, not the Gartetix.UI DLL.</summary>
    private const string PackPrefix = "pack://application:,,,/Gartetix;component/Resources/Icons/generated/";

    public enum Variant
    {
        /// <summary>#111620 — body / labels.</summary>
        Black,
        /// <summary>#2138FF — highlighted / primary icon tint.</summary>
        Blue,
        /// <summary>#636977 — secondary / muted.</summary>
        Grey,
        /// <summary>#FFFFFF — on combo #09083C or similar.</summary>
        White,
        /// <summary>#1CB566 — success state.</summary>
        Green,
        /// <summary>#F6534A — error / destructive.</summary>
        Red,
    }

    /// <summary>
    /// Casting an undefined number to Variant falls through to "black", so such values share the
    /// Black cache entry and file.
    /// </summary>
    private static string Tone(Variant variant) => variant switch
    {
        Variant.Black => "black",
        Variant.Blue => "blue",
        Variant.Grey => "grey",
        Variant.White => "white",
        Variant.Green => "green",
        Variant.Red => "red",
        _ => "black",
    };

    private static readonly object IconCacheLock = new();
    /// <summary>
    /// Keyed by "stem:tone". A null value records a failed load, so a missing icon is not looked up
    /// again.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> IconCache = new();

    /// <summary>kebab filename stem e.g. "document-chart", "history-chevron-up"</summary>
    public static ImageSource? Load(string iconKebabName, Variant variant = Variant.Black)
    {
        var key = iconKebabName + ":" + Tone(variant);
        lock (IconCacheLock)
        {
            if (IconCache.TryGetValue(key, out var cached))
                return cached;
        }

        // Decoding runs outside the lock, so two callers missing the same key may each decode it;
        // the last write is kept.
        ImageSource? result;
        try
        {
            // For example, Load("document-chart", Variant.Blue) requests
            // ".../generated/document-chart-blue.png".
            var uri = new Uri($"{PackPrefix}{iconKebabName}-{Tone(variant)}.png", UriKind.Absolute);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            // OnLoad decodes at EndInit, so a missing resource throws inside this try, and the
            // frozen bitmap no longer depends on the stream.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            result = TrimTransparentCanvas(bmp);
        }
        catch
        {
            result = null;
        }

        lock (IconCacheLock)
            IconCache[key] = result;

        return result;
    }

    /// <summary>
    /// Removes fully transparent padding around the glyph so nominal width/height slots
    /// (flag PNGs ~26px artwork in 32px canvas) read as ~+10% larger after ~90% fill scaling.
    /// </summary>
    private static ImageSource TrimTransparentCanvas(BitmapSource source)
    {
        // Converting to Pbgra32 fixes the layout at 4 bytes per pixel with alpha at offset 3,
        // which the stride and index math rely on.
        var pbgra = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        int w = pbgra.PixelWidth;
        int h = pbgra.PixelHeight;
        int stride = w * 4;
        var pixels = new byte[stride * h];
        pbgra.CopyPixels(pixels, stride, 0);

        // The bounds start inverted, so the first opaque pixel sets all four.
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            int row = y * stride;
            for (int x = 0; x < w; x++)
            {
                // Only alpha exactly 0 counts as padding, so faint anti-aliased edge pixels stay
                // inside the crop.
                if (pixels[row + x * 4 + 3] == 0) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // Reached when no pixel is opaque or the image has no pixels; the original is returned
        // uncropped.
        if (maxX < minX || maxY < minY)
            return source;

        // Opaque columns 3 through 28 give a crop width of 28 - 3 + 1 = 26.
        var cropped = new CroppedBitmap(
            source,
            new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
        cropped.Freeze();
        return cropped;
    }

    private static void ApplyIconRenderOptions(Image image)
    {
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(image, EdgeMode.Unspecified);
        image.SnapsToDevicePixels = true;
        image.UseLayoutRounding = true;
    }

    public static Image Create(string iconKebabName, double size, Variant variant = Variant.Black)
    {
        var img = new Image
        {
            Width = size,
            Height = size,
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        ApplyIconRenderOptions(img);
        var src = Load(iconKebabName, variant);
        // When loading fails, the Image keeps its size with no source, so layout still reserves
        // the slot.
        if (src is not null)
            img.Source = src;
        return img;
    }

    /// <summary>Loads <c>Resources/Images/{fileName}.png</c> (without extension → adds .png).</summary>
    public static Image FromImagesFolder(string fileName, double width, double height)
    {
        // "logo" becomes "logo.png", while "Logo.PNG" is left as is because the check ignores
        // case.
        var withExt = fileName.Trim();
        if (!withExt.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            withExt += ".png";
        const string prefix = "pack://application:,,,/Gartetix;component/Resources/Images/";
        var uri = new Uri(prefix + withExt, UriKind.Absolute);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = uri;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return new Image
        {
            Source = bmp,
            Width = width,
            Height = height,
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
    }
}
