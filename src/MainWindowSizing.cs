/*
 * Computes main-window sizes from a work area and chrome thickness by scaling the skin's design
 * canvas uniformly. Fit centres a window in the work area and never scales above 1. Minimum and
 * Resize keep the scale between a floor set by MinimumCanvasWidth and the largest scale that still
 * fits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace LineageStatusMonitor;

public static class MainWindowSizing
{
    public const double MinimumCanvasWidth = 720;
    public static Rect Fit(Rect work, double chromeWidth, double chromeHeight)
    {
        double scale = Math.Min(1, MaximumScale(work, chromeWidth, chromeHeight));
        double width = Skin.DesignWidth * scale + chromeWidth;
        double height = Skin.DesignHeight * scale + chromeHeight;
        return new Rect(work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2, width, height);
    }
    public static double MaximumScale(Rect work, double chromeWidth, double chromeHeight)
        => Math.Max(.01, Math.Min((work.Width - 24 - chromeWidth) / Skin.DesignWidth, (work.Height - 24 - chromeHeight) / Skin.DesignHeight));
    public static Size Minimum(Rect work, double chromeWidth, double chromeHeight)
    {
        double scale = Math.Min(MinimumCanvasWidth / Skin.DesignWidth, MaximumScale(work, chromeWidth, chromeHeight));
        return new Size(Skin.DesignWidth * scale + chromeWidth, Skin.DesignHeight * scale + chromeHeight);
    }
    public static Size Resize(Rect work, double chromeWidth, double chromeHeight, double canvasScale)
    {
        double maximum = MaximumScale(work, chromeWidth, chromeHeight);
        // The floor is MinimumCanvasWidth over DesignWidth, but it is capped at maximum so a small
        // screen wins over the minimum. A requested canvasScale below the floor is raised to it,
        // and one above maximum is lowered.
        double scale = Math.Max(Math.Min(MinimumCanvasWidth / Skin.DesignWidth, maximum), Math.Min(maximum, canvasScale));
        return new Size(Skin.DesignWidth * scale + chromeWidth, Skin.DesignHeight * scale + chromeHeight);
    }
}
