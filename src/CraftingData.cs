/*
 * Holds the crafting catalog in memory. Load reads six JSON files from a folder and passes the
 * parsed objects to Build. Build drops invalid items, locations, NPCs and recipes, removes every
 * recipe whose output lies on a material cycle, and builds the output and material lookup tables.
 * The seven-argument Build runs the six-argument one first, then indexes acquisitions and appends
 * its rejections to the same error list the instance exposes. The query methods only read the
 * built tables, and the static key helpers pack an enchant level and an item id into one string.
 */
using System.IO;
using System.Text.Json;

namespace LineageStatusMonitor;

/// <summary>
/// 製作資料：道具、配方、NPC、地點與取得方式。純記憶體模型，讀檔只在 Load()。
///
/// 模型刻意不綁定「道具 → 配方」的 1:1，因為同一道具可能有多種合成方法。
///
/// 索引用途：
///   RecipeIndex  ：outputItemId → 配方
///   ReverseIndex ：materialId  → 用到它的配方（反查）
///
/// 容錯：個別道具、NPC、地點、配方或取得方式缺少 ID、引用遺失、數值不合法或屬於循環配方時，
/// 只略過該項並記入 Errors，其他正確資料仍可使用。
/// </summary>
public sealed class CraftingData
{
    /// <summary>金幣一律視為可用的通貨，不需為它建立道具紀錄。</summary>
    public const string GoldId = "currency_gold";

    /// <summary>強化裝備材料使用的比對鍵：+N|item_id（一般道具 N=0，鍵 = 道具 id）。</summary>
    public static string MaterialKey(string itemId, int? enchant) =>
        (enchant ?? 0) > 0 ? "+" + enchant.Value + "|" + itemId : itemId;

    /// <summary>從比對鍵還原「不含強化值」的道具 id。</summary>
    public static string? ItemOfKey(string key)
    {
        // When key is null, i is -1 and null comes back. For "+7|sword" the text after the first
        // '|' gives "sword". A plain id without '|' is returned unchanged.
        int i = key == null ? -1 : key.IndexOf('|');
        return i < 0 ? key : key!.Substring(i + 1);
    }

    /// <summary>從比對鍵還原強化值：沒有 → null。</summary>
    public static int? EnchantOfKey(string key)
    {
        // The digits sit between the leading '+' and the '|': for "+7|sword", i is 2 and
        // Substring(1, 1) is "7". A plain id has no '|', so i is -1 and the result is null, and a
        // zero or unparsable level also yields null.
        int i = key == null ? -1 : key.IndexOf('|');
        return i > 0 && int.TryParse(key.Substring(1, i - 1), out int e) && e > 0
            ? e : (int?)null;
    }

    /// <summary>
    /// Valid items keyed by id with ordinal comparison; for a duplicate id the first record is
    /// kept.
    /// </summary>
    public IReadOnlyDictionary<string, CraftItem> Items { get; private set; } = null!;
    /// <summary>
    /// NPCs keyed by id. An NPC whose location is unknown is still kept, and a later duplicate id
    /// is dropped without an error.
    /// </summary>
    public IReadOnlyDictionary<string, CraftNpc> Npcs { get; private set; } = null!;
    /// <summary>地點：id → 地點。</summary>
    public IReadOnlyDictionary<string, CraftLocation> Locations { get; private set; } = null!;
    /// <summary>全部有效配方（已移除無效與循環者）。</summary>
    public IReadOnlyList<Recipe> Recipes { get; private set; } = null!;
    /// <summary>
    /// Never null after Build, because a null meta is replaced by a fresh CraftMeta.
    /// </summary>
    public CraftMeta Meta { get; private set; } = null!;
    /// <summary>
    /// The same list instance as errorList, so messages the seven-argument Build adds after
    /// construction appear here too.
    /// </summary>
    public IReadOnlyList<string> Errors { get; private set; } = null!;

    /// <summary>成品 item_id → 合成配方（一個成品可有多種合成方法）。</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Recipe>> RecipeIndex { get; private set; } = null!;

