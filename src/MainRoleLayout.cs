/*
 * Computes canvas rectangles for each role card's name field, job field and five action buttons
 * from fixed pixel constants, and applies a rectangle to a control.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LineageStatusMonitor;

internal static class MainRoleLayout
{
    public const int Inset = 36, Gap = 8, FieldTop = 310, FieldHeight = 42;
    public const int ActionTop = 416, ActionHeight = 43, ContentShift = -30;
    public const int SummaryTop = 477, SkillsTop = 515, SkillsHeight = 400;

    /// <summary>
    /// Index 0 is the left card, and any other index gets the right card's values, so index 0
    /// yields X 67 and width 595.
    /// </summary>
    public static Rect Content(int index) => new(
        (index == 0 ? 31 : 742) + Inset, FieldTop,
        (index == 0 ? 667 : 675) - 2 * Inset, FieldHeight);

    public static Rect Field(int index, bool job)
    {
        // For index 0, the name field takes round((595 - 8) × 0.56) = round(328.72) = 329, and the
        // job field starts at 67 + 329 + 8 = 404 with width 258.
        var r = Content(index); var nameWidth = Math.Round((r.Width - Gap) * 0.56);
        return job ? new(r.X + nameWidth + Gap, r.Y, r.Width - nameWidth - Gap, r.Height)
                   : new(r.X, r.Y, nameWidth, r.Height);
    }

    public static Rect Action(int index, int action)
    {
        // Four gaps separate the five buttons, so index 0 gives (595 - 32) / 5 = 112.6, which is
        // left unrounded.
        var r = Content(index); var width = (r.Width - 4 * Gap) / 5;
        return new(r.X + action * (width + Gap), ActionTop, width, ActionHeight);
    }

    public static void Place(FrameworkElement control, Rect r)
    {
        Canvas.SetLeft(control, r.X); Canvas.SetTop(control, r.Y);
        control.Width = r.Width; control.Height = r.Height;
    }
}
