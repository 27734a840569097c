using Clip.Ai;
using Xunit;

namespace Clip.Tests;

public class AiJsonTests
{
    [Fact]
    public void FindsTheFirstWholeObjectInProseFencesAndStrings()
    {
        using var fenced = AiJson.Extract("Sure! ```json\n{\"title\":\"a } b\",\"n\":{\"x\":\"\\\"{\"}}\n``` done");
        Assert.Equal("a } b", fenced!.RootElement.GetProperty("title").GetString());
        Assert.Equal("\"{", fenced.RootElement.GetProperty("n").GetProperty("x").GetString());
        // a broken candidate is skipped for the next one
        using var next = AiJson.Extract("{not json} then {\"ok\":1}");
        Assert.Equal(1, next!.RootElement.GetProperty("ok").GetInt32());
        // a stray brace in the prose that never closes
        using var stray = AiJson.Extract("Use the { format:\n{\"ok\":2}");
        Assert.Equal(2, stray!.RootElement.GetProperty("ok").GetInt32());
        // a reply cut off mid-object, even with a whole object nested inside it
        Assert.Null(AiJson.Extract("{\"items\":[{\"category\":\"email\"},{\"category\":\"name\",\"text\":\"Jo"));
    }
}

public class TranscriptTests
{
    [Fact]
    public void SrtRoundTripsAndWordsFallBackToIt()
    {
        var segs = new List<TranscriptSegment>
        {
            new(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3), "Hello there."),
            new(TimeSpan.FromHours(1) + TimeSpan.FromMilliseconds(7), TimeSpan.FromHours(1) + TimeSpan.FromSeconds(2), "An hour in."),
        };
        var srt = Transcriber.ToSrt(segs);
        Assert.Contains("01:00:00,007 --> 01:00:02,000", srt);
        var back = Transcriber.ParseSrt(srt.Replace("\n", "\r\n"));
        Assert.Equal(segs.Select(s => (s.Start, s.End, s.Text)), back.Select(s => (s.Start, s.End, s.Text)));

        var dir = Directory.CreateTempSubdirectory().FullName;
        var media = Path.Combine(dir, "talk.mp4");
        File.WriteAllText(Path.ChangeExtension(media, ".srt"), srt);
        Assert.Equal(["Hello there.", "An hour in."], Transcriber.LoadWords(media).Select(w => w.Text));
        Transcriber.SaveWords(media, segs);
        Assert.Equal(segs[1].End, Transcriber.LoadWords(media)[1].End);
    }

    [Fact]
    public void KeepDropsNonSpeechPhantomsAndRepeats()
    {
        var said = new List<string>();
        Assert.False(Transcriber.Keep("[Music]", .9f, .1f, said));
        Assert.False(Transcriber.Keep("♪ la la ♪", .9f, .1f, said));
        Assert.False(Transcriber.Keep("Thank you.", .5f, .1f, said));
        Assert.True(Transcriber.Keep("Thank you.", .9f, .1f, said));
        Assert.False(Transcriber.Keep("Anything", .2f, .1f, said));
        Assert.False(Transcriber.Keep("Quiet", .5f, .7f, said));
        said.Add("next slide");
        Assert.False(Transcriber.Keep("Next slide", .9f, .1f, said));
        said.Add("other");
        Assert.True(Transcriber.Keep("Next slide", .9f, .1f, said));
        said.Add("next slide"); said.Add("other");
        Assert.False(Transcriber.Keep("Next slide", .9f, .1f, said));
    }

    [Fact]
    public void SpeechIsFoundByEnergyThenJoinedAndCutIntoPieces()
    {
        // 16 kHz: silence, a tone over frames 40..69 (30 ms each), silence; 0.2 s padding each side
        var samples = new float[48000];
        for (int i = 480 * 40; i < 480 * 70; i++) samples[i] = 0.5f * MathF.Sin(i * 0.3f);
        var span = Assert.Single(Transcriber.EnergySpeech(samples));
        Assert.Equal((1.0, 2.3), (Math.Round(span.S, 6), Math.Round(span.E, 6)));
        // spans under 1 s apart join; a 70 s block is cut into 28 s pieces
        Assert.Equal([(0, 4), (10, 12), (100, 128), (128, 156), (156, 170)],
            Transcriber.Windows([(2.5, 4), (0, 2), (10, 12), (100, 170)]));
    }
}

[Collection("LocalModels")]
public class LocalModelsTests
{
    /// <summary>A model mirror on 127.0.0.1 serving the VAD and the tiny model; ranges honoured unless told not to.</summary>
    sealed class Mirror : IDisposable
    {
        public readonly byte[] Vad = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        public readonly byte[] Tiny = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
        public bool IgnoreRanges;
        public string? WrongSha;
        public readonly List<string?> Ranges = new();
        readonly LocalServer _server;

