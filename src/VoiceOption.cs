/*
 * Holds one selectable voice entry, with ToString returning Name for display in lists.
 */
using System.Speech.Synthesis;

namespace LineageStatusMonitor;

public sealed class VoiceOption
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public VoiceGender Gender { get; set; }
    public int SpeakerId { get; set; }
    public string? Category { get; set; }
    public override string? ToString() => Name;
}
