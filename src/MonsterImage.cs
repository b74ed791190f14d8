/*
 * Returns the icon of the first monster id whose local PNG loads and has visible pixels, cropped
 * to those pixels. Results are cached per id for the life of the process, and failures are cached
 * as null, so a missing or broken file is checked only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

/// <summary>Loads a local monster icon for a drop and trims its transparent border.
/// Icons whose local file is missing stay absent.</summary>
internal static class MonsterImage
{
    private static readonly Dictionary<int, BitmapSource> cache = new();
    public static BitmapSource Load(IEnumerable<int> ids)
    {
        if (ids == null) return null;
        foreach (var id in ids)
        {
            // A cached null means this id already failed, so the loop moves to the next id instead
            // of returning.
            if (cache.TryGetValue(id, out var cached)) { if (cached != null) return cached; continue; }
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    "catalog",
                                    "nc",
                                    "icons",
                                    "npc",
                                    id + ".png");
            try
            {
                if (!File.Exists(path)) { cache[id] = null; continue; }
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit. Freeze lets the bitmap be used
                // across threads and kept in the static cache.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                var trimmed = Trim(bitmap);
                cache[id] = trimmed;
                // A fully transparent icon is cached as null and the search continues.
                if (trimmed != null) return trimmed;
            }
            catch (IOException) { cache[id] = null; }
            catch (NotSupportedException) { cache[id] = null; }
            catch (ArgumentException) { cache[id] = null; }
            catch (FormatException) { cache[id] = null; }
        }
        return null;
    }
    internal static BitmapSource Trim(BitmapSource bitmap)
    {
        // Converting to Bgra32 gives every pixel 4 bytes with alpha at offset 3, whatever the
        // source format.
        var pixels = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var width = pixels.PixelWidth;
        var height = pixels.PixelHeight;
        var stride = checked(width * 4);
        var buffer = new byte[checked(stride * height)];
        pixels.CopyPixels(buffer, stride, 0);
        // Starting left past the right edge and right at -1 means a bitmap with no visible pixel
        // ends with right < left.
        int left = width, top = height, right = -1, bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (buffer[y * stride + x * 4 + 3] > 0)
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
        }
        if (right < left) return null;
        // Example: in a 4×4 icon whose only opaque pixels are (1,2) and (2,3), the crop starts at
        // x 1, y 2 with width 2 and height 2.
        var cropped = new CroppedBitmap(bitmap, new System.Windows.Int32Rect(left, top, right - left + 1, bottom - top + 1));
        cropped.Freeze();
        return cropped;
    }
}
