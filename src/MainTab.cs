/*
 * Three tab identifiers; Monitor, valued zero, is the default value.
 */
namespace LineageStatusMonitor;

public enum MainTab
{
    Monitor,
    DropSearch,
    Crafting,
}
