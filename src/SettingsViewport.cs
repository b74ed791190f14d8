/*
 * Sizes its one content element to the viewport on each measure, clamped to FrameSpec minimums, so
 * content fills the space and scrollbars appear only below those minimums.
 */
using System.Windows;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using SystemMath = System.Math;

namespace LineageStatusMonitor;

/// <summary>
/// Keeps the fixed settings surface stable while hiding scrollbars until content is navigable.
/// </summary>
public sealed class SettingsViewport : ScrollViewer
{
    private readonly FrameworkElement frame;

    public SettingsViewport(FrameworkElement content)
    {
        frame = content;
        Content = content;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        VerticalContentAlignment = VerticalAlignment.Top;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        CanContentScroll = false;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        ClipToBounds = true;
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded axis, as inside a stack or another scroll viewer, falls back to the
        // FrameSpec default size.
        var width = double.IsInfinity(available.Width) ? FrameSpec.DefaultWidth : available.Width;
        var height = double.IsInfinity(available.Height) ? FrameSpec.DefaultHeight : available.Height;
        // Width gives up room for the vertical scrollbar only when height is under its minimum,
        // since only then can that scrollbar appear; Floor keeps whole pixels.
        frame.Width = SystemMath.Max(FrameSpec.MinimumWidth, SystemMath.Floor(width - (height < FrameSpec.MinimumHeight ? SystemParameters.VerticalScrollBarWidth : 0)));
        frame.Height = SystemMath.Max(FrameSpec.MinimumHeight, SystemMath.Floor(height - (width < FrameSpec.MinimumWidth ? SystemParameters.HorizontalScrollBarHeight : 0)));
        // Runs after the sizes are set, so the base layout measures the resized frame.
        return base.MeasureOverride(available);
    }
}
