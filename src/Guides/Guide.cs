using System.IO;
using System.Net;
using System.Text;
using Clip.Model;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Clip.Guides;

/// <summary>"How to X." guide generation from recorded clips: local hints first, optional AI polish.</summary>
public sealed record GuideStep(string Instruction, string? Note = null);

public sealed record Guide(string Title, string Intro, List<GuideStep> Steps);

public static class GuideBuilder
{
    /// <summary>
    /// Offline guide text: for each step, name what was clicked.
    /// Every step walks down one ladder and ends on a plain "Click ... in «window»" instead of dropping out:
    /// 1. tree: the clicked control's label and role
    /// 2. OCR    -> the phrase under the click: "the Open column", "the Tuesday panel"
    /// 3. the window alone
    /// </summary>
    public static async Task<List<string>> LocalHintsAsync(IReadOnlyList<Model.ClipDocument> steps)
    {
        // Exactly one hint per clip, in clip order. BuildAsync and the AI service pair hints with
        // steps by index.
        var hints = new List<string>();
        foreach (var d in steps)
        {
            // OCR runs only for clips without stored words, and its result is written back into
            // the clip's Meta. A failure is swallowed, so the step falls back to the label or the
            // window.
            if (d.Meta.OcrWords.Count == 0)
                try { (d.Meta.OcrText, d.Meta.OcrWords) = await Vision.LocalVision.OcrAsync(d.Original); } catch { }

            string? phrase = null;
            // the recorded click
            if (d.Page.Objects.FirstOrDefault(o => o.Reason == "click") is { Bounds: var b })
            {
                var center = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
                // Pick the WORD under the pointer; name the whole LINE it sits in. (Naming the entire OCR line at the pointer - "Subtotal Airfare Refund Total" as one click - was the badness.)
                var hit = d.Meta.OcrWords.FirstOrDefault(w => Inflate(w.Rect, 6).Contains(center))
                       ?? d.Meta.OcrWords.OrderBy(w => Dist(w.Rect, center)).FirstOrDefault(w => Dist(w.Rect, center) < 60);
                // The hit is a word whose box, widened by 6 px, contains the click centre,
                // otherwise the nearest word within 60 px. With no hit, phrase stays null and the
                // hint is just "Click in «window»". An empty phrase means a sensitive value was
                // found.
                if (hit is not null)
                {
                    // Grow from the click while the next word is close, on the same line and not a separator.
                    var line = d.Meta.OcrWords.Where(w => w.Line == hit.Line).OrderBy(w => w.X).ToList();
                    // The phrase grows outward from the hit word while the gap to the next word is
                    // under 1.5 times the hit's height. For a 10 px high word, a 14 px gap joins
                    // and a 15 px gap stops.
                    int i = line.IndexOf(hit), a = i, z = i;
                    while (a > 0 && !IsSep(line[a - 1]) && line[a].X - (line[a - 1].X + line[a - 1].W) < hit.H * 1.5) a--;
                    while (z < line.Count - 1 && !IsSep(line[z + 1]) && line[z + 1].X - (line[z].X + line[z].W) < hit.H * 1.5) z++;
                    var phraseW = line.Skip(a).Take(z - a + 1).ToList();
                    phrase = string.Join(" ", phraseW.Select(w => w.Text)).Trim();
                    if (phrase.Length > 40) phrase = hit.Text;                         // a "phrase" over 40 characters is just the line - not a target
                    // Never narrate a sensitive value.
                    if (Vision.SmartRedact.Find(phraseW.Select(w => new OcrWord { Text = w.Text, X = w.X, Y = w.Y, W = w.W, H = w.H }).ToList()).Count > 0)
                        phrase = "";
                }
            }
            // The window title, or the app when there is none.
            string where = string.IsNullOrWhiteSpace(d.Meta.WindowTitle) ? d.Meta.App : d.Meta.WindowTitle;
            // «ClickRole» is what kind of control: it picks the verb, e.g. "Select “Cats” in Settings".
            string label = d.Meta.ClickLabel, role = d.Meta.ClickRole;
            // The control label wins over the OCR phrase only when both label and role are
            // non-empty and the label alone is not a sensitive reading.
            if (label is { Length: > 0 } && role is { Length: > 0 } && Vision.SmartRedact.Find([new OcrWord { Text = label, W = 10, H = 10 }]).Count == 0)  // never let a matched NAME leak in
            { hints.Add(Phrase(label, role, where)); continue; }
            // No usable word from OCR: we don't make one up
            hints.Add(phrase is { Length: > 0 } ? $"Click “{phrase}” in {where}."
               : phrase == "" ? $"Click the highlighted field in {where}."
               : $"Click in {where}.");
        }
        return hints;
    }

