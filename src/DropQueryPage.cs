/*
 * Adds the drop query page, building a new DropQueryView per call.
 */
using System.Windows;
namespace LineageStatusMonitor;
public sealed class DropQueryPage : IFeaturePage { public string Title=>"掉落查詢"; public int Order=>100; public FrameworkElement CreateView()=>new DropQueryView(); }
