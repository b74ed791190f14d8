/*
 * Defines the pixel sizes and thicknesses for a framed settings layout, along with a Grid that
 * stores a frame level and hosts a single clipped content Border. SetContent wraps the given child
 * in that Border, using the padding as its margin, and adds it at z-index 40.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace LineageStatusMonitor;

public static class FrameSpec
{
	public const int DefaultWidth = 1262;
	public const int DefaultHeight = 904;
	public const int MinimumWidth = 1040;
	public const int MinimumHeight = 760;
	public const int OuterCorner = 90;
	public const int OuterEdge = 15;
	public const int DragonWidth = 106;
	public const int DragonHeight = 100;
	public const int HeaderHeight = 66;
	public const int TitleTextLeft = 124;
	public const int TitleTextTop = 24;
	public const int GemTop = 8;
	public const int CaptionHeight = 45;
	public const int TitleJoinHeight = 90;
	public const int TitleFillHeight = 41;
	public const int TitleTop = 10;
	public const int TitleEdgeTopHeight = 8;
	public const int TitleEdgeBottomHeight = 7;
	public const int GemWidth = 30;
	public const int TitledMinimumHeight = 110;
	public const int PlainMinimumHeight = 40;
	public const int PlainMinimumWidth = 300;
	public const int InnerLeft = 28;
	public const int InnerRight = 25;
	public const int InnerBottom = 10;
	public const int TitleFillTop = 18;
	public const int TitleBottomTop = 59;
	public const int OptionsHeight = 420;
	public const int SectionGap = 8;
	public const int FooterHeight = 66;
	public const int FooterGap = 10;
	public static readonly Thickness RoleContentPadding = new(0, 5, 0, 16);
	/// <summary>
	/// The side margins equal OuterCorner (90), the same horizontal inset that OuterPadding uses.
	/// </summary>
	public static readonly Thickness RoleBodyMargin = new(OuterCorner, 0, OuterCorner, 0);
	public static readonly Thickness OuterPadding = new(
		OuterCorner,
		5,
		OuterCorner,
		16);
	/// <summary>
	/// The right inset works out to 15 + 25 + 2 = 42.
	/// </summary>
	public static readonly Thickness TitledPadding = new(
		50,
		80,
		OuterEdge + InnerRight + 2,
		20);
	public static readonly Thickness PlainPadding = new(52, 20, 52, 16);
	public static readonly Thickness FooterMargin = new(17, 10, 11, 0);
	public static readonly Thickness FooterPadding = new(8);
}

public sealed class SettingsFrame : Grid
{
	public FrameLevel Level { get; private set; }

	public Border ContentHost { get; private set; }

	/// <summary>
	/// Layout rounding and pixel snapping are turned on for the grid itself, and SetContent repeats
	/// them on the content host.
	/// </summary>
	internal SettingsFrame(FrameLevel level) : base()
	{
		Level = level;
		UseLayoutRounding = true;
		SnapsToDevicePixels = true;
	}

	/// <summary>
	/// Each call adds another Border, and ContentHost refers only to the most recent one.
	/// </summary>
	internal void SetContent(UIElement child, Thickness padding)
	{
		ContentHost = new Border
		{
			Margin = padding,
			ClipToBounds = true,
			Child = child,
			UseLayoutRounding = true,
			SnapsToDevicePixels = true
		};
		// A z-index of 40 draws the host above any sibling in this grid with a lower z-index,
		// whatever order the children were added in.
		Panel.SetZIndex(ContentHost, 40);
		Children.Add(ContentHost);
	}
}
