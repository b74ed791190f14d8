/*
 * Edits per-slot item count reminders. The editor fills its controls from a Profile in either the
 * skin-positioned or the stacked layout. TryRead validates them into ItemSlotRule objects.
 * ItemSettingsWindow hosts the stacked editor as a dialog and copies its results on save.
 * ItemRegionWindow lets the user drag a box over a captured frame and accepts it only if it is
 * plausibly the bottom-right item bar.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace LineageStatusMonitor
{
/// <summary>
/// Eight rows map to slots 0–7, shown as F5–F12. The stacked flag selects a stacked layout instead
/// of fixed positions over skin art.
/// </summary>
public sealed class ItemSettingsEditor : DesignFlowPanel
{
    CheckBox pageSpeech;
    const string Intro="直接讀取右下角數量，不需滑鼠懸停。連續確認數量小於等於門檻才提醒，未知不當成 0。監控 F1 頁的 F5 – F12；切到 F2 / F3 暫停數量判定；具名播報可用下方開關控制，回 F1 自動恢復。更換道具請先停止監控。";
    const string Bar="快捷欄：自動定位於遊戲視窗右下角，隨視窗比例縮放，不需框選。";
    const string ThresholdTip="剩餘數量小於等於此數值時提醒。每次達門檻提醒一次，補充至高於門檻後可再次提醒。預設 0 為用完提醒。";
    /// <summary>
    /// Row i sits at y = 237 + 55·i (row 7 at 622), and its fields are placed 2 px above that.
    /// </summary>
    public const int RowTop=237,RowPitch=55,FieldHeight=51,MessageRight=161;
    /// <summary>
    /// Indexed by slot 0–7 and filled by whichever layout the constructor builds; TryRead reads
    /// only these arrays.
    /// </summary>
    readonly CheckBox[] checks=new CheckBox[8];
    readonly TextBox[] thresholds=new TextBox[8],messages=new TextBox[8];
    public ItemSettingsEditor(Profile profile):this(profile,false){}
    public bool PageSwitchSpeechEnabled{get;private set;}
    public ItemSettingsEditor(Profile profile,bool stacked)
    {
        // The region is copied from the profile, or null when the profile has none. The editor
        // never changes it and hands it back unchanged through Region.
        Region=profile.ItemBarRegion==null?null:profile.ItemBarRegion.Copy();
        if(stacked){BuildStacked(profile);return;}
        Children.Add(SettingsSkin.Adaptive("label-items-intro",Intro,8,3,22,SettingsSkin.White,30));
        Children.Add(SettingsSkin.Adaptive("label-items-bar",Bar,8,86,22,SettingsSkin.White,30));
        // Checked unless the profile says false explicitly, so an unset (null) value counts as on.
        pageSpeech=new CheckBox{Content="切換欄位語音提醒（F1／F2／F3）",IsChecked=!(profile.PageSwitchSpeechEnabled==false)};
        SettingsSkin.Lettering(pageSpeech,"label-page-speech");
        SettingsSkin.CheckArt(pageSpeech,"check-items-page-off","check-items-page-on",114,354,163,355,100,221);Children.Add(pageSpeech);
        Children.Add(SettingsSkin.Lettering("label-items-header","快捷鍵　數量 ≤　自訂提醒語音",12,193));
        for(int i=0;i<8;i++)
        {
            // A missing or short ItemSlots array gives a null rule: the row starts unchecked, with
            // threshold 0 and the default message.
            var rule=profile.ItemSlots!=null&&i<profile.ItemSlots.Length?profile.ItemSlots[i]:null;
            int y=RowTop+i*RowPitch;
            checks[i]=new CheckBox{Content="F"+(i+5),IsChecked=rule!=null&&rule.Enabled};
            SettingsSkin.Lettering(checks[i],"label-f"+(i+5));
            // Check art positions come from the per-row CheckTop and BoxTop tables rather than
            // from RowTop.
            SettingsSkin.CheckArt(checks[i],"check-items-off-"+(i+5),"check-items-row-on",116,BoxTop[i]-2,163,CheckTop[i]+221,100,221);Children.Add(checks[i]);
            thresholds[i]=new TextBox{Text=(rule==null?0:rule.Threshold).ToString(),Width=127,Height=FieldHeight,Padding=new Thickness(16,0,4,0),ToolTip=ThresholdTip};
            thresholds[i].SetResourceReference(FrameworkElement.StyleProperty,"SettingsItemsField");
            Place(thresholds[i],127,y-2);
            messages[i]=new TextBox{Text=rule==null||string.IsNullOrWhiteSpace(rule.Message)?"數量不足":rule.Message,Height=FieldHeight,Padding=new Thickness(10,0,5,0),FontSize=20,MaxLength=120,MinWidth=240,ToolTip="自訂播報，例如：勇水數量不足"};
            messages[i].SetResourceReference(FrameworkElement.StyleProperty,"SettingsItemsField");
            // The margin set by Place is replaced with one whose right side is MessageRight, and
            // the field is stretched so it runs to 161 px from the panel's right edge.
            Place(messages[i],268,y-2);messages[i].HorizontalAlignment=HorizontalAlignment.Stretch;messages[i].Margin=new Thickness(268,y-2,MessageRight,0);
        }
    }
    void BuildStacked(Profile profile)
    {
        var panel=new StackPanel();Children.Add(panel);
        panel.Children.Add(new TextBlock{Text=Intro,TextWrapping=TextWrapping.Wrap,Foreground=GameTheme.Ink,Margin=new Thickness(0,0,0,14)});
        panel.Children.Add(new TextBlock{Text=Bar,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,12)});
        pageSpeech=new CheckBox{Content="切換欄位語音提醒（F1／F2／F3）",IsChecked=!(profile.PageSwitchSpeechEnabled==false),Margin=new Thickness(0,6,0,14)};panel.Children.Add(pageSpeech);
        panel.Children.Add(StackedRow(new TextBlock{Text="快捷鍵"},new TextBlock{Text="數量 ≤"},new TextBlock{Text="自訂提醒語音"}));
        for(int i=0;i<8;i++)
        {
            var rule=profile.ItemSlots!=null&&i<profile.ItemSlots.Length?profile.ItemSlots[i]:null;
            checks[i]=new CheckBox{Content="F"+(i+5),IsChecked=rule!=null&&rule.Enabled,VerticalAlignment=VerticalAlignment.Center};
            thresholds[i]=new TextBox{Text=(rule==null?0:rule.Threshold).ToString(),Padding=new Thickness(10,4,10,4),Margin=new Thickness(0,0,16,0),ToolTip=ThresholdTip};
            messages[i]=new TextBox{Text=rule==null||string.IsNullOrWhiteSpace(rule.Message)?"數量不足":rule.Message,Padding=new Thickness(10,4,10,4),MaxLength=120,ToolTip="自訂播報，例如：勇水數量不足"};
            panel.Children.Add(StackedRow(checks[i],thresholds[i],messages[i]));
        }
    }
    static Grid StackedRow(UIElement key,UIElement count,UIElement message)
    {
        // Three columns: 95 px for the key check box, 130 px for the threshold, and the remaining
        // width for the message.
        var row=new Grid(){Margin=new Thickness(0,3,0,3)};row.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(95)});row.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(130)});row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(key);Grid.SetColumn(count,1);row.Children.Add(count);Grid.SetColumn(message,2);row.Children.Add(message);return row;
    }
    void Place(FrameworkElement child,double x,double y)
    {
        child.HorizontalAlignment=HorizontalAlignment.Left;child.VerticalAlignment=VerticalAlignment.Top;child.Margin=new Thickness(x,y,0,0);Children.Add(child);
    }
    public ItemSlotRule[] Rules{get;private set;}
    public BuffRegion Region{get;private set;}
    /// <summary>
    /// The offsets are fixed per row and not evenly spaced (gaps of 57, 52, 55, …), so they cannot
    /// be derived from RowPitch.
    /// </summary>
    static readonly int[] CheckTop={244,301,353,408,463,518,573,629},BoxTop={466,520,575,630,685,740,795,851};
    public bool TryRead(out string error)
    {
        // Any non-integer threshold, or one outside 0–999999 such as "-1" or "1000000", returns
        // false before anything is assigned. Rules and PageSwitchSpeechEnabled then keep their
        // earlier values.
        var limits=new int[8];for(int i=0;i<8;i++)if(!int.TryParse(thresholds[i].Text,out limits[i])||limits[i]<0||limits[i]>999999){error="數量門檻請輸入 0–999999 的整數。";return false;}
        // An indeterminate check box reads as false. A blank message falls back to the default
        // text; any other message is trimmed.
        PageSwitchSpeechEnabled=pageSpeech.IsChecked.GetValueOrDefault();Rules=Enumerable.Range(0,8).Select(i=>new ItemSlotRule{Enabled=checks[i].IsChecked.GetValueOrDefault(),Threshold=limits[i],Message=string.IsNullOrWhiteSpace(messages[i].Text)?"數量不足":messages[i].Text.Trim()}).ToArray();error=null;
        return true;
    }
}

/// <summary>
/// Dialog wrapper around the stacked editor; after a successful save it exposes the editor's speech
/// flag, rules and region.
/// </summary>
public sealed class ItemSettingsWindow : Window
{
    public ItemSettingsWindow(Window owner,Profile profile,TargetWindow target)
    {
        Owner=owner;Title="F5–F12 物品數量提醒";Width=1000;Height=820;WindowStartupLocation=WindowStartupLocation.CenterOwner;GameTheme.Apply(this);
        var editor=new ItemSettingsEditor(profile,true);
        var root=new DockPanel(){Margin=new Thickness(12)};Content=GameTheme.Frame(root);
        var save=new Button{Content="儲存並套用",Tag="Primary",Margin=new Thickness(20,10,20,4)};DockPanel.SetDock(save,Dock.Bottom);root.Children.Add(save);
        root.Children.Add(UnifiedTheme.Section("物品提醒設定",UnifiedTheme.Scroll(editor)));
        // If validation fails, the dialog shows the error and stays open. On success it copies the
        // results, and setting DialogResult closes the dialog.
        save.Click+=delegate{string error;if(!editor.TryRead(out error)){MessageBox.Show(this,error);return;}PageSwitchSpeechEnabled=editor.PageSwitchSpeechEnabled;Rules=editor.Rules;Region=editor.Region;DialogResult=true;};
    }
    public bool PageSwitchSpeechEnabled{get;private set;}
    public ItemSlotRule[] Rules{get;private set;}
    public BuffRegion Region{get;private set;}
}

public sealed class ItemRegionWindow : Window
{
    public ItemRegionWindow(Window owner,BitmapSource frame)
    {
        // Confirm stays disabled until a drag ends with a region that passes the checks in the
        // mouse-up handler.
        Owner=owner;Title="框選右下角：從 F5 左上角拖曳到 F12 右下角（完整八格）";Width=1100;Height=820;GameTheme.Apply(this);var root=new DockPanel();Content=root;var ok=new Button{Content="確認此範圍",Padding=new Thickness(10),IsEnabled=false};DockPanel.SetDock(ok,Dock.Bottom);root.Children.Add(ok);ok.Click+=delegate{DialogResult=true;};
        var canvas=new Canvas{Width=frame.PixelWidth,Height=frame.PixelHeight,Background=Brushes.Black};
        // The Viewbox scales the canvas uniformly, while GetPosition on the canvas still reports
        // coordinates in frame pixels.
        canvas.Children.Add(new Image{Source=frame,Width=frame.PixelWidth,Height=frame.PixelHeight});var box=new Rectangle{Stroke=Brushes.Gold,StrokeThickness=3,Fill=new SolidColorBrush(Color.FromArgb(35,255,220,80)),IsHitTestVisible=false};canvas.Children.Add(box);root.Children.Add(new Viewbox{Child=canvas,Stretch=Stretch.Uniform});Point start=new Point();bool dragging=false;
        // Capturing the mouse keeps move and up events coming even if the pointer leaves the
        // canvas during the drag.
        canvas.MouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){start=e.GetPosition(canvas);dragging=true;canvas.CaptureMouse();};
        canvas.MouseMove+=delegate(object s,MouseEventArgs e){if(!dragging)return;var p=e.GetPosition(canvas);Canvas.SetLeft(box,Math.Min(start.X,p.X));Canvas.SetTop(box,Math.Min(start.Y,p.Y));box.Width=Math.Abs(p.X-start.X);box.Height=Math.Abs(p.Y-start.Y);};
        // The region must start in the last 35% of the frame on both axes, measure at least
        // 120x60, and have an aspect ratio strictly between 1.7 and 2.3. On a 1920x1080 frame that
        // means X≥1248 and Y≥702; a 400x200 box passes, while a 400x160 box (ratio 2.5) fails.
        canvas.MouseLeftButtonUp+=delegate(object s,MouseButtonEventArgs e){if(!dragging)return;dragging=false;canvas.ReleaseMouseCapture();var p=e.GetPosition(canvas);Region=BuffRegion.FromDrag(start.X,start.Y,p.X,p.Y,frame.PixelWidth,frame.PixelHeight);ok.IsEnabled=Region.X>=frame.PixelWidth*.65&&Region.Y>=frame.PixelHeight*.65&&Region.Width>=120&&Region.Height>=60&&Region.Width/(double)Region.Height>1.7&&Region.Width/(double)Region.Height<2.3;};
    }
    public BuffRegion Region{get;private set;}
}
}
