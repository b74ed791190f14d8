/*
 * Holds one instance of each feature page, sorted by each page's Order, and maps a main tab to its
 * page; any other tab yields null.
 */
namespace LineageStatusMonitor;

public static class FeatureRegistry
{
    private static readonly IFeaturePage[] pages = new IFeaturePage[]
    {
        new DropQueryPage(), new CraftingPage()
    }.OrderBy(page => page.Order).ToArray();
    public static System.Collections.Generic.IEnumerable<IFeaturePage> Pages => pages;
    public static IFeaturePage For(MainTab tab) => tab switch
    {
        MainTab.Crafting => pages.OfType<CraftingPage>().First(),
        MainTab.DropSearch => pages.OfType<DropQueryPage>().First(),
        _ => null
    };
}