    /// <summary>材料 item_id → 使用該材料的配方（反查）。</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Recipe>> ReverseIndex { get; private set; } = null!;

    /// <summary>
    /// 取得方式索引：道具 id → 全部取得方式（已剔除指向不存在 NPC／道具者）。
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CraftAcquisition>> Acquisitions { get; private set; } = null!;

    /// <summary>
    /// Lets the seven-argument Build append acquisition errors after the instance exists; it is the
    /// very list passed into Build.
    /// </summary>
    private List<string> errorList = null!;

    /// <summary>
    /// 道具的取得方式（NPC 購買／掉落），沒有則回空清單。
    /// </summary>
    public IReadOnlyList<CraftAcquisition> AcquisitionsFor(string? itemId) =>
        itemId != null && Acquisitions != null && Acquisitions.TryGetValue(itemId, out var list)
            ? list
            : Array.Empty<CraftAcquisition>();

    /// <summary>道具有多個配方時，是否「互為替代」。
    /// 產量、強化進位、材料鍵、材料數量與狀態選項都一致才視為替代。</summary>
    public static bool Equivalent(IReadOnlyList<Recipe>? list)
    {
        // Zero or one recipe always counts as equivalent.
        if (list == null || list.Count < 2) return true;
        // The signature sorts material entries ordinally, so recipes listing the same materials in
        // a different order match. For example, output count 1, no enchant, and materials with
        // keys b x2 and a x1 gives "1/0/ax1[];bx2[]".
        Func<Recipe, string> sig = r => r.OutputCount + "/" + (r.OutputEnchant ?? 0) + "/" + string.Join(";",
            r.Materials.Select(m => m.Key + "x" + m.Count + "[" + string.Join(",", m.StateOptions ?? new List<string>()) + "]").OrderBy(x => x, StringComparer.Ordinal));
        string first = sig(list[0]);
        // Every recipe must match the first recipe's signature exactly.
        return list.All(r => sig(r) == first);
    }
    public bool HasEquivalentRecipes(string itemId) => Equivalent(RecipesFor(itemId));


    /// <summary>道具的顯示名稱：有強化值則加前綴「+N 」。</summary>
    public string DisplayName(string? itemId, int? enchant)
    {
        // Only a positive level adds the prefix: enchant 7 gives "+7 Name", while 0 or null gives
        // just the name.
        string n = NameOf(itemId);
        return enchant is int e && e > 0 ? "+" + e + " " + n : n;
    }

    /// <summary>由比對鍵顯示「道具 + 強化值」。</summary>
    public string NameOfKey(string key) => DisplayName(ItemOfKey(key), EnchantOfKey(key));

    /// <summary>
    /// RecipeIndex has no entry for items whose recipes were all rejected or removed as cycles, so
    /// those report false.
    /// </summary>
    public bool HasRecipe(string? itemId) => itemId != null && RecipeIndex.ContainsKey(itemId);

    /// <summary>取得某成品的「主要」配方（第一個）。要全部配方時改用 RecipesFor。</summary>
    public Recipe? PrimaryRecipe(string? itemId) =>
        itemId != null && RecipeIndex.TryGetValue(itemId, out var list) && list.Count > 0
            ? list[0] : null;

    /// <summary>取得某成品的全部配方。</summary>
    public IReadOnlyList<Recipe> RecipesFor(string? itemId) =>
        itemId != null && RecipeIndex.TryGetValue(itemId, out var list) ? list : Array.Empty<Recipe>();

    /// <summary>
    /// 底材配方：只取「成品強化值為 0」的。
    /// </summary>
    public IReadOnlyList<Recipe> BaseRecipesFor(string? itemId) =>
        RecipesFor(itemId).Where(r => (r.OutputEnchant ?? 0) == 0).ToArray();

