/*
 * Signals that the skill area is covered, choosing the message by whether an external program or
 * another game window covers it; the one-argument constructor leaves AffectedWindow at
 * IntPtr.Zero.
 */
using System; using System.Diagnostics; using System.IO; using System.Windows.Media.Imaging;
namespace LineageStatusMonitor
{
public sealed class SkillAreaOcclusionException:InvalidOperationException
{public bool ExternalProgram{get;private set;}
 public IntPtr AffectedWindow{get;private set;}
 public SkillAreaOcclusionException(bool external):this(external,IntPtr.Zero){}
 public SkillAreaOcclusionException(bool external,IntPtr affectedWindow):base(external?"其他程式覆蓋技能監控區域，請移開遮擋視窗。":"另一個遊戲視窗覆蓋技能區域，暫停判定（不播報）。"){ExternalProgram=external;AffectedWindow=affectedWindow;}
}
}
