using System.IO;
using Clip.Ai;
using Clip.Model;
using Clip.Share;
using Clip.Video;
using Clip.Vision;

namespace Clip.Guides;

/// <summary>A video window's recording → a step-by-step guide. Every click becomes a marked
/// screenshot; with an AI configured the words spoken around it become its caption.</summary>
public static class VideoGuide
{
    public sealed record Moment(double T, double? X, double? Y);

    /// <summary>Click moments (clusters of recorded clicks), else chapter boundaries, else the
    /// start of speech about every 20 seconds, else a sparse spread across the video.</summary>
    public static List<Moment> Moments(string video, IReadOnlyList<TranscriptSegment> segs, double duration, int max = 20)
    {
        var clicks = AutoZoom.LoadClicks(video);
        var moments = new List<Moment>();
        if (clicks.Count > 0)
        {
            foreach (var c in clicks)
            {
                // Clicks within 1.2 s of the last kept step and within 40 px (horizontal plus
                // vertical distance) of it fold into that step; clicks always carry X and Y, so
                // the null-forgiving reads hold.
                if (moments.Count > 0 && c.t - moments[^1].T <= 1.2 &&
                    Math.Abs(c.x - moments[^1].X!.Value) + Math.Abs(c.y - moments[^1].Y!.Value) <= 40) continue;   // one step per place
                moments.Add(new Moment(c.t, c.x, c.y));
            }
        }
        else if (Collaboration.LoadChapters(video) is { Count: > 1 } ch)
            moments.AddRange(ch.Select(c => new Moment(c.T, null, null)));
        else if (segs.Count > 0)
        {
            double at = 0;
            foreach (var s in segs)
                if (s.Start.TotalSeconds >= at) { moments.Add(new Moment(s.Start.TotalSeconds, null, null)); at = s.Start.TotalSeconds + 20; }
        }
        else
            for (double t = 0; t < duration; t += Math.Max(5, duration / 6)) moments.Add(new Moment(t, null, null));

        // Thins evenly by index: 50 moments with max 20 keep indices 0, 2, 5, 7, … 47, so the
        // first is always kept.
        if (moments.Count > max)
            moments = Enumerable.Range(0, max).Select(i => moments[i * moments.Count / max]).ToList();
        return moments;
    }

    /// <summary>What's said between two moments.</summary>
    public static string SaidAround(IReadOnlyList<TranscriptSegment> segs, double t, double until)
        => string.Join(" ", segs.Where(s => s.End.TotalSeconds > t - 6 && s.Start.TotalSeconds < Math.Max(t + 2, until)).Select(s => s.Text.Trim())).Trim();

    /// <summary>Steps: the video's frame at each moment, with the click marked (red), and the
    /// words spoken there.</summary>
    public static async Task<(List<ClipDocument> Steps, List<string> Said)> BuildStepsAsync(string video,
        IReadOnlyList<TranscriptSegment> segs, IProgress<double>? progress = null)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(video);
        var props = await file.Properties.GetVideoPropertiesAsync();
        var comp = new Windows.Media.Editing.MediaComposition();
        comp.Clips.Add(await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file));
        var duration = comp.Duration.TotalSeconds;
        // Dimensions are floored at 2 so the frame grab never gets a zero size.
        uint W = Math.Max(2, props.Width), H = Math.Max(2, props.Height);

        var moments = Moments(video, segs, duration);
        var docs = new List<ClipDocument>();
        var said = new List<string>();
        var name = Path.GetFileNameWithoutExtension(video);

        for (int i = 0; i < moments.Count; i++)
        {
            var m = moments[i];
            // A click frame is taken 0.15 s before the click, so the screen shows what was about
            // to be clicked; other moments wait 0.4 s. The clamp keeps the time inside the video,
            // even when it is shorter than 0.05 s.
            var at = TimeSpan.FromSeconds(Math.Clamp(m.X != null ? m.T - 0.15 : m.T + 0.4, 0, Math.Max(0, duration - 0.05)));
            var frame = await VideoWindow.Frame(comp, at, (int)W, (int)H);
            var doc = new ClipDocument { Original = frame };
            doc.Meta.App = "Video";
            doc.Meta.WindowTitle = name;
            doc.Meta.CapturedAt = DateTime.Now;
            doc.Meta.Tags = ["guide", "from video"];
            // Failed recognition leaves the step without OCR text rather than dropping it.
            try { (doc.Meta.OcrText, doc.Meta.OcrWords) = await LocalVision.OcrAsync(frame); } catch { }

            if (m.X is double x && m.Y is double y)
            {
                MarkClick(doc, x, y, i + 1);
            }
            docs.Add(doc);
            // Speech runs from 6 s before this moment to the next one (at least 2 s after); the
            // last step runs to the end.
            said.Add(SaidAround(segs, m.T, i + 1 < moments.Count ? moments[i + 1].T : duration));
            progress?.Report((i + 1d) / moments.Count);
        }
        return (docs, said);
    }

    /// <summary>The guide: with an AI, it writes the title and a sentence per step; without one,
    /// the spoken words become the step captions.</summary>
    /// <summary>A box round the clicked spot and the step's number beside it.</summary>
    internal static void MarkClick(ClipDocument doc, double x, double y, int step)
    {
        double r = 28;   // surround the clicked spot
        doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Rect, X1 = x - r, Y1 = y - 18, X2 = x + r, Y2 = y + 18, Color = "#E5484D", Stroke = 3, Reason = "click" });
        doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Step, X1 = x + 30, Y1 = y - 26, Step = step, Color = "#E5484D" });
    }

    public static async Task<Guide> WriteAsync(string video, IReadOnlyList<ClipDocument> steps, IReadOnlyList<string> said, IAiService ai)
    {
        var title = VideoSummaries.Load(video)?.Title ?? Path.GetFileNameWithoutExtension(video);
        if (ai?.Configured == true)
        {
            try
            {
                // Each prompt line is paired with the step at the same index, so steps and said
                // must be the same length.
                var input = said.Select((s, i) => (steps[i].Page.Objects.Any(o => o.Reason == "click") ? "The highlighted spot is where they clicked. " : "") +
                                                  (s.Length > 0 ? "While doing this they said: “" + s + "”" : "Nothing was said here."))
                                .ToList();
                if (await ai.GuideAsync(steps, input) is { } g) return g;
            }
            catch { /* fall back to the spoken captions */ }
        }
        return new Guide("How to: " + title, $"{steps.Count} steps from the video “{title}”, made with Solvivan on {DateTime.Now:D}.",
            said.Select((s, i) => new GuideStep(s.Length > 0 ? Sentence(s) : (steps[i].Page.Objects.Any(o => o.Reason == "click") ? "Click the highlighted spot." : $"Step {i + 1}."))).ToList());
    }

    static string Sentence(string s)
    {
        s = s.Trim();
        // Captions over 220 characters are cut to 219 plus an ellipsis, 220 in all.
        if (s.Length > 220) s = s[..219].TrimEnd() + "…";
        // Callers pass only non-empty text; an all-whitespace string would trim to empty and fail
        // here.
        return char.ToUpper(s[0]) + s[1..];
    }
}
