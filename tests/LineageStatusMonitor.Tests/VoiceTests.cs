/*
 * Checks the voice alert layer. This covers spoken texts built from character names and aliases,
 * how SpeechAlerts.Configure normalizes unsupported voices, and how offline voice packs decide
 * they are installed. It also covers the embedded music resource and VoiceSettings' rule and alias
 * fallbacks. SpeechAlerts keeps its options in shared static state, so each test that calls
 * Configure restores a default VoiceSettings in finally.
 */
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.Json;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class VoiceTests
{
    [Fact]
    public void SkillAlertSpeaksTheAliasAfterTheCharacterName()
    {
        // The alias is surrounded by spaces that the spoken text trims away, and AnnounceCharacter
        // puts the name first.
        var settings = new VoiceSettings { AnnounceCharacter = true, Aliases = { ["41"] = " 體魄術 " } };
        try
        {
            SpeechAlerts.Configure(settings);
            // The configured alias replaces the skill's full name in the alert.
            Assert.Equal("騎士，體魄術失效。 ", SpeechAlerts.SkillText("騎士", "41", "體魄強健術"));
            Assert.Equal("騎士，舞火狀態請確認。 ", SpeechAlerts.SkillCheckText("騎士", "154", "舞躍之火"));
            // A blank character name is dropped, leaving only the message.
            Assert.Equal("數量不足", SpeechAlerts.WithCharacter(" ", "數量不足"));
            // Configure keeps its own copy, so a later edit of the caller's object does not leak in.
            settings.AnnounceCharacter = false;
            Assert.True(SpeechAlerts.Options.AnnounceCharacter);
        }
        finally { SpeechAlerts.Configure(new VoiceSettings()); }
    }

    [Fact]
    public void UnsupportedVoicesFallBackAndOfflineVoicesAreValidatedWithoutTheSynthesizer()
    {
        try
        {
            // Male styles and unknown aishell3 speakers go back to the female default.
            SpeechAlerts.Configure(new VoiceSettings { Style = "young", VoiceName = "Microsoft Kangkang" });
            Assert.Equal(("female-all", ""), (SpeechAlerts.Options.Style, SpeechAlerts.Options.VoiceName));
            SpeechAlerts.Configure(new VoiceSettings { VoiceName = "offline:aishell3:999" });
            Assert.Equal("", SpeechAlerts.Options.VoiceName);
            SpeechAlerts.Configure(new VoiceSettings { VoiceName = "offline:aishell3:45" });
            Assert.Equal("offline:aishell3:45", SpeechAlerts.Options.VoiceName);
        }
        finally { SpeechAlerts.Configure(new VoiceSettings()); }
        // DesiredGender maps style names to a gender: mature to male, cute to female.
        Assert.Equal(VoiceGender.Male, SpeechAlerts.DesiredGender("mature"));
        Assert.Equal(VoiceGender.Female, SpeechAlerts.DesiredGender("cute"));
        // An unknown Kokoro voice, and a female aishell3 voice under a male style, fail whatever is installed.
        Assert.False(SpeechAlerts.Validate(new VoiceSettings { VoiceName = "offline:kokoro:nobody" }, out var message));
        Assert.Contains("語音包尚未就緒", message);
        Assert.False(SpeechAlerts.Validate(new VoiceSettings { Style = "mature", VoiceName = "offline:aishell3:45" }, out message));
        Assert.Contains("離線聲線不可用", message);
    }

    [Fact]
    public async Task OfflinePackRefusesArchivesWithAWrongHashAndFilesWithWrongContent()
    {
        var dir = Directory.CreateTempSubdirectory("voice-").FullName;
        try
        {
            // Find reads the speaker number only from the full offline id; a bare number gives
            // null.
            Assert.Equal(45, OfflineVoicePack.Find("offline:aishell3:45").SpeakerId);
            Assert.Null(OfflineVoicePack.Find("45"));
            var pack = new OfflineVoicePack(Path.Combine(dir, "aishell3-1"));
            Assert.False(pack.IsInstalled);
            var archives = new[] { "model.tar.bz2", "managed.nupkg", "runtime.nupkg" }.Select(n => Path.Combine(dir, n)).ToArray();
            foreach (var archive in archives) File.WriteAllText(archive, "not the download");
            // The archives hold dummy text, so the hash checks fail and the install throws without
            // leaving the pack folder behind.
            await Assert.ThrowsAsync<InvalidDataException>(() => pack.InstallArchivesAsync(dir, archives[0], archives[1], archives[2], CancellationToken.None));
            Assert.False(Directory.Exists(pack.Root));
            // Every file present is not enough: each must have its hash.
            Directory.CreateDirectory(pack.Root);
            foreach (var name in new[] { "model.onnx", "lexicon.txt", "tokens.txt", "date.fst", "number.fst", "phone.fst", "speakers.txt", "sherpa-onnx.dll", "sherpa-onnx-c-api.dll", "onnxruntime.dll" })
                File.WriteAllText(Path.Combine(pack.Root, name), "");
            Assert.False(pack.IsInstalled);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void KokoroPackIsInstalledOnlyWhileRuntimeJsonMatchesItsFiles()
    {
        var dir = Directory.CreateTempSubdirectory("kokoro-").FullName;
        try
        {
            Assert.NotNull(KokoroVoicePack.Find("offline:kokoro:zf_xiaoyi"));
            Assert.Null(KokoroVoicePack.Find("zf_xiaoyi"));
            var pack = new KokoroVoicePack(dir);
            Assert.False(pack.IsInstalled);
            // Creates model/voices and keeps the path of model. The loop writes one empty .pt file
            // per listed option, named by the id with the prefix removed.
            var model = Directory.CreateDirectory(Path.Combine(dir, "model", "voices")).Parent!.FullName;
            foreach (var option in KokoroVoicePack.Options)
                File.WriteAllText(Path.Combine(model, "voices", option.Id[KokoroVoicePack.Prefix.Length..] + ".pt"), "");
            File.WriteAllText(Path.Combine(model, "kokoro-v1_0.pth"), "weights");
            var python = Path.Combine(dir, "python.exe");
            File.WriteAllText(python, "");
            // Uppercase hex from Convert.ToHexString. The model hash is lowercased before it is
            // written, while the worker hash is written as computed.
            static string Sha(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
            // The shipped worker is what WorkerSha256 must name.
            var worker = Sha(Path.Combine(AppContext.BaseDirectory, "catalog", "voices", "kokoro-worker.py"));
            // runtime.json names the python path, the model folder, the weights hash and the
            // worker script hash. IsInstalled is read again after each change below.
            void Write(string workerSha) => File.WriteAllText(Path.Combine(dir, "runtime.json"), JsonSerializer.Serialize(new
                { PythonPath = python, ModelRoot = model, ModelSha256 = Sha(Path.Combine(model, "kokoro-v1_0.pth")).ToLowerInvariant(), WorkerSha256 = workerSha }));
            Write(worker);
            // Every listed file is present and both hashes match, so the pack counts as installed.
            Assert.True(pack.IsInstalled);
            // A voice file that goes missing is noticed even after the config was verified.
            File.Delete(Path.Combine(model, "voices", "zf_xiaoyi.pt"));
            Assert.False(pack.IsInstalled);
            File.WriteAllText(Path.Combine(model, "voices", "zf_xiaoyi.pt"), "");
            // With the voice file restored, a worker hash that differs from the shipped script's
            // still makes the pack not installed.
            Write(new string('0', 64));
            Assert.False(pack.IsInstalled);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void StatueMusicIsEmbeddedUnderTheNameThePlayerOpens()
    {
        using var audio = typeof(VoiceSettings).Assembly.GetManifestResourceStream("LineageStatusMonitor.StatueNostalgia.mp3");
        Assert.NotNull(audio);
        // An MPEG-1 Layer III frame header.
        Assert.Equal((0xFF, 0xFB), (audio.ReadByte(), audio.ReadByte()));
        // The cached copy is named and checked by AssetHash, so it must be the embedded file's hash.
        audio.Position = 0;
        Assert.Equal(HiddenMusicPlayer.AssetHash, Convert.ToHexString(SHA256.HashData(audio)));
    }

    [Fact]
    public void RulesFallBackToTheGlobalRepeatAndDecideThePreview()
    {
        // Only HpAlerts is set; MpAlerts and SkillAlerts stay null.
        var settings = new VoiceSettings { RepeatEnabled = true, RepeatSeconds = 30, HpAlerts = new AlertVoiceRule { Enabled = false } };
        Assert.False(settings.Rule("hp").Enabled);
        // Any key but hp and mp is the skill rule; a missing one inherits the global repeat and is not stored.
        var skill = settings.Rule("41");
        // The skill rule inherits the global repeat settings: enabled, repeating every 30 seconds.
        Assert.Equal((true, true, 30), (skill.Enabled, skill.RepeatEnabled, skill.RepeatSeconds));
        Assert.Null(settings.SkillAlerts);
        settings.AnnounceCharacter = true;
        settings.Aliases["154"] = "火舞";
        // With hp off, the preview holds the character name, the mp line, and skill lines for 41
        // and 154. Skill 41 uses its default alias and 154 the alias just set.
        Assert.Equal("測試角色，魔力回滿。體魄失效。火舞失效。", settings.PreviewText());
        settings.MpAlerts = new AlertVoiceRule { Enabled = false };
        settings.SkillAlerts = new AlertVoiceRule { Enabled = false };
        // With every rule off, the preview is empty.
        Assert.Equal("", settings.PreviewText());
        // A null Enabled counts as on.
        settings.SkillAlerts.Enabled = null;
        // With skill alerts back on through a null Enabled, only the two skill lines remain after
        // the name.
        Assert.Equal("測試角色，體魄失效。火舞失效。", settings.PreviewText());
    }

    [Fact]
    public void AliasesFallBackToTheDefaultsAndCopiesShareNothing()
    {
        var settings = new VoiceSettings { Aliases = { ["41"] = "  ", ["25"] = " 通暢術 " }, HpAlerts = new AlertVoiceRule { RepeatSeconds = 20 } };
        // A blank alias falls back to the built-in default, and a set alias is trimmed. An id with
        // no default returns the full name it was given.
        Assert.Equal("體魄", settings.Alias("41", "體魄強健術"));
        Assert.Equal("通暢術", settings.Alias("25", "通暢氣脈術"));
        Assert.Equal("變身", settings.Alias("status-polymorph", "變身狀態"));
        Assert.Equal("未知技能", settings.Alias("9999", "未知技能"));
        // Copy is deep: editing the copy's alias map or rule leaves the original untouched, and a
        // null rule stays null in the copy.
        var copy = settings.Copy();
        copy.Aliases["25"] = "x";
        copy.HpAlerts.RepeatSeconds = 99;
        Assert.Equal((" 通暢術 ", 20), (settings.Aliases["25"], settings.HpAlerts.RepeatSeconds));
        Assert.Null(copy.MpAlerts);
        // With a null alias map, defaults still apply, and copying gives an empty map.
        settings.Aliases = null;
        Assert.Equal("舞火", settings.Alias("154", "舞躍之火"));
        Assert.Empty(settings.Copy().Aliases);
    }
}
