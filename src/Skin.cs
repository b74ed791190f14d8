/*
 * Builds the main-window WPF canvases at a fixed 1448×1049 design size, along with the controls
 * placed on them. CanvasFor stacks a page plate image, frame overlays, header and tab decorations
 * and the titled panels for each page. The other helpers then place buttons, inputs, combos and
 * scroll views at rectangles taken from the lazily loaded layout's hotspots and text specs. Text
 * is sized by visible glyph height: FontSizeForGlyph searches for the font size whose reference
 * character has that pixel height, and caches the size together with its ink-top offset so text
 * and inputs line up with the plate. Images come from catalog/ui under the app's base directory
 * and are cached by file name; all caches are static dictionaries with no locking.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace LineageStatusMonitor
{
    /// <summary>
    /// Runtime adapter for the main-window layout.  The outer
    /// physical frame lives in UnifiedTheme; this class owns the extracted
    /// tab rails, buttons, layout contract and arbitrary-tab overlay primitive.
    /// </summary>
    public static class Skin
    {
        /// <summary>
        /// Every canvas, plate and full-frame overlay uses this size, and hotspot rects and text
        /// positions are in these design pixels; only the Viewbox scales them.
        /// </summary>
        public const double DesignWidth = 1448;
        public const double DesignHeight = 1049;
        private static SkinLayout layout;
        /// <summary>
        /// Keyed by the exact string passed to Image, so differently cased names are separate
        /// entries; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> uiImages =
            new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Each pair is a tab divider's x at y=166 and at y=215; SlantX interpolates between them
        /// over those 49 px. The three dividers bound the three tabs.
        /// </summary>
        private static readonly double[][] TabSlants = new double[][]{
            new double[]{260,285},new double[]{498,522},new double[]{736,762}};

        /// <summary>
        /// Keys look like "14:b" or "14:n" (glyph height plus bold flag); FontSizeForGlyph fills
        /// both dictionaries together under the same key.
        /// </summary>
        private static readonly Dictionary<string, double> fontSizes = new Dictionary<string, double>();
        private static readonly Dictionary<string, double> glyphTops = new Dictionary<string, double>();

        /// <summary>
        /// Canonical layout.
        /// </summary>
        public static SkinLayout Layout
        {
            // Loaded on first access and reused for the process lifetime.
            get { return layout ?? (layout = SkinLayout.Load()); }
        }

        public static string UiPath(string file)
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "ui", file);
        }

        public static BitmapSource Image(string file)
        {
            BitmapSource image;
            // A hit returns the same BitmapSource instance to every caller and canvas.
            if (uiImages.TryGetValue(file, out image)) return image;
            // The result is stored under the requested name, so later calls for that name never
            // touch the disk again.
            image = UiPalette.Load(UiPath(file), false);
            uiImages[file] = image;
            return image;
        }

        /// <summary>
        /// Renders the single physical frame and page controls from the
        /// layout.
        /// </summary>
        public static Canvas CanvasFor(string pageName, bool includeExamples = false)
        {
            SkinPage page = Layout.Page(pageName);
            var canvas = new Canvas();
            canvas.Width = DesignWidth;
            canvas.Height = DesignHeight;
            // Clipping keeps overlays and offset elements from drawing outside the design
            // rectangle.
            canvas.ClipToBounds = true;
            canvas.Background = Brushes.Black;
            canvas.UseLayoutRounding = true;
            canvas.SnapsToDevicePixels = true;
            // Added before the plate; unless it sets its own Panel.ZIndex, every later child draws
            // over it.
            HiddenMusicPlayer.AddStatueHotspot(canvas);
            RenderOptions.SetBitmapScalingMode(canvas, BitmapScalingMode.HighQuality);

            // One physical design-size plate for all three pages.
            var plate = new Image();
            plate.Source = Image(page.Plate);
            plate.Width = DesignWidth;
            plate.Height = DesignHeight;
            plate.Stretch = Stretch.Fill;
            // The same value 12 is passed to the full-frame OverlayFrame call below.
            OuterFrameTheme.RemoveBakedBorder(plate, DesignWidth, DesignHeight, 12);
            canvas.Children.Add(plate);
            UnifiedTheme.OverlayFrame(canvas, 0, 0, (int)DesignWidth, (int)DesignHeight, null, true, false, 12);
            MainFrameSkin.AddLogoBaseline(canvas, page.Plate);
            MainFrameSkin.AddHeader(canvas);
            MainFrameSkin.AddTabFrame(canvas, pageName);
            MainTabText.Add(canvas, pageName);
            // Panel rectangles are contiguous in design px. Drop: x 31→515→940→1417 at y=230,
            // height 737. Craft: x 31→454→879→1417; the middle column splits at y=628, since
            // 230+398=628 and 628+339=967=230+737.
            if (pageName=="drop"||pageName=="craft"){
                if (pageName=="drop"){
                    UnifiedTheme.OverlayFrame(canvas,31,230,484,737,"道具掉落查詢",false,false,0);
                    UnifiedTheme.OverlayFrame(canvas,515,230,425,737,"掉落怪物",false,false,0);
                    UnifiedTheme.OverlayFrame(canvas,940,230,477,737,"怪物完整掉落",false,false,0);
                }
                else{
                    UnifiedTheme.OverlayFrame(canvas,31,230,423,737,"製作項目",false,false,0);
                    UnifiedTheme.OverlayFrame(canvas,454,230,425,398,"製作配方",false,false,0);
                    UnifiedTheme.OverlayFrame(canvas,454,628,425,339,"直接配料",false,true,0);
                    UnifiedTheme.OverlayFrame(canvas,879,230,538,737,"材料試算",false,false,0);
                    // Crops a 352×18 strip from the plate at (489,681) and redraws it 13 px lower,
                    // at y=694, on top of the panels just added. Hit-testing is off so clicks pass
                    // through, and the Tag lets other code find it.
                    var tableHeader=new Image{Source=new CroppedBitmap(Image(page.Plate),new Int32Rect(489,681,352,18)),Width=352,Height=18,Stretch=Stretch.None,IsHitTestVisible=false,Tag="CraftTableHeader"};
                    Canvas.SetLeft(tableHeader,489);Canvas.SetTop(tableHeader,681+13);canvas.Children.Add(tableHeader);
                }
            }

            // Sprites and texts from the layout are drawn only when includeExamples is set.
            if (includeExamples) {
                // A null sprite or text array is treated as empty.
                foreach (SkinSprite sprite in page.Sprites ?? new SkinSprite[0]) AddSprite(canvas, sprite);
                foreach (SkinText spec in page.Texts ?? new SkinText[0])
                    AddText(canvas, spec, spec.Text);
            }
            return canvas;
        }

        /// <summary>
        /// Wraps a design-resolution canvas without changing its coordinates.
        /// </summary>
        public static Viewbox Viewbox(Canvas canvas)
        {
            // Uniform stretch keeps the 1448:1049 ratio, so children keep their design coordinates
            // while the whole canvas scales.
            return new Viewbox {
                Child = canvas, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        public static void AddSprite(Canvas canvas, SkinSprite sprite){
            // Adds ".png" unless the name already ends with it (case-insensitive): "icon" becomes
            // "icon.png", while "Icon.PNG" is kept as is.
            string fileName = sprite.Sprite.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)
                ? sprite.Sprite : sprite.Sprite + ".png";
            var image=new Image{Source=Image(fileName),Stretch=Stretch.Fill,
                Width=sprite.W??double.NaN,Height=sprite.H??double.NaN,SnapsToDevicePixels=true};
            Canvas.SetLeft(image,sprite.X);Canvas.SetTop(image,sprite.Y);
            canvas.Children.Add(image);
        }

        /// <summary>
        /// Positions text by its visible ink rather than its em box: Canvas.Top is spec.Top minus
        /// the glyph top offset. For example, an offset of 5 with Top 100 gives 95, so the ink
        /// starts at 100.
        /// </summary>
        public static TextBlock AddText(Canvas canvas, SkinText spec, string value){
            var text=new TextBlock{Text=value??"",Foreground=Brush(spec.Color),
                FontFamily=new FontFamily("Microsoft JhengHei UI"),
                FontWeight=spec.Bold?FontWeights.Bold:FontWeights.Normal,
                FontSize=FontSizeForGlyph(spec.GlyphH,spec.Bold),
                TextWrapping=TextWrapping.NoWrap};
            if(spec.Width.HasValue)text.Width=spec.Width.Value;
            // Only the exact value "center" changes alignment; any other value leaves the default.
            if(spec.Align=="center")text.TextAlignment=TextAlignment.Center;
            Canvas.SetLeft(text,spec.X);Canvas.SetTop(text,spec.Top-GlyphTopOffset(spec.GlyphH,spec.Bold));
            canvas.Children.Add(text);
            return text;
        }

        public static TextBlock AddText(Canvas canvas, SkinPage page, string key, string fallback){
            SkinText spec=page.Text(key);
            // For a missing spec the fallback TextBlock is returned without being added to the
            // canvas, so it shows nothing unless the caller places it.
            return spec==null?new TextBlock{Text=fallback}:AddText(canvas,spec,fallback);
        }

        /// <summary>
        /// rect is [x, y, width, height] and is indexed directly.
        /// </summary>
        public static T Place<T>(Canvas canvas, T element, int[] rect) where T : FrameworkElement{
            element.Width=rect[2];element.Height=rect[3];
            Canvas.SetLeft(element,rect[0]);Canvas.SetTop(element,rect[1]);
            canvas.Children.Add(element);return element;
        }
        /// <summary>
        /// Linear interpolation along divider i. Divider 0 at y=170 gives 260+25·4/49 ≈ 262.0, and
        /// at y=212 gives 260+25·46/49 ≈ 283.5.
        /// </summary>
        private static double SlantX(int i,double y){
            double[] s=TabSlants[i];return s[0]+(s[1]-s[0])*(y-166)/49;}
        /// <summary>Solid slanted tab interior; the committed Seraph-only hover PNG clips to it.</summary>
        public static Geometry TabInterior(string key,int[] rect){
            int i=key=="tab_monitor"?0:key=="tab_drop"?1:key=="tab_craft"?2:-1;if(i<0||rect==null)return null;
            Func<double,double> left=y=> i==0?54.0:SlantX(i-1,y)+6;Func<double,double> right=y=>SlantX(i,y)-6;
            var f=new PathFigure{StartPoint=new Point(left(170)-rect[0],170-rect[1]),IsClosed=true};
            // Segments are unstroked because the geometry only serves as a clip shape.
            foreach(var p in new[]{new Point(right(170),170),new Point(right(212),212),new Point(left(212),212)})
                f.Segments.Add(new LineSegment(new Point(p.X-rect[0],p.Y-rect[1]),false));
            // Freezing makes the geometry immutable and shareable.
            var path=new PathGeometry(new[]{f});path.Freeze();return path;
        }
        /// <summary>
        /// Either returns an ordinary text Button placed at the hotspot, or a transparent hit area
        /// inside a clipping Grid with image-based hover and state visuals. Both run action on
        /// Click.
        /// </summary>
        public static Button HotButton(Canvas canvas, SkinPage page, string key,
                                       string text, System.Action action){
            var rect=page.Hotspot(key);

            // Known header keys get a default label only when the caller passes null or empty
            // text.
            if(key=="hdr_start"&&string.IsNullOrEmpty(text))text="▶ 一鍵開始偵測";
            else if(key=="hdr_stopall"&&string.IsNullOrEmpty(text))text="■ 停止全部偵測";
            else if(key=="hdr_export"&&string.IsNullOrEmpty(text))text="匯出問題回報";
            else if(key=="hdr_float"&&string.IsNullOrEmpty(text))text="收合為懸浮球";
            else if(key=="btn_check"&&string.IsNullOrEmpty(text))text="檢查更新";
            else if(key=="btn_files"&&string.IsNullOrEmpty(text))text="檔案更新";
            // Tab keys always take the transparent path below, even when text is given.
            if(!string.IsNullOrEmpty(text)&&!key.StartsWith("tab_",System.StringComparison.OrdinalIgnoreCase)){
                var header=new Button();
                header.Content=text;
                header.Padding=new Thickness(4);
                header.FontSize=14;
                // Tag is "Primary" for keys ending in "_start"; otherwise it is null.
                header.Tag=key.EndsWith("_start")||key=="hdr_start"?"Primary":null;
                header.Click+=(s,e)=>action();
                // With no hotspot the button is returned without being added to the canvas.
                if(rect!=null)Place(canvas,header,rect);
                return header;
            }
            // This path serves tab keys and keys left without text: a chrome-less button drawn
            // over sprite-based visuals.
            var b=new Button();
            b.Content=null; // each physical strip owns its states
            b.Background=Brushes.Transparent;b.BorderThickness=new Thickness(0);
            b.Padding=new Thickness(0);b.Cursor=Cursors.Hand;b.Focusable=false;
            // The template keeps only a Border painting Background; a Transparent brush, unlike a
            // null one, still takes mouse hits.
            b.Template=TransparentButtonTemplate();
            b.Click+=(s,e)=>action();
            if(rect==null)return b;
            // The holder clips its children to the hotspot. Children are added in order
            // (background, hover, label, then the button last), so the button sits on top and
            // receives the clicks.
            var holder=new Grid{Width=rect[2],Height=rect[3],ClipToBounds=true};
            Canvas.SetLeft(holder,rect[0]);Canvas.SetTop(holder,rect[1]);canvas.Children.Add(holder);
            TextBlock label=null;
            if(!string.IsNullOrEmpty(text)){
                var bg=new Image{Stretch=Stretch.Fill,Visibility=Visibility.Collapsed};
                var hover=new Image{Source=Image("btn_small_hover.png"),Stretch=Stretch.Fill,Visibility=Visibility.Collapsed};
                label=new TextBlock{Text=text,FontFamily=new FontFamily("Microsoft JhengHei UI"),
                               FontWeight=FontWeights.Bold,FontSize=FontSizeForGlyph(14,true),
                               Foreground=Brush("#D3CCC4"),TextAlignment=TextAlignment.Center,
                               HorizontalAlignment=HorizontalAlignment.Stretch,
                               VerticalAlignment=System.Windows.VerticalAlignment.Center,
                               IsHitTestVisible=false};
                holder.Children.Add(bg);holder.Children.Add(hover);holder.Children.Add(label);
                // running is false only for keys ending "_stop", and the background shows only
                // when IsEnabled differs from running. An enabled "_stop" button shows
                // btn_small_on, while an enabled ordinary button shows no background. The label is
                // visible when that background shows or while hovered, and is greyed when
                // disabled.
                System.Action sync=()=>{bool running=!key.EndsWith("_stop",System.StringComparison.OrdinalIgnoreCase);bool changed=b.IsEnabled!=running;bg.Source=Image(b.IsEnabled?"btn_small_on.png":"btn_small_off.png");bg.Visibility=changed?Visibility.Visible:Visibility.Collapsed;label.Foreground=b.IsEnabled?Brush("#D3CCC4"):Brush("#545352");label.Visibility=changed||hover.Visibility==Visibility.Visible?Visibility.Visible:Visibility.Collapsed;};
                b.IsEnabledChanged+=(s,e)=>sync();
                // Runs again on Loaded and on every IsEnabled change; the call at the end of the
                // next line sets the initial state.
                b.Loaded+=(s,e)=>sync();
                b.MouseEnter+=(s,e)=>{hover.Visibility=Visibility.Visible;label.Visibility=Visibility.Visible;};
                // Leaving hides the hover image first, so sync then decides whether the label
                // stays.
                b.MouseLeave+=(s,e)=>{hover.Visibility=Visibility.Collapsed;sync();};sync();
            }else{
                // Prefers the tab-text subfolder. For page "drop" and key "tab_drop" it tries
                // "tab-text/hover_drop_tab_drop.png", then "hover_drop_tab_drop.png"; if neither
                // file exists, no hover visual is added.
                string tabHover=System.IO.File.Exists(UiPath("tab-text/hover_"+page.Name+"_"+key+".png"))
                    ?"tab-text/hover_"+page.Name+"_"+key+".png":"hover_"+page.Name+"_"+key+".png";
                if(System.IO.File.Exists(UiPath(tabHover))){var h=new Image{Source=Image(tabHover),Stretch=Stretch.Fill};
                // For keys other than the three tabs, TabInterior returns null and the hover image
                // stays unclipped.
                h.Visibility=Visibility.Collapsed;h.Clip=TabInterior(key,rect);holder.Children.Add(h);
                b.MouseEnter+=(s,e)=>h.Visibility=Visibility.Visible;b.MouseLeave+=(s,e)=>h.Visibility=Visibility.Collapsed;}
            }
            holder.Children.Add(b);b.Width=rect[2];b.Height=rect[3];
            return b;
        }

        public static TextBox TextBox(Canvas canvas, SkinPage page, string key, string value){
            // The text spec drops a trailing "_box" (for example, "name_box" reads spec "name"),
            // while the hotspot below uses the full key.
            SkinText spec=page.Text(key.EndsWith("_box",System.StringComparison.OrdinalIgnoreCase)?key.Substring(0,key.Length-4):key);
            var b=new TextBox{Text=value??"",Background=Brushes.Transparent,BorderThickness=new Thickness(0),
                Foreground=Brush(spec==null?"#D8D9D8":spec.Color)};
            b.CaretBrush=Brush("#FFE1A0");
            b.FontFamily=new FontFamily("Microsoft JhengHei UI");
            b.FontWeight=spec!=null&&spec.Bold?FontWeights.Bold:FontWeights.Normal;
            PlaceInput(canvas,b,page.Hotspot(key),spec);return b;
        }
        /// <summary>Aligns the input with its text spec inside the committed visible slot.</summary>
        public static void PlaceInput(Canvas canvas,Control box,int[] rect,SkinText spec){
            // Padding and border are cleared even when there is no hotspot; in that case the box
            // is returned without being placed.
            box.Padding=new Thickness(0);box.BorderThickness=new Thickness(0);if(rect==null)return;
            if(spec==null){Place(canvas,box,rect);return;}
            box.FontSize=FontSizeForGlyph(spec.GlyphH,spec.Bold);
            // The box starts 2 px left of the text spec and ends 8 px short of the hotspot's right
            // edge, with a minimum width of 20. Example: rect [100,50,200,30] with X=110 gives
            // x=108 and width 184; a font size of 20 gives height ceil(28)+2=30.
            double x=spec.X-2,top=spec.Top-GlyphTopOffset(spec.GlyphH,spec.Bold);
            box.Width=System.Math.Max(20,rect[0]+rect[2]-x-8);
            box.Height=System.Math.Ceiling(box.FontSize*1.4)+2;
            box.VerticalContentAlignment=System.Windows.VerticalAlignment.Top;
            Canvas.SetLeft(box,x);Canvas.SetTop(box,top);
            canvas.Children.Add(box);
        }
        /// <summary>Shrinks the font proportionally when a value exceeds its slot.</summary>
        public static void FitWidth(TextBlock text,double maxWidth){
            // The size at call time is the ceiling: text is only ever shrunk, by maxWidth/width.
            // Example: base 20, measured 300, max 240 gives 16.
            double baseSize=text.FontSize;
            System.Action fit=()=>{
                var m=new FormattedText(text.Text??"",System.Globalization.CultureInfo.GetCultureInfo("zh-TW"),
                    FlowDirection.LeftToRight,new Typeface(text.FontFamily,text.FontStyle,text.FontWeight,text.FontStretch),
                    baseSize,Brushes.White,1.0);double width=m.WidthIncludingTrailingWhitespace;
                text.FontSize=width>maxWidth&&width>0?baseSize*maxWidth/width:baseSize;
            };
            fit();
            // Each call adds another value-changed handler to the same TextBlock. It is held only
            // while the block is loaded, so a discarded block is not kept alive by the descriptor.
            var descriptor=System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                TextBlock.TextProperty,typeof(TextBlock));System.EventHandler changed=(s,e)=>fit();
            descriptor.AddValueChanged(text,changed);
            text.Unloaded+=(s,e)=>descriptor.RemoveValueChanged(text,changed);
            // Removing before adding means each Loaded leaves exactly one registration of this
            // handler, and fit reruns for any text set while unloaded.
            text.Loaded+=(s,e)=>{descriptor.RemoveValueChanged(text,changed);descriptor.AddValueChanged(text,changed);fit();};
        }
        public static ComboBox Combo(Canvas canvas,SkinPage page,string key,
                                     IEnumerable source,string selected){
            // Uses the same "_box" stripping as TextBox.
            SkinText spec=page.Text(key.EndsWith("_box",System.StringComparison.OrdinalIgnoreCase)?key.Substring(0,key.Length-4):key);
            int[] r=page.Hotspot(key);
            var b=new ComboBox{ItemsSource=source,SelectedItem=selected,
                Background=Brushes.Transparent,BorderThickness=new Thickness(0),
                Foreground=Brush(spec==null?"#D8D9D8":spec.Color),
                FontFamily=new FontFamily("Microsoft JhengHei UI"),
                FontSize=spec==null?20:FontSizeForGlyph(spec.GlyphH,spec.Bold),
                FontWeight=spec!=null&&spec.Bold?FontWeights.Bold:FontWeights.Normal,
                Padding=r!=null&&spec!=null?new Thickness(System.Math.Max(0,spec.X-r[0]),System.Math.Max(0,spec.Top-r[1]-GlyphTopOffset(spec.GlyphH,spec.Bold)),8,0):new Thickness(12,6,8,4),
                ItemContainerStyle=DarkComboItemStyle()};
            // With no hotspot the combo is returned unplaced.
            if(r!=null)Place(canvas,b,r);return b;
        }
        /// <summary>
        /// viewport is [x, y, width, height]; the outer viewer and its Inner part both get the same
        /// size.
        /// </summary>
        public static DecoratedScrollViewer FancyScroll(Canvas canvas,SkinPage page,string prefix,
                                                         UIElement child,int[] viewport){
            // Table content remains in the clipped Viewport; the physical thumb is a separate
            // object and therefore stays on the outer frame at its committed rail.
            var view=new DecoratedScrollViewer(page,prefix,child)
                {Width=viewport[2],Height=viewport[3]};
            view.Inner.Width=viewport[2];view.Inner.Height=viewport[3];
            Canvas.SetLeft(view,viewport[0]);Canvas.SetTop(view,viewport[1]);
            canvas.Children.Add(view);return view;
        }
        public static System.Windows.Media.Brush Brush(string html)
        {
            // A null color becomes white; a string BrushConverter can't parse makes it throw.
            return (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(html ?? "#FFFFFF");
        }
        /// <summary>
        /// Uses the same font family, weight and glyph-derived size as AddText, so the width
        /// matches blocks created from a spec with the same height and boldness.
        /// </summary>
        public static Size MeasureText(string value,int glyphH,bool bold){var m=new FormattedText(value??"",System.Globalization.CultureInfo.GetCultureInfo("zh-TW"),FlowDirection.LeftToRight,new Typeface(new FontFamily("Microsoft JhengHei UI"),FontStyles.Normal,bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal),FontSizeForGlyph(glyphH,bold),Brushes.White,1.0);return new Size(m.WidthIncludingTrailingWhitespace,m.Height);}
        public static double FontSizeForGlyph(int glyphH,bool bold = false){string key=glyphH+":"+(bold?"b":"n");double cached;if(fontSizes.TryGetValue(key,out cached))return cached;
            // Solve the visible glyph height of the reference character to glyphH.
            // The em box is only the layout envelope.
            double low=6,high=48;for(int i=0;i<18;i++){double mid=(low+high)/2;var g=GlyphBounds(mid,bold);if(g.Height>glyphH)high=mid;else low=mid;}
            fontSizes[key]=low;glyphTops[key]=GlyphBounds(low,bold).Top;return low;}
        /// <summary>
        /// Fills both caches on first use, so the offset always matches the size FontSizeForGlyph
        /// returns.
        /// </summary>
        public static double GlyphTopOffset(int glyphH,bool bold){string key=glyphH+":"+(bold?"b":"n");if(!glyphTops.ContainsKey(key))FontSizeForGlyph(glyphH,bold);return glyphTops[key];}
        /// <summary>
        /// The bounds come from the outline built at origin (0,0), so Top is the gap between the
        /// layout top and the ink top.
        /// </summary>
        private static Rect GlyphBounds(double fontSize,bool bold){var typeface=new Typeface(new FontFamily("Microsoft JhengHei UI"),FontStyles.Normal,bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal);var m=new FormattedText("國",System.Globalization.CultureInfo.GetCultureInfo("zh-TW"),FlowDirection.LeftToRight,typeface,fontSize,Brushes.White,1.0);return m.BuildGeometry(new Point(0,0)).Bounds;}
        private static ControlTemplate TransparentButtonTemplate(){
            // Parsed on every call, so each button gets its own template instance.
            string xaml="<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Button}'><Border Background='{TemplateBinding Background}'><ContentPresenter HorizontalAlignment='Stretch' VerticalAlignment='Stretch'/></Border></ControlTemplate>";
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);}
        private static Style DarkComboItemStyle(){
            // Highlight and selection set different backgrounds; the IsSelected trigger comes
            // later, so it wins when both apply.
            string xaml="<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ComboBoxItem}'><Setter Property='HorizontalContentAlignment' Value='Center'/><Setter Property='Foreground' Value='#D8D9D8'/><Setter Property='Background' Value='#151515'/><Setter Property='Padding' Value='10,6'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ComboBoxItem}'><Border x:Name='Bd' Background='{TemplateBinding Background}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Bd' Property='Background' Value='#393020'/></Trigger><Trigger Property='IsSelected' Value='True'><Setter TargetName='Bd' Property='Background' Value='#4B3A20'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
            return (Style)System.Windows.Markup.XamlReader.Parse(xaml);}
    }
}
