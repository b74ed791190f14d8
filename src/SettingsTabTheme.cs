/*
 * Builds the skinned tab headers and tab items for a settings TabControl, and replaces the
 * control's templates with XAML parsed at runtime. StyleTabs places default left, right and middle
 * images for both states on the TabControl. Tab gives each item its header from TabHeader and sets
 * item-level resources with the same keys. DynamicResource lookup starts at the element, so these
 * item values override the control defaults. Header images switch between idle and active through
 * a binding to the nearest ancestor TabItem's IsSelected.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

public static class SettingsTabTheme
{
	/// <summary>
	/// This holds the left offset of each tab's body image, indexed by tab. Only indices 0 to 2
	/// exist.
	/// </summary>
	static readonly int[] bodyLeft = { 50, 38, 40 };

	/// <summary>
	/// Tab 1 has no active body image. When it is selected, a gear icon and a label overlay are
	/// shown in its place.
	/// </summary>
	static readonly bool[] hasActiveBody = { true, false, true };

	public static FrameworkElement TabHeader(string title, int index)
	{
		var grid = new Grid
		{
			Width = SettingsTabSpec.Width[index],
			Height = SettingsTabSpec.TabHeight
		};
		// The idle body is always added, and the active body is added only when that tab has one.
		// For index 1, this leaves just the idle body plus the icon and label below.
		foreach (var selected in new[] { false, true })
		{
			if (!selected || hasActiveBody[index])
			{
				var body = SettingsSkin.Fixed(
					"tab-body-" + index + "-" + (selected ? "active" : "idle"),
					HorizontalAlignment.Left,
					VerticalAlignment.Top,
					new Thickness(bodyLeft[index], 0, 0, 0),
					0,
					"T13TabBody:" + index + (selected ? ":active" : ":idle"));
				body.Style = StateStyle(selected);
				grid.Children.Add(body);
			}
		}
		if (!hasActiveBody[index])
		{
			var icon = SettingsSkin.Fixed(
				"tab-icon-1-active",
				HorizontalAlignment.Left,
				VerticalAlignment.Top,
				new Thickness(67, 11, 0, 0),
				0,
				"T13TabIcon:gear-active");
			icon.Style = StateStyle(true);
			grid.Children.Add(icon);
			var label = SettingsSkin.Fixed(
				"tab-label-1-active",
				HorizontalAlignment.Left,
				VerticalAlignment.Top,
				new Thickness(135, 19, 0, 0),
				0,
				"T13TabLabel:1-active");
			label.Style = StateStyle(true);
			grid.Children.Add(label);
		}
		return grid;
	}

	/// <summary>
	/// The base setter makes idle parts visible and active parts collapsed. The DataTrigger
	/// reverses this while the nearest TabItem ancestor is selected. Without such an ancestor the
	/// binding finds no source, so the defaults remain.
	/// </summary>
	static Style StateStyle(bool selected)
	{
		var style = new Style(typeof(FrameworkElement));
		style.Setters.Add(new Setter(
			UIElement.VisibilityProperty,
			selected ? Visibility.Collapsed : Visibility.Visible));
		var trigger = new DataTrigger
		{
			Binding = new Binding("IsSelected")
			{
				RelativeSource = new RelativeSource(
					RelativeSourceMode.FindAncestor,
					typeof(TabItem),
					1)
			},
			Value = true
		};
		trigger.Setters.Add(new Setter(
			UIElement.VisibilityProperty,
			selected ? Visibility.Visible : Visibility.Collapsed));
		style.Triggers.Add(trigger);
		return style;
	}

	public static TabItem Tab(string title, int index, object content)
	{
		var item = new TabItem
		{
			Header = TabHeader(title, index),
			Content = content,
			Width = SettingsTabSpec.Width[index],
			Height = SettingsTabSpec.TabHeight
		};
		AutomationProperties.SetName(item, title);
		// The items host is a Grid that the template already offsets by TabLeft, and all items
		// share its origin. Subtracting TabLeft therefore places each tab at Start[index] across
		// the band.
		item.Margin = new Thickness(SettingsTabSpec.Start[index] - SettingsTabSpec.TabLeft, 0, 0, 0);
		item.HorizontalAlignment = HorizontalAlignment.Left;
		item.VerticalAlignment = VerticalAlignment.Top;
		// These are per-tab overrides. Tab 0 replaces only the idle right cap. Tab 1 replaces only
		// the active middle tile. Tab 2 replaces both right caps.
		if (index != 1)
		{
			item.Resources["SettingsTab-idle-right"] = SettingsSkin.Image("tab-idle-right-" + index);
		}
		if (index == 2)
		{
			item.Resources["SettingsTab-active-right"] = SettingsSkin.Image("tab-active-right-2");
		}
		if (index == 1)
		{
			item.Resources["SettingsTab-active-middle"] = SettingsSkin.Tile("tab-active-middle-1", 0, 0);
		}
		// Each middle background is a tiled brush cut from the first pixel column of the body
		// image, at its full height. For tab 1 only the idle middle comes from here, because its
		// active middle was set above.
		foreach (var selected in new[] { false, true })
		{
			if (!selected || hasActiveBody[index])
			{
				var source = SettingsSkin.Image(
					"tab-body-" + index + "-" + (selected ? "active" : "idle"));
				item.Resources[
						"SettingsTab-" + (selected ? "active" : "idle") + "-middle"] =
					SettingsTheme.Tile(new CroppedBitmap(
						source,
						new Int32Rect(0, 0, 1, source.PixelHeight)));
			}
		}
		// This gives tab 0 a z-index of 3 and tab 2 a z-index of 1, so where tabs overlap in the
		// shared Grid, earlier tabs draw on top.
		Panel.SetZIndex(item, 3 - index);
		return item;
	}

	public static void StyleTabs(TabControl tabs)
	{
		// These are the control-wide defaults, used by any item that does not define the same key
		// itself.
		foreach (var state in new[] { "active", "idle" })
		{
			tabs.Resources["SettingsTab-" + state + "-left"] =
				SettingsSkin.Image("tab-" + state + "-left");
			tabs.Resources["SettingsTab-" + state + "-right"] =
				SettingsSkin.Image("tab-" + state + "-right");
			tabs.Resources["SettingsTab-" + state + "-middle"] =
				SettingsSkin.Tile("tab-" + state + "-middle", 0, 0);
		}
		// With three alternations the items get AlternationIndex 0, 1 and 2. The item template
		// uses index 0 to show the left cap only on the first tab.
		tabs.AlternationCount = 3;
		// The template is a band of fixed height holding a single Grid items host, offset by
		// TabLeft and TabTop.
		tabs.Template = (ControlTemplate)XamlReader.Parse(
			@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type TabControl}"
			+ @"'><Grid x:Name='TabBand' Height='" + SettingsTabSpec.TabBandHeight
			+ @"' Background='Transparent'><Grid IsItemsHost='True' HorizontalAlignment='Left' VerticalAlignment='Top' Margin='"
			+ SettingsTabSpec.TabLeft + "," + SettingsTabSpec.TabTop
			+ @",0,0'/></Grid></ControlTemplate>");
		// The left cap starts collapsed, the right cap docks right, and the middle Border fills
		// the space between them under the header. Later triggers win over earlier ones, so the
		// hover foreground replaces the selected foreground. Keyboard focus adds a glow, and
		// disabling sets the opacity to 0.4.
		var itemTemplate =
			"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type TabItem}'>" +
			"<Setter Property='Foreground' Value='#EDEDEE'/>" +
			"<Setter Property='UseLayoutRounding' Value='True'/><Setter Property='SnapsToDevicePixels' Value='True'/>" +
			"<Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='Template'><Setter.Value>" +
			"<ControlTemplate TargetType='{x:Type TabItem}'>" +
			"<Grid x:Name='Surface' Background='Transparent'><DockPanel><Image x:Name='Tableft' DockPanel.Dock='Left' Stretch='None' Visibility='Collapsed' Source='{DynamicResource SettingsTab-idle-left}'/>" +
			"<Image x:Name='Tabright' DockPanel.Dock='Right' Stretch='None' Source='{DynamicResource SettingsTab-idle-right}'/>" +
			"<Border x:Name='Tabmiddle' Background='{DynamicResource SettingsTab-idle-middle}'/></DockPanel>" +
			"<ContentPresenter ContentSource='Header' HorizontalAlignment='Left' VerticalAlignment='Top'/></Grid>" +
			"<ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter Property='Foreground' Value='#F5F1AB'/><Setter TargetName='Tabmiddle' Property='Background' Value='{DynamicResource SettingsTab-active-middle}'/><Setter TargetName='Tabright' Property='Source' Value='{DynamicResource SettingsTab-active-right}'/><Setter TargetName='Tableft' Property='Source' Value='{DynamicResource SettingsTab-active-left}'/></Trigger>" +
			"<Trigger Property='ItemsControl.AlternationIndex' Value='0'><Setter TargetName='Tableft' Property='Visibility' Value='Visible'/></Trigger>" +
			"<Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#FFF7DB'/></Trigger>" +
			"<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='Effect'><Setter.Value><DropShadowEffect Color='#F5DC9B' BlurRadius='8' ShadowDepth='0' Opacity='0.8'/></Setter.Value></Setter></Trigger>" +
			"<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.4'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
		tabs.ItemContainerStyle = (Style)XamlReader.Parse(itemTemplate);
	}
}
