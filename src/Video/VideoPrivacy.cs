using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Vision;

namespace Clip.Video;

/// <summary>
/// Finds private details shown in a video (and spoken in it) on this PC, and makes a copy with
/// them covered exactly while they are on screen and the spoken ones silenced. The result is kept,
/// so a second run on the same file reuses it.
/// </summary>
public static class VideoPrivacy
{
    /// <summary>Whether anything was covered, the file to use (the input itself when nothing was), and what was found.</summary>
    public sealed record Result(bool Changed, string Path, List<RedactHit> Finds);

    /// <summary>How many frames the last run read the text of.</summary>
    public static int LastReads { get; private set; }

    public static string Describe(IEnumerable<RedactHit> finds) => Privacy.Describe(finds);

    sealed record SavedHit(string Category, string Text, double X, double Y, double W, double H);
    sealed record Saved(string Stamp, bool Changed, List<SavedHit> Finds);

    // A frame is read again only after the picture changed, and at most every 0.2 s.
    const double MinGap = 0.2;
    const int Block = 8;

    public static async Task<Result> CoverAsync(string video, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var info = new FileInfo(video);
        // The transcript's time too: spoken details are found in it, so a later transcript reads again.
        string stamp = $"{info.Length}:{info.LastWriteTimeUtc.Ticks}:{File.GetLastWriteTimeUtc(Transcriber.WordsPath(video)).Ticks}:{File.GetLastWriteTimeUtc(System.IO.Path.ChangeExtension(video, ".srt")).Ticks}";
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Solvivan covered");
        string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(video).ToLowerInvariant())))[..16];
        string output = System.IO.Path.Combine(dir, key + ".mp4"), saved = System.IO.Path.Combine(dir, key + ".json");
        try
        {
            var old = JsonSerializer.Deserialize<Saved>(File.ReadAllText(saved));
            if (old != null && old.Stamp == stamp && (!old.Changed || File.Exists(output)))
                return new Result(old.Changed, old.Changed ? output : video,
                    old.Finds.Select(f => new RedactHit(f.Category, f.Text, new Rect(f.X, f.Y, f.W, f.H))).ToList());
        }
        catch { }

        // Each reading: when the change it shows first appeared, when it was read, what it found.
        var reads = new List<(double Changed, double At, List<RedactHit> Hits)>();
        LastReads = await Task.Run(() => Read(video, reads, progress, ct), ct);

        var finds = new List<RedactHit>();
        var spans = new List<VideoFilters.Blocked>();
        for (int i = 0; i < reads.Count; i++)
        {
            if (reads[i].Hits.Count == 0) continue;
            double to = i + 1 < reads.Count ? reads[i + 1].At : double.MaxValue;
            spans.Add(new VideoFilters.Blocked(reads[i].Changed, to, reads[i].Hits.Select(h =>
            {
                var box = h.Box;
                box.Inflate(3, 2);   // as on pictures: glyph edges past the OCR box are covered too
                return new VideoFilters.Cover((int)Math.Floor(box.X), (int)Math.Floor(box.Y), (int)Math.Ceiling(box.Width), (int)Math.Ceiling(box.Height));
            }).ToArray()));
            foreach (var h in reads[i].Hits)
                if (!finds.Any(f => f.Category == h.Category && f.Text == h.Text)) finds.Add(h);
        }

        // Spoken details: the transcript's words run through the same patterns.
        var mute = new List<(double From, double To)>();
        var words = Transcriber.LoadWords(video);
        var line = new StringBuilder();
        var starts = new List<int>();
        foreach (var w in words) { starts.Add(line.Length); line.Append(w.Text).Append(' '); }
        foreach (var (category, start, length) in SmartRedact.Scan(line.ToString()))
        {
            int first = starts.FindLastIndex(s => s <= start), last = starts.FindLastIndex(s => s < start + length);
            mute.Add((words[first].Start.TotalSeconds, words[last].End.TotalSeconds));
            var said = line.ToString(start, length);
            if (!finds.Any(f => f.Category == category && f.Text == said)) finds.Add(new RedactHit(category, said, new Rect()));
        }

        bool changed = spans.Count > 0 || mute.Count > 0;
        if (changed)
        {
            Directory.CreateDirectory(dir);
            await VideoFilters.ApplyAsync(video, output, spans, mute);
        }
        progress?.Report(1);
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(saved, JsonSerializer.Serialize(new Saved(stamp, changed,
                finds.Select(f => new SavedHit(f.Category, f.Text, f.Box.X, f.Box.Y, f.Box.Width, f.Box.Height)).ToList())));
        }
        catch { }
        return new Result(changed, changed ? output : video, finds);
    }

    /// <summary>Reads the text of the first frame and of each frame whose picture changed since the last one read.</summary>
    static unsafe int Read(string video, List<(double, double, List<RedactHit>)> reads,
        IProgress<double>? progress, CancellationToken ct)
    {
        int[]? last = null;
        double lastAt = double.MinValue, changedAt = -1;
        int n = 0;
        AutoZoom.ReadFrames(video, (src, stride, w, h, dst, t) =>
        {
            int bw = Math.Max(1, w / Block), bh = Math.Max(1, h / Block);
            var grey = new int[bw * bh];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int sum = 0;
                    for (int y = by * Block; y < Math.Min(h, by * Block + Block); y += 2)
                    {
                        byte* p = src + (long)y * stride + bx * Block * 4;
                        for (int x = 0; x < Block && bx * Block + x < w; x += 2, p += 8) sum += p[0] + p[1] + p[2];
                    }
                    grey[by * bw + bx] = sum / (3 * (Block / 2) * (Block / 2));
                }
            // Compression noise moves a block's average by a few levels; text coming or going by more.
            bool changed = last == null || grey.Where((g, i) => Math.Abs(g - last[i]) > 10).Take(2).Count() == 2;
            if (changed && changedAt < 0) changedAt = t;
            if (changedAt < 0 || t - lastAt < MinGap) return;
            var frame = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, (nint)src, stride * h, stride);
            frame.Freeze();
            var (_, words) = LocalVision.OcrAsync(frame).GetAwaiter().GetResult();
            n++;
            reads.Add((changedAt, t, SmartRedact.Find(words)));
            last = grey;
            lastAt = t;
            changedAt = -1;
        }, progress == null ? null : new Progress<double>(p => progress.Report(p * 0.8)), ct);
        return n;
    }
}
