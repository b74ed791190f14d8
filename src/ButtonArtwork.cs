/*
 * Returns a frozen Bgra32 copy of a bitmap in which dark or fully transparent border pixels are
 * made transparent by a breadth-first flood fill. The fill starts from the top and bottom rows,
 * and also from the left and right columns when they are enabled. It spreads through the four
 * neighbours of each pixel but stays inside eight-pixel bands.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

public static class ButtonArtwork
{
    // Clears dark or transparent pixels that connect to the image edge within an
    // eight-pixel margin, leaving lighter artwork and the interior untouched.
    public static BitmapSource TransparentExterior(BitmapSource source, bool left = true, bool right = true)
    {
        FormatConvertedBitmap converted = new(source, PixelFormats.Bgra32, null, 0);
        int width = source.PixelWidth;
        int height = source.PixelHeight;
        // Bgra32 uses four bytes per pixel, so each row is width * 4 bytes and a pixel's alpha is
        // at index * 4 + 3.
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        bool[] seen = new bool[width * height];
        Queue<int> queue = new();
        void Visit(int x, int y)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                return;
            }

            int index = y * width + x;
            if (seen[index])
            {
                return;
            }

            // A pixel is marked as seen before it is tested, so each pixel is examined at most
            // once, even when it is rejected.
            seen[index] = true;
            // Only pixels in the top and bottom bands or in an enabled side band
            // take part in the fill.
            bool edgeZone = y < 8 || y >= height - 8 || (left && x < 8) || (right && x >= width - 8);
            if (!edgeZone)
            {
                return;
            }

            int offset = index * 4;
            // A pixel survives when its brightest colour channel is 80 or more and its alpha is
            // not zero. For example, channels 20, 30 and 70 at alpha 255 give a maximum of 70, so
            // that pixel is cleared.
            if (Math.Max(pixels[offset], Math.Max(pixels[offset + 1], pixels[offset + 2])) >= 80 && pixels[offset + 3] != 0)
            {
                return;
            }

            queue.Enqueue(index);
        }
        for (int x = 0; x < width; x++)
        {
            Visit(x, 0);
            Visit(x, height - 1);
        }
        for (int y = 0; y < height; y++)
        {
            if (left)
            {
                Visit(0, y);
            }
            if (right)
            {
                Visit(width - 1, y);
            }
        }
        while (queue.Count > 0)
        {
            int index = queue.Dequeue();
            int x = index % width;
            int y = index / width;
            // Only the alpha byte is zeroed, and the colour bytes stay as they were.
            pixels[index * 4 + 3] = 0;
            Visit(x - 1, y);
            Visit(x + 1, y);
            Visit(x, y - 1);
            Visit(x, y + 1);
        }
        BitmapSource result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
}
