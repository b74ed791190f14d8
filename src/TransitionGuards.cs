/*
 * Debounces per-frame readings: PageTransition reports quickbar page changes, ExposureTransition
 * reports long blockage and recovery, and QuickbarPage reads the active page from the brightness
 * of three tabs.
 */
using System; using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging;
namespace LineageStatusMonitor{
public sealed class PageTransition{int candidate,count;public int Current{get;private set;}
/// <summary>
/// A page must be read twice in a row, and the first accepted page returns false: 2,2 sets
/// Current=2 silently, then 3,3 returns true. Values outside 1–3 reset the streak.
/// </summary>
public bool Observe(int page){if(page<1||page>3){candidate=count=0;return false;}if(candidate!=page){candidate=page;count=0;}if(++count<2||page==Current)return false;bool changed=Current!=0;Current=page;return changed;}}
public sealed class ExposureTransition{bool notified;int clear;double? coveredSince;public bool Recovered{get;private set;}
public void Unknown(){coveredSince=null;clear=0;Recovered=false;}
/// <summary>
/// Fires once after more than 5 s of continuous blockage (blocked at 10, then 15.5, gives true);
/// Recovered is true for one call after two clear readings that follow that notice.
/// </summary>
public bool Observe(bool blocked,double seconds){Recovered=false;if(!blocked){coveredSince=null;if(++clear>=2){Recovered=notified;notified=false;}return false;}clear=0;if(coveredSince==null)coveredSince=seconds;if(seconds-coveredSince.Value<=5||notified)return false;notified=true;return true;}}
public static class QuickbarPage{public static int Read(BitmapSource frame){
var region=ItemCountOcr.AutomaticRegion(frame.PixelWidth,frame.PixelHeight);double sx=region.Width/268.0,sy=region.Height/132.0;
double[] values=new double[3];for(int page=0;page<3;page++){var rect=new Int32Rect(region.X+(int)Math.Round((8+page*40)*sx),region.Y-(int)Math.Round(17*sy),Math.Max(1,(int)Math.Round(21*sx)),Math.Max(1,(int)Math.Round(11*sy)));if(rect.X<0||rect.Y<0||rect.X+rect.Width>frame.PixelWidth||rect.Y+rect.Height>frame.PixelHeight)return 0;var converted=new FormatConvertedBitmap(new CroppedBitmap(frame,rect),PixelFormats.Bgra32,null,0);byte[] pixels=new byte[rect.Width*rect.Height*4];converted.CopyPixels(pixels,rect.Width*4,0);double sum=0;for(int i=0;i<pixels.Length;i+=4)sum+=(pixels[i]+pixels[i+1]+pixels[i+2])/3.0;values[page]=sum/(rect.Width*rect.Height);}
// 0 means no page: the brightest tab must average at least 70 and lead the next brightest by 25.
int active=0;for(int i=1;i<3;i++)if(values[i]>values[active])active=i;double others=0;for(int i=0;i<3;i++)if(i!=active)others=Math.Max(others,values[i]);return values[active]>=70&&values[active]-others>=25?active+1:0;}}
}