        public Mirror()
        {
            _server = new LocalServer(async ctx =>
            {
                var path = ctx.Request.Url!.AbsolutePath;
                byte[] Sha(byte[] b) => System.Security.Cryptography.SHA256.HashData(b);
                string Entry(string file, byte[] b) => $$"""{"type":"file","path":"{{file}}","size":{{b.Length}},"lfs":{"oid":"{{WrongSha ?? Convert.ToHexString(Sha(b)).ToLowerInvariant()}}","size":{{b.Length}}""" + "}}";
                if (path == "/api/models/ggml-org/whisper-vad/tree/main")
                    await LocalServer.Reply(ctx, $"[{Entry("ggml-silero-v5.1.2.bin", Vad)}]");
                else if (path == "/api/models/ggerganov/whisper.cpp/tree/main")
                    await LocalServer.Reply(ctx, $"[{Entry("ggml-tiny.bin", Tiny)}]");
                else
                {
                    var body = path.EndsWith("ggml-tiny.bin") ? Tiny : Vad;
                    var range = ctx.Request.Headers["Range"];
                    lock (Ranges) Ranges.Add(range);
                    if (range != null && !IgnoreRanges)
                    {
                        var from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                        ctx.Response.StatusCode = 206;
                        await ctx.Response.OutputStream.WriteAsync(body.AsMemory(from));
                    }
                    else await ctx.Response.OutputStream.WriteAsync(body);
                }
            });
            LocalModels.HubBase = _server.Url;
            LocalModels.RootOverride = Directory.CreateTempSubdirectory().FullName;
        }

        public void Dispose() { _server.Dispose(); LocalModels.RootOverride = null; }
    }

    static LocalModels.SpeechModel Tiny => LocalModels.Model("tiny");

    [Fact]
    public async Task DownloadsTheChosenModelAndTheVadWithMarkers()
    {
        using var m = new Mirror();
        var seen = new List<LocalModels.Progress>();
        await LocalModels.InstallAsync(Tiny, new SyncProgress(seen.Add), default);
        Assert.True(LocalModels.Installed(Tiny) && LocalModels.VadInstalled);
        Assert.Equal(m.Tiny, File.ReadAllBytes(LocalModels.PathOf(Tiny)));
        Assert.Equal(m.Vad, File.ReadAllBytes(LocalModels.VadPath));
        Assert.Equal(m.Tiny.Length, seen[^1].Done);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ResumesAPartialDownloadEvenWhenTheServerIgnoresRanges(bool ignore)
    {
        using var m = new Mirror { IgnoreRanges = ignore };
        var dest = LocalModels.PathOf(Tiny);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.WriteAllBytes(dest + ".part", m.Tiny[..20000]);
        await LocalModels.InstallAsync(Tiny, null, default);
        Assert.Contains("bytes=20000-", m.Ranges);
        Assert.Equal(m.Tiny, File.ReadAllBytes(dest));
        Assert.True(LocalModels.Installed(Tiny));
    }

    [Fact]
    public async Task ShaMismatchLeavesNothingInstalled()
    {
        using var m = new Mirror { WrongSha = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => LocalModels.InstallAsync(Tiny, null, default));
        Assert.False(LocalModels.VadInstalled);
        Assert.False(File.Exists(LocalModels.VadPath + ".part"));
    }

    [Fact]
    public void TheLargestFinishedInstallIsUsedAndUnknownIdsMeanBase()
    {
        using var m = new Mirror();
        var small = LocalModels.Model("small");
        var turbo = LocalModels.PathOf(LocalModels.Model("turbo"));
        Directory.CreateDirectory(Path.GetDirectoryName(turbo)!);
        File.WriteAllText(turbo, "");                                  // no .complete marker: not finished
        File.WriteAllText(LocalModels.PathOf(small), "");
        File.WriteAllText(LocalModels.PathOf(small) + ".complete", "");
        Assert.Equal(small, LocalModels.Usable);
        Assert.Equal("base", LocalModels.Model("large-v9").Id);
    }

    sealed class SyncProgress(Action<LocalModels.Progress> report) : IProgress<LocalModels.Progress>
    {
        public void Report(LocalModels.Progress value) => report(value);
    }
}

[Collection("AppPaths")]
public class AiSettingsTests
{
    [Fact]
    public void SavesAndLoadsWithoutTheEnvironmentKeyOrComputedMembers()
    {
        var was = Library.AppPaths.DataDir;
        Library.AppPaths.DataDir = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "sk-ant-from-env");
        try
        {
            var s = AiSettings.Load();
            s.Provider = "custom"; s.CustomApiKey = "sk-typed"; s.PrivateDetails = "Ask"; s.Presets.Add(new CapturePreset { Name = "P", Folder = "D:\\x" });
            Assert.Equal("sk-ant-from-env", s.EffectiveKey);
            s.Save();
            var text = File.ReadAllText(Library.AppPaths.SettingsPath);
            Assert.DoesNotContain("sk-ant-from-env", text);
            Assert.DoesNotContain("EffectiveKey", text);
            Assert.Contains("\"CustomApiKey\": \"sk-typed\"", text);

            var back = AiSettings.Load();
            Assert.Equal(("custom", "Ask", "D:\\x"), (back.Provider, back.PrivateMode, back.Presets[0].Folder));
            back.Save();
            Assert.Equal(text, File.ReadAllText(Library.AppPaths.SettingsPath));

            File.WriteAllText(Library.AppPaths.SettingsPath, "{ not json");
            Assert.Equal("auto", AiSettings.Load().Provider);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
            Library.AppPaths.DataDir = was;
        }
    }
}

public class DocReaderTests
{
    [Fact]
    public void WordParagraphsBecomeLinesAndEntitiesAreDecoded()
    {
        var docx = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.docx");
        using (var zip = System.IO.Compression.ZipFile.Open(docx, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document><w:body><w:p><w:r><w:t>Tom &amp; Jerry</w:t></w:r></w:p>" +
                    "<w:p><w:r><w:t>a</w:t><w:tab/><w:t>&lt;b&gt;</w:t></w:r></w:p></w:body></w:document>");
        Assert.Equal("Tom & Jerry\na\t<b>", DocReader.Docx(docx));
    }
}
