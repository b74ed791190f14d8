#nullable disable

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LineageStatusMonitor;

/// <summary>
/// The main-window pages on the 1448×1049 design canvas, read from catalog/ui/layout.json.
/// Free of WPF so the shipped file can be loaded anywhere.
/// </summary>
public sealed class SkinLayout
{
    private readonly Dictionary<string, SkinPage> pages;

    private SkinLayout(Dictionary<string, SkinPage> pages)
    {
        this.pages = pages;
    }

    /// <summary>
    /// Reads the layout beside the exe on every call; Skin.Layout keeps the first result.
    /// </summary>
    public static SkinLayout Load()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "ui", "layout.json");
        var pages = JsonSerializer.Deserialize<Dictionary<string, SkinPage>>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A page is named by its key in the file.
        foreach (var pair in pages) pair.Value.Name = pair.Key;
        return new SkinLayout(pages);
    }

    /// <summary>The page of that name ("monitor", "drop" or "craft"), or null.</summary>
    public SkinPage Page(string name) => pages.GetValueOrDefault(name);
}

/// <summary>
/// One page: its plate image, the hotspots {x,y,w,h} of its controls and its text styles, by key.
/// </summary>
public sealed class SkinPage
{
    [JsonInclude, JsonPropertyName("hotspots")]
    private Dictionary<string, int[]> HotspotMap { get; set; }
    [JsonInclude, JsonPropertyName("texts")]
    private Dictionary<string, SkinText> TextMap { get; set; }

    public string Name { get; internal set; }
    /// <summary>Plate file under catalog/ui, drawn at design size.</summary>
    public string Plate { get; set; }
    /// <summary>Null when the page has none.</summary>
    public SkinSprite[] Sprites { get; set; }
    /// <summary>Null when the page has none.</summary>
    // Kept out of the JSON contract: its name would collide with "texts".
    [JsonIgnore]
    public SkinText[] Texts => TextMap?.Values.ToArray();

    public SkinText Text(string key) => TextMap?.GetValueOrDefault(key);

    /// <summary>x, y, width, height on the design canvas, or null for an unknown key.</summary>
    public int[] Hotspot(string key) => HotspotMap.GetValueOrDefault(key);
}

/// <summary>
/// A text slot: X and Top place the visible glyph top, GlyphH is the height of the visible glyph.
/// </summary>
public sealed class SkinText
{
    public string Text { get; set; }
    public int X { get; set; }
    public int Top { get; set; }
    public int GlyphH { get; set; }
    public bool Bold { get; set; }
    /// <summary>"#RRGGBB".</summary>
    public string Color { get; set; }
    public double? Width { get; set; }
    /// <summary>"center" centres the text in Width; anything else keeps it left.</summary>
    public string Align { get; set; }
}

/// <summary>An image under catalog/ui (".png" may be left off), at its own size unless W or H is set.</summary>
public sealed class SkinSprite
{
    public string Sprite { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int? W { get; set; }
    public int? H { get; set; }
}
