/*
 * Loads images and desaturates their pixels in memory, leaving the files unchanged. Load reads a
 * file through LoadOriginal and passes it to Soften. Soften rebuilds the bitmap with every colour
 * pulled toward its grey level and records the file path in a weak table. SourcePath later
 * recovers that path from a softened bitmap, a file-backed BitmapImage, or a crop of either.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

/// <summary>Runtime artwork saturation only. File assets remain untouched.</summary>
public static class UiPalette
{
    public const double Saturation = .75;
    public static BitmapSource Soften(BitmapSource source, string path)
    {
        // Converting to Bgra32 fixes the layout at four bytes per pixel, which the loop and the
        // width*4 stride rely on.
        BitmapSource converted = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth, height = converted.PixelHeight, stride = width * 4; byte[] pixels = new byte[stride * height]; converted.CopyPixels(pixels, stride, 0);
        // Each channel moves to luma plus 75 percent of its distance from luma, and alpha at i+3
        // is untouched. Example: red 200, green 100, blue 50 give luma 124.2 and new values 181,
        // 106 and 69.
        for (int i = 0; i < pixels.Length; i += 4) { double blue=pixels[i], green=pixels[i+1], red=pixels[i+2], luma=.299*red+.587*green+.114*blue; pixels[i]=Clamp(luma+Saturation*(blue-luma)); pixels[i+1]=Clamp(luma+Saturation*(green-luma)); pixels[i+2]=Clamp(luma+Saturation*(red-luma)); }
        BitmapSource result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        // The weak table lets SourcePath map the new bitmap back to its file without keeping the
        // bitmap alive.
        result.Freeze(); sources.AddOrUpdate(result, path); return result;
    }
    private static byte Clamp(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round(v)));

    private static readonly ConditionalWeakTable<BitmapSource, string> sources = new();
    /// <summary>
    /// Checks the table first, then a BitmapImage's file URI, then recurses into a CroppedBitmap's
    /// source. Any other image yields null.
    /// </summary>
    public static string? SourcePath(ImageSource? image) => image is not BitmapSource source ? null : sources.TryGetValue(source, out string? path) ? path : image is BitmapImage bitmap && bitmap.UriSource != null ? bitmap.UriSource.LocalPath : image is CroppedBitmap cropped ? SourcePath(cropped.Source) : null;

    /// <summary>Pixel-only adjustment.</summary>
    public static BitmapSource Load(string path, bool ignoreColorProfile = true) => Soften(LoadOriginal(path, ignoreColorProfile), path);
    public static BitmapSource LoadOriginal(string path, bool ignoreColorProfile = true)
    {
        // OnLoad reads the whole file during EndInit, and freezing lets the image be used across
        // threads. The path must parse as an absolute URI, or the Uri constructor throws.
        var image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; if(ignoreColorProfile)image.CreateOptions=BitmapCreateOptions.IgnoreColorProfile; image.UriSource=new(path); image.EndInit(); image.Freeze(); return image;
    }
}
