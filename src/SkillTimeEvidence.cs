namespace LineageStatusMonitor;

/// <summary>
/// What the chat said about one skill: a countdown from a confirmed start message, or an explicit
/// end. Times are seconds on the monitor's clock, taken when the line was first captured.
/// </summary>
public sealed class SkillTimeEvidence
{
    /// <summary>
    /// Capture time of the last applied start or end. −∞ until the chat has said anything.
    /// </summary>
    private double eventAt = double.NegativeInfinity;
    private bool startPending, endPending;
    public double? Deadline;
    public bool ExplicitEnd;
    public string LastText = "";

    /// <summary>
    /// An icon frame captured before the last chat event is older evidence and must not override
    /// it.
    /// </summary>
    public bool IsOlderFrame(double frameTime) => frameTime < eventAt;

    /// <summary>
    /// True while a text countdown runs: a start was read, no end followed, and the deadline lies
    /// ahead.
    /// </summary>
    public bool Pending(double now) => Deadline is double deadline && !ExplicitEnd && now < deadline;

    /// <summary>
    /// Consumes a confirmed start once. The buff was cast again, so the icon history and the
    /// repeat clock start over.
    /// </summary>
    public bool ApplyStart(BuffPresence presence, AlertRepeatGate repeat)
    {
        if (!startPending) return false;
        startPending = false; presence.Reset(); repeat.Reset();
        return true;
    }

    /// <summary>
    /// An end may be spoken only when the latest chat read is not older than the end. After a gap
    /// (−∞) nothing is announced.
    /// </summary>
    public bool CanAnnounceEnd(double latestTextFrameAt) => ExplicitEnd && latestTextFrameAt >= eventAt;

    /// <summary>
    /// Consumes a confirmed end once.
    /// </summary>
    public bool TakeEnd()
    {
        if (!endPending) return false;
        endPending = false;
        return true;
    }

    /// <summary>
    /// A start adds Seconds to what is left of a running countdown, capped at stackLimit seconds;
    /// with no limit a new start simply restarts the full Seconds.
    /// </summary>
    internal void Start(double at, int seconds, int? stackLimit, string text)
    {
        double left = Deadline is double deadline && !ExplicitEnd && deadline > at ? deadline - at : 0;
        Deadline = at + Math.Min(left + seconds, stackLimit ?? seconds);
        ExplicitEnd = false; endPending = false; startPending = true; eventAt = at; LastText = text;
    }

    /// <summary>
    /// The end time becomes the deadline, so the row shows 00:00 as ended.
    /// </summary>
    internal void End(double at, string text)
    {
        Deadline = at; ExplicitEnd = true; endPending = true; startPending = false; eventAt = at; LastText = text;
    }

    /// <summary>
    /// Drops an end that the chat can no longer vouch for; the icon decides from here.
    /// </summary>
    internal void ForgetEnd()
    {
        ExplicitEnd = false; endPending = false; Deadline = null;
    }
}