    /// <summary>成品道具的名稱；未知則退回 id 本身。</summary>
    public string NameOf(string? itemId)
    {
        // Gold is answered first because Build refuses any item record using the reserved id.
        // Otherwise a blank name or an unknown id falls back to the id itself, and null gives an
        // empty string.
        if (itemId == GoldId) return "金幣";
        return itemId != null && Items.TryGetValue(itemId, out var item) && !string.IsNullOrWhiteSpace(item.Name)
            ? item.Name
            : (itemId ?? "");
    }

    /// <summary>空資料，用於沒有資料時，畫面保持可用而不是報錯。</summary>
    public static CraftingData Empty() =>
        Build(Array.Empty<CraftItem>(), Array.Empty<Recipe>(), Array.Empty<CraftNpc>(), Array.Empty<CraftLocation>(),
            new CraftMeta(), new List<string>());

    /// <summary>
    /// 由已結構化物件組出索引與驗證結果，並加上取得方式索引。獨立出來方便單元測試，
    /// 也讓 Load() 專心負責 I/O。
    /// </summary>
    public static CraftingData Build(
        IEnumerable<CraftItem> items,
        IEnumerable<Recipe> recipes,
        IEnumerable<CraftNpc> npcs,
        IEnumerable<CraftLocation> locations,
        CraftMeta meta,
        List<string> errors,
        IEnumerable<CraftAcquisition> acquisitions)
    {
        // 先走驗證流程（它會自己建 ErrorList，這裡回頭把取得方式補上去）
        var data = Build(items, recipes, npcs, locations, meta, errors);

        // ── 取得方式：索引到道具，並剔除指向不存在道具／NPC 的紀錄。
        var accMap = new Dictionary<string, List<CraftAcquisition>>(StringComparer.Ordinal);
        // A null acquisitions sequence is treated as empty, which leaves Acquisitions empty.
        foreach (var a in acquisitions ?? Array.Empty<CraftAcquisition>())
        {
            // The item must have survived item validation in the first Build. A missing or unknown
            // item rejects the record before its NPC is checked.
            if (a == null || string.IsNullOrWhiteSpace(a.ItemId) || !data.Items.ContainsKey(a.ItemId))
            { data.errorList.Add("取得方式 " + (a == null ? "(空白)" : a.Id) + " 的道具不存在，已略過。"); continue; }
            // A blank NPC id is accepted, so such a record is kept without an NPC; only a filled
            // id that names no known NPC rejects it.
            if (!string.IsNullOrWhiteSpace(a.NpcId) && !data.Npcs.ContainsKey(a.NpcId!))
            { data.errorList.Add("取得方式 " + a.Id + " 的 NPC 不存在：" + a.NpcId + "，已略過。"); continue; }
            // Records are grouped per item in input order, and duplicate acquisitions are not
            // removed.
            if (!accMap.TryGetValue(a.ItemId, out var l)) accMap[a.ItemId] = l = new List<CraftAcquisition>();
            l.Add(a);
        }
        // Replaces the empty acquisition table that the six-argument Build set.
        data.Acquisitions = accMap.ToDictionary(p => p.Key, p => (IReadOnlyList<CraftAcquisition>)p.Value, StringComparer.Ordinal);
        return data;
    }

    /// <summary>
    /// A blank or missing folder gives an empty dataset with no errors. It calls the six-argument
    /// Build, so Acquisitions stays empty.
    /// </summary>
    public static CraftingData Load(string folder)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Build(Array.Empty<CraftItem>(), Array.Empty<Recipe>(), Array.Empty<CraftNpc>(), Array.Empty<CraftLocation>(),
                new CraftMeta(), errors);

        // Each file is optional. A missing file reads as null and becomes an empty collection
        // without any error, while an unreadable or malformed file adds an error and also becomes
        // empty.
        var items = Read<List<CraftItem>>(folder, "items.json", errors) ?? new List<CraftItem>();
        var recipes = Read<List<Recipe>>(folder, "recipes.json", errors) ?? new List<Recipe>();
        var npcs = Read<List<CraftNpc>>(folder, "npcs.json", errors) ?? new List<CraftNpc>();
        var locations = Read<List<CraftLocation>>(folder, "locations.json", errors) ?? new List<CraftLocation>();
        var meta = Read<CraftMeta>(folder, "meta.json", errors) ?? new CraftMeta();
        var acquisitions = Read<List<CraftAcquisition>>(folder, "acquisitions.json", errors)
                            ?? new List<CraftAcquisition>();