    /// <summary>
    /// Unknown or unlisted roles read as a button.
    /// </summary>
    public static string Phrase(string label, string role, string where) => role switch
    {
        "menu item" => $"Choose “{label}” from the menu in {where}.",
        "box" => $"Click the “{label}” box in {where}.",
        "checkbox" => $"Tick “{label}” in {where}.",
        "option" => $"Select “{label}” in {where}.",
        "tab" => $"Open the “{label}” tab in {where}.",
        "link" => $"Click the “{label}” link in {where}.",
        "item" => $"Select “{label}” in {where}.",
        _ => $"Click the “{label}” button in {where}.",
    };

    /// <summary>
    /// Rect is a struct, so only this copy grows and the OCR word's own box is unchanged.
    /// </summary>
    static Rect Inflate(Rect r, double by) { r.Inflate(by, by); return r; }
    /// <summary>
    /// This is the Manhattan distance from the point to the rectangle's edge, and 0 inside it. For
    /// a 0..10 square and point (13, 14), it is 3 + 4 = 7.
    /// </summary>
    static double Dist(Rect r, Point p) =>
        Math.Max(0, Math.Max(r.Left - p.X, p.X - r.Right)) + Math.Max(0, Math.Max(r.Top - p.Y, p.Y - r.Bottom));

    public static async Task<Guide> BuildAsync(IReadOnlyList<Model.ClipDocument> steps, Ai.IAiService ai, string? title = null)
    {
        var hints = await LocalHintsAsync(steps);
        // Any AI failure, including a missing result, drops to the offline guide built from the
        // same hints.
        if (ai is { Configured: true })
            try { if (await ai.GuideAsync(steps, hints) is { } g) return g; }
            catch { /* fall through to the offline guide */ }

        string app = steps.Select(s => s.Meta.App).FirstOrDefault(a => a.Length > 0) ?? "the app";
        return new Guide(
            Title: title ?? $"How to: {(string.IsNullOrWhiteSpace(steps.FirstOrDefault()?.Meta.WindowTitle) ? app : steps[0].Meta.WindowTitle)}",
            Intro: $"{steps.Count} steps recorded with Solvivan on {DateTime.Now:D}.",
            Steps: hints.Select(h => new GuideStep(h, null)).ToList());
    }

    /// <summary>
    /// Mask the sensitive readings («SmartRedact») before a guide's images leave the PC. Non-destructive: it layers redact boxes
    /// beneath each step's existing annotations, one clip at a time.
    /// </summary>
    public static void RedactForSharing(IEnumerable<Model.ClipDocument> docs)
    {
        foreach (var d in docs)
        {
            // Skip a reading already boxed («redact» kind, containing its OCR area): a re-redaction would stack a second box.
            var hits = Vision.SmartRedact.Find(d.Meta.OcrWords)
                .Where(h => !d.Page.Objects.Any(o => o.Kind == ShapeKind.Redact && o.Bounds.Contains(h.Box)));
            d.Page.Objects.InsertRange(0, hits.Select(h => new Annotation
            {
                Kind = ShapeKind.Redact, X1 = h.Box.Left, Y1 = h.Box.Top, X2 = h.Box.Right, Y2 = h.Box.Bottom,
                Reason = h.Category,
            }));
        }
    }

