/*
 * Turns a target item and quantity into the raw materials and gold needed, expanding intermediate
 * items through their recipes recursively. Resolve gives flat totals and the ids whose recipes
 * differ; ResolveTotals also records each contribution's path. Both go through Expand, which
 * shares one surplus table so leftovers from one batch feed later branches, and one visiting list
 * to detect loops. MaterialCalculator then pairs totals with owned counts for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LineageStatusMonitor;

public sealed class CircularRecipeException : Exception
{
    /// <summary>
    /// The item keys from the first repeated item back to itself, e.g. A → B → C → A.
    /// </summary>
    public IReadOnlyList<string> Path { get; }
    public CircularRecipeException(IReadOnlyList<string> path)
        : base("循環配方：" + string.Join(" → ", path)) { Path = path; }
}

public sealed class AmbiguousRecipeException : Exception
{
    public AmbiguousRecipeException(string name, int count)
        : base($"「{name}」有 {count} 種材料不同的做法，請先在配方區選擇一種再試算。")
    { }
}

public static class RecipeResolver
{
    public static Dictionary<string, long> ResolveRawMaterials(
        CraftingData data, string itemId, long count)
        => ResolveRawMaterials(data, itemId, count, null);

    public static Dictionary<string, long> ResolveRawMaterials(
        CraftingData data, string itemId, long count, Recipe? top)
        => Resolve(data, itemId, count, top, out _);

    public static Dictionary<string, long> Resolve(
        CraftingData data, string itemId, long count, Recipe? top,
        out HashSet<string> ambiguous)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        ambiguous = new HashSet<string>(StringComparer.Ordinal);
        // A non-positive count or blank id returns an empty result, before any recipe check.
        if (count <= 0 || string.IsNullOrWhiteSpace(itemId)) return result;
        if (top is null && !data.HasEquivalentRecipes(itemId))
            throw new AmbiguousRecipeException(data.NameOf(itemId),
                                               data.RecipesFor(itemId).Count);
        var recipe = top ?? data.PrimaryRecipe(itemId);
        // An item with no recipe is its own raw material.
        if (recipe is null) { Add(result, itemId, count); return result; }
        Expand(data, itemId, recipe, count, result, new List<string>(), ambiguous,
               new Dictionary<string, long>(), null);
        return result;
    }

    public static List<MaterialTotal> ResolveTotals(
        CraftingData data, string itemId, long count, Recipe? top = null)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        var totals = new Dictionary<string, MaterialTotal>(StringComparer.Ordinal);
        if (count <= 0 || string.IsNullOrWhiteSpace(itemId)) return totals.Values.ToList();
        if (top is null && !data.HasEquivalentRecipes(itemId))
            throw new AmbiguousRecipeException(data.NameOf(itemId),
                                               data.RecipesFor(itemId).Count);
        var recipe = top ?? data.PrimaryRecipe(itemId);
        if (recipe is null)
            return new() { new MaterialTotal { ItemId = itemId, Required = count } };
        // The trace and the visiting list grow and shrink together, so Counts and Occurrences stay
        // index-aligned with the path passed to the callback.
        var trace = new ExpansionTrace();
        Expand(data, itemId, recipe, count, new Dictionary<string, long>(),
               new List<string>(), new HashSet<string>(),
               new Dictionary<string, long>(),
               (key, need, intermediate, path) =>
               {
                   if (!totals.TryGetValue(key, out var t))
                   {
                       t = new MaterialTotal { ItemId = key, IsIntermediate = intermediate };
                       totals.Add(key, t);
                   }
                   t.Required = checked(t.Required + need);
                   // The path list is live and mutated as recursion unwinds, so it and the trace
                   // lists are copied into arrays here.
                   t.Sources.Add(new MaterialContribution { Count = need, Path = path.ToArray(), PathCounts = trace.Counts.ToArray(), PathOccurrences = trace.Occurrences.ToArray() });
               }, trace);
        // Intermediates come first, gold last, the rest between, each group sorted by display
        // name.
        return totals.Values
            .OrderBy(n => n.IsIntermediate ? 0 : n.ItemId == "currency_gold" ? 2 : 1)
            .ThenBy(n => data.NameOfKey(n.ItemId), StringComparer.CurrentCulture)
            .ToList();
    }

    sealed class ExpansionTrace
    {
        public readonly List<long> Counts = new();
        public readonly List<long> Occurrences = new();
        public long Next;
        /// <summary>
        /// Next only increases, so every node entered in one expansion gets a distinct occurrence
        /// number even when the same item repeats.
        /// </summary>
        public void Enter(long count) { Counts.Add(count); Occurrences.Add(Next++); }
        public void Exit() { Counts.RemoveAt(Counts.Count - 1); Occurrences.RemoveAt(Occurrences.Count - 1); }
    }

    // surplus 保存每種中間品已製作出但尚未被後續材料使用的數量。配方一批
    // 可能產出 10 個，因此只需要 3 個時剩下的 7 個會在其他路徑分支被重用。
    static void Expand(CraftingData data, string itemId, Recipe recipe,
        long count, Dictionary<string, long> result, List<string> visiting,
        HashSet<string> ambiguous, Dictionary<string, long> surplus,
        Action<string, long, bool, List<string>>? record = null,
        ExpansionTrace? trace = null)
    {
        // Tracked by enchant key, so an upgrade (+1 X made from plain X) is not taken for a loop.
        itemId = CraftingData.MaterialKey(itemId, recipe.OutputEnchant);
        if (visiting.Contains(itemId))
        {
            // The slice starts at the first occurrence of the repeated key, so the reported loop
            // excludes the ancestors above it.
            var path = visiting.Skip(visiting.IndexOf(itemId)).Concat(new[] { itemId }).ToList();
            throw new CircularRecipeException(path);
        }
        // The item is marked visiting before batches are taken, so every exit path below must pop
        // both the list and the trace.
        visiting.Add(itemId); trace?.Enter(count);
        long batches = TakeBatches(recipe, count, surplus);
        // When surplus fully covers the request, no gold or materials are added for this node.
        if (batches == 0) { visiting.RemoveAt(visiting.Count - 1); trace?.Exit(); return; }
        if (recipe.GoldCost is not null && recipe.GoldCost.Value > 0)
        {
            // Gold scales per batch; checked arithmetic throws OverflowException instead of
            // wrapping.
            long cost = checked(recipe.GoldCost.Value * batches);
            Add(result, "currency_gold", cost); record?.Invoke("currency_gold", cost, false, visiting);
        }
        foreach (var m in recipe.Materials)
        {
            // Material needs use whole batches, so a recipe making 10 asked for 3 still charges
            // one full batch of inputs.
            long need = checked(m.Count * batches);
            var alternatives = data.BaseRecipesFor(m.ItemId);
            bool intermediate = !m.IsEnhancedEquipment && m.ItemId != "currency_gold" && alternatives.Count > 0 && CraftingData.Equivalent(alternatives);
            // Every material is reported before branching, so the callback sees intermediates as
            // well as leaves.
            record?.Invoke(m.Key, need, intermediate, visiting);
            // 強化裝備是玩家持有的不同道具，不可為了配方順序合併成相同裝備。
            if (m.IsEnhancedEquipment || m.ItemId == "currency_gold")
            {
                Add(result, m.Key, need);
                continue;
            }
            // Items with no base recipe are leaves and are added by plain id.
            if (alternatives.Count == 0) { Add(result, m.ItemId, need); continue; }
            // 不同做法只有在消耗結果一致時才可自動共用；真正有分歧時
            // 保留原材料，讓玩家清楚看到自己所選路徑的差異。
            if (!CraftingData.Equivalent(alternatives))
            {
                ambiguous.Add(m.ItemId);
                Add(result, m.ItemId, need);
                continue;
            }
            // All alternatives are equivalent here, so the first stands for them; surplus and
            // visiting are shared with sibling branches.
            Expand(data, m.ItemId, alternatives[0], need, result, visiting, ambiguous, surplus, record, trace);
        }
        visiting.RemoveAt(visiting.Count - 1);
        trace?.Exit();
    }

    public static long Batches(long count, long outputCount)
    {
        if (outputCount <= 0) outputCount = 1;   // 避免壞資料造成除零
        // Ceiling division: 25 wanted from 10 per batch gives 2 + 1 = 3 batches.
        return count / outputCount + (count % outputCount > 0 ? 1 : 0);
    }

    public static long TakeBatches(
        Recipe recipe, long count, IDictionary<string, long> surplus)
    {
        var key = CraftingData.MaterialKey(recipe.OutputItemId, recipe.OutputEnchant);
        surplus.TryGetValue(key, out long stock);
        // Stock is used first: with 7 left and 5 wanted, 2 stay in surplus and 0 batches are made.
        long used = Math.Min(stock, count);
        long need = count - used;
        surplus[key] = stock - used;
        if (need <= 0) return 0;
        long output = Math.Max(1, recipe.OutputCount);
        long remainder = need % output;
        // The unused part of the last batch becomes new surplus: 3 needed from batches of 10
        // leaves 7.
        surplus[key] = remainder == 0 ? 0 : output - remainder;
        return Batches(need, output);
    }

    /// <summary>
    /// Adds into the running total, starting from 0 for a new key, with overflow checked.
    /// </summary>
    static void Add(Dictionary<string, long> d, string id, long n)
    { d.TryGetValue(id, out long c); d[id] = checked(c + n); }
}

public sealed class MaterialContribution
{
    public long Count { get; set; }
    public string[] Path { get; set; } = Array.Empty<string>();
    /// <summary>
    /// PathCounts[i] is the count requested when Path[i] was entered, and PathOccurrences[i] its
    /// occurrence number.
    /// </summary>
    public long[] PathCounts { get; set; } = Array.Empty<long>();
    public long[] PathOccurrences { get; set; } = Array.Empty<long>();
}

public sealed class MaterialTotal
{
    public string ItemId { get; set; }
    public long Required { get; set; }
    public bool IsIntermediate { get; set; }
    public List<MaterialContribution> Sources { get; } = new();
}

public sealed class MaterialNeed
{
    public string ItemId { get; set; }
    public long Required { get; set; }
    public long? Owned { get; set; }
    /// <summary>
    /// Null when ownership is unknown; otherwise never negative, e.g. 5 required with 8 owned gives
    /// 0.
    /// </summary>
    public long? Missing => Owned is null ? null : Math.Max(Required - Owned.Value, 0);
    public bool IsGold => ItemId == "currency_gold";
    public bool IsEnhanced => CraftingData.EnchantOfKey(ItemId).HasValue;
}

public static class MaterialCalculator
{
    public static List<MaterialNeed> Calculate(
        CraftingData? data, IDictionary<string, long>? raw, IDictionary<string, long>? owned)
    {
        var needs = new List<MaterialNeed>();
        if (raw is null) return needs;
        foreach (var pair in raw)
        {
            needs.Add(new MaterialNeed
            {
                ItemId = pair.Key, Required = pair.Value,
                Owned = owned is not null && owned.TryGetValue(pair.Key, out long have) ? have : null
            });
        }
        // Enhanced items sort first and gold last, then by display name, or by raw key when no
        // data is given.
        return needs
            .OrderBy(n => n.IsGold ? 2 : n.IsEnhanced ? 0 : 1)
            .ThenBy(n => data is null ? n.ItemId : data.NameOfKey(n.ItemId), StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Unknown ownership counts as missing, so such items are kept too.
    /// </summary>
    public static IEnumerable<MaterialNeed> OnlyMissing(IEnumerable<MaterialNeed> needs)
        => needs.Where(n => n.Missing is null or > 0);
}
