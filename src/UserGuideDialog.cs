/*
 * Builds the in-app user guide from WPF elements: a decorated sidebar frame cut from a reference
 * image, a styled chapter list with drawn icons, a picture-by-picture walkthrough, and the
 * main-window button that opens the guide. Sidebar and StyleChapters both act on the same
 * caller-supplied ListBox, and Chapter builds the content each list item shows. The walkthrough
 * reads a table of chapters, each a list of steps, with ChapterIndex starting at 0. Each step
 * shown loads a screenshot from disk, crops it and draws a highlight box over it. The enlarge
 * button reuses the bitmap loaded by the most recent step.
 */
using System;
using System.IO;
using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;
public static class UserGuideTheme
{
 /// <summary>
 /// The reference image is loaded on the first crop and kept in a static field, so every later crop
 /// cuts from the same bitmap. Each crop is frozen, which makes it read-only and lets many brushes
 /// and images share it.
 /// </summary>
 static BitmapSource? reference;static ImageSource Crop(int x,int y,int w,int h){ reference ??= UiPalette.LoadOriginal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"catalog","ui","user-guide-reference-20261018","reference.png"),false);var cropped=new CroppedBitmap(reference,new Int32Rect(x,y,w,h));cropped.Freeze();return cropped;}
 /// <summary>
 /// Decorative pieces ignore hit testing so they never take mouse input from the chapter list.
 /// </summary>
 static Image Art(int x,int y,int w,int h)=>new(){Source=Crop(x,y,w,h),Stretch=Stretch.Fill,IsHitTestVisible=false};
 public static FrameworkElement Sidebar(ListBox chapters)
 {
  // Three rows and three columns: a fixed 56 px top row, a stretching middle row and a 48 px
  // bottom row, with 18 px side columns around a stretching centre.
  var frame=new Grid{Tag="GuideSidebarFrame",MinWidth=168};
  frame.RowDefinitions.Add(new RowDefinition{Height=new GridLength(56)});frame.RowDefinitions.Add(new RowDefinition());frame.RowDefinitions.Add(new RowDefinition{Height=new GridLength(48)});
  frame.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});frame.ColumnDefinitions.Add(new ColumnDefinition());frame.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});
  // Tiles the 260x100 crop at its own size across the whole grid, behind everything else, so a
  // taller sidebar repeats the pattern instead of stretching it.
  var side=new Border{Background=new ImageBrush(Crop(105,743,260,100)){TileMode=TileMode.Tile,ViewportUnits=BrushMappingMode.Absolute,Viewport=new Rect(0,0,260,100),Stretch=Stretch.Fill}};Grid.SetRowSpan(side,3);Grid.SetColumnSpan(side,3);frame.Children.Add(side);
  var top=Art(76,85,330,80);Grid.SetColumnSpan(top,3);frame.Children.Add(top);
  var bottom=Art(76,944,330,63);Grid.SetRow(bottom,2);Grid.SetColumnSpan(bottom,3);frame.Children.Add(bottom);
  // The left and right edge strips come from the same 743–843 band as the background tile, taken
  // at x 76 and x 386, and fill only the 18 px side columns of the middle row.
  var left=Art(76,743,20,100);Grid.SetRow(left,1);frame.Children.Add(left);
  var right=Art(386,743,20,100);Grid.SetRow(right,1);Grid.SetColumn(right,2);frame.Children.Add(right);
  // Added last so the list draws above all the artwork. It spans all three columns, and its 8 px
  // margins let it overlap the edge strips.
  Grid.SetRow(chapters,1);Grid.SetColumnSpan(chapters,3);chapters.Margin=new Thickness(8,0,8,0);frame.Children.Add(chapters);
  return frame;
 }
 public static void StyleChapters(ListBox chapters)
 {
  chapters.Background=Brushes.Transparent;chapters.BorderThickness=new Thickness(0);chapters.Padding=new Thickness(0);chapters.Foreground=Skin.Brush("#F1E2BE");chapters.FontSize=18;chapters.HorizontalContentAlignment=HorizontalAlignment.Stretch;
  // With horizontal scrolling off, items are held to the list width, so the wrapping labels from
  // Chapter wrap instead of scrolling.
  ScrollViewer.SetHorizontalScrollBarVisibility(chapters,ScrollBarVisibility.Disabled);
  // Each call parses a new style. In the triggers, selection shows the gradient box, inner border
  // and ✦ pointer. Keyboard focus shows only the inner border. Because the hover trigger comes
  // after the selection trigger, the hover foreground wins on a selected item under the mouse.
  chapters.ItemContainerStyle=(Style)System.Windows.Markup.XamlReader.Parse(@"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'>
    <Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='Padding' Value='12,0'/><Setter Property='MinHeight' Value='90'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'><Grid Background='Transparent'>
     <Border Name='Selection' Margin='0,2' BorderBrush='#DBB56A' BorderThickness='1.5' CornerRadius='6' Visibility='Collapsed'><Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#1A0806' Offset='0'/><GradientStop Color='#860C0B' Offset='.5'/><GradientStop Color='#290704' Offset='1'/></LinearGradientBrush></Border.Background></Border>
     <Border Name='Inner' Margin='4,6' BorderBrush='#82612D' BorderThickness='1' CornerRadius='4' Visibility='Collapsed'/>
     <Border BorderBrush='#70592F' BorderThickness='0,0,0,1' Margin='16,0'/>
     <ContentPresenter Margin='16,8,17,8' VerticalAlignment='Center'/>
     <TextBlock Name='Pointer' Text='✦' Foreground='#FFE5A0' FontSize='24' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,-2,0' Visibility='Collapsed'/>
    </Grid><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='Selection' Property='Visibility' Value='Visible'/><Setter TargetName='Inner' Property='Visibility' Value='Visible'/><Setter TargetName='Pointer' Property='Visibility' Value='Visible'/><Setter Property='Foreground' Value='#FFE7B4'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#FFF1C6'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Inner' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
 }
 /// <summary>
 /// The index chooses the icon. The title becomes the label text and the automation name, so screen
 /// readers read the row by its title.
 /// </summary>
 public static FrameworkElement Chapter(string title,int index)
 {
  var row=new Grid();
  row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(56)});row.ColumnDefinitions.Add(new ColumnDefinition());
  var icon=new Viewbox{Width=40,Height=44,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,Child=Icon(index)};
  row.Children.Add(icon);
  var label=new TextBlock{Text=title,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,FontWeight=FontWeights.SemiBold};Grid.SetColumn(label,1);row.Children.Add(label);
  // Runs on every resize. For example, a row 170 px wide is narrow, so the icon column drops from
  // 56 to 30 px and the Viewbox shrinks from 40x44 to 24x28. At 180 px or more the full sizes come
  // back.
  row.SizeChanged+=(_,_)=>{bool narrow=row.ActualWidth<180;row.ColumnDefinitions[0].Width=new GridLength(narrow?30:56);icon.Width=narrow?24:40;icon.Height=narrow?28:44;};
  System.Windows.Automation.AutomationProperties.SetName(row,title);return row;
 }
 static FrameworkElement Icon(int index)
 {
  // An angle of 90 runs the gradient from top to bottom, pale gold to dark gold.
  var canvas=new Canvas{Width=40,Height=44};var gold=new LinearGradientBrush(Color.FromRgb(255,233,167),Color.FromRgb(163,111,35),90);
  // Paths are stroked only, never filled, so closed shapes show as outlines.
  void AddPath(string data){canvas.Children.Add(new System.Windows.Shapes.Path{Data=Geometry.Parse(data),Stroke=gold,StrokeThickness=2.2,StrokeLineJoin=PenLineJoin.Round});}
  // Indexes 0 to 4 have their own drawings. Any other value, negative ones included, falls to the
  // default drawing.
  switch(index){
   case 0:AddPath("M20,2 L20,42 M0,22 L40,22 M20,5 A17,17 0 1 1 19.9,5 M20,11 L25,22 20,33 15,22 Z");break;
   case 1:AddPath("M20,3 L20,12 M20,8 C3,9 3,28 9,34 L13,24 15,42 20,35 25,42 27,24 31,34 C37,28 37,9 20,8 M9,16 L20,21 31,16 M20,21 L20,35");break;
   case 2:AddPath("M4,19 L36,19 36,39 4,39 Z M4,19 L7,9 33,9 36,19 M5,24 L35,24 M12,20 L12,38 M28,20 L28,38 M18,23 L22,23 22,30 18,30 Z");break;
   case 3:AddPath("M5,5 L16,16 11,21 0,10 Z M12,18 L34,40 38,36 16,14 M36,5 L25,16 30,21 41,10 Z M29,18 L7,40 3,36 25,14");break;
   case 4:AddPath("M6,4 L34,4 34,40 6,40 Z M12,13 L28,13 M12,20 L28,20 M12,27 L28,27 M12,34 L23,34");break;
   default:AddPath("M20,3 A19,19 0 1 1 19.9,3 M13,16 C13,6 31,9 26,20 L20,25 20,29 M20,34 L20,36");break;
  }return canvas;
 }
}

