/*
 * Loads the shipped skin layout and checks that each of the three pages carries every hotspot and
 * text key its page reads. Monitor-page role keys are built by crossing the prefixes A_ and B_
 * with the per-role key lists. A key added to a role list is therefore checked for both roles.
 */
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class SkinLayoutTests
{
    [Fact]
    public void ShippedLayoutHoldsEveryKeyThePagesRead()
    {
        var layout = SkinLayout.Load();
        var roleHotspots = new[] { "name_box", "class_box", "select", "unbind", "start", "stop", "settings" };
        var roleTexts = new[] { "bound", "name", "class", "buff0_name", "buff0_state", "buff0_remain" };
        var pages = new Dictionary<string, (string[] Hotspots, string[] Texts)>
        {
            ["monitor"] = (new[] { "hdr_start", "hdr_stopall", "hdr_export", "hdr_float", "tab_drop", "tab_craft" }
                    .Concat(new[] { "A_", "B_" }.SelectMany(p => roleHotspots.Select(k => p + k))).ToArray(),
                new[] { "version" }.Concat(new[] { "A_", "B_" }.SelectMany(p => roleTexts.Select(k => p + k))).ToArray()),
            ["drop"] = (new[] { "tab_monitor", "tab_craft" }, new[] { "source" }),
            ["craft"] = (new[] { "tab_monitor", "tab_drop" }, new string[0]),
        };
        foreach (var (name, keys) in pages)
        {
            var page = layout.Page(name);
            Assert.Equal(name, page.Name);
            // Each page's plate image is named after the page itself.
            Assert.Equal("plate_" + name + ".png", page.Plate);
            foreach (var key in keys.Hotspots)
            {
                var rect = page.Hotspot(key);
                // A hotspot is x, y, width and height, and it must end inside a 1448 by 1049 area.
                // For example, x 1400 with width 48 just fits.
                Assert.True(rect is { Length: 4 } && rect[0] + rect[2] <= 1448 && rect[1] + rect[3] <= 1049, name + ":" + key);
            }
            foreach (var key in keys.Texts)
                Assert.True(page.Text(key) is { GlyphH: > 0, Color: not null }, name + ":" + key);
        }
        // Keys absent from the layout come back as null rather than throwing. A page with no texts
        // has a null Texts collection.
        Assert.Null(layout.Page("monitor").Hotspot("tab_monitor"));
        Assert.Null(layout.Page("craft").Text("source"));
        Assert.Null(layout.Page("craft").Texts);
    }
}
