/*
 * Tree node of a crafting diagram holding display text, counts, flags and its child nodes.
 */
using System.Collections.Generic;

namespace LineageStatusMonitor;

internal sealed class CraftDiagramNode
{
    public string Key;
    public string Name;
    public string Icon;
    public string Note;
    public string Path;
    public long Count;
    public long Shared;
    public long OutputCount;
    public bool Enhanced;
    public bool Ambiguous;
    public readonly List<CraftDiagramNode> Children = [];
}