    static void WriteRetrying(string path, byte[] bytes)   // retries while the file is briefly locked, up to 20 times.
    {
        // The exception filter allows 20 retries after the first try, so 21 attempts and about 3 s
        // of sleeping. The last IOException propagates.
        for (int i = 0; ; i++)
        {
            try { File.WriteAllBytes(path, bytes); return; }
            catch (IOException) when (i < 20) { Thread.Sleep(150); }
        }
    }

    /// <summary>
    /// The shareable export: a folder with the guide as Markdown + one PNG per step, and a self-contained guide.html that opens
    /// in any browser. Steps are clips, not images: the PNGs are the flattened step clips («Render.Renderer.Flatten»).
    /// </summary>
    public static string Write(Guide g, IReadOnlyList<Model.ClipDocument> steps, string folder)
    {
        Directory.CreateDirectory(folder);
        var md = new StringBuilder($"# {g.Title}\n\n{g.Intro}\n\n");
        // In this $$ raw string, CSS braces stay literal and only {{...}} is interpolated. Title
        // and intro are HTML-encoded.
        var html = new StringBuilder($$"""
            <!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <title>{{WebUtility.HtmlEncode(g.Title)}}</title>
            <style>
              body{font:16px/1.55 "Segoe UI",system-ui,sans-serif;color:#1c2024;background:#f6f7f9;margin:0}
              main{max-width:880px;margin:0 auto;padding:40px 20px}
              h1{font-size:30px;margin:0 0 8px} .intro{color:#60646c;margin-bottom:32px}
              .step{background:#fff;border:1px solid #e3e5ea;border-radius:12px;padding:20px;margin-bottom:22px}
              .n{display:inline-flex;width:28px;height:28px;border-radius:50%;background:#3e63dd;color:#fff;align-items:center;justify-content:center;font-weight:600;margin-right:10px}
              .ins{font-size:17px;font-weight:600;display:flex;align-items:center} .note{color:#60646c;margin:6px 0 0 38px}
              img{max-width:100%;border:1px solid #e3e5ea;border-radius:8px;margin-top:14px}
            </style></head><body><main><h1>{{WebUtility.HtmlEncode(g.Title)}}</h1><p class="intro">{{WebUtility.HtmlEncode(g.Intro)}}</p>
            """);
        for (int i = 0; i < steps.Count; i++)
        {
            string img = $"step-{i + 1}.png";
            // The file name is 1-based and relative, matching the img src in both guide.md and
            // guide.html, so the folder opens anywhere.
            WriteRetrying(Path.Combine(folder, img), Model.ClipFile.EncodePng(Render.Renderer.Flatten(steps[i])));
            // The guide can hold fewer steps than there are clips, for example from the AI
            // service. Extra clips get a plain "Step n", and guide steps beyond the clip count are
            // never written.
            var gs = i < g.Steps.Count ? g.Steps[i] : new GuideStep($"Step {i + 1}", null);
            md.Append($"## Step {i + 1}. {gs.Instruction}\n\n");
            if (!string.IsNullOrWhiteSpace(gs.Note)) md.Append($"{gs.Note}\n\n");
            md.Append($"![Step {i + 1}]({img})\n\n");
            html.Append($"<section class=\"step\"><div class=\"ins\"><span class=\"n\">{i + 1}</span>{WebUtility.HtmlEncode(gs.Instruction)}</div>");
            if (!string.IsNullOrWhiteSpace(gs.Note)) html.Append($"<div class=\"note\">{WebUtility.HtmlEncode(gs.Note)}</div>");
            html.Append($"<img src=\"{img}\" alt=\"Step {i + 1}\"></section>");
        }
        html.Append("</main></body></html>");
        File.WriteAllText(Path.Combine(folder, "guide.md"), md.ToString());
        string htmlPath = Path.Combine(folder, "guide.html");
        File.WriteAllText(htmlPath, html.ToString());
        return htmlPath;
    }

    // the separators that sit between two unrelated UI items in one OCR line («Subtotal · Airfare»), so a phrase never spans them
    internal static bool IsSep(OcrWord w) => w.Text is "•" or "·" or "|" or "-" or "—";
}
