/*
 * Reads quickbar item counts by matching bitmap digit glyphs against the screen. AutomaticRegion
 * scales a fixed bottom-right rectangle to the frame size. Read splits that rectangle into a 4×2
 * grid and passes each cell to ReadSlot. ReadSlot turns pixels into a bright mask, matches every
 * glyph from digits.txt in the lower band, and joins digits right to left; on any ambiguity it
 * returns -1.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LineageStatusMonitor;

/// <summary>
/// 從一次快照讀出快捷欄八格的物品數量；無法確定時回傳 -1。
/// </summary>
public static class ItemCountOcr
{
    private sealed class Glyph { public int Digit; public int W, H; public string Bits = ""; }
    private sealed class Hit { public double Error; public int X, Y, W, H, Digit; }
    /// <summary>
    /// Each non-empty line is digit|width|height|bits, with bits row-major and '1' meaning bright;
    /// it is parsed on the first ReadSlot, and a malformed line throws there.
    /// </summary>
    private static readonly Lazy<Glyph[]> glyphs = new(() => File.ReadAllLines(Path.Combine(BuffCatalog.DirectoryPath, "items", "digits.txt"))
        .Where(s => s.Length > 0).Select(s => { var fields = s.Split('|'); return new Glyph { Digit = int.Parse(fields[0]), W = int.Parse(fields[1]), H = int.Parse(fields[2]), Bits = fields[3] }; }).ToArray());
    /// <summary>
    /// For a 1277×952 frame this gives 268×132 at X = 1277 − 9 − 268 = 1000 and Y = 952 − 55 − 132
    /// = 765.
    /// </summary>
    public static BuffRegion AutomaticRegion(int width, int height) =>
        new()
        {
            Width = (int)Math.Round(width * 268.0 / 1277), Height = (int)Math.Round(height * 132.0 / 952),
            X = width - (int)Math.Round(width * 9.0 / 1277) - (int)Math.Round(width * 268.0 / 1277),
            Y = height - (int)Math.Round(height * 55.0 / 952) - (int)Math.Round(height * 132.0 / 952),
            FrameWidth = width, FrameHeight = height
        };

    public static int[] Read(BitmapSource frame, BuffRegion region, CancellationToken token)
    {
        var values = new int[8];
        for (int i = 0; i < 8; i++)
        {
            token.ThrowIfCancellationRequested();
            // Cell i lies in column i % 4 and row i / 4; for example, i = 5 is column 1, row 1.
            int x = region.X + i % 4 * region.Width / 4;
            int y = region.Y + i / 4 * region.Height / 2;
            values[i] = ReadSlot(new CroppedBitmap(frame, new Int32Rect(x, y, region.Width / 4, region.Height / 2)));
        }
        return values;
    }

    public static int ReadSlot(BitmapSource source)
    {
        BitmapSource image = source;
        // Widths from 62 to 70 are used as they are; other sizes are scaled on both axes to 66×66.
        if (source.PixelWidth < 62 || source.PixelWidth > 70)
            image = new TransformedBitmap(source, new ScaleTransform(66.0 / source.PixelWidth, 66.0 / source.PixelHeight));
        int w = image.PixelWidth, h = image.PixelHeight;
        var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var px = new byte[w * h * 4];
        converted.CopyPixels(px, w * 4, 0);
        var bright = new bool[w * h];
        for (int i = 0; i < bright.Length; i++)
        {
            int min = Math.Min(px[i * 4], Math.Min(px[i * 4 + 1], px[i * 4 + 2]));
            int max = Math.Max(px[i * 4], Math.Max(px[i * 4 + 1], px[i * 4 + 2]));
            // Bright means light and nearly gray; for example, channels (190, 210, 200) give min
            // 190 and spread 20, so the pixel counts.
            bright[i] = min > 140 && max - min < 60;
        }
        var hits = new List<Hit>();
        foreach (var g in glyphs.Value)
        {
            // Glyphs are tried only in the band from 65% to 94% of the height and right of 15% of
            // the width; a placement where under 17% of cells mismatch is kept as a hit.
            for (int y = (int)(h * .65); y + g.H <= (int)(h * .94); y++)
                for (int x = (int)(w * .15); x + g.W < w; x++)
                {
                    int wrong = 0;
                    for (int yy = 0; yy < g.H; yy++) for (int xx = 0; xx < g.W; xx++)
                            if (bright[(y + yy) * w + x + xx] != (g.Bits[yy * g.W + xx] == '1')) wrong++;
                    double error = (double)wrong / (g.W * g.H);
                    if (error < .17) hits.Add(new Hit { Error = error, X = x, Y = y, W = g.W, H = g.H, Digit = g.Digit });
                }
        }
        // The rightmost digit must end 2 to 9 pixels from the cell's right edge.
        var column = hits.Where(a => a.X + a.W >= w - 9 && a.X + a.W <= w - 2).ToList();
        var chosen = new List<Hit>();
        while (column.Count > 0 && chosen.Count < 6)
        {
            var best = column.OrderBy(a => a.Error).First();
            // When a different digit scores within .025 of the best one, the reading is ambiguous
            // and the slot reports -1.
            if (column.Any(a => a.Digit != best.Digit && a.Error < best.Error + .025)) return -1;
            chosen.Add(best);
            // The next candidates must end 0 to 4 pixels left of the digit just chosen and lie
            // within 1 pixel vertically.
            column = hits.Where(a => best.X - a.X - a.W is >= 0 and <= 4 && Math.Abs(a.Y - best.Y) <= 1).ToList();
        }
        // Candidates left after six digits, or no digit at all, give -1.
        if (chosen.Count == 0 || column.Count > 0) return -1;
        // Digits were collected right to left, so the last entry is the leftmost.
        var leftmost = chosen[^1];
        int brightLeft = 0, rows = 0;
        for (int y = leftmost.Y; y < leftmost.Y + leftmost.H; y++)
        {
            int rowBright = 0;
            for (int x = Math.Max(0, leftmost.X - 9); x < leftmost.X; x++)
                if (bright[y * w + x]) { brightLeft++; rowBright++; }
            if (rowBright > 0) rows++;
        }
        // 最左位數左側仍有多列亮點時，視為無法判定。
        if (brightLeft > 20 && rows >= 8) return -1;
        int value = 0;
        // Walks from leftmost to rightmost; chosen = [3, 1] gives 1 then 13.
        for (int i = chosen.Count - 1; i >= 0; i--) value = value * 10 + chosen[i].Digit;
        return value;
    }
}
