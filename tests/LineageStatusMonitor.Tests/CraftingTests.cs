/*
 * Tests the crafting catalogue: loading the catalog/crafting folder, resolving a recipe into raw
 * materials and per-item totals, comparing needs with owned stock, the checks CraftingData.Build
 * runs, loading that goes on when one file fails, and the favourites-and-notes store. Most tests
 * load the folder again through Shipped, so their expected numbers depend on that folder's
 * contents: nine recipes, the iron_helm chain, two red_potion recipes and a long_sword upgrade.
 * Item and Make build records in memory for the validation test. The tests that write files use a
 * temporary folder under a fresh GUID and delete it in finally.
 */
using System.IO;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class CraftingTests
{
    /// <summary>
    /// Reads from AppContext.BaseDirectory, so the catalog files must sit in the test output
    /// folder; each call loads anew, so no test sees another's state.
    /// </summary>
    private static CraftingData Shipped() =>
        CraftingData.Load(Path.Combine(AppContext.BaseDirectory, "catalog", "crafting"));

    private static CraftItem Item(string id) => new CraftItem { Id = id, Name = id };

    /// <summary>
    /// Every recipe gets the Id "r_" plus its output and an output count of 1, so all the recipes
    /// for "d" below share the Id "r_d".
    /// </summary>
    private static Recipe Make(string output, params (string item, long count)[] materials) => new Recipe
    {
        Id = "r_" + output, OutputItemId = output, OutputCount = 1,
        Materials = materials.Select(m => new RecipeMaterial { ItemId = m.item, Count = m.count }).ToList()
    };

    [Fact]
    public void ShippedFolderLoadsEveryRecordAndIndexesIt()
    {
        var data = Shipped();

        Assert.Empty(data.Errors);
        Assert.Equal("範例資料 1", data.Meta.DataVersion);
        Assert.Equal(9, data.Recipes.Count);
        // The list shows crafted items and, apart from them, items that only have acquisitions.
        Assert.Contains("iron_helm", data.RecipeIndex.Keys);
        Assert.True(data.Acquisitions.ContainsKey("herb") && !data.HasRecipe("herb"));
        Assert.Equal("雜貨商人販售", data.AcquisitionsFor("herb").Single().DisplayText);
        Assert.True(data.Npcs["orc_shaman"].IsMonster);
        Assert.Equal(2, data.Npcs["elder"].LocationGuide!.Steps!.Count);
        var flame = data.PrimaryRecipe("flame_sword")!;
        // The key joins the +7 level and the item id, so an enchanted material is counted apart
        // from a plain long_sword.
        Assert.Equal("+7|long_sword", flame.Materials[0].Key);
        Assert.Equal(new[] { "一般", "祝福" }, flame.Materials[0].StateOptions);
        // Two entries sit under long_sword in the reverse index.
        Assert.Equal(2, data.ReverseIndex["long_sword"].Count);
    }

    [Fact]
    public void ResolvesTotalsForAQuantitySharingLeftoverBatches()
    {
        var data = Shipped();

        // 3 helmets: 3 plates direct (2 batches, 1 left) and 3 rivets needing 3 plates (1 from the
        // leftover, 1 batch): 3 plate batches, 9 ore rather than 12.
        var raw = RecipeResolver.ResolveRawMaterials(data, "iron_helm", 3);
        Assert.Equal(9, raw["iron_ore"]);
        Assert.Equal(6, raw["leather"]);
        Assert.Equal(900, raw[CraftingData.GoldId]);

        var totals = RecipeResolver.ResolveTotals(data, "iron_helm", 3);
        Assert.Equal(new[] { "metal_plate", "rivet" }, totals.Where(t => t.IsIntermediate).Select(t => t.ItemId).OrderBy(x => x));
        // Required counts every plate used: 3 direct plus 3 for the rivets makes 6, which the 3
        // batches from the comment above cover exactly if each batch yields 2.
        Assert.Equal(6, totals.Single(t => t.ItemId == "metal_plate").Required);
        // Gold is sorted to the end of the totals.
        Assert.Equal(CraftingData.GoldId, totals[^1].ItemId);

        // At half of long.MaxValue the multiplied counts pass the range of long, and the resolver
        // throws OverflowException instead of returning wrapped numbers.
        Assert.Throws<OverflowException>(() => RecipeResolver.ResolveRawMaterials(data, "iron_helm", long.MaxValue / 2));
    }

    [Fact]
    public void NonEquivalentRecipesMustBeChosen()
    {
        var data = Shipped();

        Assert.False(data.HasEquivalentRecipes("red_potion"));
        // Without a chosen recipe, red_potion cannot be resolved, because its recipes are not
        // equivalent.
        Assert.Throws<AmbiguousRecipeException>(() => RecipeResolver.ResolveRawMaterials(data, "red_potion", 10));
        var mushroom = data.RecipesFor("red_potion").Single(r => r.Id == "red_potion_mushroom");
        // The recipe passed as the fourth argument settles the choice.
        var raw = RecipeResolver.ResolveRawMaterials(data, "red_potion", 6, mushroom);
        Assert.Equal(6, raw["mushroom"]);
        Assert.Equal(100, raw[CraftingData.GoldId]);
    }

    [Fact]
    public void UpgradeRecipeExpandsItsUnenchantedBaseItem()
    {
        var data = Shipped();
        // The upgrade is the long_sword recipe whose OutputEnchant is 1.
        var upgrade = data.RecipesFor("long_sword").Single(r => r.OutputEnchant == 1);

        // The +1 sword consumes a plain sword, which has its own recipe: not a loop.
        var raw = RecipeResolver.ResolveRawMaterials(data, "long_sword", 1, upgrade);

        // The totals hold the plain sword's own materials plus the upgrade's fire_crystal.
        Assert.Equal(3, raw["iron_ore"]);
        Assert.Equal(1, raw["leather"]);
        Assert.Equal(1, raw["fire_crystal"]);
        Assert.Equal(1000, raw[CraftingData.GoldId]);
    }

    [Fact]
    public void BaseNeedsAgainstOwnedCounts()
    {
        var data = Shipped();
        // The raw map is written out by hand here rather than resolved, so the calculator is
        // tested on its own.
        var raw = new Dictionary<string, long> { ["iron_ore"] = 9, ["leather"] = 6, [CraftingData.GoldId] = 900, ["+7|long_sword"] = 1 };
        var owned = new Dictionary<string, long> { ["iron_ore"] = 10, ["leather"] = 2 };

        // Owned lists neither gold nor the +7 sword, so both count as fully missing.
        var needs = MaterialCalculator.Calculate(data, raw, owned);

        // The enchanted material comes first and gold comes last.
        Assert.Equal("+7|long_sword", needs[0].ItemId);
        Assert.Equal(CraftingData.GoldId, needs[^1].ItemId);
        // Owning 10 against a need of 9 gives a Missing of 0, not a negative number.
        Assert.Equal(0, needs.Single(n => n.ItemId == "iron_ore").Missing);
        // 6 needed minus 2 owned gives 4.
        Assert.Equal(4, needs.Single(n => n.ItemId == "leather").Missing);
        // Unknown stock counts as missing; enough stock is left out.
        Assert.Equal(new[] { "+7|long_sword", "leather", CraftingData.GoldId }, MaterialCalculator.OnlyMissing(needs).Select(n => n.ItemId));
    }

    [Fact]
    public void ValidationSkipsBadRecordsAndLoops()
    {
        var items = new[] { Item("a"), Item("b"), Item("c"), Item("d"), Item(CraftingData.GoldId) };
        var zeroOutput = Make("d", ("c", 1)); zeroOutput.OutputCount = 0;
        var zeroBatch = Make("d", ("c", 1)); zeroBatch.MaxBatch = 0;
        var badRate = Make("d", ("c", 1)); badRate.SuccessRate = new SuccessRate { Type = "fixed", Value = 1.5 };
        // The list holds a two-recipe loop, an unknown output, a zero material count, a
        // self-material, an unknown material, a zero output, a zero batch, a rate above 1, and one
        // valid recipe for c.
        var recipes = new[]
        {
            Make("a", ("b", 1)), Make("b", ("a", 1)),      // a → b → a
            Make("missing", ("c", 1)), Make("d", ("c", 0)), Make("d", ("d", 1)), Make("d", ("nowhere", 1)),
            zeroOutput, zeroBatch, badRate,
            Make("c", ("d", 1), (CraftingData.GoldId, 5)),
        };

        var data = CraftingData.Build(items, recipes, Array.Empty<CraftNpc>(), Array.Empty<CraftLocation>(), new CraftMeta(), new List<string>(),
            new[] { new CraftAcquisition { Id = "x", ItemId = "a", NpcId = "ghost" } });

        // Only c keeps an index entry; its material d is still a known item even though every
        // recipe for d was rejected.
        Assert.Equal(new[] { "c" }, data.RecipeIndex.Keys);
        // The a and b loop is reported only once.
        Assert.Single(data.Errors, e => e.StartsWith("循環配方："));
        Assert.Contains(data.Errors, e => e.Contains("的成品不存在：missing"));
        Assert.Contains(data.Errors, e => e.Contains("的材料數量必須大於 0"));
        Assert.Contains(data.Errors, e => e.Contains("的 output_count 必須大於 0"));
        Assert.Contains(data.Errors, e => e.Contains("的 max_batch 必須大於 0"));
        Assert.Contains(data.Errors, e => e.Contains("的材料不可是成品本身"));
        Assert.Contains(data.Errors, e => e.Contains("的材料不存在：nowhere"));
        Assert.Contains(data.Errors, e => e.Contains("success_rate.value"));
        Assert.Contains(data.Errors, e => e.Contains("保留字"));
        // The acquisition points at the NPC "ghost", which does not exist, so it is reported and
        // dropped rather than listed for a.
        Assert.Contains(data.Errors, e => e.Contains("取得方式 x 的 NPC 不存在"));
        Assert.Empty(data.AcquisitionsFor("a"));
    }

    [Fact]
    public void UnreadableFileIsReportedAndTheOthersStillLoad()
    {
        string folder = Path.Combine(Path.GetTempPath(), "craft-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // The items file has a trailing comma and a comment yet still loads, so the reader
            // accepts both.
            File.WriteAllText(Path.Combine(folder, "items.json"), "[ { \"id\": \"a\", \"name\": \"甲\", }, // trailing comma and comment\n ]");
            File.WriteAllText(Path.Combine(folder, "recipes.json"), "[ { \"id\": ");

            var data = CraftingData.Load(folder);

            Assert.Equal("甲", data.NameOf("a"));
            // Only the cut-off recipes file is reported, and its error starts with the file name.
            Assert.StartsWith("recipes.json 無法讀取", Assert.Single(data.Errors));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void FavouritesAndNotesRoundTripThroughTheFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "craft-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "crafting-user.json");
        try
        {
            var store = new CraftingUserStore(path);
            store.ToggleFavorite("recipe:iron_helm");
            store.ToggleFavorite("source:herb");
            // A second toggle removes the favourite again.
            store.ToggleFavorite("source:herb");
            store.SetNote("recipe:iron_helm", "備註");

            // A new store reads the file again, which shows each call saved its change.
            var again = new CraftingUserStore(path);
            Assert.Null(again.LoadError);
            Assert.Equal(new[] { "recipe:iron_helm" }, again.Value.Favorites);
            Assert.Equal("備註", again.Value.Notes["recipe:iron_helm"]);
            // An empty note removes the key rather than storing a blank.
            again.SetNote("recipe:iron_helm", "");
            Assert.Empty(new CraftingUserStore(path).Value.Notes);

            // An unreadable file is kept: every save is refused.
            File.WriteAllText(path, "{ broken");
            var broken = new CraftingUserStore(path);
            Assert.NotNull(broken.LoadError);
            // A store that failed to load throws InvalidDataException on every change, and the
            // file keeps its broken text.
            Assert.Throws<InvalidDataException>(() => broken.ToggleFavorite("recipe:iron_helm"));
            Assert.Equal("{ broken", File.ReadAllText(path));
            // A file holding only a JSON null falls back to the defaults in the same way.
            File.WriteAllText(path, "null");
            Assert.NotNull(new CraftingUserStore(path).LoadError);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}
