/*
 * Tests the drop database, the item search catalogue, the item detail data, the item browser store
 * and the item rules against the catalog/nc folder, and tests OfficialItemDetailClient against a
 * fake HTTP handler. Tests on the shipped folder depend on its exact items and monsters. The
 * load-failure tests build temporary folders with Folder, break one file in each case and expect
 * InvalidDataException. The client test counts the requests the handler sees to show which calls
 * reach the server and which are answered from the cache.
 */
using System.IO;
using System.Text.Json;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class DropTests
{
    private static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "catalog", "nc");
    private static DropDatabase Database() => DropDatabase.Load(Shipped);
    /// <summary>
    /// The search catalogue is built over the database's own items, so each call loads both again.
    /// </summary>
    private static ItemSearchCatalog Catalog() => ItemSearchCatalog.Load(Shipped, Database().AllItems);
    /// <summary>
    /// Keeps the order of the items, so assertions that do not sort also check the order.
    /// </summary>
    private static int[] Ids(IEnumerable<DropItem> items) => items.Select(i => i.Id).ToArray();

    /// <summary>A temp folder holding the given files; deleted by the caller.</summary>
    private static string Folder(params (string Name, string Text)[] files)
    {
        // A fresh GUID name keeps folders from different runs apart.
        var folder = Path.Combine(Path.GetTempPath(), "drops-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }

    [Fact]
    public void ShippedCatalogLoadsInEveryReader()
    {
        var db = Database();
        var catalog = ItemSearchCatalog.Load(Shipped, db.AllItems);
        // The catalogue's official count must match the number of items in the database.
        Assert.Equal(db.ItemCount, catalog.Meta.OfficialCount);
        // The footer shows both snapshot dates.
        Assert.True(DateTime.TryParse(db.Meta.FetchedAt, out _) && DateTime.TryParse(catalog.Meta.FetchedAt, out _));
        Assert.Contains(db.AllItems, i => i.Name == "金屬盔甲");

        // Every item has details with an icon file, and a spell book reaches its spell.
        foreach (var item in db.AllItems)
        {
            // ItemDetailCatalog is called statically on the shipped data, unlike the
            // ItemDetailData instances built from temporary folders further down.
            Assert.True(ItemDetailCatalog.TryItem(item.Id, out var detail));
            Assert.Equal(item.Name, detail.GetProperty("name").GetString());
            // Icon paths are relative to the catalog folder.
            Assert.True(File.Exists(Path.Combine(Shipped, detail.GetProperty("icon").GetString())));
            // The popup reads ldam whenever sdam is there.
            Assert.True(!detail.TryGetProperty("sdam", out _) || detail.TryGetProperty("ldam", out _));
        }
        // Exactly one item has a spell entry whose id the spell table knows.
        var books = db.AllItems.Where(i => ItemDetailCatalog.TryItem(i.Id, out var d) && d.TryGetProperty("spell", out var s)
            && ItemDetailCatalog.TrySpell(s.GetProperty("id").GetInt32(), out _)).ToArray();
        Assert.Single(books);
        Assert.NotEqual("", ItemDetailCatalog.QuestNote(6));
        // An item with no quest note gives an empty string, not null.
        Assert.Equal("", ItemDetailCatalog.QuestNote(1));

        // The crafting page finds the gold icon by name and the craftable potion.
        var nc = NcItemIndex.Load();
        Assert.True(nc.ByName.TryGetValue("金幣", out var gold) && gold.IconPath != null);
        Assert.True(nc.ByName["治癒藥水"].Craftable);
        Assert.False(nc.ByName["金屬盔甲"].Craftable);
        Assert.Equal(db.ItemCount, nc.ById.Count);
    }

    [Fact]
    public void MonstersForItemGroupsByNameAndLevelAndOrdersByLevel()
    {
        var db = Database();
        // Drop sources come grouped by name and level.
        var armour = db.MonstersForItem(1).ToArray();
        Assert.Equal(new[] { ("哥布林", 5), ("骷髏", 12) }, armour.Select(m => (m.Name, m.Level)));
        // The second group gathers two monster ids under one name and level.
        Assert.Equal(new[] { 102, 103 }, armour[1].MonsterIds);
        // Regions are sorted with the ordinal comparer here because the group's own order is not
        // part of the contract.
        Assert.Equal(new[] { "古魯丁地監", "說話之島", "風木地區" }, armour[1].Regions.OrderBy(r => r, StringComparer.Ordinal));
        var gold = db.MonstersForItem(2).ToArray();
        // Groups are ordered by level, from low to high.
        Assert.Equal(new[] { 5, 12, 30 }, gold.Select(m => m.Level));
        Assert.True(gold[2].Large);
        // A group can have no regions at all.
        Assert.Empty(gold[2].Regions);
        // The potion is in no drop list: the view shows its no-drops note.
        Assert.Empty(db.MonstersForItem(6));
    }

    [Fact]
    public void MonsterSearchAndRegionQuery()
    {
        var db = Database();
        // The query is trimmed, and 60 caps the results.
        var found = Assert.Single(db.SearchMonsters(" 骷髏 ", 60));
        Assert.Equal(new[] { 102, 103 }, found.MonsterIds);
        // A blank query, or a limit of 0, gives no results.
        Assert.Empty(db.SearchMonsters("  ", 60));
        Assert.Empty(db.SearchMonsters("骷髏", 0));
        // Only the members in the region join the group.
        var island = db.MonstersInRegion(" 說話之島 ").ToArray();
        Assert.Equal(new[] { "史萊姆", "哥布林", "骷髏" }, island.Select(m => m.Name));
        // The third group keeps only monster 103, its member in that region.
        Assert.Equal(new[] { 103 }, island[2].MonsterIds);
        Assert.Empty(db.MonstersInRegion(""));
    }

    [Fact]
    public void MonsterCardListsItsDrops()
    {
        var db = Database();
        // Sorted because the order of the drops is not checked.
        Assert.Equal(new[] { 1, 4, 7 }, Ids(db.DropsForMonster(102)).OrderBy(i => i));
        Assert.Empty(db.DropsForMonster(105));
        // A monster with no drops and an unknown id both give an empty list rather than an error.
        Assert.Empty(db.DropsForMonster(999));
        // The crafting page asks for a material by its exact name.
        var ore = Assert.Single(db.SearchItems("鐵礦石", 200), i => i.Name == "鐵礦石");
        Assert.Equal("哥布林", Assert.Single(db.MonstersForItem(ore.Id)).Name);
        Assert.Equal(new[] { 1, 2 }, Ids(db.SearchItems(" 金 ", 200)).OrderBy(i => i));
        // An empty keyword lists every item while the limit allows it, and the limit of 3 cuts the
        // list.
        Assert.Equal(db.ItemCount, db.SearchItems("", 200).Count());
        Assert.Equal(3, db.SearchItems("", 3).Count());
        Assert.Empty(db.SearchItems("金", 0));
    }

    [Fact]
    public void LoadRejectsBrokenDropData()
    {
        const string items = "[{\"id\":1,\"name\":\"A\",\"category\":\"盔甲\"}]";
        // Monster 5 lists item 1 twice and an item 9 that does not exist.
        const string monsters = "[{\"id\":5,\"name\":\"M\",\"level\":1,\"large\":false,\"drops\":[1,1,9]}]";
        // The drops file names a monster 6 that does not exist and gives item 2 a null list.
        var good = Folder(("items.json", items), ("monsters.json", monsters), ("drops.json", "{\"1\":[5,6],\"2\":null}"), ("meta.json", "{}"));
        try
        {
            var db = DropDatabase.Load(good);
            // The duplicate drop is counted once and the unknown item 9 is left out.
            Assert.Equal(new[] { 1 }, Ids(db.DropsForMonster(5)));
            // Item 1 has one source because monster 6 is unknown, and item 2's null list gives no
            // sources.
            Assert.Single(db.MonstersForItem(1));
            Assert.Empty(db.MonstersForItem(2));
            // The bad cases are a key of 0, a key that is not a number, a null meta, a duplicate
            // item id, a blank monster name and an id written as a string.
            foreach (var (name, text) in new[] {
                ("drops.json", "{\"0\":[5]}"), ("drops.json", "{\"x\":[5]}"), ("meta.json", "null"),
                ("items.json", "[{\"id\":1,\"name\":\"A\"},{\"id\":1,\"name\":\"B\"}]"),
                ("monsters.json", "[{\"id\":5,\"name\":\" \"}]"), ("items.json", "[{\"id\":\"1\",\"name\":\"A\"}]") })
            {
                // Each case starts from a fresh folder of good files, so only one file is bad at a
                // time.
                var broken = Folder(("items.json", items), ("monsters.json", monsters), ("drops.json", "{}"), ("meta.json", "{}"));
                File.WriteAllText(Path.Combine(broken, name), text);
                Assert.Throws<InvalidDataException>(() => DropDatabase.Load(broken));
                Directory.Delete(broken, true);
            }
            // A missing meta.json fails as well.
            File.Delete(Path.Combine(good, "meta.json"));
            Assert.Throws<InvalidDataException>(() => DropDatabase.Load(good));
        }
        finally { Directory.Delete(good, true); }
    }

    [Fact]
    public void ItemSearchFiltersAndPages()
    {
        var catalog = Catalog();
        // Each call starts from a default filter, sets some fields and passes the favourite ids
        // along.
        ItemSearchResult Find(Action<ItemSearchFilter> set, params int[] favourites)
        {
            var filter = new ItemSearchFilter();
            set(filter);
            return catalog.Search(filter, favourites);
        }
        Assert.Equal(new[] { 1, 2 }, Ids(Find(f => f.Keyword = " 金 ").Items));
        Assert.Equal(new[] { 2 }, Ids(Find(f => { f.Keyword = "金幣"; f.Exact = true; }).Items));
        Assert.Empty(Find(f => { f.Keyword = "金"; f.Exact = true; }).Items);
        Assert.Equal(new[] { 3, 4 }, Ids(Find(f => f.Category1 = "1").Items));
        Assert.Equal(new[] { 4 }, Ids(Find(f => { f.Category1 = "1"; f.Category2 = "12"; }).Items));
        // An item without classes drops out once a class is chosen.
        Assert.Equal(new[] { 3, 5, 7 }, Ids(Find(f => f.Classes = new[] { "3" }).Items));
        // Favourites are the ids passed in; 99 matches no item and is ignored.
        Assert.Equal(new[] { 4 }, Ids(Find(f => f.FavoritesOnly = true, 4, 99).Items));
        // With no favourites passed, the favourites-only filter finds nothing.
        Assert.Empty(Find(f => f.FavoritesOnly = true).Items);

        var last = Find(f => { f.PageSize = 3; f.Page = 9; });
        // 8 items at 3 per page make 3 pages, so page 9 is clamped to page 3, which holds items 7
        // and 8.
        Assert.Equal((8, 3, 3), (last.Total, last.Page, last.PageCount));
        Assert.Equal(new[] { 7, 8 }, Ids(last.Items));
        var first = Find(f => { f.PageSize = 0; f.Page = -1; });
        // A page size of 0 gives 8 pages for 8 items, so one item per page, and page -1 is clamped
        // to 1.
        Assert.Equal((1, 8), (first.Page, first.PageCount));
        var none = Find(f => f.Keyword = "無此道具");
        // No results still give page 1 of 1.
        Assert.Equal((0, 1, 1), (none.Total, none.Page, none.PageCount));
    }

    [Fact]
    public void SuggestionsAndCatalogueChecks()
    {
        // The leading space is trimmed, and a blank input gives no suggestions.
        Assert.Equal(new[] { "金屬盔甲", "金幣" }, Catalog().Suggestions(" 金"));
        Assert.Empty(Catalog().Suggestions(" "));

        // Item 10 is named like item 1, so the suggestions must drop the duplicate.
        var items = Enumerable.Range(1, 10).Select(i => new DropItem { Id = i, Name = i == 10 ? "劍1" : "劍" + i, Category = "單手劍" }).ToArray();
        ItemSearchMeta Meta(params int[] ids) => new() { OfficialCount = ids.Distinct().Count(), OfficialItemIds = ids, Categories = [], Classes = [] };
        // The ids start with 10, so suggestions follow this id order rather than the items array:
        // 劍1 from item 10, item 1 dropped as a repeat, then 劍2 onward, cut at 8.
        var catalog = new ItemSearchCatalog(items, Meta(10, 1, 2, 3, 4, 5, 6, 7, 8, 9));
        // Catalogue order, distinct names, at most 8.
        Assert.Equal(new[] { "劍1", "劍2", "劍3", "劍4", "劍5", "劍6", "劍7", "劍8" }, catalog.Suggestions("劍"));
        // Rejected: a repeated id, an id that is not among the items, a count that does not match
        // the ids, and null Classes.
        Assert.Throws<InvalidDataException>(() => new ItemSearchCatalog(items, Meta(1, 1)));
        Assert.Throws<InvalidDataException>(() => new ItemSearchCatalog(items, Meta(1, 11)));
        Assert.Throws<InvalidDataException>(() => new ItemSearchCatalog(items, new ItemSearchMeta { OfficialCount = 2, OfficialItemIds = [1], Categories = [], Classes = [] }));
        Assert.Throws<InvalidDataException>(() => new ItemSearchCatalog(items, new ItemSearchMeta { OfficialItemIds = [1], Categories = [] }));
    }

    [Fact]
    public void BrowserStoreKeepsFavouritesAndRecentAcrossLoads()
    {
        var folder = Folder();
        try
        {
            // The subfolder does not exist yet, so the store has to create it.
            var path = Path.Combine(folder, "sub", "item-browser.json");
            var store = new ItemBrowserStore(path);
            // Item 4 is toggled twice, so only 7 stays a favourite.
            store.ToggleFavorite(4); store.ToggleFavorite(7); store.ToggleFavorite(4);
            for (var i = 0; i < 12; i++) store.Remember(" 劍" + i + " ");
            store.Remember("劍5");
            store.Remember("  ");
            // Id 0 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => store.ToggleFavorite(0));

            var again = new ItemBrowserStore(path);
            Assert.Null(again.LoadError);
            Assert.Equal(new[] { 7 }, again.Value.Favorites);
            // Entries are trimmed and listed newest first; remembering 劍5 again moves it to the
            // front, the blank entry is ignored, and only 10 are kept, so 劍1 and 劍0 are dropped.
            Assert.Equal(new[] { "劍5", "劍11", "劍10", "劍9", "劍8", "劍7", "劍6", "劍4", "劍3", "劍2" }, again.Value.Recent);
            // Clearing the recent list leaves the favourites in place.
            again.ClearRecent();
            Assert.Empty(new ItemBrowserStore(path).Value.Recent);
            Assert.Equal(new[] { 7 }, new ItemBrowserStore(path).Value.Favorites);
            // Only one file is left in the folder after all these saves.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));

            // An unreadable file is reported and never overwritten.
            File.WriteAllText(path, "{broken");
            var broken = new ItemBrowserStore(path);
            Assert.NotNull(broken.LoadError);
            // A store that failed to load starts empty and refuses every change.
            Assert.Empty(broken.Value.Favorites);
            Assert.Throws<InvalidDataException>(() => broken.ToggleFavorite(1));
            Assert.Equal("{broken", File.ReadAllText(path));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ItemDetailDataRejectsBadFilesAndRetries()
    {
        const string details = "{\"6\":{\"id\":6,\"name\":\"藥水\"}}";
        var folder = Folder(("item_details.json", details), ("spells.json", "[{\"id\":1}]"),
            ("quest_notes.json", "{\"items\":{\"6\":{\"name\":\"別的\",\"note\":\"任務\"}}}"));
        try
        {
            var data = new ItemDetailData(folder);
            Assert.Throws<InvalidDataException>(() => data.TryItem(6, out _));
            File.WriteAllText(Path.Combine(folder, "quest_notes.json"), "{\"items\":{\"6\":{\"name\":\"藥水\",\"note\":\"任務\"}}}");
            // The same instance loads again once the file is corrected, so a failed load is not
            // remembered.
            Assert.True(data.TryItem(6, out _));
            Assert.Equal("任務", data.QuestNote(6));
            Assert.True(data.TrySpell(1, out _));

            File.Delete(Path.Combine(folder, "quest_notes.json"));
            // A missing quest notes file is allowed and gives empty notes.
            Assert.Equal("", new ItemDetailData(folder).QuestNote(6));
            // The bad cases are a fractional spell id, an object where an array belongs, a key
            // that is not a number and a repeated key; after each one both files are rewritten
            // good.
            foreach (var (name, text) in new[] { ("spells.json", "[{\"id\":1.5}]"), ("spells.json", "{}"),
                ("item_details.json", "{\"x\":{}}"), ("item_details.json", "{\"6\":{},\"6\":{}}") })
            {
                File.WriteAllText(Path.Combine(folder, name), text);
                // A bad details file also fails TrySpell, so the files are loaded together.
                Assert.Throws<InvalidDataException>(() => new ItemDetailData(folder).TrySpell(1, out _));
                File.WriteAllText(Path.Combine(folder, "item_details.json"), details);
                File.WriteAllText(Path.Combine(folder, "spells.json"), "[{\"id\":1}]");
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ItemRulesReadTwoHandsAndKeepSelection()
    {
        // Items 4 and 3 come from the shipped detail data.
        Assert.True(ItemDetailCatalog.TryItem(4, out var greatsword) && ItemRules.IsTwoHanded(greatsword));
        Assert.True(ItemDetailCatalog.TryItem(3, out var dagger) && !ItemRules.IsTwoHanded(dagger));
        using var doc = JsonDocument.Parse("[{\"name\":\" 雙手 \"},{\"name\":\"雙手劍\"},\"雙手\",{\"options\":[\"雙手\"]}]");
        var e = doc.RootElement.EnumerateArray().ToArray();
        Assert.True(ItemRules.IsTwoHandedOption(e[0]));
        // The option name is trimmed and must equal the two-hand word exactly; a longer name or a
        // bare string does not count.
        Assert.False(ItemRules.IsTwoHandedOption(e[1]) || ItemRules.IsTwoHandedOption(e[2]));
        // An element holding an options array, an array root and a default element are all read as
        // not two-handed.
        Assert.False(ItemRules.IsTwoHanded(e[3]) || ItemRules.IsTwoHanded(doc.RootElement) || ItemRules.IsTwoHanded(default));
        // Without a two-hand option the oneHanded flag decides.
        using var flags = JsonDocument.Parse("[{\"oneHanded\":true},{\"oneHanded\":false}]");
        Assert.False(ItemRules.IsTwoHanded(flags.RootElement[0]));
        Assert.True(ItemRules.IsTwoHanded(flags.RootElement[1]));

        var found = new[] { new DropItem { Id = 1, Name = "A" }, new DropItem { Id = 2, Name = "B" } };
        // The selection is kept by id, and the instance returned comes from the new list.
        Assert.Same(found[1], ItemRules.KeepSelection(found, new DropItem { Id = 2, Name = "B" }));
        // An id that is not in the list, a null list and a null selection all give null.
        Assert.Null(ItemRules.KeepSelection(found, new DropItem { Id = 3 }));
        Assert.Null(ItemRules.KeepSelection(null, found[0]));
        Assert.Null(ItemRules.KeepSelection(found, null));
    }
}

public class OfficialItemDetailClientTests
{
    /// <summary>Stands in for the official server: answers each request with the next reply.</summary>
    private sealed class Server(params string[] replies) : HttpMessageHandler
    {
        /// <summary>
        /// Each reply is chosen by the number of requests so far, so a fourth request would read
        /// past the three replies.
        /// </summary>
        public readonly List<Uri> Requests = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Requests.Add(request.RequestUri);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(replies[Requests.Count - 1]) });
        }
    }

    [Fact]
    public async Task FetchChecksTheEchoStripsAccountStateAndCaches()
    {
        // The first reply has the wrong id, the second the wrong level, and the third matches but
        // carries a favourite flag and a remote icon.
        var server = new Server(
            "{\"id\":8,\"enchantLevel\":3,\"name\":\"巨劍\"}",
            "{\"id\":4,\"enchantLevel\":0,\"name\":\"巨劍\"}",
            "{\"id\":4,\"enchantLevel\":3,\"name\":\"巨劍\",\"favorite\":true,\"icon\":\"http://elsewhere/4.png\"}");
        var client = new OfficialItemDetailClient(new HttpClient(server));

        // A reply for another item or level throws and is not cached, so the next call asks again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.FetchAsync(4, 3, "icons/item/4.png", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.FetchAsync(4, 3, "icons/item/4.png", CancellationToken.None));
        // The third call gets the matching reply, because the two mismatched replies were used up
        // by the two failed calls.
        var item = await client.FetchAsync(4, 3, "icons/item/4.png", CancellationToken.None);
        Assert.Equal("巨劍", item.GetProperty("name").GetString());
        // The account-specific favourite flag is removed.
        Assert.False(item.TryGetProperty("favorite", out _));
        // The remote icon is replaced by the local path the caller passed.
        Assert.Equal("icons/item/4.png", item.GetProperty("icon").GetString());

        // The cached item is returned with the icon from the first call, and the count shows no
        // fourth request.
        var again = await client.FetchAsync(4, 3, "other.png", CancellationToken.None);
        Assert.Equal("icons/item/4.png", again.GetProperty("icon").GetString());
        Assert.Equal(3, server.Requests.Count);
        Assert.All(server.Requests, uri => Assert.Equal(("/linclassic/v2.0/game/item/4", "?locale=zh-TW&enchantLevel=3"), (uri.AbsolutePath, uri.Query)));

        // An enchant level of 21 and an id of 0 throw before any request is sent.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.FetchAsync(4, 21, "", CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.FetchAsync(0, 0, "", CancellationToken.None));
        Assert.Equal(3, server.Requests.Count);
    }
}
