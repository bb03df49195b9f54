using System.Collections.Generic;
using System.Linq;

namespace Gartetix.Services.WindowManagement
{
    #region Models

    /// <summary>
    /// Represents a window size with adaptive screen limiting
    /// </summary>
    public class WindowSize
    {
        /// <summary>
        /// Built as "{width}_{height}", so two presets with the same dimensions share a key even
        /// when they sit in different groups.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        
        /// <summary>
        /// Physical pixels, compared directly against the screen size passed to the manager.
        /// </summary>
        public int Width { get; set; }
        
        public int Height { get; set; }
        
        public string Label { get; set; } = string.Empty;
        
        /// <summary>
        /// True when both width and height fit within the screen size given at construction; it is
        /// never recomputed if the screen changes.
        /// </summary>
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Represents sizes grouped by aspect ratio
    /// </summary>
    public class AspectRatioSizes
    {
        public string Ratio { get; set; }
        
        public List<WindowSize> Sizes { get; set; }
        
        public AspectRatioSizes(string ratio, List<WindowSize> sizes)
        {
            Ratio = ratio;
            Sizes = sizes;
        }
    }

    /// <summary>
    /// Collection of available window dimensions
    /// </summary>
    public class WindowDimensionCollection
    {
        public List<WindowSize> PopularSizes { get; set; }
        
        public List<AspectRatioSizes> AspectRatios { get; set; }
        
        public WindowDimensionCollection(List<WindowSize> popularSizes, List<AspectRatioSizes> aspectRatios)
        {
            PopularSizes = popularSizes;
            AspectRatios = aspectRatios;
        }

        /// <summary>
        /// Retrieves the size configuration by its unique key
        /// </summary>
        /// <param name="key">Size key (e.g., "1920_1080")</param>
        /// <returns>WindowSize or null if not found</returns>
        public WindowSize GetSize(string key)
        {
            // Check popular sizes first
            var popularSize = PopularSizes.FirstOrDefault(s => s.Key == key);
            // Popular sizes win, so a key present in several lists resolves to the popular entry.
            // For example, "1920_1080" returns the popular object rather than the 16:9 one.
            if (popularSize != null) return popularSize;

            // Search in aspect ratios
            foreach (var aspectRatio in AspectRatios)
            {
                // Groups are searched in list order. Only the first group holding the key can ever
                // be returned.
                var size = aspectRatio.Sizes.FirstOrDefault(s => s.Key == key);
                if (size != null) return size;
            }

            // Callers must handle null, because an unknown key or one from a different screen's
            // collection is not found.
            return null;
        }
    }

    #endregion

    /// <summary>
    /// Manages window dimensions with adaptive screen limiting and organized aspect ratios
    /// </summary>
    public class WindowDimensionManager
    {
        private readonly int _screenWidth;
        private readonly int _screenHeight;
        private readonly WindowDimensionCollection _dimensionCollection;

        /// <summary>
        /// Creates a new WindowDimensionManager with screen-based limitations
        /// </summary>
        /// <param name="screenWidth">Current screen width in pixels</param>
        /// <param name="screenHeight">Current screen height in pixels</param>
        public WindowDimensionManager(int screenWidth, int screenHeight)
        {
            _screenWidth = screenWidth;
            _screenHeight = screenHeight;
            // The collection is built once. A later change of resolution needs a new manager, or
            // IsActive and the best fit go stale.
            _dimensionCollection = GenerateWindowDimensions(screenWidth, screenHeight);
        }

