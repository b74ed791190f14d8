/*
 * Fixed document-space sizes for the settings tab strip, with the band height and left edge taken
 * from SettingsSkin.
 */
namespace LineageStatusMonitor;

using System.Windows;
using System.Windows.Controls;

/// <summary>Document-space footprints of the L1 settings immersion.</summary>
public static class SettingsTabSpec
{
    public const int TabBandHeight = SettingsSkin.HeaderHeight;
    public const int TabTop = 19;
    public const int TabHeight = 66;
    public const int TabLeft = SettingsSkin.Rail;
    public const int LeftCap = 50;
    public const int RightCap = 60;
    /// <summary>
    /// Three tabs, each overlapping the next; for example, 50 + 322 = 372 runs past 330.
    /// </summary>
    public static readonly int[] Start = { 50, 330, 600 };
    public static readonly int[] Width = { 322, 306, 340 };
}
