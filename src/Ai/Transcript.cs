using NAudio.Wave;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Whisper.net;

namespace Clip.Ai;

public sealed record TranscriptSegment(TimeSpan Start, TimeSpan End, string Text)
{
    public List<TranscriptWord> Words { get; init; } = new();
}

public sealed record TranscriptWord(TimeSpan Start, TimeSpan End, string Text);

/// Offline speech to text via Whisper.net. One model load per process, jobs queue.
public static class Transcriber
{
    public static bool Available => LocalModels.WhisperInstalled;

    public static TimeSpan LastSpeech { get; private set; }

    private static readonly SemaphoreSlim Busy = new(1, 1);

    // Hallucinations Whisper confidently produces on silence or odd room noise.
    // Matched against the whole normalised line only, so real words are untouched.
    private static readonly Regex NonSpeech = new(@"^[\s\[\(\*♪♫#-]*(music|song|singing|applause|laughter|laughs|silence|blank_audio|noise|typing|keyboard|clicking|beep|inaudible|no speech|sound|bell|static|wind|breathing|sighs)?[^\p{L}\p{N}]*$|^\s*[\[\(\*♪♫].*[\]\)\*♪♫]\s*$",
        RegexOptions.IgnoreCase);
    private static readonly string[] Phantoms =
    [
        "thank you", "thank you.", "thanks for watching!", "thank you for watching.",
        "thank you for watching!", "thanks for watching.", "you", "subtitles by the amara.org community",
        "please subscribe.", "bye.", "bye!", "so", "okay.", "the end."
    ];
    /// Language Whisper detected in the last pass that was not a translation.
    public static string LastLanguage { get; private set; } = "";

    /// Which speech detector the last DetectSpeech call actually used: "silero" or "energy".
    public static string LastDetector { get; private set; } = "";

    /// The loaded model, kept until a different model path is asked for.
    private static WhisperFactory? _factory;
    private static string? _factoryPath;
    private static WhisperVadFactory? _vad;

    /// Any decodable media is fed to Whisper as 16 kHz mono via MediaFoundation.
    public static MemoryStream ToWhisperWav(string path)
    {
        var s = new MemoryStream();
        // ToWaveProvider16 writes 16-bit PCM. The position is rewound so the caller reads from the
        // start.
        using var reader = new MediaFoundationReader(path);   // let go once read, so the file can be deleted
        WaveFileWriter.WriteWavFileToStream(s, Source(reader).ToWaveProvider16());
        s.Position = 0;
        return s;
    }

