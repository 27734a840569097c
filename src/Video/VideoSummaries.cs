using System.Text.Json;
using Clip.Ai;

namespace Clip.Video;

/// <summary>Title, short summary, key points and a message to send with the link, for a recording.</summary>
public sealed record VideoSummary(string Title, string Summary, List<string> Points, string Message, bool ByAi);

/// <summary>
/// A recording's title and summary (by the AI, or from its first words) and its captions in other
/// languages, kept beside the video: &lt;name&gt;.summary.json and &lt;name&gt;.&lt;lang&gt;.srt.
/// </summary>
public static class VideoSummaries
{
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en", "English"), ("de", "German"), ("fr", "French"), ("es", "Spanish"), ("it", "Italian"), ("pt", "Portuguese"),
        ("nl", "Dutch"), ("pl", "Polish"), ("sv", "Swedish"), ("ro", "Romanian"), ("tr", "Turkish"), ("uk", "Ukrainian"),
        ("ru", "Russian"), ("ar", "Arabic"), ("hi", "Hindi"), ("ja", "Japanese"), ("ko", "Korean"), ("zh", "Chinese"),
    ];

    static string SummaryPath(string video) => Path.ChangeExtension(video, ".summary.json");

    public static string CaptionsPath(string video, string lang) => Path.ChangeExtension(video, "." + lang + ".srt");

    public static VideoSummary? Load(string video)
    {
        try { return JsonSerializer.Deserialize<VideoSummary>(File.ReadAllText(SummaryPath(video))); }
        catch { return null; }
    }

    public static IReadOnlyList<string> CaptionLanguages(string video)
        => Languages.Select(l => l.Code).Where(c => File.Exists(CaptionsPath(video, c))).ToList();

    public static string MessageWithLink(VideoSummary? s, string url, string fallbackTitle)
        => (s?.Message is { Length: > 0 } m ? m : fallbackTitle) + "\n" + url;

    const string SummarySystem = "You write the title and summary for a screen recording from its transcript. " +
        "Return {\"title\": at most 8 words, \"summary\": 1-2 sentences, \"points\": 2-5 short key points, " +
        "\"message\": one friendly sentence to send with the link}. Only what is said; never invent details. " +
        "Answer with one JSON object and nothing else.";

    /// <summary>Written by the AI when one is set up (else, or when it fails, from the first words), and saved.</summary>
    public static async Task<VideoSummary> MakeAsync(string video, IReadOnlyList<TranscriptSegment> segs, IAiService? ai = null, CancellationToken ct = default)
    {
        VideoSummary? made = null;
        if (ai is { Configured: true })
            try
            {
                using var j = AiJson.Extract(await ai.AskAsync(SummarySystem, Transcriber.ToTimestamped(segs), ct: ct));
                if (j?.RootElement is { ValueKind: JsonValueKind.Object } r)
                {
                    string S(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
                    var points = r.TryGetProperty("points", out var p) && p.ValueKind == JsonValueKind.Array
                        ? p.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList() : new List<string>();
                    if (S("title").Length > 0) made = new VideoSummary(S("title"), S("summary"), points, S("message"), true);
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        made ??= Offline(video, segs);
        File.WriteAllText(SummaryPath(video), JsonSerializer.Serialize(made));
        return made;
    }

    /// <summary>The first sentence (at most 12 words) as the title, the start of what is said as the summary.</summary>
    static VideoSummary Offline(string video, IReadOnlyList<TranscriptSegment> segs)
    {
        var text = Transcriber.ToText(segs);
        var first = text.Split(['.', '!', '?'], 2)[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var title = first.Length == 0 ? Path.GetFileNameWithoutExtension(video) : string.Join(" ", first.Take(12));
        var summary = text.Length <= 300 ? text : text[..300].TrimEnd() + "…";
        return new VideoSummary(title, summary, new List<string>(), "Here's a short video: " + title, false);
    }

    const int Batch = 20;

    /// <summary>Every caption line translated (in batches), timings kept; writes the .srt and returns its path.</summary>
    public static async Task<string> TranslateAsync(string video, IReadOnlyList<TranscriptSegment> segs, string lang, IAiService? ai, IProgress<double>? progress, CancellationToken ct = default)
    {
        if (ai is not { Configured: true }) throw new InvalidOperationException("Captions in other languages need AI. Add a key in Settings → AI.");
        var name = Languages.FirstOrDefault(l => l.Code == lang).Name ?? lang;
        var done = new List<TranscriptSegment>();
        for (int i = 0; i < segs.Count; i += Batch)
        {
            var part = segs.Skip(i).Take(Batch).ToList();
            var system = $"You translate video subtitles into {name}. Return {{\"translations\": [exactly {part.Count} strings]}}, one per input line, in order. " +
                         "Answer with one JSON object and nothing else.";
            using var j = AiJson.Extract(await ai.AskAsync(system, JsonSerializer.Serialize(part.Select(s => s.Text)), ct: ct));
            var lines = j != null && j.RootElement.TryGetProperty("translations", out var t) && t.ValueKind == JsonValueKind.Array
                ? t.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : "").ToList() : new List<string>();
            if (lines.Count != part.Count) throw new InvalidOperationException($"The AI returned {lines.Count} lines for {part.Count}. Try again.");
            done.AddRange(part.Select((s, k) => s with { Text = lines[k] }));
            progress?.Report((double)done.Count / segs.Count);
        }
        var path = CaptionsPath(video, lang);
        File.WriteAllText(path, Transcriber.ToSrt(done));
        return path;
    }
}
