/*
 * Reads item facts straight from raw JSON elements, and carries a list selection across refreshed
 * results.
 */
using System.Text.Json;

namespace LineageStatusMonitor;

public static class ItemRules
{
    private const string TwoHandLabel = "雙手";
    /// <summary>
    /// Two-handed when any option is named "雙手" after trimming, or otherwise when oneHanded is
    /// explicitly false; a missing oneHanded means not two-handed.
    /// </summary>
    public static bool IsTwoHanded(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return false;
        if (item.TryGetProperty("options", out var options)
            && options.ValueKind == JsonValueKind.Array
            && options.EnumerateArray().Any(IsTwoHandedOption))
            return true;
        return item.TryGetProperty("oneHanded", out var flag) && flag.ValueKind == JsonValueKind.False;
    }
    public static bool IsTwoHandedOption(JsonElement option)
        => option.ValueKind == JsonValueKind.Object
           && option.TryGetProperty("name", out var name)
           && name.ValueKind == JsonValueKind.String
           && (name.GetString() ?? "").Trim() == TwoHandLabel;
    /// <summary>
    /// Matches by Id and returns the instance from the new results, or null when the item is no
    /// longer listed.
    /// </summary>
    public static DropItem KeepSelection(IEnumerable<DropItem> found, DropItem selected)
        => selected == null || found == null ? null
            : found.FirstOrDefault(item => item != null && item.Id == selected.Id);
}