        return Build(items, recipes, npcs, locations, meta, errors, acquisitions);
    }

    private static T? Read<T>(string folder, string name, List<string> errors) where T : class
    {
        string path = Path.Combine(folder, name);
        // A missing file returns null silently; only a read or parse exception is reported.
        if (!File.Exists(path)) return null;
        try
        {
            // Comments and trailing commas in the JSON are tolerated. A file whose whole content
            // is the literal null also yields null here.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path),
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (Exception ex)
        {
            // The message names the file only, not the folder.
            errors.Add(name + " 無法讀取：" + ex.Message);
            return null;
        }
    }

    /// <summary>由已結構化物件組出資料、索引與驗證結果。</summary>
    public static CraftingData Build(
        IEnumerable<CraftItem> items,
        IEnumerable<Recipe> recipes,
        IEnumerable<CraftNpc> npcs,
        IEnumerable<CraftLocation> locations,
        CraftMeta meta,
        List<string> errors)
    {
        // Later steps add to this list and the instance keeps it, so a caller that passes a list
        // sees it filled.
        errors = errors ?? new List<string>();

        // Items come first because recipe validation and the cycle messages look items up here.
        var itemMap = new Dictionary<string, CraftItem>(StringComparer.Ordinal);
        foreach (var i in items ?? Array.Empty<CraftItem>())
        {
            // An item needs both an id and a name; a blank name rejects it even when the id is
            // valid.
            if (i == null || string.IsNullOrWhiteSpace(i.Id) || string.IsNullOrWhiteSpace(i.Name))
            { errors.Add("道具缺少 id 或 name，已略過。"); continue; }
            if (i.Id == GoldId)
            { errors.Add("道具 id 不可使用保留字 " + GoldId + "，已略過。"); continue; }
            // The first record for an id wins, and later duplicates are reported and skipped.
            if (itemMap.ContainsKey(i.Id))
            { errors.Add("道具 id 重複：" + i.Id + "，保留第一筆。"); continue; }
            itemMap[i.Id] = i;
        }

        // ── 地點先建好：NPC 要用它檢查 location_id。
        var locMap = new Dictionary<string, CraftLocation>(StringComparer.Ordinal);
        foreach (var l in locations ?? Array.Empty<CraftLocation>())
        {
            if (l == null || string.IsNullOrWhiteSpace(l.Id))
            { errors.Add("地點缺少 id，已略過。"); continue; }
            // A duplicate location id keeps the first record and reports nothing.
            if (!locMap.ContainsKey(l.Id)) locMap[l.Id] = l;
        }

        var npcMap = new Dictionary<string, CraftNpc>(StringComparer.Ordinal);
        foreach (var n in npcs ?? Array.Empty<CraftNpc>())
        {
            if (n == null || string.IsNullOrWhiteSpace(n.Id))
            { errors.Add("NPC 缺少 id，已略過。"); continue; }
            // 只檢查有填的 location_id；地點欄位為空屬正常空值。
            if (!string.IsNullOrWhiteSpace(n.LocationId) && !locMap.ContainsKey(n.LocationId!))
                errors.Add("NPC " + n.Id + " 的地點不存在：" + n.LocationId + "（仍保留 NPC）。");
            // A duplicate NPC id keeps the first record silently, although the location check
            // above has already run for that duplicate.
            if (!npcMap.ContainsKey(n.Id)) npcMap[n.Id] = n;
        }

        // ── 配方驗證。任一失敗就整筆略過。
        var valid = new List<Recipe>();
        foreach (var r in recipes ?? Array.Empty<Recipe>())
        {
            // Validate receives only items and NPCs, so recipes are not checked against locations.
            string? problem = Validate(r, itemMap, npcMap);
            if (problem != null)
            {
                // The recipe is named by its id, else by its output id. The problem text from
                // Validate is a fragment appended after that name.
                errors.Add("配方 " + (r == null ? "(空白)" : r.Id ?? r.OutputItemId ?? "(無 id)") + " " + problem + "，已略過。");
                continue;
            }
            valid.Add(r);
        }

        // ── 循環配方偵測：成品 → 材料 → ... → 成品 會讓顯示無限遞迴。
        // 只追踪「材料本身也是可合成道具」的邊。
        var recipeIndex = valid.GroupBy(r => r.OutputItemId)
                               .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        // Each cycle lists item ids in the order the search walked them. For example, if A needs B
        // and B needs A, the cycle is [A, B].
        var cycles = FindCycles(recipeIndex);
        foreach (var cyc in cycles)
        {
            errors.Add("循環配方：" + string.Join(" → ", cyc.Select(id => itemMap.ContainsKey(id) ? itemMap[id].Name : id)) + "，相關配方已略過。");
            // Removing an id drops all recipes for that output, enchanted ones included, not only
            // the recipe that closed the loop.
            foreach (var id in cyc) recipeIndex.Remove(id);
        }

        // Recipes is rebuilt from whatever remains in the index after cycle removal.
        var validAfterCycles = recipeIndex.Values.SelectMany(x => x).ToList();

        var reverse = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
        foreach (var r in validAfterCycles)
        {
            foreach (var m in r.Materials)
            {
                // Keys are plain material item ids, not enchant keys, so +0 and +7 uses of one
                // item share an entry. Gold materials get an entry as well.
                if (!reverse.TryGetValue(m.ItemId, out var list)) reverse[m.ItemId] = list = new List<Recipe>();
                // A recipe naming the same material twice is listed once under it.
                if (!list.Contains(r)) list.Add(r);
            }
        }

        // Acquisitions starts empty here; only the seven-argument Build fills it.
        return new CraftingData
        {
            Items = itemMap,
            Npcs = npcMap,
            Locations = locMap,
            Recipes = validAfterCycles,
            Meta = meta ?? new CraftMeta(),
            Errors = errors,
            errorList = errors,
            Acquisitions = new Dictionary<string, IReadOnlyList<CraftAcquisition>>(StringComparer.Ordinal),
            RecipeIndex = recipeIndex.ToDictionary(p => p.Key, p => (IReadOnlyList<Recipe>)p.Value, StringComparer.Ordinal),
            ReverseIndex = reverse.ToDictionary(p => p.Key, p => (IReadOnlyList<Recipe>)p.Value, StringComparer.Ordinal),
        };
    }

    /// <summary>回傳不合法原因；合法則回 null。</summary>
    private static string? Validate(Recipe r, Dictionary<string, CraftItem> items, Dictionary<string, CraftNpc> npcs)
    {
        // Checks run in order and the first failure is returned, so a recipe reports at most one
        // problem.
        if (r == null) return "為空白";
        if (string.IsNullOrWhiteSpace(r.OutputItemId) || !items.ContainsKey(r.OutputItemId))
            return "的成品不存在：" + r.OutputItemId;
        if (r.OutputCount <= 0)
            return "的 output_count 必須大於 0";
        // max_batch may be omitted; a given value must be positive.
        if (r.MaxBatch != null && r.MaxBatch <= 0)
            return "的 max_batch 必須大於 0";
        // npc_id 是選填；有填卻找不到才算錯（空字串當成沒填）。
        if (!string.IsNullOrWhiteSpace(r.NpcId) && !npcs.ContainsKey(r.NpcId!))
            return "的 NPC 不存在：" + r.NpcId;
        // A missing gold cost is allowed and zero is valid; only negative values fail.
        if (r.GoldCost != null && r.GoldCost < 0)
            return "的手續費不可為負";
        if (r.Materials == null || r.Materials.Count == 0)
            return "沒有材料";
        foreach (var m in r.Materials)
        {
            if (m == null || string.IsNullOrWhiteSpace(m.ItemId))
                return "含有缺少 item_id 的材料";
            // Gold needs no item record, so it is the one material id accepted without being in
            // items.
            if (m.ItemId != GoldId && !items.ContainsKey(m.ItemId))
                return "的材料不存在：" + m.ItemId;
            if (m.Count <= 0)
                return "的材料數量必須大於 0：" + m.ItemId;
            // 材料不可是成品本身，除非材料是強化裝備或成品帶有強化值。
            if (m.ItemId == r.OutputItemId && !m.IsEnhancedEquipment)
            {
                // A non-enhanced material equal to the output passes only when the output carries
                // a positive enchant, such as a +1 recipe that consumes the base item.
                if ((r.OutputEnchant ?? 0) == 0)
                    return "的材料不可是成品本身";
            }
            if (m.Enchant != null && m.Enchant < 0)
                return "的材料強化值不可為負：" + m.ItemId;
        }
        if (r.SuccessRate != null)
        {
            // A null type becomes empty text and fails the next check, so a success_rate object
            // must name its type.
            string t = r.SuccessRate.Type ?? "";
            if (t != "fixed" && t != "chance" && t != "unknown")
                return "的 success_rate.type 不合法：" + t;
            // For fixed, the value is required and must lie within 0 to 1.
            if (t == "fixed" && (r.SuccessRate.Value == null || r.SuccessRate.Value < 0 || r.SuccessRate.Value > 1))
                return "的 success_rate.value 必須在 0～1";
            // For chance and unknown the value may be null, since nullable comparisons with null
            // are false. A given value must still lie within 0 to 1.
            if (r.SuccessRate.Value < 0 || r.SuccessRate.Value > 1)
                return "的 success_rate.value 必須在 0～1";
        }
        return null;
    }

    /// <summary>找出所有循環（只沿「材料本身也有配方」的邊走）。回傳每個環的 id 清單。</summary>
    private static List<List<string>> FindCycles(Dictionary<string, List<Recipe>> index)
    {
        var result = new List<List<string>>();
        var state = new Dictionary<string, int>(); // 0=未訪, 1=在堆疊上, 2=完成
        var stack = new List<string>();

        // Declared before assignment so the lambda can call itself recursively.
        Action<string> visit = null!;
        visit = id =>
        {
            state[id] = 1;
            stack.Add(id);
            if (index.TryGetValue(id, out var rs))
            {
                // Edges come only from enchant-0 recipes and non-enhanced materials, so enchant
                // steps that Validate allows are not read as loops.
                foreach (var m in rs
                    .Where(r => (r.OutputEnchant ?? 0) == 0)
                    .SelectMany(r => r.Materials)
                    .Where(x => !x.IsEnhancedEquipment))
                {
                    // Items never visited are absent from state, so TryGetValue leaves s at 0.
                    state.TryGetValue(m.ItemId, out int s);
                    if (s == 1)
                    {
                        // A material already on the stack closes a loop, and the cycle is the
                        // stack from that material up to the current item.
                        int at = stack.IndexOf(m.ItemId);
                        var cyc = stack.Skip(at).ToList();
                        // 同一個環可能被不同起點重複發現（去重）
                        if (!result.Any(c => c.Count == cyc.Count && !c.Except(cyc).Any()))
                            result.Add(cyc);
                    }
                    else if (s == 0 && index.ContainsKey(m.ItemId))
                    {
                        // Materials without recipes, gold included, are leaves and are never
                        // visited.
                        visit(m.ItemId);
                    }
                }
            }
            // Popping before marking the item done keeps the stack equal to the current search
            // path.
            stack.RemoveAt(stack.Count - 1);
            state[id] = 2;
        };

        // Every output is tried as a start, so disconnected recipe chains are also searched;
        // finished items are skipped.
        foreach (var id in index.Keys.ToList())
            if (!state.TryGetValue(id, out int s) || s == 0)
                visit(id);

        return result;
    }
}
