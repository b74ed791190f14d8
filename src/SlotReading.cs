/*
 * Three slot readings; Unknown, valued zero, is the default value.
 */
#nullable disable

namespace LineageStatusMonitor;

public enum SlotReading
{
    Unknown,
    Present,
    Empty,
}
