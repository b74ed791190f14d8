/*
 * Decides whether a buff icon is on screen and when it ends, reads the chat area through OCR, and
 * records diagnostics. ContourMatcher searches a grayscale scene for bright-to-dark edge pairs
 * taken from a template, over a range of sizes. BuffVerification combines that structure score
 * with a color match score and a BuffFrameQuality check, producing either one score or a reason.
 * BuffPresence debounces successive scores into a state and a single end notification. ChatOcr
 * writes a cropped, doubled chat image for a PowerShell script and parses the JSON string array it
 * returns. Pixel arrays use 4 bytes per pixel, and the first three bytes are averaged as gray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading;

namespace LineageStatusMonitor
{
    public class BuffPresence
    {
        /// <summary>
        /// presentCount counts consecutive scores of at least 0.84. missingCount counts consecutive
        /// scores of 0.70 or below, and firstMissing holds the seconds value at the start of that
        /// run, so the debounce time is measured from the first missing frame.
        /// </summary>
        int presentCount, missingCount; double firstMissing;
        /// <summary>
        /// armed is set once presence is confirmed and cleared when an end is reported. notified
        /// keeps later missing states reading as a suspected loss until presence is confirmed
        /// again.
        /// </summary>
        bool armed, notified;
        public string State { get; private set; }
        public BuffPresence() { Reset(); }
        /// <summary>
        /// Clears both flags, so after Reset an end is reported only once presence has been
        /// confirmed again. Unknown alone keeps them.
        /// </summary>
        public void Reset(){armed=notified=false;Unknown();}
        public void Unknown(){presentCount=missingCount=0;State="無法判定";}
        // 選定技能的本體目標消失後才由文字佐證確定結束；同一次移除只通知一次。
        public bool ConfirmTextEnd()
        {
            // Returns true only if presence was confirmed since the last end, so a second call in
            // a row returns false.
            bool shouldNotify = armed;
            armed = false; notified = true;
            presentCount = missingCount = 0; State = "疑似消失，請確認";
            return shouldNotify;
        }
        // 只有連續多次明確未辨識到且超過防抖時間才確認結束；同一次移除只通知一次。
        public bool Observe(double score, double seconds)
        {
            // NaN, zero, negative or above-1 scores carry no evidence. They clear both runs but
            // keep armed, so an unreadable frame neither ends nor cancels a confirmed buff.
            if (double.IsNaN(score) || score <= 0 || score > 1) {Unknown();return false;}
            if (score >= 0.84)
            {
                missingCount = 0; presentCount++;
                State = presentCount >= 2 ? "已辨識存在" : "存在確認中";
                if (presentCount >= 2) { armed = true; notified = false; }
                return false;
            }
            presentCount = 0;
            // Scores in (0.70, 0.84) form a dead band that breaks both runs, so a missing run must
            // restart from its first frame.
            if (score > 0.70) {missingCount=0;State="分數接近門檻／無法判定";return false;}
            // For example, scores of 0.5 at t=10, 12 and 14 reach missingCount 3 after only 4
            // seconds, so the state stays confirming. A fourth at t=16 reaches 6 seconds and, if
            // armed, returns true once.
            if (missingCount++ == 0) firstMissing = seconds;
            if (missingCount < 3 || seconds - firstMissing < 6) {State="暫未辨識／確認中";return false;}
            State = (armed || notified) ? "疑似消失，請確認" : "未辨識到";
            if (!armed) return false;
            armed = false; notified = true;
            return true;
        }
    }
    /// <summary>
    /// X and Y are the top-left corner in scene pixels and Size is the side of the square the
    /// template was scaled to. Score is set only when HasCandidate is true.
    /// </summary>
    public sealed class ContourResult { public bool HasCandidate; public double Score; public int X, Y, Size; }
    public static class ContourMatcher
    {
        /// <summary>
        /// A bright template point, a darker neighbour 4 pixels away straight or 3 diagonally, and
        /// their gray difference.
        /// </summary>
        struct Pair { public int X, Y, Qx, Qy; public double Contrast; }

        public static ContourResult Find(byte[] scene, int width, int height, byte[] template,
            int tw, int th, int nominal, System.Threading.CancellationToken cancel)
        {
            var pairs = new List<Pair>();
            int[] dx = {4,-4,0,0,3,-3,3,-3}, dy = {0,0,4,-4,3,3,-3,-3};
            // Every second pixel at least 8 pixels inside the template border is tried. Only
            // anchors with gray of at least 170 and contrasts above 65 are kept.
            for (int y=8;y<th-8;y+=2) for (int x=8;x<tw-8;x+=2)
            {
                double g = Gray(template,(y*tw+x)*4); if (g < 170) continue;
                for (int d=0;d<8;d++)
                {
                    int qx=x+dx[d], qy=y+dy[d];
                    if (qx<8 || qx>=tw-8 || qy<8 || qy>=th-8) continue;
                    double contrast = g - Gray(template,(qy*tw+qx)*4);
                    if (contrast > 65) pairs.Add(new Pair{X=x,Y=y,Qx=qx,Qy=qy,Contrast=contrast});
                }
            }
            var result = new ContourResult();
            // With fewer than 24 edge pairs, HasCandidate stays false and Score stays 0.
            if (pairs.Count < 24) return result;
            int take = Math.Min(96, pairs.Count); var chosen = new Pair[take];
            // Takes up to 96 pairs spread evenly through the list. For example, 200 pairs take
            // indexes 0, 2, 4, 6, 8 and so on (i*200/96).
            for (int i=0;i<take;i++) chosen[i] = pairs[i*pairs.Count/take];
            var gray = new double[width*height];
            for (int i=0;i<gray.Length;i++) gray[i]=Gray(scene,i*4);
            double best=double.NegativeInfinity;
            // Coarse pass over sizes nominal±12 in steps of 2, clipped to 16..160, at positions on
            // a 2-pixel grid. The template is stretched to a size-by-size square, and sizes larger
            // than the scene are skipped.
            for (int size=Math.Max(16,nominal-12); size<=Math.Min(160,nominal+12); size+=2)
            {
                cancel.ThrowIfCancellationRequested();
                if (size>width||size>height) continue;
                var p1=new int[take]; var p2=new int[take]; var divisors=new double[take];
                for(int i=0;i<take;i++){var p=chosen[i];
                    // Offsets become flat indexes relative to the window's top-left corner, so
                    // Compare only adds the window origin.
                    p1[i]=Scale(p.Y,size,th)*width+Scale(p.X,size,tw);p2[i]=Scale(p.Qy,size,th)*width+Scale(p.Qx,size,tw);
                    // Half the template contrast, but at least 24, so a scene edge with half the
                    // template's contrast already contributes the full 1.
                    divisors[i]=Math.Max(24,p.Contrast*.5);}
                // Cancellation is checked when sy is a multiple of 16, which is every 8th row
                // step.
                for(int sy=0;sy<=height-size;sy+=2){if((sy&15)==0)cancel.ThrowIfCancellationRequested();
                    for(int sx=0;sx<=width-size;sx+=2){
                        double score=Compare(gray,sy*width+sx,p1,p2,divisors,take);
                        if(score>best){best=score;result.HasCandidate=true;result.X=sx;result.Y=sy;result.Size=size;}
                    }
                }
            }
            // Fine pass over sizes bs-1..bs+1 and positions within one pixel of the coarse best.
            // It keeps the running best, so it can only raise the score.
            if(result.HasCandidate)
            {
                int bx=result.X, by=result.Y, bs=result.Size;
                for(int size=Math.Max(16,bs-1);size<=bs+1;size++)
                {
                    cancel.ThrowIfCancellationRequested();
                    var p1=new int[take];var p2=new int[take];var divisors=new double[take];
                    for(int i=0;i<take;i++){var p=chosen[i];
                        p1[i]=Scale(p.Y,size,th)*width+Scale(p.X,size,tw);p2[i]=Scale(p.Qy,size,th)*width+Scale(p.Qx,size,tw);
                        divisors[i]=Math.Max(24,p.Contrast*.5);}
                    for(int sy=Math.Max(0,by-1);sy<=Math.Min(height-size,by+1);sy++)
                    for(int sx=Math.Max(0,bx-1);sx<=Math.Min(width-size,bx+1);sx++){
                        double score=Compare(gray,sy*width+sx,p1,p2,divisors,take);
                        if(score>best){best=score;result.X=sx;result.Y=sy;result.Size=size;}
                    }
                }
                // Clamped because the raw mean ranges from -1, meaning edges reversed in the
                // scene, to 1.
                result.Score=Math.Max(0,Math.Min(1,best));
            }
            return result;
        }
        /// <summary>
        /// Maps a template coordinate into 0..size-1. For example, 8 in a 33-pixel template scaled
        /// to 17 gives round(8*16/32)=4.
        /// </summary>
        static int Scale(int value,int size,int original){return (int)Math.Round(value*(size-1.0)/(original-1));}
        static double Gray(byte[] p,int i){return (p[i]+p[i+1]+p[i+2])/3.0;}
        static double Compare(double[] gray,int origin,int[] p,int[] q,double[] divisor,int count)
        {
            double total=0;
            for(int i=0;i<count;i++)
            {
                // Each pair contributes its scene difference over its divisor, clamped to [-1,1],
                // so no single edge dominates the mean.
                double oriented = (gray[origin+p[i]] - gray[origin+q[i]]) / divisor[i];
                total += Math.Max(-1,Math.Min(1,oriented));
            }
            return total / count;
        }
    }
    // 兩路證據須來自同一個圖示；亮背景、細節不足或比對漂移時改保留監控。
    public sealed class BuffFrameQuality
    {
        public bool Clear; public bool BrightBackground; public string Reason;
        public static BuffFrameQuality Inspect(byte[] pixels)
        {
            double sum=0, squared=0; int count=0, bright=0;
            for(int i=0;i+3<pixels.Length;i+=16)
            {
                double gray=(pixels[i]+pixels[i+1]+pixels[i+2])/3.0;
                sum+=gray; squared+=gray*gray; count++; if(gray>180)bright++;
            }
            // Samples every fourth pixel. A gray variance below 9 (standard deviation under 3
            // levels) marks the frame as unclear.
            if(count==0 || squared/count-Math.Pow(sum/count,2)<9) return new BuffFrameQuality{Reason="畫面細節不足"};
            // Bright when at least 20% of sampled pixels exceed gray 180, or when the mean gray is
            // at least 150.
            return new BuffFrameQuality{Clear=true,BrightBackground=bright/(double)count>=.20 || sum/count>=150,Reason=""};
        }
    }
    public sealed class BuffVerification
    {
        /// <summary>
        /// Score stays NaN when undetermined, which BuffPresence.Observe treats as unknown.
        /// ColorScore and StructureScore are filled whenever a matcher found a candidate, even
        /// then.
        /// </summary>
        public double Score=double.NaN; public string Reason; public double? ColorScore,StructureScore;
        public static BuffVerification Evaluate(MatchResult color,ContourResult structure,BuffFrameQuality frame)
        {
            var result=new BuffVerification();
            if(color!=null&&color.HasCandidate) result.ColorScore=color.Score;
            if(structure!=null&&structure.HasCandidate) result.StructureScore=structure.Score;
            if(frame==null||!frame.Clear){result.Reason=frame==null?"畫面品質未知":frame.Reason;return result;}
            if(color==null||!color.HasCandidate||structure==null||!structure.HasCandidate){
                result.Reason="比對證據不足";return result;
            }
            if(double.IsNaN(color.Score)||double.IsNaN(structure.Score)||color.Score<=0||color.Score>1||
               structure.Score<0||structure.Score>1){result.Reason="比對證據不足";return result;}
            // 位置與模板尺寸一併確認，避免不同圖示的高對比輪廓被誤併為候選。
            double tolerance=Math.Max(color.Size,structure.Size)*.35;
            // For example, sizes 40 and 44 give a tolerance of 15.4. The centres must lie within
            // 15.4 pixels on each axis, and the sizes within 16.
            bool sameIcon=Math.Abs(color.X+color.Size*.5-structure.X-structure.Size*.5)<=tolerance &&
                          Math.Abs(color.Y+color.Size*.5-structure.Y-structure.Size*.5)<=tolerance &&
                          Math.Abs(color.Size-structure.Size)<=16;
            // The returned color score is at least 0.84, so Observe counts it as present.
            if(color.Score>=.84 && structure.Score>=.48 && sameIcon){result.Score=color.Score;return result;}
            // On a bright background only confirmed presence yields a score, so absence is never
            // reported there.
            if(frame.BrightBackground){result.Reason="亮背景下證據不足，保留監控／不報失效";return result;}
            // 兩路都夠低才算結束；接近門檻時維持無法判定。
            if(color.Score<=.70 && structure.Score<.28){result.Score=color.Score;return result;}
            // Any other mix, such as color 0.80 with structure 0.50, leaves Score NaN.
            result.Reason="兩路比對未一致";return result;
        }
    }
    public sealed class ChatReadResult { public string[] Lines; public string Error; public double CapturedAt; }
    public static class ChatOcr
    {
        public static ChatReadResult Read(BitmapSource frame, CancellationToken token)
        {
            // A new GUID-named folder per call keeps reads from sharing files. The finally block
            // removes it, including on early returns.
            string directory = Path.Combine(Path.GetTempPath(),"LineageStatusMonitor",Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                int width=frame.PixelWidth,height=frame.PixelHeight;
                // For example, a 1920x1080 frame crops x=326, y=842, 1190x226, which is then
                // doubled to 2380x452.
                var cropped = new CroppedBitmap(frame,new Int32Rect((int)(width*.17),(int)(height*.78),
                    Math.Max(1,(int)(width*.62)),Math.Max(1,(int)(height*.21))));
                var scaled = new TransformedBitmap(cropped,new System.Windows.Media.ScaleTransform(2,2));
                string path = Path.Combine(directory,"chat.png"); string result = Path.Combine(directory,"result.json");
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(scaled));
                using (var stream = File.Create(path)) encoder.Save(stream);
                string script = Path.Combine(BuffCatalog.DirectoryPath,"ocr","ReadChat.ps1");
                if (!File.Exists(script)) return new ChatReadResult{Error="缺少文字辨識元件，請完整解壓縮 catalog"};
                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe");
                var start = new ProcessStartInfo(powershell,$"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script}\" -InputPath \"{path}\" -OutputPath \"{result}\"")
                    {UseShellExecute=false,CreateNoWindow=true};
                using (var process = Process.Start(start))
                {
                    var stopWatch = Stopwatch.StartNew();
                    // Polls every 100 ms. On cancellation it kills the script and throws; after 12
                    // seconds it kills it and returns a timeout error.
                    while(!process.WaitForExit(100))
                    {
                        if(token.IsCancellationRequested || stopWatch.Elapsed.TotalSeconds>12) {
                            try{process.Kill();process.WaitForExit(1000);}catch{}
                            token.ThrowIfCancellationRequested();
                            return new ChatReadResult{Error="文字辨識逾時"};
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // The script must write result.json. On a non-zero exit the file's text
                    // becomes the error; otherwise it is parsed as a JSON string array.
                    if (!File.Exists(result)) return new ChatReadResult{Error="Windows OCR 無法啟動"};
                    string payload = File.ReadAllText(result);
                    if (process.ExitCode != 0) return new ChatReadResult{Error=payload};
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                        return new ChatReadResult{Lines=(string[])new DataContractJsonSerializer(typeof(string[])).ReadObject(stream)};
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of becoming an Error result like other
                // exceptions.
                throw;
            }
            catch (Exception error) { return new ChatReadResult{Error=error.Message}; }
            finally { try{Directory.Delete(directory,true);}catch{} }
        }
    }
    /// <summary>
    /// Only DataMember fields are written to JSON. Nullable numbers serialize as null when absent.
    /// </summary>
    [DataContract] public sealed class DiagnosticSkill {
        [DataMember] public string Id; [DataMember] public string State;
        [DataMember] public double? Color, Structure, RemainingSeconds;
        [DataMember] public bool HasTextEvidence, TextEnded;
    }
    [DataContract] public sealed class DiagnosticSample {
        [DataMember] public string Utc;
        [DataMember] public double ElapsedSeconds;
        [DataMember] public string Event;
        [DataMember] public int Width, Height;
        [DataMember] public double? Hp, Mp;
        [DataMember] public string FailureCode, OcrCode, VitalCode;
        [DataMember] public List<DiagnosticSkill> Skills = new List<DiagnosticSkill>();
        [DataMember] public string[] ItemStates;
        [DataMember] public bool HpSpeechEnabled, HpAlertAbove;
        [DataMember] public int HpThreshold, MpThreshold, OcrLineCount;
        [DataMember] public int AcceptedTextEvents, MatchedRules, VisibleRuleHits;
        [DataMember] public int TextOverlapLines, TextHeaderLines, PendingTextLines;
        [DataMember] public bool SkillSpeechEnabled, BuffSoundEnabled;
        [DataMember] public bool Running, Muted, HpEnabled, MpEnabled, TextEnabled;
    }
    // 只保留最近 300 筆樣本的環形緩衝。
    public sealed class DiagnosticHistory {
        readonly Queue<DiagnosticSample> samples = new Queue<DiagnosticSample>();
        /// <summary>
        /// Once more than 300 samples are held, the oldest are dropped first.
        /// </summary>
        public void Add(DiagnosticSample sample){samples.Enqueue(sample);while(samples.Count>300)samples.Dequeue();}
        /// <summary>
        /// Returns a copy, so later Add calls do not change an array already handed out.
        /// </summary>
        public DiagnosticSample[] Snapshot()=>samples.ToArray();
    }
    [DataContract] public sealed class DiagnosticReport {
        [DataMember] public int SchemaVersion = 2;
        [DataMember] public string AppVersion = LineageStatusMonitor.AppVersion.Current;
        [DataMember] public string CreatedUtc, OperatingSystem, Problem, UserNotes;
        [DataMember] public string Privacy = "角色僅以陣列順序 A/B 區分；無帳號、角色名、視窗標題、聊天原文、截圖、電腦名稱或完整設定。使用者自行填寫的說明原樣保留。";
        /// <summary>
        /// One sample array per role, in order, matching the A/B labelling described in Privacy.
        /// </summary>
        [DataMember] public DiagnosticSample[][] Roles;
        public void Save(string path)
        {
            // File.Create replaces any existing file at the path.
            using (var stream = File.Create(path))
                new DataContractJsonSerializer(typeof(DiagnosticReport)).WriteObject(stream,this);
        }
        // NaN 與 Infinity 轉為 null，避免輸出的 JSON 無法解析。
        public static double? Finite(double? n){return n.HasValue&&!double.IsNaN(n.Value)&&!double.IsInfinity(n.Value)?n:null;}
    }
}