        /// <summary>
        /// Generates window dimensions adapted to screen resolution
        /// </summary>
        /// <param name="screenWidth">Screen width in pixels</param>
        /// <param name="screenHeight">Screen height in pixels</param>
        /// <returns>Configured window dimensions collection</returns>
        public static WindowDimensionCollection GenerateWindowDimensions(int screenWidth, int screenHeight)
        {
            // Popular sizes (common resolutions)
            var popularSizeDefinitions = new List<(int w, int h)>
            {
                (2560, 1440),  // QHD
                (1920, 1080),  // Full HD
                (1600, 900),   // HD+
                (1366, 768)    // Common laptop
            }.OrderBy(s => s.w).ToList();

            // Sizes organized by aspect ratio
            var ratio16_9_definitions = new List<(int w, int h)>
            {
                (3840, 2160), // 4K UHD
                (2560, 1440), // QHD
                (1920, 1080), // Full HD
                (1600, 900),  // HD+
                (1366, 768),  // Common laptop
                (1280, 720)   // HD
            }.OrderBy(s => s.w).ToList();

            // Each group is sorted ascending by width only. Ties in width keep their written
            // order, which matters for 9:16 and any future additions.
            var ratio16_10_definitions = new List<(int w, int h)>
            {
                (2560, 1600), // WQXGA
                (1920, 1200), // WUXGA
                (1680, 1050), // WSXGA+
                (1440, 900),  // WXGA+
                (1280, 800)   // WXGA
            }.OrderBy(s => s.w).ToList();

            // Wide presets such as 3440 x 1440 are inactive on a 1920 x 1080 screen but are still
            // listed.
            var ratio21_9_definitions = new List<(int w, int h)>
            {
                (3440, 1440), // UWQHD (Ultra-wide QHD)
                (2560, 1080)  // UWFHD (Ultra-wide Full HD)
            }.OrderBy(s => s.w).ToList();

            var ratio4_3_definitions = new List<(int w, int h)>
            {
                (2048, 1536), // QXGA
                (1600, 1200), // UXGA
                (1280, 960),  // SXGA-
                (1024, 768)   // XGA
            }.OrderBy(s => s.w).ToList();

            var ratio1_1_definitions = new List<(int w, int h)>
            {
                (1600, 1600),
                (1280, 1280),
                (1024, 1024),
                (800, 800)
            }.OrderBy(s => s.w).ToList();

            var ratio3_2_definitions = new List<(int w, int h)>
            {
                (2736, 1824), // Surface Pro
                (2160, 1440)
            }.OrderBy(s => s.w).ToList();

            // Portrait sizes are taller than wide. On a 1920 x 1080 screen even 720 x 1280 is
            // marked inactive because 1280 > 1080.
            var ratio9_16_definitions = new List<(int w, int h)>
            {
                (1440, 2560),
                (1080, 1920),
                (720, 1280),
                (540, 960),
                (480, 854)
            }.OrderBy(s => s.w).ToList();

            // Create size objects with screen limitations
            var popularSizes = CreateSizeObjects(popularSizeDefinitions, screenWidth, screenHeight);
            
            // The order here is the order GetSize searches and the order in which groups are
            // exposed.
            var aspectRatioSizes = new List<AspectRatioSizes>
            {
                new AspectRatioSizes("16:9", CreateSizeObjects(ratio16_9_definitions, screenWidth, screenHeight)),
                new AspectRatioSizes("16:10", CreateSizeObjects(ratio16_10_definitions, screenWidth, screenHeight)),
                new AspectRatioSizes("21:9", CreateSizeObjects(ratio21_9_definitions, screenWidth, screenHeight)),
                new AspectRatioSizes("4:3", CreateSizeObjects(ratio4_3_definitions, screenWidth, screenHeight)),
                new AspectRatioSizes("1:1", CreateSizeObjects(ratio1_1_definitions, screenWidth, screenHeight)),
                new AspectRatioSizes("3:2", CreateSizeObjects(ratio3_2_definitions, screenWidth, screenHeight)),
                new AspectRatioSizes("9:16", CreateSizeObjects(ratio9_16_definitions, screenWidth, screenHeight))
            };

            return new WindowDimensionCollection(popularSizes, aspectRatioSizes);
        }

        /// <summary>
        /// Creates WindowSize objects by marking which sizes fit on the current screen
        /// </summary>
        /// <param name="sizes">List of dimensions to process</param>
        /// <param name="screenWidth">Screen width</param>
        /// <param name="screenHeight">Screen height</param>
        /// <returns>List of size objects</returns>
        private static List<WindowSize> CreateSizeObjects(List<(int w, int h)> sizes, int screenWidth, int screenHeight)
        {
            return sizes.Select(s =>
            {
                // Both dimensions must fit, inclusive. With a 1920 x 1080 screen, 1920 x 1080 is
                // active and 1920 x 1200 is not.
                var isActive = s.w <= screenWidth && s.h <= screenHeight;
                
                return new WindowSize
                {
                    Key = $"{s.w}_{s.h}",
                    Width = s.w,
                    Height = s.h,
                    Label = $"{s.w} x {s.h}",
                    IsActive = isActive
                };
            }).ToList();
        }

        /// <summary>
        /// Finds the largest popular size key that fits on the screen
        /// </summary>
        /// <returns>The best fitting size key or null if none fit</returns>
        public string FindBestFitSizeKey()
        {
            // Largest width first, then height, so on a 1600 x 900 screen 2560 and 1920 are
            // skipped and "1600_900" is returned.
            foreach (var size in _dimensionCollection.PopularSizes.OrderByDescending(s => s.Width).ThenByDescending(s => s.Height))
            {
                if (size.Width <= _screenWidth && size.Height <= _screenHeight)
                    return size.Key;
            }
            // This happens when the screen is smaller than 1366 x 768, the smallest popular size.
            return null;
        }

        /// <summary>
        /// Gets a size by its key using the ordered dimension collection
        /// </summary>
        /// <param name="key">Size key</param>
        /// <returns>WindowSize or null</returns>
        public WindowSize GetSize(string key)
        {
            return _dimensionCollection.GetSize(key);
        }

        /// <summary>
        /// Gets the internally generated dimension collection
        /// </summary>
        public WindowDimensionCollection DimensionCollection => _dimensionCollection;
    }
}
