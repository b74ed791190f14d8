/*
 * Data-contract shapes for the enchant simulator's item library and its inventory slots. Validate
 * checks a loaded library entry by entry. Each slot pairs one item definition with its own count
 * and level.
 */
using System.Runtime.Serialization;
using System.IO;

namespace LineageStatusMonitor;

[DataContract]
public class EnchantDefinition
{
	[DataMember] public string Id;
	[DataMember] public string Name;
	/// <summary>weapon、armor、scroll</summary>
	[DataMember] public string Category;
	[DataMember] public bool Blessed;
	/// <summary>weapon 或 armor</summary>
	[DataMember] public string ScrollTarget;
	[DataMember] public int SafeLevel;
	[DataMember] public string SourceNote;
}

[DataContract]
public class EnchantCatalog
{
	[DataMember] public string Note;
	[DataMember] public List<EnchantDefinition> Items = new List<EnchantDefinition>();
	public void Validate()
	{
		// The library must hold 1 to 10000 entries. Ids must be non-blank and unique, categories
		// and scroll targets must come from the listed values, and SafeLevel must stay within
		// 0..30, the range Apply accepts.
		if (Items == null || Items.Count == 0 || Items.Count > 10000)
			throw new InvalidDataException("道具庫必須有 1～10000 筆資料。");
		var ids = new HashSet<string>();
		foreach (var item in Items) {
			if (item == null || string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Name) || !ids.Add(item.Id))
				throw new InvalidDataException("道具 ID／名稱不可空白，ID 不可重複。");
			if (item.Category != "weapon" && item.Category != "armor" && item.Category != "scroll")
				throw new InvalidDataException("Category 必須為 weapon、armor 或 scroll。");
			if (item.SafeLevel < 0 || item.SafeLevel > 30) throw new InvalidDataException("SafeLevel 必須為 0～30。");
			if (item.Category == "scroll" && item.ScrollTarget != "weapon" && item.ScrollTarget != "armor")
				throw new InvalidDataException("卷軸需指定武器或防具。");
		}
	}
}

[DataContract]
public class EnchantSlot
{
	/// <summary>每個背包實體的唯一序號。</summary>
	[DataMember] public string Instance = Guid.NewGuid().ToString("N");
	[DataMember] public EnchantDefinition Item;
	[DataMember] public int Count = 1;
	[DataMember] public int Level;
	/// <summary>
	/// Scrolls show their stack size and equipment its level, as in "Name ×12" versus "+7 Name".
	/// </summary>
	public string Label => Item.Category == "scroll" ? Item.Name + " ×" + Count : "+" + Level + " " + Item.Name;
}