/// <summary>
/// File is a base name looked up as a .png under catalog/user-guide. Crop is a pixel region of that
/// screenshot. Target is the highlight box in the coordinates of the whole screenshot, not of the
/// crop.
/// </summary>
public sealed class UserGuidePictureStep
{
 public UserGuidePictureStep(string file,string title,string instruction,Int32Rect crop,Rect target){File=file;Title=title;Instruction=instruction;Crop=crop;Target=target;}
 public string File { get; }public string Title { get; }public string Instruction { get; }
 public Int32Rect Crop { get; }public Rect Target { get; }
}
public sealed class UserGuideWalkthrough:StackPanel
{
 BitmapSource? full;
 static UserGuidePictureStep Step(string file,string title,string instruction,int x,int y,int w,int h,double tx,double ty,double tw,double th)=>
  new(file,title,instruction,new Int32Rect(x,y,w,h),new Rect(tx,ty,tw,th));
 /// <summary>
 /// Indexed first by chapter, then by step. There are six chapters here with three steps each. A
 /// step's numbers are x, y, w and h of the crop, then x, y, w and h of the target.
 /// </summary>
 public static readonly UserGuidePictureStep[][] Sections =
 [
  [Step("monitor","填寫角色與職業","在金框內填寫角色 ID，並從旁邊選擇職業。A、B 分別設定。",31,230,667,330,67,310,595,42),
   Step("monitor","選擇遊戲視窗","按「選擇視窗」，從清單選擇這個角色的遊戲視窗。確認綁定文字正確。",31,300,667,240,67,416,112,43),
   Step("monitor","先設定，再開始","先按「設定」選監控項目並完成辨識區域設定，再按「開始」。停止時按旁邊的「停止」。",31,300,667,240,548,416,114,43)],
  [Step("monitor","分別綁定第二個角色","角色 B 的選擇視窗、職業與設定獨立運作；確認綁定的是另一個遊戲視窗。",742,230,675,330,778,310,603,42),
   Step("monitor","查看技能狀態","看左邊的技能名稱、狀態與剩餘時間；右邊為圖示。未監控或無法判定不代表已失效。",31,470,667,430,73,522,550,60),
   Step("monitor","同時開始與停止","兩側都設定完成後，可使用上方的一鍵開始或停止全部偵測。",570,35,825,150,846,80,276,51)],
  [Step("drop","搜尋與篩選","輸入道具名稱，再按搜尋。下方可限制分類、職業、精確名稱與收藏。",31,230,430,310,67,325,350,42),
   Step("drop","從道具找怪物","點選左側道具，中央列出掉落怪物；再點怪物，右側更新完整掉落。",31,455,840,330,67,666,306,52),
   Step("drop","地區反向快速檢索","中央清單右鍵選「檢索此地區」，右側地區可直接點擊。Esc 返回原查詢、怪物與捲動位置；清空中央搜尋則退出地區檢索。",880,230,537,280,911,376,318,32)],
  [Step("craft","搜尋製作項目","輸入名稱或按分類，再選擇製作道具。點☆收藏，勾「只看收藏」篩選；右側備註會自動保存。",31,230,430,340,68,325,322,42),
   Step("craft","設定製作數量","確認配方、NPC 與所在地，再填寫製作數量；下方材料需求會隨數量調整。",468,295,920,240,489,431,326,36),
   Step("craft","追查材料來源","按材料旁的「查詢掉落」切至掉落查詢，查看材料的取得來源。",488,470,890,270,1245,575,88,36)],
  [Step("monitor","開啟問題回報","在主介面監控頁上方按「匯出問題回報」，開啟回報表單。",800,35,595,150,1130,80,120,51),
   Step("report","填寫問題","選類別，填寫發生時間、實際狀態與重現步驟；不要填入帳號密碼。",80,70,520,680,125,253,430,126),
   Step("report","直接送出回報","按「送出回報」，看到收件編號即代表後台已收件。服務未啟用或送出失敗時，可重試或另存回報檔。",80,390,520,360,125,503,430,63)],
  [Step("monitor","綁定有問題時","先確認遊戲已開啟，再重新按「選擇視窗」。遊戲畫面需保持可辨識。",31,300,667,240,67,416,112,43),
   Step("drop","搜尋沒有結果時","先按「重設條件」，清除關鍵字後重新搜尋，確認沒有誤設分類、職業或只看收藏。",31,300,430,230,310,462,107,35),
   Step("report","仍然有問題時","填寫發生時間與重現步驟，直接送出回報；若無法連線，可另存回報檔後自行回傳。",80,70,520,680,125,253,430,126)]
 ];
 public int StepIndex{get;private set;}public int ChapterIndex{get;private set;}
 public Button Previous{get;} = new(){Content="上一步",FontSize=22,Padding=new Thickness(12,6,12,6)};
 public Button Next{get;} = new(){Content="下一步",FontSize=22,Padding=new Thickness(12,6,12,6)};
 public TextBlock StepTitle{get;} = new(){Foreground=GameTheme.Ink,FontSize=24,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};
 public TextBlock Instruction{get;} = new(){Foreground=GameTheme.Ink,FontSize=20,LineHeight=32,TextWrapping=TextWrapping.Wrap};
 /// <summary>
 /// Uniform stretch scales the crop-sized canvas to fit, so the highlight box scales with the
 /// picture and stays over the same spot.
 /// </summary>
 readonly Viewbox picture = new(){Stretch=Stretch.Uniform,StretchDirection=StretchDirection.Both};
 readonly Border pictureFrame = new(){BorderBrush=GameTheme.Gold,BorderThickness=new Thickness(1),Background=Brushes.Black,Margin=new Thickness(0,10,0,10)};
 readonly TextBlock counter = new(){Foreground=GameTheme.Gold,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,12,0)};
 public UserGuideWalkthrough()
 {
  Margin=new Thickness(0,0,0,22);
  Children.Add(new TextBlock{Text="畫面引導 · 範例資料",Foreground=GameTheme.Gold,FontSize=20});
  Children.Add(StepTitle);
  pictureFrame.Child=picture;Children.Add(pictureFrame);
  Children.Add(Instruction);
  var nav=new WrapPanel{Margin=new Thickness(0,16,0,0)};
  var enlarge=new Button{Content="放大整張畫面",Margin=new Thickness(12,0,0,0)};
  MainFrameSkin.Gold(Previous,0,0,120,46,false,18,true);MainFrameSkin.Gold(Next,0,0,120,46,false,18,true);MainFrameSkin.Gold(enlarge,0,0,170,46,false,18,true);
  // Previous and Next pass neighbouring indexes straight on. At either end they depend on
  // SelectStep ignoring out-of-range values, and also on being disabled there.
  Previous.Click+=(_,_)=>SelectStep(StepIndex-1);Next.Click+=(_,_)=>SelectStep(StepIndex+1);enlarge.Click+=(_,_)=>OpenPicture();nav.Children.Add(Previous);nav.Children.Add(counter);nav.Children.Add(Next);nav.Children.Add(enlarge);Children.Add(nav);
 }
 public void SelectChapter(int chapter)
 {
  // An out-of-range chapter throws. A valid one always restarts at its first step.
  if(chapter<0 || chapter>=Sections.Length)throw new ArgumentOutOfRangeException(nameof(chapter));
  ChapterIndex=chapter;SelectStep(0);
 }
 public void SelectStep(int index)
 {
  var steps=Sections[ChapterIndex];
  // An out-of-range step is ignored and leaves every displayed value and StepIndex unchanged.
  if(index<0 || index>=steps.Length)return;StepIndex=index;var step=steps[index];
  StepTitle.Text=(index+1)+". "+step.Title;Instruction.Text=step.Instruction;
  counter.Text=(index+1)+" / "+steps.Length;Previous.IsEnabled=index>0;Next.IsEnabled=index<steps.Length-1;
  string path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"catalog","user-guide",step.File+".png");
  // With no image, full is cleared so the enlarge button does nothing, and a text note replaces
  // the picture.
  if(!File.Exists(path)){full=null;picture.Child=new TextBlock{Text="引導圖片未安裝，請參考下方步驟文字。",Foreground=GameTheme.Ink,TextWrapping=TextWrapping.Wrap};return;}
  // OnLoad reads all the pixels during EndInit, so the file is not held open once the step is
  // shown.
  var src=new BitmapImage();src.BeginInit();src.CacheOption=BitmapCacheOption.OnLoad;src.UriSource=new Uri(path);src.EndInit();
  src.Freeze();full=src;
  var canvas=new Canvas{Width=step.Crop.Width,Height=step.Crop.Height,ClipToBounds=true};
  canvas.Children.Add(new Image{Source=new CroppedBitmap(src,step.Crop),Width=step.Crop.Width,Height=step.Crop.Height,Stretch=Stretch.Fill});
  var target=new Border{Width=step.Target.Width,Height=step.Target.Height,BorderBrush=Skin.Brush("#FFCF55"),BorderThickness=new Thickness(3)};
  // Moves the target from full-image coordinates into the crop's own coordinates. For the first
  // step, target (67,310) minus crop origin (31,230) places the box at (36,80) inside the 667x330
  // canvas. ClipToBounds hides any part of the box that falls outside the crop.
  Canvas.SetLeft(target,step.Target.X-step.Crop.X);Canvas.SetTop(target,step.Target.Y-step.Crop.Y);canvas.Children.Add(target);
  System.Windows.Automation.AutomationProperties.SetName(pictureFrame,step.Title+"："+step.Instruction);picture.Child=canvas;
 }
 private void OpenPicture()
 {
  if(full==null)return;
  // The window asks for 1200x850, but it is capped at the work area less 40 px wide and 60 px high
  // on smaller screens.
  var owner=Window.GetWindow(this);var work=SystemParameters.WorkArea;var view=new Window{Title=StepTitle.Text+"｜引導畫面",Background=Brushes.Black,Width=Math.Min(1200,work.Width-40),Height=Math.Min(850,work.Height-60),WindowStartupLocation=WindowStartupLocation.CenterScreen};
  // An owner is set only once it has loaded, because WPF refuses an owner window that has not been
  // shown. In that case the view centres on its owner; otherwise it centres on the screen.
  GameTheme.Apply(view);if(owner!=null && owner.IsLoaded){view.Owner=owner;view.WindowStartupLocation=WindowStartupLocation.CenterOwner;}
  var scroll=new ScrollViewer{HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  // The full screenshot is shown at its pixel size without scaling, and scroll bars appear when it
  // is larger than the window. Show is modeless, so several views can be open at once.
  scroll.Content=new Image{Source=full,Width=full.PixelWidth,Height=full.PixelHeight,Stretch=Stretch.None};view.Content=scroll;view.Show();
 }
}

public static class UserGuideEntry
{
 public const int SourceWidth = 860;
 /// <summary>
 /// Placed left of GuildEmblemAdEntry.Area, shifted by that area's width plus an 8 px gap, at y 981
 /// with a 120x46 size.
 /// </summary>
 public static readonly Int32Rect Area=new(GuildEmblemAdEntry.Area.X-GuildEmblemAdEntry.Area.Width-8,981,120,46);
 public static void Add(Canvas canvas)
 {
  var button=new Button{Content="使用說明",ToolTip="查看操作步驟與常見問題",Tag="UserGuideEntry"};
  // The window is looked up at click time. If the button is not hosted in a MainWindow, the click
  // does nothing.
  button.Click+=(_,_)=>(Window.GetWindow(button) as MainWindow)?.OpenUserGuide();
  MainFrameSkin.Gold(button,Area.X,Area.Y,Area.Width,Area.Height,false,18,true);button.Tag="UserGuideEntry";canvas.Children.Add(button);
 }
}
