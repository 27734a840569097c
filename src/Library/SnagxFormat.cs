/*
 * Converts between Snagit .snagx zip archives and ClipDocument in both directions. Import reads
 * index.json to find the first page and builds the background bitmap at the page's canvas size in
 * image pixels. It then turns each unflattened capture object into an Annotation through
 * ToAnnotation, using the Pt, Num and Argb parsers, which fall back to defaults on missing or
 * malformed values. Export splits annotations into vector kinds, which ToSnagit writes as objects,
 * and the rest, which Renderer.Flatten bakes into the background PNG; it then writes the index,
 * metadata, thumbnail, image and page JSON into a new archive. RtfToText and TextToRtf carry text
 * through Snagit's base64 RTF field.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json;
using System.Text.Json.Nodes;
using Clip.Model;
using Clip.Render;

namespace Clip.Library;

/// <summary>
/// Snagit .snagx ⇄ Clip .clip converter. Import decodes objects back into editable
/// annotations; export writes the annotations Snagit can draw as vector objects and
/// bakes the rest into the background image.
/// </summary>
public static class SnagxFormat
{
    /// <summary>
    /// Every number and date is parsed and formatted with the invariant culture, so the "x,y" point
    /// strings and decimals read the same on any machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static ClipDocument Import(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // The null-forgiving operator means a missing index.json or page entry fails with an
        // exception instead of yielding an empty document.
        JsonNode Read(string name) => JsonNode.Parse(zip.GetEntry(name)!.Open())!;
        var index = Read("index.json");
        // Only the first page listed in the index is imported.
        var pageName = (string)index["Pages"]![0]!;
        var page = Read(pageName);
        // metadata.json is optional; without it the capture date is the file's and there are no
        // extra tags.
        var meta = zip.GetEntry("metadata.json") is not null ? Read("metadata.json") : null;
        // Prefer the recorded background image, then the page's .png, then the thumbnail.
        var bgName = page["CaptureBackgroundImage"] is JsonValue bnv && bnv.TryGetValue<string>(out var bg)
                     && zip.GetEntry(bg) != null
            ? bg!
            : zip.GetEntry(Path.ChangeExtension(pageName, ".png")) is not null
                ? Path.ChangeExtension(pageName, ".png") : "thumbnail.png";
        var image = Decode(zip.GetEntry(bgName)!);

        // Objects live in canvas points; everything is scaled into the decoded image's pixels.
        var bgSize = Pt(page["BackgroundSize"], new Point(image.PixelWidth, image.PixelHeight));
        // k is image pixels per canvas point: a BackgroundSize of 800 points over a 1600-pixel
        // image gives k = 2, and a zero or missing width falls back to 1.
        var k = bgSize.X > 0 ? image.PixelWidth / bgSize.X : 1;
        var canvasW = Num(page["CaptureCanvasWidth"], bgSize.X);
        var canvasH = Num(page["CaptureCanvasHeight"], bgSize.Y);
        var bgLoc = Pt(page["CaptureBackgroundLocation"], new Point(0, 0));

        // Place the decoded background at its recorded location in its recorded canvas
        // (objects live in canvas points, not image pixels) so annotation coords line up.
        double cwd = Math.Max(1, Math.Round(canvasW * k)), chd = Math.Max(1, Math.Round(canvasH * k));
        // A Pbgra32 bitmap's pixel buffer (4 bytes per pixel) has to fit in an int.
        if (!double.IsFinite(cwd) || !double.IsFinite(chd) || cwd * chd * 4 > int.MaxValue)
            throw new InvalidDataException("Canvas size is out of range.");
        // Both values are at least 1 and were range-checked above, so the casts cannot overflow.
        int cw = (int)cwd, ch = (int)chd;
        BitmapSource placed = image;
        // The background is only redrawn when the canvas differs from the image or the image is
        // offset; otherwise the decoded bitmap is used as is.
        if (cw != image.PixelWidth || ch != image.PixelHeight || bgLoc.X != 0 || bgLoc.Y != 0)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var bgc = Argb((string?)page["CaptureBackgroundColor"]);
                // A fully transparent or missing canvas color paints white behind the placed
                // image.
                dc.DrawRectangle(new SolidColorBrush(bgc.A == 0 ? Colors.White : bgc), null, new Rect(0, 0, cw, ch));
                dc.DrawImage(image, new Rect(bgLoc.X * k, bgLoc.Y * k, bgSize.X * k, bgSize.Y * k));
            }
            var rtb = new RenderTargetBitmap(cw, ch, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            placed = rtb;
        }
        // The bitmap is converted to Bgra32 and frozen, which lets it be shared across threads.
        var doc = new ClipDocument { Original = new FormatConvertedBitmap(placed, PixelFormats.Bgra32, null, 0) };
        doc.Original.Freeze();
        doc.Meta.App = "Snagit";
        doc.Meta.WindowTitle = Path.GetFileNameWithoutExtension(path);
        doc.Meta.Ai.Title = Path.GetFileNameWithoutExtension(path);
        // The file's creation time is the default, and it is replaced only when metadata holds a
        // CaptureDate that parses.
        doc.Meta.CapturedAt = File.GetCreationTime(path);
        if (meta?["CaptureDate"] is JsonValue cd &&
            DateTime.TryParse((string?)cd, Inv, DateTimeStyles.AssumeLocal, out var d))
            doc.Meta.CapturedAt = d;
        // The list always starts with the fixed import tag, followed by the metadata tags with
        // blank entries dropped.
        doc.Meta.Tags = new List<string> { "imported from Snagit" }
            .Concat((meta?["Tags"] as JsonArray ?? new JsonArray())
                .Select(t => (string)t!).Where(t => !string.IsNullOrWhiteSpace(t)))
            .ToList();

        // The counter is passed by ref through every call, so Step objects without text get
        // sequential numbers in array order.
        var step = 0;
        var objects = page["CaptureObjects"] as JsonArray ?? new JsonArray();
        foreach (var o in objects)
        {
            if (o is null || (bool?)o["IsFlattened"] == true) continue; // already baked into the image
            var a = ToAnnotation(o, k, ref step);
            if (a is not null) doc.Page.Objects.Add(a);
        }
        return doc;
    }

    /// <summary>Decode a Snagit capture object into an editable annotation (canvas point
    /// coords scaled by <paramref name="k"/> into image pixels).</summary>
    static Annotation? ToAnnotation(JsonNode o, double k, ref int step)
    {
        // A missing ToolMode becomes an empty string, which falls to the default case and is
        // dropped.
        var tool = (string?)o["ToolMode"] ?? "";
        var sp = Pt(o["StartPoint"], default);
        var ep = Pt(o["EndPoint"], default);
        // For every tool except Pen, the first and last entries of PointsArray override StartPoint
        // and EndPoint; a pen stroke's points are its path instead.
        if (o["PointsArray"] is JsonArray pts && pts.Count >= 2 && tool != "Pen")
        {
            sp = Pt(pts[0], sp);
            ep = Pt(pts[^1], ep);
        }
        var fg = Argb((string?)o["ForegroundColor"]);
        var bg = Argb((string?)o["BackgroundColor"]);
        // Opacity is stored in percent, and a missing value means 100.
        var op = Num(o["Opacity"], 100) / 100.0;

        // Stroke is scaled by k but by no more than 2 and never drops below 1: StrokeWidth 4 at k
        // = 3 gives 8. The color prefers the foreground and falls back to the background when the
        // foreground is transparent.
        var a = new Annotation
        {
            X1 = sp.X * k, Y1 = sp.Y * k, X2 = ep.X * k, Y2 = ep.Y * k,
            Stroke = Math.Max(1, Num(o["StrokeWidth"], 4) * Math.Min(k, 2)),
            Color = Hex(fg.A > 0 ? fg : bg),
            Opacity = Math.Clamp(op, 0.05, 1),
            Shadow = (bool?)o["DropShadowEnabled"] ?? false,
            Reason = "snagit:" + tool
        };
        switch (tool)
        {
            case "Arrow": a.Kind = ShapeKind.Arrow; return a;
            case "Line": a.Kind = ShapeKind.Line; return a;
            case "Shape":
                // Any ToolShape containing "Ellipse" becomes an ellipse, and every other shape
                // becomes a rectangle.
                a.Kind = (((string?)o["ToolShape"])?.Contains("Ellipse") ?? false) ? ShapeKind.Ellipse : ShapeKind.Rect;
                if (fg.A == 0) a.Color = Hex(bg);
                Normalize(a); return a;
            case "Highlight":
                // Highlights use the foreground color or a fixed default, and always get full
                // opacity, whatever the file says.
                a.Kind = ShapeKind.Highlight; a.Color = Hex(fg.A > 0 ? fg : Color.FromRgb(255, 230, 41));
                a.Opacity = 1; Normalize(a); return a;
            case "Pen":
                a.Kind = ShapeKind.Pen;
                a.Points = ((o["PointsArray"] as JsonArray ?? new JsonArray())
                    .Select(n => Pt(n, default)).SelectMany(q => new[] { q.X * k, q.Y * k })).ToList();
                // Fewer than two points (four numbers) means no drawable stroke, so the object is
                // skipped.
                if (a.Points.Count < 4) return null;
                // The bounds come from the even (x) and odd (y) entries of the flat point list.
                a.X1 = a.Points.Where((_, i) => i % 2 == 0).Min();
                a.X2 = a.Points.Where((_, i) => i % 2 == 0).Max();
                a.Y1 = a.Points.Where((_, i) => i % 2 == 1).Min();
                a.Y2 = a.Points.Where((_, i) => i % 2 == 1).Max();
                return a;
            case "Magnify":
                // MagnifyScale is a percent: 200 gives a zoom of 2, and anything below 110 is
                // raised to 1.1.
                a.Kind = ShapeKind.Magnify; a.Zoom = Math.Max(1.1, Num(o["MagnifyScale"], 200) / 100.0);
                Normalize(a); return a;
            case "Blur": a.Kind = ShapeKind.Redact; a.Redact = RedactStyle.Blur; Normalize(a); return a;
            case "Spotlight": a.Kind = ShapeKind.Spotlight; Normalize(a); return a;
            case "Step":
            {
                // The counter advances for every Step, including those with their own text, so
                // unlabeled steps keep their position in the sequence.
                step++;
                var text = (string?)o["PlainText"] ?? step.ToString(Inv);
                a.Kind = ShapeKind.Step;
                // A numeric label is used directly. A single letter maps to its alphabet position
                // ("C" or "c" gives 3). Anything else takes the running counter.
                a.Step = int.TryParse(text, out var n) ? n : text.Length == 1 && char.IsLetter(text[0])
                    ? char.ToUpperInvariant(text[0]) - 64 : step;
                // The format follows the label's case: "B" gives "A", "b" gives "a", and anything
                // else gives "1".
                a.StepFormat = text.Length == 1 && char.IsUpper(text[0]) ? "A" : text.Length == 1 && char.IsLower(text[0]) ? "a" : "1";
                var rb = new Rect(new Point(sp.X * k, sp.Y * k), new Point(ep.X * k, ep.Y * k));
                a.X1 = a.X2 = rb.X + rb.Width / 2; a.Y1 = a.Y2 = rb.Y + rb.Height / 2;
                // Font size is 0.55 of the marker's height, clamped to 12–60: a 40-pixel marker
                // gives 22.
                a.FontSize = Math.Clamp(rb.Height * 0.55, 12, 60);
                a.Color = Hex(fg.A > 0 ? fg : bg); return a;
            }
            case "Text":
            case "Callout":
            {
                // Text decoded from RTF wins over PlainText, and an object with only whitespace
                // text is dropped.
                var text = RtfToText((string?)o["RTFEncodedText"]) ?? (string?)o["PlainText"] ?? "";
                if (string.IsNullOrWhiteSpace(text)) return null;
                Normalize(a);
                a.Kind = tool == "Callout" ? ShapeKind.Callout : ShapeKind.Text;
                a.Text = text.Trim();
                a.FontSize = Math.Clamp(Num(o["FontSize"], 22) * k * 0.75, 9, 120); // pt → px
                // Text fills use the background first, because export writes the bubble color as
                // BackgroundColor with a white foreground.
                a.Color = Hex(bg.A > 0 ? bg : fg.A > 0 ? fg : Color.FromRgb(0xE5, 0x48, 0x4D));
                // Only the first tail is kept, as a single point in Points.
                if (tool == "Callout" && o["CalloutTails"] is JsonArray tails && tails.Count > 0)
                {
                    var tail = Pt(tails[0], default);
                    a.Points = new List<double> { tail.X * k, tail.Y * k };
                }
                return a;
            }
            case "Image":
            case "Stamp":
            {
                var png = (string?)o["Image"];
                // Only base64 strings beginning with the expected PNG prefix are kept, stored
                // as-is in Data.
                if (png == null || !png.StartsWith("iVBOR")) return null;
                a.Kind = ShapeKind.Cursor; a.Data = png; Normalize(a); return a;
            }
            // Unrecognized tools yield null, and Import skips them.
            default: return null;
        }
    }

    /// <summary>Encode a document as .snagx with self-contained vector annotations.
    /// Annotations Snagit can draw natively become objects; the rest are baked into the
    /// exported background (and omitted from objects) so nothing is lost or doubled.</summary>
    public static void Export(ClipDocument doc, string path)
    {
        // ZipArchiveMode.Create needs a file that does not exist yet, so an existing file is
        // removed first.
        if (File.Exists(path)) File.Delete(path);
        var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        var vectorKinds = new HashSet<ShapeKind>
        {
            ShapeKind.Arrow, ShapeKind.Line, ShapeKind.Rect, ShapeKind.Ellipse, ShapeKind.Highlight,
            ShapeKind.Pen, ShapeKind.Text, ShapeKind.Callout, ShapeKind.Step, ShapeKind.Magnify
        };
        // Flatten only the non‑vector parts by rendering the document with vector objects removed.
        var baked = new ClipDocument { Original = doc.Original };
        // The baked page keeps the crop but starts with default effects and only the non-vector
        // annotations.
        baked.Page = new PageState { Effects = new Effects(), Crop = doc.Page.Crop };
        baked.Page.Objects.AddRange(doc.Page.Objects.Where(o => !vectorKinds.Contains(o.Kind)));
        var bgImage = Renderer.Flatten(baked);

        var objectsArr = new JsonArray();
        foreach (var a in doc.Page.Objects.Where(o => vectorKinds.Contains(o.Kind)))
        {
            // The background is cropped, so the objects move with its corner.
            var v = a.DeepClone();
            // Annotations are cloned before the offset so the source document keeps its uncropped
            // coordinates.
            if (doc.Page.Crop is Int32Rect cr) v.Offset(-cr.X, -cr.Y);
            objectsArr.Add(ToSnagit(v));
        }

        // Canvas and background are both the exported image's pixel size, so a later Import
        // computes k = 1 and the coordinates line up without scaling.
        var page = new JsonObject
        {
            ["BackgroundSize"] = bgImage.PixelWidth.ToString("F6", Inv) + "," + bgImage.PixelHeight.ToString("F6", Inv),
            ["CaptureBackgroundColor"] = "#00000000",
            ["CaptureBackgroundImage"] = guid + ".png",
            ["CaptureBackgroundLocation"] = "0.000000,0.000000",
            ["CaptureCanvasWidth"] = bgImage.PixelWidth,
            ["CaptureCanvasHeight"] = bgImage.PixelHeight,
            ["CaptureColorSpace"] = "sRGB",
            ["CaptureObjects"] = objectsArr,
            ["DPI"] = 96, ["Effects"] = new JsonArray(),
            ["ExportedFromPlatform"] = "windows", ["Version"] = "1.0"
        };

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string content)
        {
            // Entries are written as UTF-8 without a byte-order mark.
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(content);
        }
        void AddBytes(string name, byte[] data)
        {
            using var s = zip.CreateEntry(name).Open(); s.Write(data);
        }
        var jo = new JsonSerializerOptions { WriteIndented = true };
        Add("index.json", new JsonObject { ["Pages"] = new JsonArray { guid + ".json" }, ["Version"] = "1.0" }.ToJsonString(jo));
        Add("metadata.json", new JsonObject
        {
            ["CaptureDate"] = doc.Meta.CapturedAt.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            ["Tags"] = new JsonArray(doc.Meta.Tags.Select(t => (JsonNode)t).ToArray()),
            ["Version"] = "1.0"
        }.ToJsonString(jo));
        // The thumbnail renders the full document, vector annotations included, while the
        // background below holds only the baked parts.
        AddBytes("thumbnail.png", ClipFile.EncodePng(Thumb(Renderer.Flatten(doc))));
        AddBytes(guid + ".png", ClipFile.EncodePng(bgImage));
        Add(guid + ".json", page.ToJsonString(jo));
    }

    static JsonObject ToSnagit(Annotation a)
    {
        // Writes "x,y" with six decimals, the form Pt parses back.
        string P(double x, double y) => x.ToString("F6", Inv) + "," + y.ToString("F6", Inv);
        var c = (Color)ColorConverter.ConvertFromString(a.Color)!;
        // Alpha is always written as opaque; transparency travels in the Opacity field instead.
        var hex = $"#FF{c.R:X2}{c.G:X2}{c.B:X2}";
        var o = new JsonObject
        {
            ["ObjectID"] = a.Id.ToString().ToUpperInvariant(), ["IsFlattened"] = false,
            ["Opacity"] = (int)Math.Round(a.Opacity * 100), ["StrokeWidth"] = a.Stroke,
            ["DropShadowEnabled"] = a.Shadow,
            ["ForegroundColor"] = hex, ["BackgroundColor"] = "#00000000",
            ["StartPoint"] = P(a.X1, a.Y1), ["EndPoint"] = P(a.X2, a.Y2),
            ["PointsArray"] = new JsonArray(P(a.X1, a.Y1), P(a.X2, a.Y2)),
            ["RotationAngle"] = 0
        };
        switch (a.Kind)
        {
            case ShapeKind.Arrow:
                o["ToolMode"] = "Arrow"; o["ArrowEnd"] = "TaperArrow"; o["ArrowStart"] = "Round"; break;
            case ShapeKind.Line:
                o["ToolMode"] = "Line"; break;
            case ShapeKind.Rect:
                o["ToolMode"] = "Shape"; o["ToolShape"] = "RoundedRectangle"; break;
            case ShapeKind.Ellipse:
                o["ToolMode"] = "Shape"; o["ToolShape"] = "Ellipse"; break;
            case ShapeKind.Highlight:
                // Highlights are written with opacity 0, and Import resets highlight opacity to 1.
                o["ToolMode"] = "Highlight"; o["Opacity"] = 0; break;
            case ShapeKind.Magnify:
                // Zoom goes out as a percent: 2.0 becomes 200, which Import divides by 100 again.
                o["ToolMode"] = "Magnify"; o["ToolShape"] = "Ellipse"; o["MagnifyScale"] = (int)(a.Zoom * 100); break;
            case ShapeKind.Pen:
                o["ToolMode"] = "Pen"; o["PenShape"] = "Round";
                var pts = new JsonArray();
                // Points are read in x,y pairs, so a trailing odd value is ignored and null Points
                // gives an empty array.
                for (int i = 0; a.Points is not null && i + 1 < a.Points.Count; i += 2)
                    pts.Add(P(a.Points[i], a.Points[i + 1]));
                o["PointsArray"] = pts; break;
            case ShapeKind.Step:
            {
                // The step is written as a square of side d centered on X1,Y1: d = 30 at (100,50)
                // gives (85,35)–(115,65), and Import recovers the center from that rectangle.
                var d = Renderer.StepDiameter(a);
                o["ToolMode"] = "Step"; o["PlainText"] = Annotation.StepLabel(a.Step, a.StepFormat);
                o["BackgroundColor"] = hex; o["ForegroundColor"] = "#FFFFFFFF";
                o["StartPoint"] = P(a.X1 - d / 2, a.Y1 - d / 2); o["EndPoint"] = P(a.X1 + d / 2, a.Y1 + d / 2);
                o["PointsArray"] = new JsonArray(P(a.X1 - d / 2, a.Y1 - d / 2), P(a.X1 + d / 2, a.Y1 + d / 2));
                break;
            }
            // Only Text and Callout reach this case, since the other vector kinds have their own
            // cases.
            default:
            {
                var tb = Renderer.Text(a.Text ?? "", a.FontSize, Brushes.White, a.Bold);
                o["ToolMode"] = a.Kind == ShapeKind.Callout ? "Callout" : "Text";
                if (a.Kind == ShapeKind.Callout)
                { o["CalloutShape"] = "CTBasicSpeechBubble2"; if (a.Points is { Count: >= 2 } cpl) o["CalloutTails"] = new JsonArray(P(cpl[0], cpl[1])); }
                o["BackgroundColor"] = hex; o["ForegroundColor"] = "#FFFFFFFF";
                // Pixels go back to points by dividing by 0.75: 16.5 px becomes 22.
                o["FontFamily"] = "Segoe UI"; o["FontSize"] = Math.Round(a.FontSize / 0.75);
                // The box is grown to at least the measured text plus 20 px wide and 12 px high,
                // but never shrunk.
                var end = P(Math.Max(a.X2, a.X1 + tb.Width + 20), Math.Max(a.Y2, a.Y1 + tb.Height + 12));
                o["EndPoint"] = end; o["PointsArray"] = new JsonArray(P(a.X1, a.Y1), end);
                o["RTFEncodedText"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(TextToRtf(a.Text ?? "", a.FontSize / 0.75, a.Bold)));
                break;
            }
        }
        return o;
    }

    // ---- helpers ----

    static BitmapSource Decode(ZipArchiveEntry e)
    {
        // The entry is copied into a seekable memory stream and loaded with OnLoad, so the frozen
        // bitmap no longer needs the zip stream once it is disposed.
        using var s = e.Open();
        var ms = new MemoryStream();
        s.CopyTo(ms);
        ms.Position = 0;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    static BitmapSource Thumb(BitmapSource img)
    {
        // Scales the longer side down to 512 and never enlarges: 2048×1024 gives r = 0.25, or
        // 512×256.
        double r = Math.Min(1.0, 512.0 / Math.Max(img.PixelWidth, img.PixelHeight));
        var t = new TransformedBitmap(img, new System.Windows.Media.ScaleTransform(r, r));
        t.Freeze();
        return t;
    }

    /// <summary>
    /// Parses "x,y" with invariant decimals, so "12.5,30" gives (12.5, 30); a null node, a wrong
    /// part count or an unparsable number returns the fallback.
    /// </summary>
    static Point Pt(JsonNode? n, Point fallback)
    {
        var s = (string?)n;
        if (s is null) return fallback;
        var parts = s.Split(',');
        return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, Inv, out var x)
            && double.TryParse(parts[1], NumberStyles.Float, Inv, out var y)
            ? new Point(x, y) : fallback;
    }

    static double Num(JsonNode? n, double fallback)
    {
        // JSON numbers are read directly; a string value makes GetValue throw and is parsed
        // instead ("4.5" gives 4.5), and anything else gives the fallback.
        try { return n is null ? fallback : n.GetValue<double>(); }
        catch { return double.TryParse((string?)n, NumberStyles.Float, Inv, out var v) ? v : fallback; }
    }

    static Color Argb(string? s)
    {
        // Transparent stands for "no color", which the callers test with A > 0; empty or
        // unparsable strings map to it.
        if (string.IsNullOrEmpty(s)) return Colors.Transparent;
        try { return (Color)ColorConverter.ConvertFromString(s)!; }
        catch { return Colors.Transparent; }
    }

    /// <summary>
    /// Drops alpha and writes #RRGGBB.
    /// </summary>
    static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    // Reset the endpoints to the annotation's bounds (top-left → bottom-right).
    static void Normalize(Annotation a)
    {
        // Bounds is taken before any assignment, so all four values come from the original
        // endpoints.
        var b = a.Bounds;
        a.X1 = b.Left; a.Y1 = b.Top; a.X2 = b.Right; a.Y2 = b.Bottom;
    }

    /// <summary>Pull plain text out of Snagit's RTF blob: strip control groups (header,
    /// font/color/style tables), unescape, and unwrap the \'hh and \uN runs.</summary>
    internal static string? RtfToText(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        string rtf;
        // Latin-1 maps each byte to one char, so \'hh escapes and raw bytes stay one-to-one;
        // invalid base64 returns null.
        try { rtf = Encoding.Latin1.GetString(Convert.FromBase64String(base64)); }
        catch { return null; }
        var sb = new StringBuilder();
        // skipAt holds the group depth where skipping began, or -1 when text is being collected.
        int group = 0, skipAt = -1;
        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            if (c == '{')
            {
                group++;
                // Groups opening with \* or one of the named tables are skipped whole, together
                // with everything nested inside them.
                if (skipAt < 0 && i + 2 < rtf.Length && rtf[i + 1] == '\\' &&
                    (rtf[i + 2] == '*' || Peek(rtf, i + 2, "fonttbl") || Peek(rtf, i + 2, "colortbl") ||
                     Peek(rtf, i + 2, "stylesheet") || Peek(rtf, i + 2, "info") || Peek(rtf, i + 2, "expandedcolortbl")))
                    skipAt = group;
                continue;
            }
            // The closing brace at the depth where skipping started resumes collection.
            if (c == '}') { if (group == skipAt) skipAt = -1; group--; continue; }
            if (skipAt >= 0) continue;
            if (c == '\\')
            {
                if (i + 1 >= rtf.Length) break;
                char n = rtf[i + 1];
                // Escaped backslashes and braces are literal characters.
                if (n is '\\' or '{' or '}') { sb.Append(n); i++; continue; }
                // \'hh appends the char whose code is the two hex digits.
                if (n == '\'' && i + 3 < rtf.Length) { sb.Append((char)Convert.ToInt32(rtf.Substring(i + 2, 2), 16)); i += 3; continue; }
                // A backslash before a raw line break counts as a paragraph break.
                if (n is '\n' or '\r') { sb.Append('\n'); i++; continue; }
                int j = i + 1;
                while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
                var word = rtf.Substring(i + 1, j - (i + 1));
                int k = j;
                if (k < rtf.Length && (rtf[k] == '-' || char.IsDigit(rtf[k])))
                { k++; while (k < rtf.Length && char.IsDigit(rtf[k])) k++; }
                var arg = rtf.Substring(j, k - j);
                // One space after a control word is its delimiter and is consumed, not appended.
                if (k < rtf.Length && rtf[k] == ' ') k++;
                if (word == "par" || word == "line") sb.Append('\n');
                else if (word == "tab") sb.Append('\t');
                else if (word == "u" && int.TryParse(arg, out var code))
                { sb.Append((char)(code < 0 ? code + 65536 : code)); if (k < rtf.Length && rtf[k] == '?') k++; }
                // The loop's i++ then lands on the first character after the control word.
                i = k - 1;
                continue;
            }
            // Raw line breaks are formatting in RTF; only \par, \line and escaped breaks become
            // newlines.
            if (c is not '\n' and not '\r') sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Ordinal comparison of word against s starting at index at.
    /// </summary>
    static bool Peek(string s, int at, string word) => string.CompareOrdinal(s, at, word, 0, word.Length) == 0;

    static string TextToRtf(string text, double size, bool bold)
    {
        var body = new StringBuilder();
        foreach (var ch in text)
        {
            if (ch == '\n') body.Append("\\par ");
            else if (ch is '\\' or '{' or '}') body.Append('\\').Append(ch);
            else if (ch > 127) body.Append("\\u").Append((int)ch).Append('?');
            else body.Append(ch);
        }
        // \fs is in half-points, so size 22 gives \fs44; the color table's first entry is white,
        // and \cf1 selects it.
        return $"{{\\rtf1\\ansi\\ansicpg1252\\deff0{{\\fonttbl{{\\f0\\fswiss Segoe UI;}}}}" +
               $"{{\\colortbl;\\red255\\green255\\blue255;}}\\f0\\fs{(int)(size * 2)}\\cf1{(bold ? "\\b" : "")} {body}}}";
    }
}
