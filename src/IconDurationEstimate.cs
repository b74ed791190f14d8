/*
 * Keeps one deadline: it is set to now plus seconds the first time the recognized-present state is
 * seen, kept unchanged on later observations, and cleared by the suspected-missing state so that a
 * later presence starts it again; other states and invalid inputs leave it as it is.
 */
namespace LineageStatusMonitor;

/// <summary>
/// 依設定秒數與圖示穩定狀態估計一次到期時間。它不操控畫面。
/// </summary>
public sealed class IconDurationEstimate
{
    public double? Deadline { get; private set; }

    /// <summary>只依圖示穩定狀態更新；非正秒數與無效時間會被忽略。</summary>
    public void Observe(BuffPresence presence, int seconds, double now)
    {
        if (seconds <= 0 || double.IsNaN(now) || double.IsInfinity(now)) return;
        if (presence.State == "疑似消失，請確認") Deadline = null;
        else if (presence.State == "已辨識存在") Deadline ??= now + seconds;
    }
}
