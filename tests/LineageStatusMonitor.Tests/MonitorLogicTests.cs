/*
 * These tests check the monitor's decision logic against synthetic input. TextEvidenceTracker
 * reads successive snapshots of the last chat lines. It counts only new lines seen twice in
 * adjacent reads, and from those it drives each skill's deadline, end and one-shot flags.
 * Countdown, VitalBar.Fill and VitalAlert are tested on their own. A final test loads the shipped
 * OCR rules and cross-checks them against the buff catalog.
 */
using System.Runtime.Serialization.Json;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class MonitorLogicTests
{
    /// <summary>
    /// Rule "7" has a StackLimit and no end phrases, so it tests stacking; rule "41" tests explicit
    /// ends.
    /// </summary>
    private static List<TextRule> Rules() =>
    [
        new TextRule { Id = "41", Seconds = 1200, StartPhrases = ["體魄強健術生效"], EndPhrases = ["體魄強健術效果消失"] },
        new TextRule { Id = "7", Seconds = 100, StackLimit = 250, StartPhrases = ["神武生效"], EndPhrases = [] },
    ];

    private const string Start41 = "體魄強健術生效", End41 = "體魄強健術效果消失", Start7 = "神武生效";

    [Fact]
    public void ChatStartThenEndDrivesTheSkillEvidenceOnce()
    {
        var tracker = new TextEvidenceTracker(Rules());
        var skill = tracker.Skills["41"];
        // The first read only sets a baseline, so the start line already shown in it never counts.
        tracker.Observe(["a1", "a2", "a3", "a4", Start41], 1);
        Assert.Equal("baseline", tracker.ReaderStatus);
        Assert.Null(skill.Deadline);                                   // a line already there has no age

        // The window moved up by two lines. The three overlapping lines match, and the two new
        // lines are pending, not yet accepted.
        tracker.Observe(["a3", "a4", Start41, "你 好", "體魄 強健術 生效"], 3);   // OCR spacing differs
        Assert.Equal(("confirming", 2, 3), (tracker.ReaderStatus, tracker.PendingLines, tracker.MatchedLines));
        Assert.Null(skill.Deadline);
        // The same two new lines read again confirm them. AcceptedEvents counts both lines, but
        // only one of them matches a rule.
        tracker.Observe(["a3", "a4", Start41, "你好", Start41], 3.5);
        Assert.Equal(("confirmed", 1, 2), (tracker.ReaderStatus, tracker.LastRuleHits, tracker.AcceptedEvents));
        // 1203 is 3 + 1200: the time of the first read is used, not 3.5.
        Assert.Equal(1203, skill.Deadline);                            // from the time the line was first captured
        // Pending holds strictly before the deadline, so it is false at exactly 1203.
        Assert.True(skill.Pending(1000) && !skill.Pending(1203));
        // A frame stamped 2.9 predates the start's capture time of 3, so it counts as older; one
        // stamped at 3 does not.
        Assert.True(skill.IsOlderFrame(2.9) && !skill.IsOlderFrame(3));

        var presence = new BuffPresence(); var repeat = new AlertRepeatGate();
        // ApplyStart returns true only the first time for a given start.
        Assert.True(skill.ApplyStart(presence, repeat));
        Assert.False(skill.ApplyStart(presence, repeat));
        Assert.False(skill.TakeEnd());

        tracker.Observe(["a4", Start41, "你好", Start41, End41], 10);
        // The end line is confirmed by its second read at 10.1, but the deadline becomes 10, the
        // time it was first captured.
        tracker.Observe(["a4", Start41, "你好", Start41, End41], 10.1);
        Assert.True(skill.ExplicitEnd && !skill.Pending(10.1));
        Assert.Equal(10, skill.Deadline);
        // An end is never announced for a frame at negative infinity; at 10.1 it may be.
        Assert.False(skill.CanAnnounceEnd(double.NegativeInfinity));
        Assert.True(skill.CanAnnounceEnd(10.1));
        // TakeEnd hands the end out once. After the end, ApplyStart no longer fires.
        Assert.True(skill.TakeEnd());
        Assert.False(skill.TakeEnd());
        Assert.False(skill.ApplyStart(presence, repeat));
        Assert.Equal(End41, skill.LastText);

        // ForgetEnd clears the end flag and the deadline.
        tracker.ForgetEnd("41");
        Assert.False(skill.ExplicitEnd || skill.CanAnnounceEnd(11));
        Assert.Null(skill.Deadline);
    }

    [Fact]
    public void TrackerAcceptsOnlyLinesSeenTwiceInAdjacentReads()
    {
        var tracker = new TextEvidenceTracker(Rules());
        var skill = tracker.Skills["7"];
        var log = new List<string> { "a0", "a1", "a2", "a3", "a4" };
        // Read mimics a chat box showing the last five lines of a growing log.
        string[] Read() => log.TakeLast(5).ToArray();
        // Say adds a line and reads it twice half a second apart, so every line it adds is
        // confirmed.
        void Say(string line, double at) { log.Add(line); tracker.Observe(Read(), at); tracker.Observe(Read(), at + .5); }
        tracker.Observe(Read(), 0);

        // A start adds its seconds to what is left, capped at StackLimit.
        Say(Start7, 10);
        Assert.Equal(110, skill.Deadline);
        Say(Start7, 20);
        // At 20, 90 seconds are left, and adding 100 gives 210.
        Assert.Equal(210, skill.Deadline);                             // 90 left + 100
        Say(Start7, 30);
        // At 30, 180 are left and 100 more would make 280 remaining, but StackLimit caps it at
        // 250, so the deadline is 30 + 250.
        Assert.Equal(280, skill.Deadline);                             // 180 + 100, but 250 at most
        Assert.True(skill.ApplyStart(new BuffPresence(), new AlertRepeatGate()));

        // A header line at the top is skipped.
        tracker.Observe(["一般", "a4", Start7, Start7, Start7], 31);
        // The header line "一般" at the top is counted apart and not matched, so only the four lines
        // below it match.
        Assert.Equal(("unchanged", 1, 4), (tracker.ReaderStatus, tracker.HeaderLines, tracker.MatchedLines));

        // A new line misread once is dropped; read right the next time, it is pending again.
        tracker.Observe(["a4", Start7, Start7, Start7, "你女子"], 40);
        tracker.Observe(["a4", Start7, Start7, Start7, "你好"], 41);
        // The misread is dropped and the correct line starts pending again, so AcceptedEvents
        // stays at 3.
        Assert.Equal(("confirming", 1, 3), (tracker.ReaderStatus, tracker.PendingLines, tracker.AcceptedEvents));

        // A gap, too few lines or no overlap start a new baseline whose lines never count.
        tracker.Gap();
        tracker.Observe(["a4", Start7, Start7, Start7, "你好"], 42);
        // After Gap, the three visible start lines are seen but not counted.
        Assert.Equal(("baseline", 3), (tracker.ReaderStatus, tracker.VisibleRuleHits));
        // Two lines are too few to compare; three are enough.
        tracker.Observe(["a4", Start7], 43);
        Assert.Equal("too_few_lines", tracker.ReaderStatus);
        tracker.Observe(["b1", "b2", "b3"], 44);
        tracker.Observe(["c1", "c2", Start7], 45);
        // The read at 44 shares no line with the read at 45, so the tracker reports no_overlap.
        Assert.Equal("no_overlap", tracker.ReaderStatus);
        tracker.Observe(["c1", "c2", Start7], 46);
        // The start line that first appeared in a no-overlap read is part of the new baseline and
        // never counts, so the deadline and the count stay where they were.
        Assert.Equal(("unchanged", 280.0, 3), (tracker.ReaderStatus, skill.Deadline!.Value, tracker.AcceptedEvents));
    }

    [Fact]
    public void CountdownReportsExpiryOnceAndStopClearsIt()
    {
        var timer = new Countdown();
        timer.Start(60);
        Assert.True(timer.Active && !timer.Expired && !timer.Poll());
        Assert.InRange(timer.Remaining, 59, 60);
        // Start(0) expires at once. Poll reports the expiry only once.
        timer.Start(0);
        Assert.True(timer.Expired && !timer.Active);
        Assert.True(timer.Poll());
        Assert.False(timer.Poll());
        // Stop clears both flags and sets Remaining to 0.
        timer.Stop();
        Assert.False(timer.Expired || timer.Active);
        Assert.Equal(0, timer.Remaining);
    }

    // A 50x6 strip: the first `fill` columns in colour, the rest dark, `noise` columns of grey.
    private static byte[] Bar(int fill, byte b, byte g, byte r, int noise = 0)
    {
        var pixels = new byte[50 * 6 * 4];
        for (int y = 0; y < 6; y++)
            for (int x = 0; x < 50; x++)
            {
                int i = (y * 50 + x) * 4;
                // Fill is checked first, so colour columns win over noise columns where the two
                // overlap.
                var (pb, pg, pr) = x < fill ? (b, g, r) : x >= 50 - noise ? ((byte)128, (byte)128, (byte)128) : ((byte)20, (byte)15, (byte)15);
                pixels[i] = pb; pixels[i + 1] = pg; pixels[i + 2] = pr; pixels[i + 3] = 255;
            }
        return pixels;
    }

    [Fact]
    public void BarFillIsReadFromPixels()
    {
        // 30 red columns of 50 read as 60 percent.
        Assert.Equal(60, VitalBar.Fill(Bar(30, 30, 30, 200), 50, 6, blue: false));
        Assert.Equal(100, VitalBar.Fill(Bar(50, 210, 60, 40), 50, 6, blue: true));
        Assert.Null(VitalBar.Fill(Bar(30, 30, 30, 200), 50, 6, blue: true));     // red is no MP bar
        Assert.Null(VitalBar.Fill(Bar(0, 0, 0, 0), 50, 6, blue: false));         // all dark: a black frame
        // With 5 grey columns the fill is still read as 20 of 50 = 40. With 6 grey columns the
        // reading is refused.
        Assert.Equal(40, VitalBar.Fill(Bar(20, 30, 30, 200, noise: 5), 50, 6, blue: false));
        Assert.Null(VitalBar.Fill(Bar(20, 30, 30, 200, noise: 6), 50, 6, blue: false));
    }

    [Fact]
    public void VitalAlertNeedsTwoReadingsAndReArmsFiveBeyondTheThreshold()
    {
        var hp = new VitalAlert(); double t = 0;
        // The threshold is 40 and the repeat interval is 3. Time advances 1 per call, so the
        // second 39 below falls at t = 17.
        bool Hp(double? v, bool repeat = false) => hp.Observe(v, 40, false, t += 1, repeat, 3);
        Assert.False(Hp(30));
        Assert.True(Hp(30));
        Assert.False(Hp(30));                                          // once, while it holds
        // Every call in these chains returns false, so || evaluates all of them in order.
        Assert.False(Hp(40) || Hp(40) || Hp(30) || Hp(30));            // equal is the other side, but not 5 past
        // 44 is short of the re-arm level of 45, and the null between the two 45s breaks the pair,
        // so the 30s stay silent.
        Assert.False(Hp(44) || Hp(45) || Hp(null) || Hp(45) || Hp(30) || Hp(30)); // unknown breaks the re-arm pair
        // 45 then 46 are two readings in a row at 5 past the threshold, so the alert re-arms.
        Assert.False(Hp(45)); Assert.False(Hp(46));
        Assert.False(Hp(39));
        Assert.True(Hp(39));
        Assert.False(Hp(20, true) || Hp(20, true));                    // repeat: every 3 s while it holds
        // The repeat fires at t = 20, 3 seconds after the alert at t = 17.
        Assert.True(Hp(20, true));

        var above = new VitalAlert();
        // With above true, 80 equals the threshold and breaks the pair, so only 90 and then 95
        // fire.
        Assert.False(above.Observe(90, 80, true, 1, false, 10) || above.Observe(80, 80, true, 2, false, 10) || above.Observe(90, 80, true, 3, false, 10));
        Assert.True(above.Observe(95, 80, true, 4, false, 10));
        // A null reading returns false and clears Active.
        Assert.False(above.Observe(null, 80, true, 5, false, 10));
        Assert.False(above.Active);
    }

    [Fact]
    public void ShippedRulesLoadAndPassStartsCheck()
    {
        using var stream = File.OpenRead(Path.Combine(BuffCatalog.DirectoryPath, "ocr", "rules.json"));
        var rules = (List<TextRule>)new DataContractJsonSerializer(typeof(List<TextRule>)).ReadObject(stream);
        // Each shipped rule needs an Id, Seconds from 1 to 86400, and a StackLimit from 0 to
        // 86400.
        Assert.False(rules.Exists(r => r == null || string.IsNullOrEmpty(r.Id) || r.Seconds < 1 || r.Seconds > 86400 || r.StackLimit is < 0 or > 86400));
        // Every timed skill of the catalog has a rule, and every rule names a catalog entry.
        var skills = BuffCatalog.Load().Where(e => e.Category == "skill" && e.Duration > 0).Select(e => e.Id).Order();
        Assert.Equal(skills, new TextEvidenceTracker(rules).Skills.Keys.Order());
        // Unlike rule "7" in Rules(), every shipped rule must have both start and end phrases.
        Assert.All(rules, r => Assert.True(r.StartPhrases.Length > 0 && r.EndPhrases.Length > 0));
    }
}
