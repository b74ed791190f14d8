/*
 * Finds where a small template icon appears in a screen capture. Mask picks which template pixels
 * count. Find samples up to 128 of them and tries square sizes around a nominal size, scoring each
 * position by the sum of absolute RGB differences. It accepts only positions whose grayscale
 * correlation with the template is at least 0.45. Both methods read 4-byte pixels in blue, green,
 * red, alpha order.
 */
using System.Runtime.CompilerServices;

namespace LineageStatusMonitor;

public class MatchResult
{
    public bool HasCandidate;
    public double Score;
    public int X, Y, Size;
    public int MaskPixels;
}

public static class MaskedMatcher
{
    /// <summary>
    /// Pixels within inset of the edge stay false; others need alpha above 200 and a brightest
    /// channel of at least brightness, and excludeBrown rejects brownish pixels such as r=180,
    /// g=140, b=90.
    /// </summary>
    public static bool[] Mask(byte[] pixels, int width, int height, int brightness, int inset, bool excludeBrown)
    {
        var result = new bool[width * height];
        for (var y = inset; y < height - inset; y++)
            for (var x = inset; x < width - inset; x++)
            {
                var i = (y * width + x) * 4;
                var b = pixels[i]; var g = pixels[i + 1]; var r = pixels[i + 2];
                var border = r >= g * 0.95 && g > b * 1.18 && r - b > 28 && b < 150;
                result[y * width + x] = pixels[i + 3] > 200
                    && Math.Max(r, Math.Max(g, b)) >= brightness
                    && (!excludeBrown || !border);
            }
        return result;
    }

    public static MatchResult Find(byte[] scene, int width, int height, byte[] template, int tw, int th,
        bool[] mask, int nominal, CancellationToken cancel)
    {
        var kept = new List<int>();
        for (var i = 0; i < mask.Length; i++) if (mask[i]) kept.Add(i);
        if (kept.Count < 24) throw new InvalidOperationException("遮罩保留像素太少，請降低亮度門檻或減少排除外圈。");

        var sampleCount = Math.Min(128, kept.Count);
        var samples = new int[sampleCount];
        // Spreads samples evenly over the kept pixels: with 300 kept, sample s takes kept index
        // s*300/128.
        for (var s = 0; s < sampleCount; s++) samples[s] = kept[(int)((long)s * kept.Count / sampleCount)];
        var tValues = new double[sampleCount];
        double tSum = 0, tSquares = 0;
        for (var s = 0; s < sampleCount; s++)
        {
            var ti = samples[s] * 4;
            var v = (template[ti] + template[ti + 1] + template[ti + 2]) / 3.0;
            tValues[s] = v; tSum += v; tSquares += v * v;
        }
        // Sum of squared deviations of the sampled gray values; below 1 the template is nearly
        // flat and correlation would be meaningless.
        var tVariance = tSquares - tSum * tSum / sampleCount;
        if (tVariance < 1) throw new InvalidOperationException("遮罩內容缺少明暗變化，請降低亮度門檻，保留更多圖案細節。");

        var best = new MatchResult { Score = 0, MaskPixels = kept.Count };
        // With nominal 32 this tries sizes 20 to 44 in steps of 2; the first size that fits is
        // recorded so a search without a candidate still returns a size.
        for (var size = Math.Max(16, nominal - 12); size <= Math.Min(160, nominal + 12); size += 2)
        {
            cancel.ThrowIfCancellationRequested();
            if (size > width || size > height) continue;
            if (best.Size == 0) best.Size = size;
            var offset = new int[sampleCount];
            var templateRgb = new int[sampleCount * 3];
            for (var s = 0; s < sampleCount; s++)
            {
                var p = samples[s];
                // Scales the template pixel's column and row onto a size-by-size square, so corner
                // pixels land on the square's corners.
                var sx = (int)Math.Round((p % tw) * (size - 1.0) / (tw - 1));
                var sy = (int)Math.Round((p / tw) * (size - 1.0) / (th - 1));
                offset[s] = (sy * width + sx) * 4;
                templateRgb[s * 3] = template[p * 4];
                templateRgb[s * 3 + 1] = template[p * 4 + 1];
                templateRgb[s * 3 + 2] = template[p * 4 + 2];
            }

            // Turns the best score back into a SAD limit, the largest possible SAD at score 0;
            // each accepted candidate tightens it so later positions stop early at the break
            // below.
            var sad = (1 - best.Score) * sampleCount * 3 * 255;
            for (var y = 0; y <= height - size; y++)
            {
                if (y % 8 == 0) cancel.ThrowIfCancellationRequested();
                for (var x = 0; x <= width - size; x++)
                {
                    double currentSad = 0, scSum = 0, scSquares = 0, covariance = 0;
                    var baseIndex = (y * width + x) * 4;
                    for (var s = 0; s < sampleCount; s++)
                    {
                        var si = baseIndex + offset[s];
                        for (var c = 0; c < 3; c++) currentSad += Math.Abs(scene[si + c] - templateRgb[s * 3 + c]);
                        if (currentSad >= sad) break;
                        var sv = (scene[si] + scene[si + 1] + scene[si + 2]) / 3.0;
                        scSum += sv; scSquares += sv * sv; covariance += sv * tValues[s];
                    }

                    if (currentSad < sad)
                    {
                        var denominator = scSquares - scSum * scSum / sampleCount;
                        // Pearson correlation of the sampled gray values; a flat scene patch, with
                        // denominator at most 1, scores 0 and is never accepted.
                        var score = denominator > 1
                            ? (covariance - scSum * tSum / sampleCount) / Math.Sqrt(denominator * tVariance)
                            : 0;
                        if (score >= 0.45)
                        {
                            best.HasCandidate = true;
                            sad = currentSad;
                            // Score is 1 minus the normalized SAD, so candidates rank by color
                            // distance while correlation only gates acceptance.
                            best.Score = 1 - currentSad / (sampleCount * 3.0 * 255);
                            best.X = x; best.Y = y; best.Size = size;
                        }
                    }
                }
            }
        }
        if (best.Size == 0) throw new InvalidOperationException("選取區域小於搜尋圖示尺寸，請框住完整 Buff 區域或調小圖示尺寸。");
        return best;
    }
}
