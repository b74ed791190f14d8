/*
 * Contract for a page that supplies a title, an order value and a newly created WPF view.
 */
using System.Windows;

namespace LineageStatusMonitor;

public interface IFeaturePage
{
    string Title { get; }

    int Order { get; }

    FrameworkElement CreateView();
}
