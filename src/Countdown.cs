using System.Diagnostics;

namespace LineageStatusMonitor;

/// <summary>
/// The manual countdown of a character card, on a monotonic clock so a change of the system time
/// does not move it. Expired holds from the deadline until Stop or the next Start.
/// </summary>
public sealed class Countdown
{
    private long deadline;
    private bool running, reported;
    public bool Active => running && Stopwatch.GetTimestamp() < deadline;
    public bool Expired => running && Stopwatch.GetTimestamp() >= deadline;
    public double Remaining => running ? Math.Max(0, (deadline - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency) : 0;

    public void Start(int seconds) { deadline = Stopwatch.GetTimestamp() + seconds * Stopwatch.Frequency; running = true; reported = false; }

    public void Stop() { running = false; }

    /// <summary>
    /// True once per Start, on the first poll at or after the deadline.
    /// </summary>
    public bool Poll()
    {
        if (!Expired || reported) return false;
        reported = true;
        return true;
    }
}
