/*
 * Paints a full-width title strip from a bitmap that MainFrameSkin generates for the current
 * width, and keeps the column data it returns.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

public sealed class MainTitleBand : FrameworkElement
{
    public string Skin { get; private set; }
    public bool Lettered { get; private set; }
    public int[]? Columns { get; private set; }
    public BitmapSource? Bitmap { get; private set; }

    public MainTitleBand(string skin, bool lettered)
    {
        Skin = skin;
        Lettered = lettered;
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Asking for zero width lets the stretch alignment decide the width, while the height always
    /// comes from the skin.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(0, MainFrameSkin.TitleBandHeight);

    protected override Size ArrangeOverride(Size final)
    {
        var width = (int)Math.Round(final.Width);
        // The bitmap is rebuilt only when none exists yet or the rounded width has changed, and a
        // zero width skips the rebuild.
        if (width > 0 && (Bitmap is null || Bitmap.PixelWidth != width))
        {
            Bitmap = MainFrameSkin.TitleBandBitmap(Skin, Lettered, width, out var columns);
            Columns = columns;
            // Requests a redraw so OnRender paints the new bitmap.
            InvalidateVisual();
        }
        return new Size(final.Width, MainFrameSkin.TitleBandHeight);
    }

    protected override void OnRender(DrawingContext context)
    {
        if (Bitmap is not null)
            context.DrawImage(Bitmap, new Rect(0, 0, Bitmap.PixelWidth, Bitmap.PixelHeight));
    }
}
