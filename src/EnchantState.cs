/*
 * Simulates enchanting on a saved inventory. EnchantState holds the slots, the counters and a
 * capped log. EnchantEngine.Apply spends one scroll per attempt and either raises the equipment's
 * level or destroys it. EnchantStorage persists any data-contract object as JSON. Apply only
 * accepts slots already in the state's inventory, so items must enter through Add first.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LineageStatusMonitor;
[DataContract]
public class EnchantState
{
	[DataMember] public int Attempts;
	[DataMember] public int Successes;
	[DataMember] public int Destroyed;
	[DataMember] public List<EnchantSlot> Inventory = new List<EnchantSlot>();
	[DataMember] public List<string> History = new List<string>();
	/// <summary>
	/// Returns the slot that received the items: the existing or new scroll stack, or the last of
	/// the new equipment slots.
	/// </summary>
	public EnchantSlot Add(EnchantDefinition item,int count)
	{
		if(item==null||count<1||count>999)throw new InvalidOperationException("數量請輸入 1～999。");
		if(item.Category=="scroll")
		{
			// Scrolls merge only when id, blessed flag and target all match; equipment never
			// stacks.
			var stack=Inventory.FirstOrDefault(s=>s.Item.Id==item.Id&&s.Item.Category=="scroll"&&s.Item.Blessed==item.Blessed&&s.Item.ScrollTarget==item.ScrollTarget);
			if(stack!=null)
			{
				// Written as a subtraction so the check cannot overflow; with 999000 stacked,
				// adding 999 reaches exactly 999999 and adding 1000 is refused.
				if(stack.Count>999999-count)throw new InvalidOperationException("卷軸堆疊上限 999999。");
				stack.Count+=count;return stack;
			}
		}
		// A new scroll stack takes one slot, but equipment takes one slot per piece, so adding 5
		// swords needs 5 free slots out of 200.
		int slots=item.Category=="scroll"?1:count;
		if(Inventory.Count+slots>200)throw new InvalidOperationException("背包上限 200 格，請先清空或移除道具。");
		EnchantSlot added=null;
		for(int n=0;n<slots;n++){added=new EnchantSlot{Item=item,Count=item.Category=="scroll"?count:1};Inventory.Add(added);}
		return added;
	}
	public void Log(string text)
	{
		History.Add(DateTime.Now.ToString("HH:mm:ss")+"  "+text);
		while(History.Count>200)History.RemoveAt(0);
	}
}
public class EnchantOutcome { public bool Success; public int Gain; public string Message; }
public static class EnchantEngine
{
	public static EnchantOutcome Apply(
        EnchantState state,EnchantSlot equipment,EnchantSlot scroll,int safe,double chance,
        int blessedMaximum,Func<double> random)
	{
		if(state==null||equipment==null||scroll==null||!state.Inventory.Contains(equipment)||!state.Inventory.Contains(scroll))
            throw new InvalidOperationException("請先選擇背包中的裝備與卷軸。");
		if(equipment.Item.Category=="scroll"||scroll.Item.Category!="scroll"||
           equipment.Item.Category!=scroll.Item.ScrollTarget||scroll.Count<1)
            throw new InvalidOperationException("武器只能使用武卷，防具只能使用防卷。");
		if(safe<0||safe>30||double.IsNaN(chance)||chance<0||chance>100||
           blessedMaximum<1||blessedMaximum>3)throw new InvalidOperationException("模擬參數無效。");
		// 強化上限 30；達到後不可再消耗卷軸。
		if(equipment.Level>=30)throw new InvalidOperationException("此模擬器強化上限 +30。");
		// Below the safe level the attempt always succeeds and draws no random value; at or above
		// it, a chance of 33 succeeds when the draw is under 0.33.
		bool ok=equipment.Level<safe||Next(random)<(chance/100);
		// Blessed scrolls add 1 to blessedMaximum levels: with a maximum of 3 and a draw of 0.7,
		// 0.7×3 truncates to 2, giving +3.
		int gain=ok?(scroll.Item.Blessed?1+(int)(Next(random)*blessedMaximum):1):0;
		// The label is taken before the level changes. The scroll is spent on success or failure,
		// and an emptied stack leaves the inventory.
		string label=equipment.Label;scroll.Count--;if(scroll.Count==0)state.Inventory.Remove(scroll);state.Attempts++;
		// Gain is clipped at +30, so a +29 item rolling 3 ends at +30 with Gain 1.
		if(ok){gain=Math.Min(gain,30-equipment.Level);equipment.Level+=gain;state.Successes++;return new EnchantOutcome{Success=true,Gain=gain,Message=label+" 發出光芒，強化成功 → +"+equipment.Level+"（模擬）"};}
		state.Inventory.Remove(equipment);state.Destroyed++;return new EnchantOutcome{Success=false,Message=label+" 強化失敗，裝備消失。（模擬）"};
	}
	private static double Next(Func<double> random)
	{double v=random();if(double.IsNaN(v)||v<0||v>=1)throw new InvalidOperationException("亂數來源無效。");return v;}
}
public static class EnchantStorage
{
	public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LineageStatusMonitor","Simulator");
	public static T Read<T>(string path){using(var s=File.OpenRead(path))return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);}
	public static void Write<T>(string path,T value)
	{
		// Serializing into a sibling .tmp file first means the target is only swapped in once the
		// write completes.
		Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+".tmp";
		using(var s=File.Create(temp))new DataContractJsonSerializer(typeof(T)).WriteObject(s,value);
		if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
	}
}
