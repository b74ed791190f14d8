using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LineageStatusMonitor;

/// <summary>一種合成做法（recipes.json 一筆）。同一成品可有多筆。</summary>
public sealed class Recipe
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("output_item_id")] public string OutputItemId { get; set; } = "";
    [JsonPropertyName("output_count")] public int OutputCount { get; set; }
    /// <summary>成品的強化值；null 或 0 為一般成品（底材配方）。</summary>
    [JsonPropertyName("output_enchant")] public int? OutputEnchant { get; set; }
    /// <summary>產量的依據："legacy_default"（沿用預設 1）、"published_reference_20261109"（公開旁證）或空白。</summary>
    [JsonPropertyName("output_count_basis")] public string? OutputCountBasis { get; set; }
    /// <summary>一次最多製作的數量；null 為不限。</summary>
    [JsonPropertyName("max_batch")] public int? MaxBatch { get; set; }
    [JsonPropertyName("npc_id")] public string? NpcId { get; set; }
    /// <summary>每批另計的金幣手續費。</summary>
    [JsonPropertyName("gold_cost")] public long? GoldCost { get; set; }
    [JsonPropertyName("materials")] public List<RecipeMaterial> Materials { get; set; } = new();
    [JsonPropertyName("success_rate")] public SuccessRate? SuccessRate { get; set; }
    /// <summary>特殊製作方式的說明（例如向怪物取得）；一般 NPC 製作為 null。</summary>
    [JsonPropertyName("method")] public RecipeMethod? Method { get; set; }
}

/// <summary>配方的一種材料，每批用量。</summary>
public sealed class RecipeMaterial
{
    /// <summary>道具 id；"currency_gold" 為金幣。</summary>
    [JsonPropertyName("item_id")] public string ItemId { get; set; } = "";
    [JsonPropertyName("count")] public long Count { get; set; }
    /// <summary>需要的強化值；大於 0 表示強化裝備。</summary>
    [JsonPropertyName("enchant")] public int? Enchant { get; set; }
    /// <summary>可接受的狀態（例如祝福／一般），擇一即可。</summary>
    [JsonPropertyName("state_options")] public List<string>? StateOptions { get; set; }
    /// <summary>比對鍵，見 CraftingData.MaterialKey。</summary>
    public string Key => CraftingData.MaterialKey(ItemId, Enchant);
    /// <summary>強化值大於 0 的材料是玩家持有的強化裝備，不展開其配方。</summary>
    public bool IsEnhancedEquipment => (Enchant ?? 0) > 0;
}

/// <summary>成功率：type 為 "fixed"、"chance" 或 "unknown"；value 為 0～1 的比例。</summary>
public sealed class SuccessRate
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("value")] public double? Value { get; set; }
}

/// <summary>特殊製作方式：方式名稱、說明與失敗條件。</summary>
public sealed class RecipeMethod
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("failure_condition")] public string? FailureCondition { get; set; }
}
