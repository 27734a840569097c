/*
 * Turns one or more captured documents into a single poster-style document. Each capture is
 * flattened to a bitmap, and the template name selects a layout method that does three things: it
 * computes the canvas size, appends editable annotations to a shared list, and returns a drawing
 * callback. Build then renders that callback into a bitmap. The new document takes the bitmap as
 * its image and the collected annotations as its page objects. Layout methods must run before
 * rendering, because the callback draws into rectangles they computed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;
using Clip.Render;

namespace Clip.Templates;

/// <summary>
/// Composes finished marketing/docs layouts from captures:
/// pick a template, give it captures, get a ready-to-share poster. Backgrounds
/// and shadows are drawn into the image; the text stays as vector annotations
/// in the document, so it is still editable afterwards.
/// </summary>
public static class TemplateBuilder
{
    /// <summary>
    /// Display names for the templates; Build matches the last four by exact string, and any other
    /// string, "How-to steps" included, falls through to the HowTo layout.
    /// </summary>
    public static readonly string[] Names =
    {
        "How-to steps", "Before / After", "Comparison grid", "Feature card", "Bug report"
    };

    private const string Ink = "#1D1D1F", Muted = "#6E6E73", Accent = "#0071E3";

    public static ClipDocument Build(string template, IReadOnlyList<ClipDocument> docs, string title)
    {
        // Layouts receive flattened bitmaps, not documents; Feature card and Bug report read only
        // index 0, so docs must hold at least one entry.
        var shots = docs.Select(d => Renderer.Flatten(d)).ToList();
        var titles = docs.Select(d => d.DisplayTitle).ToList();
        var marks = new List<Annotation>();

        // Each layout returns canvas width, height and a draw action, and fills marks as a side
        // effect.
        var (w, h, draw) = template switch
        {
            "Before / After" => BeforeAfter(shots, title, marks),
            "Comparison grid" => Grid(shots, titles, title, marks),
            "Feature card" => Card(shots[0], title, docs[0].Meta.Ai.Caption ?? titles[0], marks),
            "Bug report" => Bug(shots[0], title, docs[0], marks),
            _ => HowTo(shots, titles, title, marks),
        };

        var canvas = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        // Disposing the context closes it, which must happen before Render so the visual's content
        // is complete.
        using (var dc = visual.RenderOpen()) draw(dc);
        canvas.Render(visual);

        // RenderTargetBitmap yields premultiplied Pbgra32, so it is converted to straight-alpha
        // Bgra32; freezing makes it immutable and usable from other threads.
        var bmp = new FormatConvertedBitmap(canvas, PixelFormats.Bgra32, null, 0);
        bmp.Freeze();

        var doc = new ClipDocument { Original = bmp };
        doc.Meta.App = "Solvivan template";
        doc.Meta.WindowTitle = template + ": " + title;
        doc.Meta.Ai.Title = title;
        doc.Meta.Tags = new List<string> { "template", template.ToLowerInvariant() };
        // Annotation coordinates share the canvas's pixel space, so they overlay the baked image
        // directly.
        doc.Page.Objects.AddRange(marks);
        return doc;
    }

    // ---- layouts -----------------------------------------------------------

    private static Annotation Label(string text, double x, double y, double size, string color,
        bool bold = false, double width = 0) => new()
    {
        Kind = ShapeKind.Label, Text = text, X1 = x, Y1 = y,
        X2 = x + System.Math.Max(width, 10), Y2 = y + size * 1.4,
        FontSize = size, Color = color, Bold = bold, Font = "Segoe UI",
    };

    /// <summary>
    /// Draws in a fixed order: a soft shadow offset 2 px right and 6 px down, then the image
    /// clipped to 12 px rounded corners, then a faint 1 px outline. Drawing the shadow first lets
    /// the image cover all but its offset edge.
    /// </summary>
    private static void Card(DrawingContext dc, BitmapSource img, Rect r)
    {
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(28, 0, 0, 0)), null,
            new Rect(r.X + 2, r.Y + 6, r.Width, r.Height), 14, 14);
        dc.PushClip(new RectangleGeometry(r, 12, 12));
        dc.DrawImage(img, r);
        dc.Pop();
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)), 1),
            r, 12, 12);
    }

    /// <summary>
    /// Scale is capped at 1 so small captures are never enlarged. The result is centred
    /// horizontally in maxW and top-aligned at y. Example: 2000x1000 into 1272x760 gives s = min(1,
    /// 0.636, 0.76) = 0.636, so 1272x636 at x.
    /// </summary>
    private static Rect FitIn(BitmapSource img, double x, double y, double maxW, double maxH)
    {
        double s = System.Math.Min(1, System.Math.Min(maxW / img.PixelWidth, maxH / img.PixelHeight));
        double w = img.PixelWidth * s, h = img.PixelHeight * s;
        return new Rect(x + (maxW - w) / 2, y, w, h);
    }

    private static (int, int, System.Action<DrawingContext>) HowTo(List<BitmapSource> imgs, List<string> captions,
        string title, List<Annotation> marks)
    {
        // Canvas is 1400 wide, leaving a 1272 column inside 64 px padding; y accumulates downward
        // and later sets the height.
        double pad = 64, colW = 1400 - pad * 2;
        double y = pad;
        marks.Add(Label(title, pad, y, 44, Ink, bold: true, width: colW));
        y += 80;
        marks.Add(Label($"{imgs.Count} steps", pad, y, 20, Muted));
        y += 56;

        var places = new List<Rect>();
        for (int i = 0; i < imgs.Count; i++)
        {
            // Numbered step badge for capture i, placed 22 px inside the row's top-left corner.
            marks.Add(new Annotation
            {
                Kind = ShapeKind.Step, Step = i + 1, X1 = pad + 22, Y1 = y + 22,
                FontSize = 22, Color = Accent,
            });
            marks.Add(Label(captions[i], pad + 72, y + 4, 24, Ink, bold: true, width: colW - 72));
            y += 56;
            var r = FitIn(imgs[i], pad + 72, y, colW - 72, 900);
            // Overrides FitIn's centring so every shot is left-aligned under its caption.
            r.X = pad + 72;
            places.Add(r);
            y += r.Height + 56;
        }

        // Height follows content, so the poster grows with the number and height of steps.
        int H = (int)y + 32;
        return (1400, H, dc =>
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(245, 245, 247)), null, new Rect(0, 0, 1400, H));
            for (int i = 0; i < imgs.Count; i++) Card(dc, imgs[i], places[i]);
        });
    }

    private static (int, int, System.Action<DrawingContext>) BeforeAfter(List<BitmapSource> imgs, string title,
        List<Annotation> marks)
    {
        var a = imgs[0];
        // With a single capture, the same image fills both columns.
        var b = imgs.Count > 1 ? imgs[1] : imgs[0];
        // Two equal columns; the taller image sets the height, capped at 1000.
        double colW = 812;
        double gap = 48;
        // Each image's height at its column-fit scale; the taller one wins, capped at 1000.
        // Example: 1624x1000 scales by 0.5 to 500 and 800x900 stays 900, so dispH is 900.
        double dispH = System.Math.Min(System.Math.Max(a.PixelHeight * System.Math.Min(1, colW / a.PixelWidth),
            b.PixelHeight * System.Math.Min(1, colW / b.PixelWidth)), 1000);

        var ra = FitIn(a, 64, 214, colW, dispH);
        var rb = FitIn(b, 64 + colW + gap, 214, colW, dispH);

        marks.Add(Label(title, 64, 64, 44, Ink, bold: true, width: colW * 2 + gap));
        marks.Add(Label("BEFORE", 64, 156, 20, "#E5484D", bold: true));
        marks.Add(Label("AFTER", 64 + colW + gap, 156, 20, "#30A46C", bold: true));
        // Horizontal arrow across the 48 px gap, 8 px inset from each column, at mid image height.
        marks.Add(new Annotation
        {
            Kind = ShapeKind.Arrow,
            X1 = 64 + colW + 8, Y1 = 214 + dispH / 2,
            X2 = 64 + colW + gap - 8, Y2 = 214 + dispH / 2,
            Color = Muted, Stroke = 5,
        });

        int totalH = (int)(214 + dispH + 64);
        // 64 + 812 + 48 + 812 + 64 gives the 1800 width.
        return (1800, totalH, dc =>
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(245, 245, 247)), null, new Rect(0, 0, 1800, totalH));
            Card(dc, a, ra); Card(dc, b, rb);
        });
    }

    private static (int, int, System.Action<DrawingContext>) Grid(List<BitmapSource> imgs, List<string> captions,
        string title, List<Annotation> marks)
    {
        // One or two captures sit in a single row, three or four use two columns, and more use
        // three. Example: 5 captures give 3 columns, 2 rows, each column (1672 - 80) / 3 ≈ 530.7
        // wide.
        int cols = imgs.Count <= 2 ? imgs.Count : imgs.Count <= 4 ? 2 : 3;
        int rows = (int)System.Math.Ceiling(imgs.Count / (double)cols);
        double pad = 64, gap = 40;
        double colW = (1672 - gap * (cols - 1)) / cols;
        const int rowH = 630;

        marks.Add(Label(title, pad, 64, 44, Ink, bold: true, width: 1672));
        var places = new List<Rect>();
        for (int i = 0; i < imgs.Count; i++)
        {
            int c = i % cols, row = i / cols;
            double x = pad + c * (colW + gap), y = 174 + row * rowH;
            marks.Add(Label(captions[i], x, y, 22, Ink, bold: true, width: colW));
            // Image sits 50 px below its caption, limited to 520 tall within the 630 row pitch.
            places.Add(FitIn(imgs[i], x, y + 50, colW, 520));
        }

        int H = 174 + rows * rowH + 64 - 40;
        return (1800, H, dc =>
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(245, 245, 247)), null, new Rect(0, 0, 1800, H));
            for (int i = 0; i < imgs.Count; i++) Card(dc, imgs[i], places[i]);
        });
    }

    private static (int, int, System.Action<DrawingContext>) Card(BitmapSource img, string title, string subtitle,
        List<Annotation> marks)
    {
        // White text is drawn over the gradient baked into the image; width spans 1600 minus 80 px
        // margins.
        marks.Add(Label(title, 80, 80, 52, "#FFFFFF", bold: true, width: 1440));
        marks.Add(Label(subtitle, 80, 164, 24, "#E8F1FD", width: 1440));
        var r = FitIn(img, 80, 250, 1440, 610);
        // Fixed 1600x900 canvas regardless of capture size.
        return (1600, 900, dc =>
        {
            // Gradient angle is 35 degrees.
            dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(0x00, 0x71, 0xE3),
                Color.FromRgb(0x8E, 0x4E, 0xC6), 35), null, new Rect(0, 0, 1600, 900));
            Card(dc, img, r);
        });
    }

    private static (int, int, System.Action<DrawingContext>) Bug(BitmapSource img, string title, ClipDocument doc,
        List<Annotation> marks)
    {
        marks.Add(Label("BUG REPORT", 64, 64, 18, "#E5484D", bold: true));
        marks.Add(Label(title, 64, 100, 40, Ink, bold: true, width: 1272));
        // Source metadata line: app, capture time and OS.
        marks.Add(Label($"{doc.Meta.App}  ·  {doc.Meta.CapturedAt:MMM d, yyyy HH:mm}  ·  {doc.Meta.Os}",
            64, 164, 18, Muted));
        var r = FitIn(img, 64, 224, 1272, 760);

        double y = r.Bottom + 40;
        // Three headed sections with fixed prompt text, each taking 100 px and stacked below the
        // screenshot.
        foreach (var (label, text) in new[]
        {
            ("Steps to reproduce", "1. …"), ("Expected", "What should happen…"), ("Actual", "What happened instead…"),
        })
        {
            marks.Add(Label(label, 64, y, 22, Ink, bold: true));
            y += 40;
            marks.Add(Label(text, 64, y, 20, Muted, width: 1272));
            y += 60;
        }

        int H = (int)y + 32;
        return (1400, H, dc =>
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 1400, H));
            // An 8 px red strip down the left edge, full height.
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)), null, new Rect(0, 0, 8, H));
            Card(dc, img, r);
        });
    }
}