    private static ISampleProvider Source(MediaFoundationReader reader)
    {
        var sp = reader.ToSampleProvider();
        if (sp.WaveFormat.Channels == 2)
        {
            // Stereo is averaged at half volume per side, so the mono sum cannot exceed the
            // original range.
            sp = new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(sp) { LeftVolume = .5f, RightVolume = .5f };
        }
        else if (sp.WaveFormat.Channels > 2)
        {
            sp = new NAudio.Wave.SampleProviders.MultiplexingSampleProvider([sp], 1); // first channel, where the voice is
        }
        // The Whisper and VAD models expect 16 kHz input, so anything else is resampled.
        return sp.WaveFormat.SampleRate == 16000 ? sp : new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sp, 16000);
    }

    /// The whole file as 16 kHz mono floats, once.
    public static float[] LoadSamples(string path)
    {
        using var reader = new MediaFoundationReader(path);
        var sp = Source(reader);
        var all = new List<float>(16000 * 60);
        var buf = new float[16000];
        int read;
        while ((read = sp.Read(buf, 0, buf.Length)) > 0)
        {
            all.AddRange(buf.AsSpan(0, read).ToArray());
        }
        return all.ToArray();
    }

    /// Speech spans in seconds. Silero when its model is installed, otherwise the energy
    /// floor below. LastDetector records which actually ran.
    public static List<(double S, double E)> DetectSpeech(float[] samples)
    {
        var spans = new List<(double S, double E)>();
        if (LocalModels.VadInstalled)
        {
            try
            {
                // The VAD model is loaded once and reused for later calls.
                _vad ??= WhisperVadFactory.FromPath(LocalModels.VadPath);
                using var v = _vad.CreateBuilder()
                    .WithThreshold(.50f).WithMinSpeechDuration(TimeSpan.FromMilliseconds(250))
                    .WithMinSilenceDuration(TimeSpan.FromMilliseconds(500)).WithSpeechPadding(TimeSpan.FromMilliseconds(200))
                    .Build();
                foreach (var s in v.DetectSpeech(samples))
                {
                    spans.Add((s.Start.TotalSeconds, s.End.TotalSeconds));
                }
                LastDetector = "silero";
                return spans;
            }
            catch
            {
                // Any failure while loading or running Silero falls through to the energy
                // detector.
                spans.Clear(); // a corrupt or truncated VAD file must never be worse than the fallback
            }
        }
        LastDetector = "energy";
        return EnergySpeech(samples);
    }

    /// Energy threshold over 30 ms frames, relative to the room-tone floor of the recording,
    /// so the regions do not depend on the microphone's gain.
    internal static List<(double S, double E)> EnergySpeech(float[] samples)
    {
        // 480 samples at 16 kHz is one 30 ms frame. A trailing partial frame is ignored.
        const int f = 480;
        var n = samples.Length / f;
        var spans = new List<(double S, double E)>();
        if (n == 0)
        {
            return spans;
        }
        var rms = new double[n];
        for (var i = 0; i < n; i++)
        {
            double s = 0;
            for (var k = i * f; k < (i + 1) * f; k++)
            {
                s += samples[k] * samples[k];
            }
            rms[i] = Math.Sqrt(s / f);
        }
        // The frame at index n/10 of the sorted RMS values is the 10th percentile. With fewer than
        // 10 frames it is the quietest frame.
        var roomTone = rms.OrderBy(x => x).ToArray()[n / 10]; // 10th percentile: the room-tone floor
        // The 0.020 floor keeps a near-silent file from turning faint hiss into speech when four
        // times its room tone is tiny.
        var thr = Math.Max(0.020, roomTone * 4); // room tone sits below this
        int start = -1, quiet = 0;
        // The loop runs one step past the last frame so that a span still open at the end of the
        // recording is closed and kept.
        for (var i = 0; i <= n; i++)
        {
            if (i < n && rms[i] > thr)
            {
                if (start < 0) { start = i; } quiet = 0;
            }
            else if (start >= 0 && (++quiet > 16 || i == n)) // 480 ms gap: a breath is not a pause
            {
                // The first quiet frame is the end of speech. Frames from start to end are
                // pad-free speech; at least 8 frames (240 ms) are needed to keep a span.
                var end = i - quiet + 1;
                if (end - start >= 8)
                {
                    // Each span gets 0.2 s of padding on both sides, clamped to the recording.
                    // Example: frames 10 to 30 become 0.10 s to 1.10 s.
                    spans.Add((Math.Max(0, start * .03 - .20), Math.Min(n * .03, end * .03 + .20)));
                }
                start = -1; quiet = 0;
            }
        }
        return spans;
    }

    /// Joins speech spans across gaps of up to maxGap seconds into blocks of at most maxLen seconds.
    internal static List<(double S, double E)> Windows(List<(double S, double E)> spans, double maxGap = 1, double maxLen = 28)
    {
        var merged = new List<(double S, double E)>();
        foreach (var s in spans.OrderBy(x => x.S))
        {
            // Spans are merged only if both the gap and the resulting block length stay within
            // limits. Input order does not matter because of the sort.
            if (merged.Count > 0 && s.S - merged[^1].E <= maxGap && s.E - merged[^1].S <= maxLen)
            {
                merged[^1] = (merged[^1].S, Math.Max(merged[^1].E, s.E));
            }
            else
            {
                merged.Add(s);
            }
        }
        var pieces = new List<(double S, double E)>();
        foreach (var c in merged)
        {
            // A merged block, or a single long detector span, is cut into maxLen pieces. Example:
            // 0 to 70 s becomes 0–28, 28–56 and 56–70.
            for (var t = c.S; t < c.E; t += maxLen)
            {
                pieces.Add((t, Math.Min(c.E, t + maxLen)));
            }
        }
        return pieces;
    }

    /// Drops empty lines, non-speech tags, low-confidence decodes, the usual phantom phrases and repeats.
    internal static bool Keep(string text, float probability, float noSpeech, IReadOnlyList<string> previous)
    {
        if (text.Length == 0 || NonSpeech.IsMatch(text))
        {
            return false;
        }
        if (noSpeech > .6f && probability < .6f)
        {
            return false;
        }
        // A probability of exactly 0 is treated as unknown rather than as low confidence.
        if (probability > 0 && probability < .3f)
        {
            return false;
        }
        var norm = text.Trim().ToLowerInvariant();
        // Phantom phrases survive only when the recogniser was at least 80% confident, so a real
        // "thank you" can still pass.
        if (Phantoms.Contains(norm) && probability < .8f)
        {
            return false;
        }
        // && binds before ||. A line is dropped if it equals the line just kept, or if it was
        // already kept twice anywhere earlier.
        if (previous.Count > 0 && previous[^1] == norm || previous.Count(p => p == norm) >= 2)
        {
            return false;
        }
        return true;
    }

    public static async Task<List<TranscriptSegment>> TranscribeAsync(string mediaPath, IProgress<TimeSpan>? progress = null, CancellationToken ct = default, bool translate = false, string? modelPath = null, string? language = null)
    {
        if (!Available)
        {
            throw new InvalidOperationException("Offline transcription isn't installed. Settings → Speech-to-text → Download.");
        }

        // This serialises jobs so that _factory, LastLanguage and LastSpeech are only touched by
        // one transcription at a time. It is released in the finally block even on cancel or
        // error.
        await Busy.WaitAsync(ct);
        try
        {
            var samples = await Task.Run(() => LoadSamples(mediaPath), ct); // decoded once

            // Windows of speech including short gaps, so a cut mid-phrase does not restart the recogniser.
            var windows = await Task.Run(() => Windows(DetectSpeech(samples)), ct);
            // This is the total length of the speech windows, before the short ones are skipped.
            LastSpeech = TimeSpan.FromSeconds(windows.Sum(s => s.E - s.S));
            var result = new List<TranscriptSegment>();
            if (windows.Count == 0)
            {
                return result;
            }
            if (!translate)
            {
                LastLanguage = "";
            }

            var model = modelPath ?? LocalModels.WhisperPath;
            if (_factory is null || _factoryPath != model)
            {
                // The previous model is disposed before loading another one, so only one model is
                // held at a time.
                _factory?.Dispose(); _factory = WhisperFactory.FromPath(model); _factoryPath = model;
            }
            var lang = language ?? AiSettings.Load().SpeechLanguage;
            var b = _factory.CreateBuilder()
                .WithLanguage(string.IsNullOrWhiteSpace(lang) ? "auto" : lang)
                .WithThreads(Math.Max(2, Environment.ProcessorCount / 2))
                .WithNoContext()                 // no conditioning on previous windows
                .WithNoSpeechThreshold(.6f)
                .WithLogProbThreshold(-1.0f)
                .WithEntropyThreshold(2.4f)
                .WithTemperature(0).WithTemperatureInc(.2f) // failed windows retry 0.2 hotter
                .WithProbabilities()
                .WithTokenTimestamps(); // words save measured boundaries for the captions
            if (translate)
            {
                b = b.WithTranslate();
            }

            using var processor = b.Build();
            var said = new List<string>();
            foreach (var (st, end) in windows)
            {
                var from = (int)(st * 16000);
                var to = Math.Min(samples.Length, (int)(end * 16000));
                // Windows shorter than 4000 samples (0.25 s) are skipped.
                if (to - from < 4000)
                {
                    continue;
                }
                // Slices under 17600 samples (1.1 s) are zero-padded at the end. The speech stays
                // at offset 0, so timings are unchanged.
                var slice = new float[Math.Max(to - from, 17600)]; // pad short tails past a full second, no drop
                Array.Copy(samples, from, slice, 0, to - from);
                var offset = TimeSpan.FromSeconds(st);
                await foreach (var seg in processor.ProcessAsync(slice, ct))
                {
                    // Only the first language reported in a pass is recorded, and only when not
                    // translating.
                    if (!translate && LastLanguage.Length == 0 && !string.IsNullOrWhiteSpace(seg.Language))
                    {
                        LastLanguage = seg.Language;
                    }
                    var text = seg.Text.Trim();
                    if (!Keep(text, seg.Probability, seg.NoSpeechProbability, said))
                    {
                        continue;
                    }
                    said.Add(text.ToLowerInvariant());
                    var absolute = offset + seg.End;
                    // A segment end more than 0.5 s past its window is pulled back to the window
                    // end. Smaller overruns are kept.
                    if (absolute > TimeSpan.FromSeconds(end + .5))
                    {
                        absolute = TimeSpan.FromSeconds(end);
                    }
                    result.Add(new TranscriptSegment(offset + seg.Start, absolute, text) { Words = WordsOf(seg, offset, absolute) });
                    progress?.Report(absolute);
                }
            }
            return result;
        }
        finally
        {
            Busy.Release();
        }
    }

    private static List<TranscriptWord> WordsOf(Whisper.net.SegmentData seg, TimeSpan offset, TimeSpan segEnd)
    {
        var words = new List<TranscriptWord>();
        if (seg.Tokens is null)
        {
            return words;
        }
        var text = ""; long t0 = -1, t1 = -1;
        void Flush()
        {
            var w = text.Trim();
            if (w.Length > 0 && t0 >= 0)
            {
                // A word can outlast the decoded slice if the recogniser hears past it, so bound to the window.
                var a = offset + TimeSpan.FromMilliseconds(t0 * 10);
                var b = offset + TimeSpan.FromMilliseconds(Math.Max(t1, t0) * 10);
                if (b > segEnd)
                {
                    b = segEnd;
                }
                if (a > b)
                {
                    a = b;
                }
                words.Add(new TranscriptWord(a, b, w));
            }
            text = ""; t0 = t1 = -1;
        }
        foreach (var tok in seg.Tokens)
        {
            var tx = tok.Text ?? "";
            // Special and timestamp tokens carry no text for the caption and are skipped.
            if (tx.StartsWith("[_") || tx.StartsWith("<|") || tx.Length == 0)
            {
                continue;
            }
            // A leading space marks the start of a new word. Sub-word pieces without one are
            // appended to the current word.
            if (tx.StartsWith(' ') && text.Length > 0)
            {
                Flush();
            }
            if (t0 < 0)
            {
                t0 = tok.Start;
            }
            t1 = tok.End; text += tx;
        }
        Flush();
        return words;
    }

    public static string WordsPath(string media) => Path.ChangeExtension(media, ".words.json");

    public static void SaveWords(string media, IEnumerable<TranscriptSegment> segs)
    {
        // Segments without word timings are written as a single entry spanning the whole segment,
        // so the file always covers every segment.
        var words = segs.SelectMany(s => s.Words.Count > 0 ? s.Words : new List<TranscriptWord> { new(s.Start, s.End, s.Text) })
            .Select(w => new { s = Math.Round(w.Start.TotalSeconds, 3), e = Math.Round(w.End.TotalSeconds, 3), t = w.Text });
        File.WriteAllText(WordsPath(media), JsonSerializer.Serialize(words));
    }

    public static List<TranscriptWord> LoadWords(string media)
    {
        try
        {
            if (File.Exists(WordsPath(media)))
            {
                return JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(WordsPath(media)))!
                    .Select(e => new TranscriptWord(TimeSpan.FromSeconds(e.GetProperty("s").GetDouble()), TimeSpan.FromSeconds(e.GetProperty("e").GetDouble()), e.GetProperty("t").GetString() ?? ""))
                    .ToList();
            }
        }
        catch
        {
            // Word-timing sidecar is missing or malformed; the transcript still falls back to
            // the segment-level .srt file instead of bailing out entirely.
        }
        var srt = Path.ChangeExtension(media, ".srt"); // older saves: one block per segment becomes a single-word cue
        return File.Exists(srt) ? ParseSrt(File.ReadAllText(srt)).Select(s => new TranscriptWord(s.Start, s.End, s.Text)).ToList() : [];
    }

    // ---------------------------------------------------------------- .srt

    public static List<TranscriptSegment> ParseSrt(string srt)
    {
        var list = new List<TranscriptSegment>();
        // Carriage returns are removed first so that files with CRLF line endings still split into
        // blocks on blank lines.
        foreach (var block in srt.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            var tl = lines.FirstOrDefault(l => l.Contains("-->"));
            if (tl is null)
            {
                continue;
            }
            var parts = tl.Split("-->");
            try
            {
                // All lines after the timing line are joined with spaces into one text. Number
                // lines before it are ignored.
                list.Add(new TranscriptSegment(T(parts[0]), T(parts[1]), string.Join(" ", lines.SkipWhile(l => !l.Contains("-->")).Skip(1)).Trim()));
            }
            catch
            {
                // Malformed cue inside an otherwise readable .srt; drop just that cue, keep the rest.
            }
        }
        return list;

        // Both comma and dot are accepted as the millisecond separator.
        static TimeSpan T(string v) => TimeSpan.ParseExact(v.Trim().Replace('.', ','), @"hh\:mm\:ss\,fff", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string ToText(IEnumerable<TranscriptSegment> segs) => string.Join(" ", segs.Select(s => s.Text)).Trim();

    public static string ToSrt(IEnumerable<TranscriptSegment> segs)
    {
        // Hours come from TotalHours, so times of a day or more do not wrap.
        string T(TimeSpan t) => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";
        var sb = new StringBuilder();
        var i = 1;
        foreach (var s in segs)
        {
            sb.Append($"{i++}\n{T(s.Start)} --> {T(s.End)}\n{s.Text}\n\n");
        }
        return sb.ToString();
    }

    /// One line per segment, with approximate minute:second timestamps, for dropping into chat.
    public static string ToTimestamped(IEnumerable<TranscriptSegment> segs)
        => string.Join("\n", segs.Select(s => $"[{(int)s.Start.TotalMinutes:00}:{s.Start.Seconds:00}] {s.Text}"));

    public static TimeSpan Duration(string path)
    {
        try
        {
            using var r = new MediaFoundationReader(path);
            return r.TotalTime;
        }
        catch
        {
            // Unreadable or empty media file; treat its length as zero rather than fail the import.
            return TimeSpan.Zero;
        }
    }
}
