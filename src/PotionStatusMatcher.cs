/*
 * Finds a status icon in a 4-byte-per-pixel capture by grayscale normalized correlation over
 * square windows 44 to 68 pixels wide. A coarse scan with a sparse sample grid keeps the eight
 * best hits per class. Each hit is re-checked within one pixel and one size step on a denser grid,
 * where gain and brightness decide between a brightened match and a structural match.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading;
namespace LineageStatusMonitor{public static class PotionStatusMatcher{private sealed class Pattern{public int[] X,Y;public double[] Gray;public double Sum,Variance;}private sealed class Candidate{public int X,Y,Size;public double Correlation;}
static double Gray(byte[] p,int i)=>(p[i]+p[i+1]+p[i+2])/3.0;
static Pattern Describe(byte[] icon,int w,int h,int step)
{var xs=new List<int>();var ys=new List<int>();var gray=new List<double>();double sum=0,sq=0;
// Samples skip an 8-pixel margin; with w=h=32 and step 6 the grid is 8,14,20 on each axis, 9
// samples. Variance is the unnormalized sum of squared deviations.
for(int y=8;y<h-8;y+=step)for(int x=8;x<w-8;x+=step){double g=Gray(icon,(y*w+x)*4);xs.Add(x);ys.Add(y);gray.Add(g);sum+=g;sq+=g*g;}
return new Pattern{X=xs.ToArray(),Y=ys.ToArray(),Gray=gray.ToArray(),Sum=sum,Variance=gray.Count==0?0:sq-sum*sum/gray.Count};
}
/// <summary>
/// Scales each sample into a size×size window as byte offsets from its top-left; tw=64, size=44,
/// x=8 gives column round(8·43/63)=5.
/// </summary>
static int[] Offsets(Pattern p,int width,int tw,int th,int size)
{var result=new int[p.X.Length];for(int i=0;i<result.Length;i++)result[i]=((int)Math.Round(p.Y[i]*(size-1.0)/(th-1))*width+(int)Math.Round(p.X[i]*(size-1.0)/(tw-1)))*4;return result;
}
static double Compare(byte[] scene,Pattern p,int origin,int[] offsets,out double gain,out double mean)
{double sum=0,sq=0,cross=0;int n=p.Gray.Length;for(int i=0;i<n;i++){double g=Gray(scene,origin+offsets[i]);sum+=g;sq+=g*g;cross+=g*p.Gray[i];}
// Gain is the slope of scene gray against template gray; correlation is 0 when scene variance
// averages 9 or less per sample, so flat areas never reach the 0.88 threshold.
double covariance=cross-sum*p.Sum/n,variance=sq-sum*sum/n;gain=covariance/p.Variance;mean=sum/n;return variance>9*n?covariance/Math.Sqrt(variance*p.Variance):0;
}
/// <summary>
/// Keeps the eight best, highest first.
/// </summary>
static void Keep(List<Candidate> list,Candidate hit){list.Add(hit);list.Sort((a,b)=>b.Correlation.CompareTo(a.Correlation));if(list.Count>8)list.RemoveAt(8);}
public static BuffVerification Find(byte[] scene,int width,int height,byte[] icon,int tw,int th,BuffFrameQuality quality,CancellationToken cancel,byte[] activeIcon=null)
{if(activeIcon!=null){var positive=FindReference(scene,width,height,activeIcon,tw,th,quality,cancel,true,false);if(positive.Score>=.84)return positive;}return FindReference(scene,width,height,icon,tw,th,quality,cancel,false,activeIcon==null);}
static BuffVerification FindReference(byte[] scene,int width,int height,byte[] icon,int tw,int th,BuffFrameQuality quality,CancellationToken cancel,bool activeReference,bool inferBright)
{cancel.ThrowIfCancellationRequested();var result=new BuffVerification{Reason="狀態圖示或亮暗證據不足"};if(quality==null||!quality.Clear){result.Reason=quality==null?"畫面品質未知":quality.Reason;return result;}
var small=Describe(icon,tw,th,6);var confirm=Describe(icon,tw,th,2);if(small.Gray.Length<24||small.Variance<9*small.Gray.Length)return result;
var brightHits=new List<Candidate>();var structureHits=new List<Candidate>();var offsetsBySize=new Dictionary<int,int[]>();
for(int size=44;size<=68;size++)offsetsBySize[size]=Offsets(confirm,width,tw,th,size);
for(int size=44;size<=68;size+=2)
{cancel.ThrowIfCancellationRequested();var offsets=Offsets(small,width,tw,th,size);
for(int y=0;y<=height-size;y++)
{if(y%16==0)cancel.ThrowIfCancellationRequested();for(int x=0;x<=width-size;x++)
{double gain,mean;double correlation=Compare(scene,small,(y*width+x)*4,offsets,out gain,out mean);
// A hit with gain ≥1.8 but mean under 70 fails the structure bound and is dropped.
if(correlation>=.88){var hit=new Candidate{X=x,Y=y,Size=size,Correlation=correlation};if(inferBright&&gain>=1.8&&mean>=70)Keep(brightHits,hit);else if(gain>=.55&&gain<=1.35)Keep(structureHits,hit);}
}}}
double bright=0,structure=0;
foreach(var hits in new[]{brightHits,structureHits})foreach(var hit in hits)
{cancel.ThrowIfCancellationRequested();for(int size=Math.Max(44,hit.Size-1);size<=Math.Min(68,hit.Size+1);size++)
{var offsets=offsetsBySize[size];for(int y=Math.Max(0,hit.Y-1);y<=Math.Min(height-size,hit.Y+1);y++)
{for(int x=Math.Max(0,hit.X-1);x<=Math.Min(width-size,hit.X+1);x++)
{int origin=(y*width+x)*4;double gain,mean;double correlation=Compare(scene,confirm,origin,offsets,out gain,out mean);
if(correlation<.92)continue;
if(inferBright&&gain>=1.8&&mean>=70)bright=Math.Max(bright,correlation);
else if(gain>=.55&&gain<=1.35)
{double diff=0;for(int i=0;i<confirm.X.Length;i++){int s=(confirm.Y[i]*tw+confirm.X[i])*4;for(int ch=0;ch<3;ch++)diff+=Math.Abs(scene[origin+offsets[i]+ch]-icon[s+ch]);}if(diff/(confirm.X.Length*3)<=20)structure=Math.Max(structure,correlation);}
}}}}
// With an active reference bright stays 0, so StructureScore carries structure.
if(bright>=.92||(activeReference&&structure>=.92))return new BuffVerification{Score=.9,StructureScore=activeReference?structure:bright};
if(structure>=.92&&!quality.BrightBackground)return new BuffVerification{Score=.6,StructureScore=structure,Reason="未生效提示"};
// On a bright background a structural match only changes the reason.
if(structure>=.92)result.Reason="亮背景下保留監控／不報失效";
return result;
}
}}
