/*
 * Stacks children in one column, ordered by top margin, and lets wrapped letterings push later
 * content down. Layout builds the list of children with their vertical shifts for both passes.
 * Measure calls it with measure set to true so children are sized first, and arrange then reuses
 * their DesiredSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LineageStatusMonitor;

// A one-column layout. Children are placed in order of their top margin and
// arranged at full width. When an AdaptiveLettering grows taller than its
// DesignHeight, the surplus is added as a shift to every following child whose
// top margin lies below that lettering's.
public class DesignFlowPanel : Panel
{
    private struct Placed { public UIElement Child; public double Shift; }

    protected override Size MeasureOverride(Size available)
    {
        double width = 0.0, height = 0.0;
        foreach (var item in Layout(available.Width, measure: true))
        {
            width = Math.Max(width, item.Child.DesiredSize.Width);
            height = Math.Max(height, item.Shift + item.Child.DesiredSize.Height);
        }
        // With a finite width, the reported width is capped at the offered width. With an infinite
        // width, it is the width of the widest child.
        return new Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        foreach (var item in Layout(final.Width, measure: false))
        {
            item.Child.Arrange(new Rect(0.0, item.Shift, final.Width, item.Child.DesiredSize.Height));
        }
        return final;
    }

    private List<Placed> Layout(double width, bool measure)
    {
        List<Placed> result = new();
        // pendingWhitespace holds the largest surplus since the last flush, and boundary is the
        // top margin of the lettering that caused it, or NaN when nothing is pending.
        double shift = 0.0, pendingWhitespace = 0.0, boundary = double.NaN;
        foreach (FrameworkElement child in Children.Cast<FrameworkElement>().OrderBy(c => c.Margin.Top))
        {
            // Children with the same top margin as the lettering are not shifted. For example, a
            // lettering at top 40 with design height 30 that measures 50 adds 20 to a later child
            // at top 90.
            if (!double.IsNaN(boundary) && child.Margin.Top > boundary)
            {
                shift += pendingWhitespace;
                pendingWhitespace = 0.0;
                boundary = double.NaN;
            }
            if (measure)
            {
                child.Measure(new Size(width, double.PositiveInfinity));
            }
            result.Add(new Placed { Child = child, Shift = shift });

            if (child is AdaptiveLettering lettering)
            {
                // DesiredSize includes the margins, so they are subtracted before the height is
                // compared with DesignHeight.
                double height = child.DesiredSize.Height - child.Margin.Top - child.Margin.Bottom;
                double surplus = height - lettering.DesignHeight;
                if (surplus > 0)
                {
                    pendingWhitespace = Math.Max(pendingWhitespace, surplus);
                    boundary = child.Margin.Top;
                }
            }
        }
        return result;
    }
}
