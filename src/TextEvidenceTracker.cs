using System.Runtime.Serialization;

namespace LineageStatusMonitor;

/// <summary>
/// One entry of catalog/ocr/rules.json: the chat phrases that mark a skill's start and end. Id is
/// a BuffEntry id; StackLimit caps the seconds a repeated start may add up to (null: a new start
/// restarts the countdown).
/// </summary>
[DataContract]
public sealed class TextRule
{
    [DataMember(Name = "id")] public string Id;
    [DataMember(Name = "seconds")] public int Seconds;
    [DataMember(Name = "stack_limit")] public int? StackLimit;
    [DataMember(Name = "start")] public string[] StartPhrases;
    [DataMember(Name = "end")] public string[] EndPhrases;
}

/// <summary>
/// Lines up each chat read with the last one by their overlapping lines. Lines below the overlap
/// are new; they are accepted only when the next read shows them again, and then the matching
/// rules are applied at the time the lines were first captured. Lines present at a baseline are
/// of unknown age and never applied.
/// </summary>
public sealed class TextEvidenceTracker
{
    /// <summary>
    /// Fewer lines than MinLines cannot be lined up; an overlap needs MinOverlap lines; up to
    /// MaxHeader lines at the top of a read (tab header, half-cut line) may be skipped.
    /// </summary>
    private const int MinLines = 3, MinOverlap = 2, MaxHeader = 2;
    private readonly List<TextRule> rules;
    private string[]? previous;
    private string[] pending = [];
    private double pendingAt;
    public readonly Dictionary<string, SkillTimeEvidence> Skills = new();
    public string ReaderStatus { get; private set; } = "baseline";
    public int LastLineCount { get; private set; }
    public int AcceptedEvents { get; private set; }
    public int LastRuleHits { get; private set; }
    public int VisibleRuleHits { get; private set; }
    public int MatchedLines { get; private set; }
    public int HeaderLines { get; private set; }
    public int PendingLines => pending.Length;

    public TextEvidenceTracker(List<TextRule> textRules)
    {
        rules = textRules;
        foreach (var rule in rules) if (!Skills.ContainsKey(rule.Id)) Skills[rule.Id] = new SkillTimeEvidence();
    }

    /// <summary>
    /// OCR spacing varies between reads, so lines and phrases are compared without whitespace.
    /// </summary>
    private static string Clean(string text) => string.Concat((text ?? "").Where(c => !char.IsWhiteSpace(c)));

    public void Observe(string[] lines, double capturedAt)
    {
        var read = (lines ?? []).Select(Clean).Where(line => line.Length > 0).ToArray();
        LastLineCount = read.Length; LastRuleHits = 0;
        VisibleRuleHits = read.Count(line => rules.Any(rule => Marks(rule.StartPhrases, line) || Marks(rule.EndPhrases, line)));
        if (read.Length < MinLines) { Gap(); ReaderStatus = "too_few_lines"; return; }
        if (previous is null) { previous = read; MatchedLines = HeaderLines = 0; ReaderStatus = "baseline"; return; }
        // When the last read's new lines were misread they spoil the overlap; lining up with the
        // older part alone drops them, and the lines below the overlap are new again.
        bool full = Align(previous, read, out int header, out int overlap);
        if (!full && (pending.Length == 0 || !Align(previous[..^pending.Length], read, out header, out overlap)))
        { previous = read; pending = []; MatchedLines = HeaderLines = 0; ReaderStatus = "no_overlap"; return; }
        // The pending lines end the last read, so those inside the overlap were seen twice.
        var confirmed = full ? pending[^Math.Min(pending.Length, overlap)..] : [];
        foreach (var line in confirmed) Apply(line, pendingAt);
        AcceptedEvents += confirmed.Length;
        pending = read[(header + overlap)..]; pendingAt = capturedAt; previous = read;
        MatchedLines = overlap; HeaderLines = header;
        ReaderStatus = pending.Length > 0 ? "confirming" : confirmed.Length > 0 ? "confirmed" : "unchanged";
    }

    /// <summary>
    /// The longest overlap wins, then the fewest skipped header lines: the end of the last read
    /// must reappear in this read, starting at one of its first lines.
    /// </summary>
    private static bool Align(string[] last, string[] read, out int header, out int overlap)
    {
        for (overlap = Math.Min(last.Length, read.Length); overlap >= MinOverlap; overlap--)
            for (header = 0; header <= MaxHeader && header + overlap <= read.Length; header++)
                if (last.AsSpan(last.Length - overlap).SequenceEqual(read.AsSpan(header, overlap))) return true;
        header = overlap = 0;
        return false;
    }

    private static bool Marks(string[] phrases, string line) => phrases != null && phrases.Any(p => Clean(p).Length > 0 && line.Contains(Clean(p)));

    /// <summary>
    /// An end phrase takes precedence when a line holds both.
    /// </summary>
    private void Apply(string line, double at)
    {
        foreach (var rule in rules)
        {
            if (Marks(rule.EndPhrases, line)) Skills[rule.Id].End(at, line);
            else if (Marks(rule.StartPhrases, line)) Skills[rule.Id].Start(at, rule.Seconds, rule.StackLimit, line);
            else continue;
            LastRuleHits++;
        }
    }

    /// <summary>
    /// Adjacency is lost (capture failure, resize, chat interaction): the next read is a new
    /// baseline and unconfirmed lines are dropped. Skill evidence is kept.
    /// </summary>
    public void Gap() { previous = null; pending = []; }

    /// <summary>
    /// The chat can no longer vouch for this skill's end; the icon decides from here.
    /// </summary>
    public void ForgetEnd(string id) { if (Skills.TryGetValue(id, out var evidence)) evidence.ForgetEnd(); }
}
