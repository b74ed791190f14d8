/*
 * Holds favorite keys and per-key notes, both empty by default, with notes keyed by ordinal
 * comparison.
 */
using System.Collections.Generic;

namespace LineageStatusMonitor;

/// <summary>製作查詢的個人設定：收藏與附註。</summary>
public sealed class CraftingPreferences
{
    public string[] Favorites { get; set; } = Array.Empty<string>();
    public Dictionary<string, string> Notes { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
