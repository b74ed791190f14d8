namespace LineageStatusMonitor;

/// <summary>
/// Reads how full an HP (red) or MP (blue) bar is from a strip of Bgra32 pixels; it knows nothing
/// of capture, so it runs on any pixels.
/// </summary>
public static class VitalBar
{
    /// <summary>
    /// A column is filled when at least half its pixels are the bar colour (that channel 90 or
    /// more and 40 above the other two), empty when at least half are dark (every channel under
    /// 70). The fill runs from the left edge to the first empty column. More than a tenth of the
    /// columns that are neither, or coloured past the edge, means this is no bar: null. So is an
    /// all-dark strip, which a black frame also gives.
    /// </summary>
    public static double? Fill(byte[] bgra, int width, int height, bool blue)
    {
        int edge = width, stray = 0;
        for (int x = 0; x < width; x++)
        {
            int coloured = 0, dark = 0;
            for (int y = 0; y < height; y++)
            {
                int i = (y * width + x) * 4, b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
                int main = blue ? b : r, other = blue ? Math.Max(r, g) : Math.Max(g, b);
                if (main >= 90 && main - other >= 40) coloured++;
                else if (Math.Max(r, Math.Max(g, b)) < 70) dark++;
            }
            bool filled = coloured * 2 >= height, empty = !filled && dark * 2 >= height;
            if (empty && edge == width) edge = x;
            else if (filled ? edge < width : !empty) stray++;
        }
        if (edge == 0 || stray * 10 > width) return null;
        return edge * 100.0 / width;
    }
}

/// <summary>
/// The alert rule of one bar. A reading must pass the threshold twice in a row (equal never
/// does). After an alert, two readings at least 5 points back on the other side re-arm it; until
/// then only the repeat rule may speak again. An unknown reading clears the streaks and the repeat
/// clock but does not re-arm.
/// </summary>
public sealed class VitalAlert
{
    private int met, back;
    private bool armed = true;
    private readonly AlertRepeatGate repeat = new();
    public bool Active { get; private set; }

    public bool Observe(double? percent, int threshold, bool above, double seconds, bool repeatEnabled, int interval)
    {
        if (percent is not double value) { met = back = 0; Active = false; repeat.Reset(); return false; }
        met = (above ? value > threshold : value < threshold) ? met + 1 : 0;
        back = (above ? value <= threshold - 5 : value >= threshold + 5) ? back + 1 : 0;
        if (back >= 2) armed = true;
        Active = met >= 2;
        bool fresh = Active && armed;
        if (fresh) armed = false;
        return repeat.Observe(fresh, Active, seconds, repeatEnabled, interval);
    }
}
