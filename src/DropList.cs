/*
 * Plain settable shapes for drop-list data: items, monsters, named monster groups and source
 * metadata, with no behaviour. Properties marked nullable may be absent from the data.
 */
namespace LineageStatusMonitor;

public sealed class DropItem
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Category { get; set; }
    public string? Image { get; set; }
    public string[]? Options { get; set; }
    public string? Category1 { get; set; }
    public string? Category2 { get; set; }
    public string[]? ClassIds { get; set; }
}

public sealed class DropMonster
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int Level { get; set; }
    public string[]? Regions { get; set; }
    public bool Large { get; set; }
    public int[] Drops { get; set; }
}

public sealed class DropMonsterGroup
{
    public string Name { get; set; }
    public int Level { get; set; }
    public string[]? Regions { get; set; }
    public bool Large { get; set; }
    public int[] MonsterIds { get; set; }
}

public sealed class DropMeta
{
    public string? Source { get; set; }
    /// <summary>
    /// The fetch time is kept as a string and is not parsed here.
    /// </summary>
    public string? FetchedAt { get; set; }
    public string? Note { get; set; }
}
