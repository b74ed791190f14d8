/*
 * Loads a drop table from four JSON files in one folder and answers read-only lookups over it:
 * item search, which monsters drop an item, monster search by name or region, and what a monster
 * drops. Load validates and indexes everything once. The query methods only read the three
 * dictionaries, and they merge monsters that share a name and level into one result row.
 */
using System.IO;
using System.Text.Json;
namespace LineageStatusMonitor;
public sealed class DropDatabase {
    /// <summary>
    /// Items and monsters are keyed by Id; drops maps an item Id to the Ids of monsters that drop
    /// it.
    /// </summary>
    private readonly Dictionary<int, DropItem> items; private readonly Dictionary<int, DropMonster> monsters; private readonly Dictionary<int, int[]> drops;
    public DropMeta Meta {get; private set;}
    /// <summary>
    /// ToDictionary throws on a duplicate Id, and because Load calls this inside its try block,
    /// that surfaces as InvalidDataException.
    /// </summary>
    private DropDatabase(IEnumerable<DropItem> loadedItems, IEnumerable<DropMonster> loadedMonsters, Dictionary<int,int[]> loadedDrops, DropMeta meta) { items=loadedItems.ToDictionary(item=>item.Id); monsters=loadedMonsters.ToDictionary(monster=>monster.Id); drops=loadedDrops; Meta=meta; }
    public static DropDatabase Load(string folder) {
        if(string.IsNullOrWhiteSpace(folder))throw new ArgumentException("資料夾不可為空白。",nameof(folder));
        // Any other failure, such as a missing file, malformed JSON or a duplicate Id, is
        // rewrapped as InvalidDataException, so callers handle a single exception type.
        try { var options=new JsonSerializerOptions{PropertyNameCaseInsensitive=true};
            var loadedItems=Read<DropItem[]>(folder,"items.json",options); var loadedMonsters=Read<DropMonster[]>(folder,"monsters.json",options);
            var loadedDrops=Read<Dictionary<string,int[]>>(folder,"drops.json",options); var meta=Read<DropMeta>(folder,"meta.json",options);
            // A file whose whole content is JSON null deserializes to null and is rejected here.
            if(loadedItems==null||loadedMonsters==null||loadedDrops==null||meta==null)throw new InvalidDataException("資料檔內容不可為空白。");
            // An Id of zero passes this check, while drop keys below must be positive.
            if(loadedItems.Any(item=>item==null||item.Id<0||string.IsNullOrWhiteSpace(item.Name))||loadedMonsters.Any(monster=>monster==null||monster.Id<0||string.IsNullOrWhiteSpace(monster.Name)))throw new InvalidDataException("資料檔含有不完整的道具或怪物資料。");
            // JSON object keys arrive as strings, so each is parsed; a null monster list is stored
            // as an empty array.
            var converted=new Dictionary<int,int[]>(); foreach(var row in loadedDrops){if(!int.TryParse(row.Key,out var id)||id<=0)throw new InvalidDataException("掉落索引含有無效道具 ID。"); converted[id]=row.Value??[];}
            return new(loadedItems,loadedMonsters,converted,meta);
        } catch(Exception ex) when(ex is not InvalidDataException) { throw new InvalidDataException("無法讀取掉落資料："+ex.Message,ex); }
    }
    /// <summary>
    /// The null-forgiving result may still be null; Load checks for that.
    /// </summary>
    private static T Read<T>(string folder,string name,JsonSerializerOptions options) { var path=Path.Combine(folder,name); if(!File.Exists(path))throw new FileNotFoundException("找不到資料檔："+name,path); return JsonSerializer.Deserialize<T>(File.ReadAllText(path),options)!; }
    /// <summary>
    /// A blank keyword matches every item, so this also serves as a sorted, capped listing.
    /// </summary>
    public IEnumerable<DropItem> SearchItems(string keyword, int limit) { if(limit<=0)return []; keyword=(keyword??"").Trim(); return items.Values.Where(item=>keyword.Length==0||item.Name.IndexOf(keyword,StringComparison.OrdinalIgnoreCase)>=0).OrderBy(item=>item.Name,StringComparer.CurrentCulture).ThenBy(item=>item.Id).Take(limit).ToArray(); }
    public IEnumerable<DropMonsterGroup> MonstersForItem(int itemId) { if(!drops.TryGetValue(itemId,out var monsterIds))return []; return monsterIds.Where(monsters.ContainsKey).Select(id=>monsters[id]).GroupBy(monster=>monster.Name+"\u001F"+monster.Level).Select(group=>new DropMonsterGroup{Name=group.First().Name,Level=group.First().Level,Large=group.Any(monster=>monster.Large),MonsterIds=group.Select(monster=>monster.Id).Distinct().OrderBy(id=>id).ToArray(),Regions=group.SelectMany(monster=>monster.Regions??[]).Where(region=>!string.IsNullOrWhiteSpace(region)).Distinct().OrderBy(region=>region,StringComparer.CurrentCulture).ToArray()}).OrderBy(monster=>monster.Level).ThenBy(monster=>monster.Name,StringComparer.CurrentCulture).ToArray(); }
    public IEnumerable<DropMonsterGroup> SearchMonsters(string keyword, int limit) {
        if(limit<=0)return [];
        keyword=(keyword??"").Trim();
        // Unlike SearchItems, a blank keyword returns nothing here.
        if(keyword.Length==0)return [];
        // Limit is applied after grouping, so it counts name-and-level groups rather than raw
        // monsters.
        return monsters.Values.Where(monster=>monster.Name.IndexOf(keyword,StringComparison.OrdinalIgnoreCase)>=0)
                              .GroupBy(monster=>monster.Name+"\u001F"+monster.Level)
                              .Select(group=>new DropMonsterGroup{Name=group.First().Name,Level=group.First().Level,Large=group.Any(monster=>monster.Large),MonsterIds=group.Select(monster=>monster.Id).Distinct().OrderBy(id=>id).ToArray(),Regions=group.SelectMany(monster=>monster.Regions??[]).Where(region=>!string.IsNullOrWhiteSpace(region)).Distinct().OrderBy(region=>region,StringComparer.CurrentCulture).ToArray()})
                              .OrderBy(monster=>monster.Level).ThenBy(monster=>monster.Name,StringComparer.CurrentCulture).Take(limit).ToArray();
    }
    public IEnumerable<DropMonsterGroup> MonstersInRegion(string region) {
        region=(region??"").Trim();
        if(region.Length==0)return Array.Empty<DropMonsterGroup>();
        return monsters.Values
            .Where(m => (m.Regions ?? Array.Empty<string>()).Any(r => string.Equals((r ?? "").Trim(), region, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(m => m.Name + "\u001F" + m.Level)
            .Select(group=>new DropMonsterGroup{Name=group.First().Name,Level=group.First().Level,Large=group.Any(m=>m.Large),MonsterIds=group.Select(m=>m.Id).Distinct().OrderBy(id=>id).ToArray(),Regions=group.SelectMany(m=>m.Regions??Array.Empty<string>()).Where(r=>!string.IsNullOrWhiteSpace(r)).Distinct().OrderBy(r=>r,StringComparer.CurrentCulture).ToArray()})
            .OrderBy(m=>m.Level).ThenBy(m=>m.Name,StringComparer.CurrentCulture)
            .ToArray();
    }
    /// <summary>
    /// Unknown item Ids are dropped and repeated Ids collapse to one entry.
    /// </summary>
    public IEnumerable<DropItem> DropsForMonster(int monsterId) { if(!monsters.TryGetValue(monsterId,out var monster))return []; return (monster.Drops??[]).Where(items.ContainsKey).Select(id=>items[id]).GroupBy(item=>item.Id).Select(group=>group.First()).OrderBy(item=>item.Name,StringComparer.CurrentCulture).ToArray(); }
    public int ItemCount => items.Count; public IEnumerable<DropItem> AllItems=>items.Values; public int MonsterCount=>monsters.Count;
}
