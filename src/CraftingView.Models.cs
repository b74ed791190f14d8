/*
 * Describes one row of the crafting list, either a craftable item or a source item, with its name,
 * grouping and icon.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace LineageStatusMonitor;

/// <summary>製作查詢清單的一列：成品或來源道具。</summary>
internal sealed class CraftEntry
{
    public string? Name;
    public string? Group;
    /// <summary>清單中的子分類。</summary>
    public string? SubCategory;
    public string? IconPath;           // 道具圖示檔案路徑
    public string? ItemId;             // 成品／可合成道具（null 表示這列是來源道具）
    public string? SourceItemId;       // 這列是來源道具時：對應的來源道具 id
    /// <summary>
    /// A row counts as craftable whenever ItemId is set. If both ids are set, UserKey uses the
    /// recipe form.
    /// </summary>
    public bool HasRecipe => ItemId != null;
    public bool HasSources => SourceItemId != null;

    /// <summary>這一列的識別鍵：成品用 recipe:id，來源道具用 source:id，其餘用 name:名稱。</summary>
    public string UserKey => ItemId != null ? "recipe:" + ItemId : (SourceItemId != null ? "source:" + SourceItemId : "name:" + Name);
}
