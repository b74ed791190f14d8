/*
 * Data-contract types for the monitor's stored settings, per-character profiles, screen regions
 * and alert voice rules, plus the per-entry state that buff watching keeps. Settings owns the
 * profiles and one VoiceSettings, and VoiceSettings hands out an alert rule for each alert kind,
 * falling back to its global repeat values when that rule is absent. AlertRepeatGate is fed one
 * observation at a time and decides whether an alert speaks now. Initializers here apply only to
 * objects built with new, because the data-contract serializer creates objects without running
 * them, so members missing from stored data stay null or zero.
 */
using System;
using System.Windows;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Linq;

namespace LineageStatusMonitor {
 [DataContract]
 public class Profile {
  [DataMember] public string Name=""; [DataMember] public string Job="騎士"; [DataMember] public string WindowTitle=""; [DataMember] public string ProcessName="";
  [DataMember] public bool HpAlertEnabled; [DataMember] public bool MpAlertEnabled;
  [DataMember] public string Skill="體魄強健術"; [DataMember] public int Minutes=20; [DataMember] public int? HpThreshold;
  [DataMember] public bool HpAlertAbove; [DataMember] public int? MpThreshold; [DataMember] public int? MpHighThreshold;
  [DataMember] public bool? BuffMonitorEnabled; [DataMember] public BuffRegion Region; [DataMember] public string[] MonitoredSpellIds;
  [DataMember] public bool? BuffSoundEnabled; [DataMember] public bool? TextEvidenceEnabled; [DataMember] public bool? PageSwitchSpeechEnabled;
  [DataMember] public bool? SkillOcclusionSpeechEnabled; [DataMember] public ItemSlotRule[] ItemSlots; [DataMember] public BuffRegion ItemBarRegion;
  public string AnnouncementName { get { return ResolveAnnouncementName(Name,Job); } }
  /// <summary>
  /// A non-blank name wins after trimming, so "  A " gives "A". Otherwise the trimmed job is used,
  /// and if both are blank a fixed default word is returned.
  /// </summary>
  public static string ResolveAnnouncementName(string name,string job){ if(string.IsNullOrWhiteSpace(name)) return string.IsNullOrWhiteSpace(job)?"角色":job.Trim(); return name.Trim(); }
 }
 [DataContract] public class ItemSlotRule { [DataMember] public int Threshold; [DataMember] public bool Enabled; [DataMember] public string Message=""; }
 [DataContract] public class BuffRegion { [DataMember] public int X; [DataMember] public int Y; [DataMember] public int Width; [DataMember] public int Height; [DataMember] public int FrameWidth; [DataMember] public int FrameHeight;
  /// <summary>
  /// The region is valid only for the exact frame size it was drawn on, must be at least 2x2, and
  /// must lie inside the frame. The long casts keep X+Width from overflowing int. For an 800-wide
  /// frame, X=790 with Width=20 reaches 810 and fails.
  /// </summary>
  public bool Fits(int width,int height){ return FrameWidth==width && FrameHeight==height && X>=0 && Y>=0 && Width>=2 && Height>=2 && X+(long)Width<=width && Y+(long)Height<=height; }
  public BuffRegion Copy(){ return new BuffRegion{ X=X,Y=Y,Width=Width,Height=Height,FrameWidth=FrameWidth,FrameHeight=FrameHeight }; }
  public static BuffRegion FromDrag(double x1,double y1,double x2,double y2,int fw,int fh){
   // Both drag corners are clamped into the frame first, so dragging outside the image still gives
   // an in-bounds rectangle.
   x1=Math.Max(0,Math.Min(fw,x1)); x2=Math.Max(0,Math.Min(fw,x2)); y1=Math.Max(0,Math.Min(fh,y1)); y2=Math.Max(0,Math.Min(fh,y2));
   int x=(int)Math.Floor(Math.Min(x1,x2)), y=(int)Math.Floor(Math.Min(y1,y2));
   // The smaller corner is floored and the larger is ceiled, so every partly touched pixel is
   // covered. For example, (10.4,5.6) to (3.2,20.1) gives X=3, Width=11-3=8, Y=5 and
   // Height=21-5=16. A click with no drag gives zero size, which Fits rejects.
   return new BuffRegion{X=x,Y=y,Width=(int)Math.Ceiling(Math.Max(x1,x2))-x,Height=(int)Math.Ceiling(Math.Max(y1,y2))-y,FrameWidth=fw,FrameHeight=fh};
  }
 }
 [DataContract]
 public class Settings {
  [DataMember] public Profile[] Characters=new[]{new Profile{Name="角色 A"},new Profile{Name="角色 B",Job="妖精",Skill="通暢氣脈術"}};
  [DataMember] public bool Muted; [DataMember] public bool Topmost; [DataMember] public double Opacity=1.0;
  [DataMember] public VoiceSettings Voice=new VoiceSettings();
 }
 [DataContract]
 public class VoiceSettings {
  [DataMember] public string Style="cute";
  [DataMember] public string VoiceName=""; [DataMember] public int? Rate=3;
  [DataMember] public bool AnnounceCharacter; [DataMember] public bool? PriorityEnabled=true;
  [DataMember] public bool RepeatEnabled; [DataMember] public int? RepeatSeconds=10;
  [DataMember] public AlertVoiceRule SkillAlerts,HpAlerts,MpAlerts;
  [DataMember] public Dictionary<string,string> Aliases=new Dictionary<string,string>();
  /// <summary>
  /// "hp" and "mp" select their own rules, and any other key selects the skill rule. A missing rule
  /// is replaced by a new enabled rule that copies the global repeat settings. That rule is not
  /// stored, so each call builds a new one.
  /// </summary>
  public AlertVoiceRule Rule(string key){ var rule=key=="hp"?HpAlerts:key=="mp"?MpAlerts:SkillAlerts; if(rule==null){ rule=new AlertVoiceRule(); rule.RepeatEnabled=RepeatEnabled; rule.RepeatSeconds=RepeatSeconds; } return rule; }
  /// <summary>
  /// A non-blank user alias is trimmed and used. Otherwise the built-in short name is used, or the
  /// full name if the id has none.
  /// </summary>
  public string Alias(string id,string full){ string alias; return Aliases!=null && Aliases.TryGetValue(id,out alias) && !string.IsNullOrWhiteSpace(alias)?alias.Trim():DefaultAlias(id,full); }
  /// <summary>
  /// Enabled null counts as on, since only an explicit false hides a part. If all three parts are
  /// off, the result is empty and gets no character prefix.
  /// </summary>
  public string PreviewText(){ var parts=new List<string>(); if(Rule("hp").Enabled!=false) parts.Add("血量危險。"); if(Rule("mp").Enabled!=false) parts.Add("魔力回滿。"); if(Rule("skill").Enabled!=false) parts.Add(Alias("41","體魄強健術")+"失效。"+Alias("154","舞躍之火")+"失效。"); return parts.Count>0?(AnnounceCharacter?"測試角色，":"")+string.Join("",parts):""; }
  /// <summary>
  /// The two arrays are matched by position, so they must keep the same length and order. An
  /// unknown id returns full unchanged.
  /// </summary>
  public static string DefaultAlias(string id,string full){ if(id=="status-polymorph")return"變身"; var ids=new[]{"1","2","7","11","13","20","25","30","31","41","42","47","51","53","54","67","78","87","88","89","90","113","116","128","136","137","146","147","148","149","150","154","155","158","162","165","167","169","174"}; var aliases=new[]{"日光","保護罩","神武","擬武","負重","鎧甲","通暢","魔屏","冥想","體魄","加速","祝武","疾走","強速","狂暴","聖結界","昇華","增防","尖刺","堅固","反屏","灼熱","勇敢","魔防","淨化","屬防","單屬防","火武","風射","風走","地防","舞火","暴風眼","地祝","烈武","暴射","鋼鐵","水元","烈魂"}; int i=Array.IndexOf(ids,id); return i<0?full:aliases[i]; }
  /// <summary>
  /// The rules and aliases are copied, so changes to the copy leave this instance alone. A null
  /// Aliases becomes an empty dictionary.
  /// </summary>
  public VoiceSettings Copy(){ return new VoiceSettings{Style=Style,VoiceName=VoiceName,Rate=Rate,AnnounceCharacter=AnnounceCharacter,PriorityEnabled=PriorityEnabled,RepeatEnabled=RepeatEnabled,RepeatSeconds=RepeatSeconds,SkillAlerts=SkillAlerts==null?null:SkillAlerts.Copy(),HpAlerts=HpAlerts==null?null:HpAlerts.Copy(),MpAlerts=MpAlerts==null?null:MpAlerts.Copy(),Aliases=Aliases==null?new Dictionary<string,string>():new Dictionary<string,string>(Aliases)}; }
 }
 [DataContract]
 public sealed class AlertVoiceRule {
  [DataMember] public bool? Enabled=true; [DataMember] public bool RepeatEnabled; [DataMember] public int? RepeatSeconds=10;
  public AlertVoiceRule Copy(){ return new AlertVoiceRule{Enabled=Enabled,RepeatEnabled=RepeatEnabled,RepeatSeconds=RepeatSeconds}; }
 }
 public sealed class AlertRepeatGate {
  /// <summary>
  /// NaN marks that no reference time has been recorded yet.
  /// </summary>
  double last=double.NaN;
  public void Reset(){ last=double.NaN; }
  /// <summary>
  /// Inactive input or a non-finite time clears the gate. A trigger always fires and records the
  /// time. Otherwise the first sample, or a time that goes back, only records it. Repeats wait an
  /// interval clamped to 3–300 s, so interval 1 acts as 3: after a trigger at 10, a sample at 12
  /// stays silent and one at 13 fires.
  /// </summary>
  public bool Observe(bool triggered,bool active,double seconds,bool repeat,int interval){ if(!active || double.IsNaN(seconds) || double.IsInfinity(seconds)){ Reset(); return false; } if(triggered){ last=seconds; return true; } if(double.IsNaN(last) || seconds<last){ last=seconds; return false; } if(!repeat) return false; if(seconds-last<Math.Max(3,Math.Min(300,interval))) return false; last=seconds; return true; }
 }
 /// <summary>
 /// Each observation owns its own presence tracker and repeat gate, so entries never share repeat
 /// timing.
 /// </summary>
 public class BuffObservation { public BuffEntry Entry; public double? Score,StructureScore; public string State="等待首輪結果"; public SkillTimeEvidence Time; internal int EndRecoveryCount; public IconDurationEstimate IconTime; internal readonly BuffPresence Presence=new BuffPresence(); internal readonly AlertRepeatGate Repeat=new AlertRepeatGate(); internal byte[] Pixels,ActivePixels; internal bool[] Mask; internal int Width,Height; }
}
