/*
 * Registers the crafting lookup page at order 200, and each CreateView call builds a new
 * CraftingView.
 */
using System.Windows;
using System.Windows.Controls;

namespace LineageStatusMonitor;

/// <summary>「製作查詢」功能頁。</summary>
public sealed class CraftingPage : IFeaturePage
{
    public string Title => "製作查詢";
    public int Order => 200;

    public FrameworkElement CreateView()
    {
        return new CraftingView(null, null);
    }
}
