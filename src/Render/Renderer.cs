/*
 * Draws a clip document (a base bitmap, its optional crop and its annotations) into a WPF
 * DrawingContext in image-pixel units, and flattens it to bitmaps. DrawDocument draws the
 * annotations in passes ordered by kind and hands each one to DrawAnnotation. DrawAnnotation
 * switches on the kind and calls the shape, arrow, callout, badge, cursor and pixel-effect
 * helpers. FlattenContent renders the result at 96 DPI so one unit is one pixel, Flatten and
 * ApplyEffects wrap it in page effects, and ContentSize and OutputSize predict the sizes those
 * produce. Decoded stamps, obscured regions and inpainted fills are kept in static dictionaries,
 * and each dictionary is emptied once it passes a size limit.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Clip.Model;

namespace Clip.Render;

/// <summary>
/// Single rendering path used for the live canvas and for final export, so what you see
/// is what you copy. Geometry is expressed in image-pixel space.
/// </summary>
public static class Renderer
{
    /// <summary>
    /// Font family read by Text on every call, so a change affects text drawn afterwards; LabelText
    /// takes its family from the annotation instead.
    /// </summary>
    public static string TextFont { get; set; } = "Segoe UI";

    /// <summary>
    /// Decoded stamp bitmaps keyed by their base64 text; DecodeData empties it wholesale once it
    /// holds more than 64 entries.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> DataCache = new();

    /// <summary>
    /// Parses a colour string through ColorConverter, sets the opacity on the brush rather than on
    /// the colour, and freezes the brush so it can be shared across renders. Callers use the
    /// opacity form for translucent fills, for example 0.30 for filled shapes and 0.35 for
    /// highlights.
    /// </summary>
    public static Brush BrushOf(string hex, double opacity = 1)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Opacity = opacity;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Bold maps to SemiBold here, not to Bold.
    /// </summary>
    private static Typeface Face(bool bold) =>
        new(new FontFamily(TextFont), FontStyles.Normal,
            bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Builds measurable text at pixels-per-DIP 1.0, matching the 96 DPI render targets; the Width
    /// and Height of the result size the text boxes, badges and callouts below.
    /// </summary>
    public static FormattedText Text(string s, double size, Brush brush, bool bold = true) =>
        new(s, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Face(bold), size, brush, 1.0);

    /// <summary>
    /// Symbol stamps use a comma-separated family list so WPF can fall back to the next font for
    /// glyphs the first one lacks; this does not depend on TextFont.
    /// </summary>
    private static FormattedText Glyph(string s, double size, Brush brush) =>
        new(s, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Symbol, Segoe UI Emoji"), FontStyles.Normal,
                FontWeights.Normal, FontStretches.Normal),
            size, brush, 1.0);

    /// <summary>Draws the document's content (honouring its crop) plus its annotations.</summary>
    public static void DrawDocument(DrawingContext dc, ClipDocument doc, bool includeCrop = true)
    {
        // With includeCrop false the full original is drawn untranslated. With a crop, the whole
        // image is shifted so the crop's corner lands at the origin, and the caller's
        // render-target size does the clipping.
        var src = doc.Original;
        var crop = includeCrop ? doc.Page.Crop : null;
        if (crop is Int32Rect cr)
            dc.PushTransform(new TranslateTransform(-cr.X, -cr.Y));

        // Drawn at its pixel size, not its DPI-derived size, so annotation coordinates line up
        // with image pixels.
        dc.DrawImage(src, new Rect(0, 0, src.PixelWidth, src.PixelHeight));
        // Masking passes draw first so their pixels come from the untouched original, and every
        // later annotation sits above them rather than being erased or blurred by them. Moved pieces
        // go above the fills they leave and below the redactions: they show the original's pixels.
        foreach (var a in doc.Page.Objects.Where(o => o.Kind is ShapeKind.Fill or ShapeKind.Simplify))
            DrawAnnotation(dc, a, src);
        foreach (var a in doc.Page.Objects.Where(o => o.Kind == ShapeKind.Image))
            DrawAnnotation(dc, a, src);
        foreach (var a in doc.Page.Objects.Where(o => o.Kind == ShapeKind.Redact))
            DrawAnnotation(dc, a, src);
        foreach (var a in doc.Page.Objects.Where(o => o.Kind == ShapeKind.Spotlight))
            DrawAnnotation(dc, a, src);
        // Every remaining kind, such as shapes, arrows, text, steps and stamps, draws in this last
        // pass so it stays above masks and spotlights; within each pass objects keep their list
        // order.
        foreach (var a in doc.Page.Objects.Where(o => o.Kind is not (ShapeKind.Redact or ShapeKind.Image or ShapeKind.Fill or ShapeKind.Simplify or ShapeKind.Spotlight)))
            DrawAnnotation(dc, a, src);

        // Pops the crop translation; crop is non-null exactly when the pattern above pushed it, so
        // the push and pop stay balanced.
        if (crop is not null)
            dc.Pop();
    }

    /// <summary>
    /// Renders one annotation in image coordinates. img is the untouched original, read by the
    /// pixel kinds (Image, Redact, Fill, Simplify, Spotlight, Magnify) rather than whatever has
    /// already been drawn. The order is the shadow recursion, then the opacity push, the kind
    /// switch and the matching pop.
    /// </summary>
    public static void DrawAnnotation(DrawingContext dc, Annotation a, BitmapSource img)
    {
        // Area and masking kinds never get a drop shadow, and images and cursor stamps draw their
        // own; the shadow is the same annotation redrawn in black, offset by (3, 4) at 32% opacity.
        if (a.Shadow && a.Kind is not (ShapeKind.Highlight or ShapeKind.Redact or ShapeKind.Spotlight
            or ShapeKind.Fill or ShapeKind.Simplify or ShapeKind.Image)
            && a.Glyph?.StartsWith("cursor:") != true)
        {
            // The clone has Shadow false, so the recursive call draws once without recursing
            // again. The black colour reaches every brush built from Color, while hard-coded white
            // text and outlines stay white.
            var shadow = a.Clone();
            shadow.Shadow = false;
            shadow.Color = "#000000";
            dc.PushTransform(new TranslateTransform(3, 4));
            dc.PushOpacity(0.32);
            DrawAnnotation(dc, shadow, img);
            dc.Pop();
            dc.Pop();
        }
        var brush = BrushOf(a.Color);
        var pen = new Pen(brush, a.Stroke);
        var b = a.Bounds;
        // Pushed only below full opacity; the same test at the end pops it, so the stack stays
        // balanced for every kind, including kinds that draw nothing.
        if (a.Opacity < 1) dc.PushOpacity(a.Opacity);

        switch (a.Kind)
        {
            case ShapeKind.Rect:
                // Corner radius 4; Filled adds a 30% tint of the stroke colour inside the outline.
                dc.DrawRoundedRectangle(a.Filled ? BrushOf(a.Color, 0.30) : null, pen, b, 4, 4);
                break;
            case ShapeKind.Ellipse:
                // The bounds give both the centre and the two radii, so a non-square box yields an
                // ellipse.
                dc.DrawEllipse(a.Filled ? BrushOf(a.Color, 0.30) : null, pen,
                    new Point(b.X + b.Width / 2, b.Y + b.Height / 2), b.Width / 2, b.Height / 2);
                break;
            case ShapeKind.Shape:
                dc.DrawGeometry(a.Filled ? BrushOf(a.Color, 0.30) : null,
                    new Pen(brush, a.Stroke) { LineJoin = PenLineJoin.Round },
                    ShapeGeometry(a.ShapeName, b));
                break;
            case ShapeKind.Callout:
                DrawCallout(dc, a, brush);
                break;
            case ShapeKind.Line:
                dc.DrawLine(new Pen(brush, a.Stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                    new Point(a.X1, a.Y1), new Point(a.X2, a.Y2));
                break;
            case ShapeKind.Pen:
                // Points is a flat x,y list, so at least four values means at least two points,
                // and fewer draws nothing. Example: [0,0,10,5,20,0] starts at (0,0) and runs
                // through (10,5) to (20,0).
                if (a.Points is { Count: >= 4 } pts)
                {
                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open())
                    {
                        // The figure is neither filled nor closed, so only its stroke shows.
                        ctx.BeginFigure(new Point(pts[0], pts[1]), false, false);
                        var rest = new List<Point>();
                        for (int i = 2; i < pts.Count; i += 2)
                            rest.Add(new Point(pts[i], pts[i + 1]));
                        ctx.PolyLineTo(rest, isStroked: true, isSmoothJoin: true);
                    }
                    geo.Freeze();
                    dc.DrawGeometry(null, new Pen(brush, a.Stroke)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    }, geo);
                }
                break;
            case ShapeKind.Highlight:
                dc.DrawRectangle(BrushOf(a.Color, 0.35), null, b);
                break;
            case ShapeKind.Arrow:
                DrawArrow(dc, a, brush);
                break;
            case ShapeKind.Text:
                // The text is white on a rounded pill in the annotation colour. The pill is the
                // text size plus 10 px on each side horizontally and 6 px vertically, with its
                // top-left at (X1, Y1).
                var ft = Text(a.Text ?? "", a.FontSize, Brushes.White, a.Bold);
                var box = new Rect(a.X1, a.Y1, ft.Width + 20, ft.Height + 12);
                dc.DrawRoundedRectangle(brush, null, box, 6, 6);
                dc.DrawText(ft, new Point(a.X1 + 10, a.Y1 + 6));
                break;
            case ShapeKind.Step:
                var label = Annotation.StepLabel(a.Step, a.StepFormat);
                // Labels longer than two characters drop to 75% of FontSize; StepDiameter applies
                // the same rule, so the measured and drawn sizes agree.
                var num = Text(label, label.Length > 2 ? a.FontSize * 0.75 : a.FontSize, Brushes.White);
                var diameter = StepDiameter(a);
                // (X1, Y1) is the circle's centre, not a corner; the white 2.5 px ring and the
                // centred label sit on it.
                var c = new Point(a.X1, a.Y1);
                dc.DrawEllipse(brush, new Pen(Brushes.White, 2.5), c, diameter / 2, diameter / 2);
                dc.DrawText(num, new Point(c.X - num.Width / 2, c.Y - num.Height / 2));
                break;
            case ShapeKind.Stamp:
                // The Glyph prefix chooses the stamp: a "badge:" label, one of the two cursor
                // names, or else a text glyph at twice FontSize centred on (X1, Y1), with a check
                // mark when Glyph is null.
                if (a.Glyph?.StartsWith("badge:") == true)
                    DrawBadge(dc, a, brush);
                else if (a.Glyph is "cursor:arrow" or "cursor:hand")
                    DrawCursor(dc, a);
                else
                {
                    var g = Glyph(a.Glyph ?? "✔", a.FontSize * 2, brush);
                    dc.DrawText(g, new Point(a.X1 - g.Width / 2, a.Y1 - g.Height / 2));
                }
                break;
            case ShapeKind.Image:
                // The Src rectangle picks pixels from the original and is clamped to it. An empty
                // result draws nothing; otherwise the crop is stretched to Bounds, so Bounds sets
                // its size on the canvas.
                var src = Clamp(new Rect(a.SrcX, a.SrcY, a.SrcW, a.SrcH), img);
                if (src.Width > 0 && src.Height > 0)
                {
                    // The general shadow skips Image, so this 60-alpha black rounded box offset by
                    // (3, 5) is the image's own shadow, drawn first so it sits behind the picture.
                    if (a.Shadow)
                        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), null,
                            new Rect(b.X + 3, b.Y + 5, b.Width, b.Height), 4, 4);
                    dc.DrawImage(new CroppedBitmap(img, src), b);
                }
                break;
            case ShapeKind.Cursor:
                // Decoded through DataCache, so repeated frames reuse one bitmap; a null Data
                // draws nothing.
                if (a.Data != null)
                    dc.DrawImage(DecodeData(a.Data), b);
                break;
            case ShapeKind.Label:
                var lt = LabelText(a, brush);
                // The text starts at X1 and is centred vertically within the bounds height.
                dc.DrawText(lt, new Point(a.X1, a.Y1 + (b.Height - lt.Height) / 2));
                break;
            case ShapeKind.Redact:
                // Masks work on whole pixels clamped to the image, so a box partly off the image
                // affects only its inside part, and a box fully outside draws nothing.
                var rr = Clamp(b, img);
                if (rr.Width > 0 && rr.Height > 0)
                {
                    // Blackout is a plain black fill; any other style draws a cached pixelated or
                    // blurred copy of the same pixels taken from the original.
                    if (a.Redact == RedactStyle.Blackout)
                        dc.DrawRectangle(Brushes.Black, null, new Rect(rr.X, rr.Y, rr.Width, rr.Height));
                    else
                        dc.DrawImage(Obscure(img, rr, a.Redact), new Rect(rr.X, rr.Y, rr.Width, rr.Height));
                }
                break;
            case ShapeKind.Fill:
                var fr = Clamp(b, img);
                if (fr.Width > 0 && fr.Height > 0)
                    dc.DrawImage(Inpaint(img, fr), new Rect(fr.X, fr.Y, fr.Width, fr.Height));
                break;
            case ShapeKind.Simplify:
                // Smart erase: the area's local backdrop rebuilt by diffusion, covered by a slim bar so the
                // line/squiggle you wanted gone is unmistakably gone, not merely blended away.
                var sr = Clamp(b, img);
                if (sr.Width > 0 && sr.Height > 0)
                {
                    dc.DrawImage(Inpaint(img, sr), new Rect(sr.X, sr.Y, sr.Width, sr.Height));
                    // The bar is 55% of the area's height but at least 6 px, centred vertically
                    // with fully round ends. Example: a 20 px tall area gives an 11 px bar
                    // starting 4.5 px below its top.
                    var bar = Math.Max(6, sr.Height * 0.55);
                    dc.DrawRoundedRectangle(BrushOf(a.Color, 0.55), null,
                        new Rect(sr.X, sr.Y + (sr.Height - bar) / 2, sr.Width, bar), bar / 2, bar / 2);
                }
                break;
            case ShapeKind.Spotlight:
                // The mask is the whole image minus a rounded hole at the bounds, so everything
                // outside the spotlight is covered. With a crop, the mask still spans the full
                // original under the same translation.
                var dim = new RectangleGeometry(new Rect(0, 0, img.PixelWidth, img.PixelHeight));
                var hole = new RectangleGeometry(b, 10, 10);
                var mask = new CombinedGeometry(GeometryCombineMode.Exclude, dim, hole);
                if (a.Redact == RedactStyle.Blur)
                {
                    // Frosted look: show the outside region blurred instead of just dimmed.
                    dc.PushClip(mask);
                    // Blurs the entire image once (cached by region and style), clips it to the
                    // outside mask, then adds a light 40-alpha veil; the plain style instead lays
                    // 150-alpha black over the outside.
                    dc.DrawImage(Obscure(img, new Int32Rect(0, 0, img.PixelWidth, img.PixelHeight), RedactStyle.Blur),
                        new Rect(0, 0, img.PixelWidth, img.PixelHeight));
                    dc.Pop();
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), null, mask);
                }
                else
                {
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null, mask);
                }
                // The white ring traces the hole with the same 10 px corner radius.
                dc.DrawRoundedRectangle(null, new Pen(Brushes.White, 2), b, 10, 10);
                break;
            case ShapeKind.Magnify:
                var mc = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
                // The lens is a circle inscribed in the bounds, at least 20 px in radius, and the
                // source square is the lens diameter divided by Zoom. Example: 100 by 80 bounds
                // with Zoom 2 give radius 40 and a 40 px source square stretched to 80 px, which
                // is twice the size.
                var radius = Math.Max(20, Math.Min(b.Width, b.Height) / 2);
                var srcSize = radius * 2 / a.Zoom;
                var ms = Clamp(new Rect(mc.X - srcSize / 2, mc.Y - srcSize / 2, srcSize, srcSize), img);
                // A source no more than one pixel wide or tall, such as one clamped away at the
                // image edge, skips the picture but still draws the ring.
                if (ms.Width > 1 && ms.Height > 1)
                {
                    dc.PushClip(new EllipseGeometry(mc, radius, radius));
                    dc.DrawImage(new CroppedBitmap(img, ms), new Rect(mc.X - radius, mc.Y - radius, radius * 2, radius * 2));
                    dc.Pop();
                }
                // The ring is at least 3 px thick whatever Stroke holds.
                dc.DrawEllipse(null, new Pen(brush, Math.Max(3, a.Stroke)), mc, radius, radius);
                break;
        }

        if (a.Opacity < 1) dc.Pop();
    }

    /// <summary>Base64 PNG -> frozen bitmap. Memoised, since the same cursor stamp is re-drawn on every frame.</summary>
    public static BitmapSource DecodeData(string base64)
    {
        // A cache hit returns the same frozen bitmap. On a miss, OnLoad makes EndInit decode the
        // bytes fully, so the stream is not read afterwards.
        if (DataCache.TryGetValue(base64, out var hit)) return hit;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
        bmp.EndInit();
        bmp.Freeze();
        // Once the cache holds more than 64 entries it is emptied before the new entry is added,
        // which bounds its size without choosing entries to evict.
        if (DataCache.Count > 64) DataCache.Clear();
        return DataCache[base64] = bmp;
    }
    /// <summary>
    /// The diameter is the largest of 30, 1.6 times FontSize, and the label width plus 16. Example:
    /// FontSize 20 with a two-digit label 22 px wide gives max(32, 38) = 38.
    /// </summary>
    public static double StepDiameter(Annotation a)
    {
        var label = Annotation.StepLabel(a.Step, a.StepFormat);
        var num = Text(label, label.Length > 2 ? a.FontSize * 0.75 : a.FontSize, Brushes.White);
        return Math.Max(Math.Max(30, a.FontSize * 1.6), num.Width + 16);
    }

    /// <summary>
    /// Obscured and inpainted results are keyed by source bitmap, integer region and, for
    /// redaction, style, so an unchanged mask is computed once and reused on every frame; each
    /// dictionary is emptied wholesale past its limit.
    /// </summary>
    private static readonly Dictionary<(BitmapSource, Int32Rect, RedactStyle), BitmapSource> RedactCache = new();
    private static readonly Dictionary<(BitmapSource, Int32Rect), BitmapSource> FillCache = new();

    /// <summary>
    /// Unlike Text, this uses the annotation's own font family, with a default when Font is null.
    /// </summary>
    public static FormattedText LabelText(Annotation a, Brush brush) =>
        new(a.Text ?? "", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(a.Font ?? "Segoe UI"), FontStyles.Normal,
                a.Bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            a.FontSize, brush, 1.0);

    /// <summary>Geometric number badge. Glyph encoded as "badge:N".</summary>
    public static Rect BadgeBounds(Annotation a)
    {
        // Everything after the "badge:" prefix is the label, so Glyph is expected to carry that
        // prefix.
        var label = a.Glyph!["badge:".Length..];
        var ft = Text(label, a.FontSize, Brushes.White, bold: true);
        // The pill is the text width plus 1.2 times FontSize wide and the text height plus half of
        // FontSize high, centred on (X1, Y1); DrawBadge draws exactly this box.
        var w = ft.Width + a.FontSize * 1.2;
        var h = ft.Height + a.FontSize * 0.5;
        return new Rect(a.X1 - w / 2, a.Y1 - h / 2, w, h);
    }

    private static void DrawBadge(DrawingContext dc, Annotation a, Brush brush)
    {
        var label = a.Glyph!["badge:".Length..];
        var ft = Text(label, a.FontSize, Brushes.White, bold: true);
        var box = BadgeBounds(a);
        // Tilts the pill and its label 6 degrees counter-clockwise about the anchor. A corner
        // radius of half the box height gives fully round ends, and the white outline is at least
        // 2 px, growing once FontSize passes 18.
        dc.PushTransform(new RotateTransform(-6, a.X1, a.Y1));
        dc.DrawRoundedRectangle(brush, new Pen(Brushes.White, Math.Max(2, a.FontSize / 9.0)),
            box, box.Height / 2, box.Height / 2);
        dc.DrawText(ft, new Point(a.X1 - ft.Width / 2, a.Y1 - ft.Height / 2));
        dc.Pop();
    }

    /// <summary>
    /// Parses path markup once and freezes the result, so the static cursor shapes can be shared by
    /// every render.
    /// </summary>
    private static Geometry Frozen(string d)
    {
        var g = Geometry.Parse(d);
        g.Freeze();
        return g;
    }

    // The classic hand-drawn cursor glyph: a 24x24-unit pointer with the tip at the origin.
    private static readonly Geometry ArrowCursor = Frozen(
        "M 1,1 L 1,18 L 5.2,14 L 8,20.5 L 11,19.2 L 8.3,13 L 14,13 Z");
    private static readonly Geometry HandCursor = Frozen(
        "M 6,1 C 7.5,1 8,2 8,3 L 8,9 L 9,9 L 9,7 C 9,6 11,6 11,7 L 11,9.5 L 12,9.5 " +
        "L 12,8 C 12,7 14,7 14,8 L 14,10 L 15,10 L 15,9 C 15,8 17,8 17,9 L 17,15 " +
        "C 17,19 15,21 12,21 L 9,21 C 7,21 6,20 5,18.5 L 1.5,12.5 C 1,11.5 2.5,10.5 3.5,11.3 L 4,12 L 4,3 C 4,2 4.5,1 6,1 Z");

    /// <summary>
    /// The cursor's tip sits at (X1, Y1) with the glyph's 22px tip at the origin, so one factor covers
    /// resize without moving the anchor. 1.4x of the classic size, keyed off FontSize.
    /// </summary>
    public static double CursorScale(Annotation a) => a.FontSize / 22.0 * 1.4;

    /// <summary>
    /// The transforms apply to the glyph innermost first: a small (0.9, 1.3) nudge for a 30% black
    /// shadow, then the scale, then the move to the anchor. Popping the opacity and the nudge
    /// before drawing the white fill with its black outline puts the cursor itself exactly on the
    /// anchor; the last two pops undo the scale and the translation. Example: FontSize 22 gives
    /// CursorScale 1.4.
    /// </summary>
    private static void DrawCursor(DrawingContext dc, Annotation a)
    {
        var s = CursorScale(a);
        var g = a.Glyph == "cursor:hand" ? HandCursor : ArrowCursor;
        dc.PushTransform(new TranslateTransform(a.X1, a.Y1));
        dc.PushTransform(new ScaleTransform(s, s));
        dc.PushTransform(new TranslateTransform(0.9, 1.3));
        dc.PushOpacity(0.30);
        dc.DrawGeometry(Brushes.Black, null, g);
        dc.Pop();
        dc.Pop();
        dc.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 1.3) { LineJoin = PenLineJoin.Round }, g);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>Control point of a curved arrow; defaults to a gentle bulge out of the middle of the chord.</summary>
    public static Point CurveControl(Annotation a)
    {
        var a0 = new Point(a.X1, a.Y1);
        var a1 = new Point(a.X2, a.Y2);
        // Two stored values override the default control point.
        if (a.Points is { Count: >= 2 } pts) return new Point(pts[0], pts[1]);
        // Default control point: the chord's midpoint plus a fifth of the chord turned 90 degrees.
        // Example: (0,0) to (100,0) gives d (100,0), perpendicular (0,20) and control (50,20).
        var d = a1 - a0;
        var perp = new Vector(-d.Y, d.X) * 0.2;
        return a0 + d / 2 + perp;
    }

    private static void DrawArrow(DrawingContext dc, Annotation ar, Brush brush)
    {
        var p1 = new Point(ar.X1, ar.Y1);
        var p2 = new Point(ar.X2, ar.Y2);

        // "both" and "curvedBoth" get two heads; styles starting with "curved" take the quadratic
        // path below, and any other style is a straight arrow.
        bool twoHeaded = ar.ArrowStyle is "both" or "curvedBoth";
        if (!ar.ArrowStyle.StartsWith("curved"))
        {
            if (twoHeaded)
            {
                // Draw two single arrows back to back: reuse each by mirroring.
                var mid = p1 + (p2 - p1) / 2;
                DrawArrow(dc, mid, p2, brush, ar.Stroke);
                DrawArrow(dc, mid, p1, brush, ar.Stroke);
            }
            else
            {
                DrawArrow(dc, p1, p2, brush, ar.Stroke);
            }
            return;
        }

        var c = CurveControl(ar);
        // The head is 4.5 times Stroke long but at least 14, and reaches 0.55 of that length to
        // each side. Example: Stroke 4 gives an 18 px head reaching 9.9 px either side of the
        // shaft.
        var head = Math.Max(14, ar.Stroke * 4.5);

        // Head length tracks stroke width so thick arrows don't look toy-sized.
        Point Head(Point tip, Point from)
        {
            // Each head points along the line from the control point to its tip, which is the
            // curve's direction at that end; if the tip is within 1 px of the control point, no
            // head is drawn and the tip is returned.
            var d = tip - from;
            if (d.Length < 1) return tip;
            d.Normalize();
            var perp = new Vector(-d.Y, d.X);
            var bend = tip - d * head;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(tip, true, true);
                ctx.LineTo(bend + perp * head * 0.55, true, false);
                ctx.LineTo(bend - perp * head * 0.55, true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(brush, null, geo);
            return bend + d * 2; // shaft end, pushed back slightly under the head
        }

        // The shaft runs to the point where it meets the directly opposite side of the head; for a
        // two-headed arrow both the far end and the tip pull the source back, so they agree.
        var endA = Head(p2, c);
        // With a single head the shaft starts at p1 itself.
        var endB = twoHeaded ? Head(p1, c) : p1;
        var sh = new StreamGeometry();
        using (var ctx = sh.Open())
        {
            ctx.BeginFigure(endB, false, false);
            ctx.QuadraticBezierTo(c, endA, isStroked: true, isSmoothJoin: true);
        }
        sh.Freeze();
        dc.DrawGeometry(null, new Pen(brush, ar.Stroke)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Flat // the shared join already ends the curve
        }, sh);
    }

    /// <summary>
    /// Outline for a callout shape in unit space scaled to the rect. Names match the
    /// drawing-tool shape library so the picker and canvas share one vocabulary.
    /// </summary>
    public static Geometry ShapeGeometry(string? name, Rect r)
    {
        // P maps fractions of the rectangle to points, so every outline scales with the bounds and
        // stretches to fit non-square boxes.
        Point P(double fx, double fy) => new(r.X + r.Width * fx, r.Y + r.Height * fy);
        StreamGeometry Poly(Point[] pts)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // A closed, filled polygon through the given vertices.
                ctx.BeginFigure(pts[0], true, true);
                ctx.PolyLineTo(pts.Skip(1).ToList(), true, true);
            }
            g.Freeze();
            return g;
        }
        switch (name)
        {
            case "triangle":
                return Poly(new[] { P(.5, 0), P(1, 1), P(0, 1) });
            case "diamond":
                return Poly(new[] { P(.5, 0), P(1, .5), P(.5, 1), P(0, .5) });
            case "hexagon":
                return Poly(new[] { P(.25, 0), P(.75, 0), P(1, .5), P(.75, 1), P(.25, 1), P(0, .5) });
            case "star":
            {
                var pts = new List<Point>();
                // Ten vertices alternate between outer radius 0.5 and inner radius 0.2 every 36
                // degrees, starting straight up; the centre sits at 0.52 of the height and y is
                // stretched by 1.05.
                for (int i = 0; i < 10; i++)
                {
                    var ang = -Math.PI / 2 + i * Math.PI / 5;
                    var rad = i % 2 == 0 ? 0.5 : 0.2;
                    pts.Add(P(0.5 + rad * Math.Cos(ang), 0.52 + rad * Math.Sin(ang) * 1.05));
                }
                return Poly(pts.ToArray());
            }
            case "speech":
            {
                // The bubble body takes the top 78% of the box with a corner radius of 8% of the
                // width; the tail triangle runs from 70% of the height down to the bottom edge and
                // is unioned with the body into one outline.
                var box = new RectangleGeometry(
                    new Rect(r.X, r.Y, r.Width, r.Height * 0.78), r.Width * 0.08, r.Width * 0.08);
                var tail = Poly(new[] { P(.2, .7), P(.38, .7), P(.14, 1) });
                var combo = new CombinedGeometry(GeometryCombineMode.Union, box, tail);
                combo.Freeze();
                return combo;
            }
            default:
                // Unknown or null names fall back to a rectangle with a corner radius of 18% of
                // the shorter side.
                var rect = new RectangleGeometry(r, Math.Min(r.Width, r.Height) * 0.18, Math.Min(r.Width, r.Height) * 0.18);
                rect.Freeze();
                return rect;
        }
    }

    public static Rect CalloutBox(Annotation a)
    {
        var ft = Text(a.Text ?? "", a.FontSize, Brushes.White, a.Bold);
        // The box spans X1,Y1 to X2,Y2 but never shrinks below the text plus 28 px across and 18
        // px down, so long text widens it past X2.
        return new Rect(a.X1, a.Y1, Math.Max(a.X2 - a.X1, ft.Width + 28), Math.Max(a.Y2 - a.Y1, ft.Height + 18));
    }

    private static void DrawCallout(DrawingContext dc, Annotation a, Brush brush)
    {
        var box = CalloutBox(a);
        Geometry geo = new RectangleGeometry(box, 10, 10);
        if (a.Points is { Count: >= 2 } pts)
        {
            // Tail: a triangle at the box edge aimed at the callout target (stored in Points).
            var target = new Point(pts[0], pts[1]);
            // The tail's base is centred on the box centre, at right angles to the direction of
            // the target, with a half-width of 28% of the shorter side; the union absorbs the part
            // inside the box, so only the triangle outside it shows.
            var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
            var dir = target - center;
            // A target within 1 px of the centre gives no usable direction, so no tail is added.
            if (dir.Length > 1)
            {
                dir.Normalize();
                var perp = new Vector(-dir.Y, dir.X);
                var w = Math.Min(box.Width, box.Height) * 0.28;
                var tri = new StreamGeometry();
                using (var ctx = tri.Open())
                {
                    ctx.BeginFigure(center + perp * w, true, true);
                    ctx.LineTo(target, true, false);
                    ctx.LineTo(center - perp * w, true, false);
                }
                geo = new CombinedGeometry(GeometryCombineMode.Union, geo, tri);
            }
        }
        // Filled in the annotation colour with a faint 40-alpha black edge; the text is white and
        // centred in the box.
        dc.DrawGeometry(brush, new Pen(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 1), geo);
        var ft = Text(a.Text ?? "", a.FontSize, Brushes.White, a.Bold);
        dc.DrawText(ft, new Point(box.X + (box.Width - ft.Width) / 2, box.Y + (box.Height - ft.Height) / 2));
    }

    private static void DrawArrow(DrawingContext dc, Point a, Point b, Brush brush, double stroke)
    {
        // The shaft runs from a to 2 px past the base of the head, so its end is covered by the
        // head, with a round cap only at the start. Arrows shorter than 1 px draw nothing.
        var v = b - a;
        if (v.Length < 1) return;
        v.Normalize();
        var head = Math.Max(14, stroke * 4.5); // length along the shaft
        var perp = new Vector(-v.Y, v.X);
        var tip = b - v * head;
        dc.DrawLine(new Pen(brush, stroke) { StartLineCap = PenLineCap.Round }, a, tip + v * 2);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(b, true, true);
            ctx.LineTo(tip + perp * head * 0.55, true, false);
            ctx.LineTo(tip - perp * head * 0.55, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(brush, null, geo);
    }


    /// <summary>Clamps a rectangle to the bitmap and returns an integer source rect.</summary>
    public static Int32Rect Clamp(Rect r, BitmapSource img)
    {
        // The start rounds down and the end rounds up, so every partly covered pixel is included,
        // and both are clamped to the bitmap; a rectangle fully outside gives zero width or
        // height. Example: Rect(-3.5, 10.2, 20, 5) on a 100 by 100 image gives (0, 10, 17, 6).
        int x = (int)Math.Max(0, Math.Floor(r.X));
        int y = (int)Math.Max(0, Math.Floor(r.Y));
        int x2 = (int)Math.Min(img.PixelWidth, Math.Ceiling(r.Right));
        int y2 = (int)Math.Min(img.PixelHeight, Math.Ceiling(r.Bottom));
        return new Int32Rect(x, y, Math.Max(0, x2 - x), Math.Max(0, y2 - y));
    }

    /// <summary>Obscures a region by pixelating or blurring it; tile size scales with the region.</summary>
    private static BitmapSource Obscure(BitmapSource img, Int32Rect r, RedactStyle style)
    {
        if (RedactCache.TryGetValue((img, r, style), out var hit))
            return hit;
        // The tile is a third of the shorter side, kept between 6 and 16 px; the region is shrunk
        // to about one pixel per tile and then scaled back up. Example: 60 by 30 gives tile 10, a
        // 6 by 3 image, and that image stretched back to 60 by 30.
        int tile = Math.Clamp(Math.Min(r.Width, r.Height) / 3, 6, 16);
        var crop = new CroppedBitmap(img, r);
        int sw = Math.Max(1, r.Width / tile), sh = Math.Max(1, r.Height / tile);
        var small = new TransformedBitmap(crop, new ScaleTransform((double)sw / r.Width, (double)sh / r.Height));
        var vis = new DrawingVisual();
        // Nearest-neighbour upscaling gives hard blocks for Pixelate; high-quality scaling plus
        // the blur effect gives a soft result for Blur.
        RenderOptions.SetBitmapScalingMode(vis, style == RedactStyle.Pixelate
            ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        using (var dc = vis.RenderOpen())   // a blur reaches past the box, so its edges stay covered
            dc.DrawImage(small, style == RedactStyle.Blur ? new Rect(-10, -10, r.Width + 20, r.Height + 20) : new Rect(0, 0, r.Width, r.Height));
        if (style == RedactStyle.Blur)
            vis.Effect = new BlurEffect { Radius = 8 };
        // The target is exactly the region's size, so the overscan that Blur draws from -10 is
        // clipped away.
        var rtb = new RenderTargetBitmap(r.Width, r.Height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(vis);
        rtb.Freeze();
        // Past 256 entries the whole cache is emptied before the new result is stored.
        if (RedactCache.Count > 256) RedactCache.Clear();
        return RedactCache[(img, r, style)] = rtb;
    }

    /// <summary>
    /// Content-aware erase: rebuilds the masked region from its surroundings by solving Laplace's
    /// equation (discrete diffusion) so hue/gradient continuity holds, which is what makes photo and
    /// screen backgrounds disappear invisibly.
    /// </summary>
    public static BitmapSource Inpaint(BitmapSource img, Int32Rect r)
    {
        if (FillCache.TryGetValue((img, r), out var hit)) return hit;
        // Works on the region plus a 2 px ring of surrounding pixels, clamped to the image, so the
        // diffusion has real neighbours at its border.
        var pad = Clamp(new Rect(r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4), img);
        int w = pad.Width, h = pad.Height;
        var src = new FormatConvertedBitmap(new CroppedBitmap(img, pad), PixelFormats.Bgra32, null, 0);
        var px = new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        // The region's offsets within the padded buffer; they are 2 unless the region touches the
        // image edge.
        int ox = r.X - pad.X, oy = r.Y - pad.Y;
        // Unknown marks the pixels inside the region; every other pixel keeps its source value.
        bool Unknown(int x, int y) => x >= ox && x < ox + r.Width && y >= oy && y < oy + r.Height;

        // Boundary: average the row above and below, same for columns, then diffuse.
        var work = new float[3][];
        // Channels 0 to 2 are blue, green and red in Bgra32; alpha is not diffused, and the output
        // is opaque.
        for (int c = 0; c < 3; c++)
        {
            var b = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (!Unknown(x, y)) { b[i] = px[i * 4 + c]; continue; }
                    // The starting guess for an unknown pixel interpolates along its row between
                    // the columns just left and right of the region, and along its column between
                    // the rows just above and below, then averages the two. Example: a region at
                    // ox 2 with width 4 gives x0 1 and x1 6, so pixel x 3 gets u = 0.4.
                    int x0 = Math.Max(0, ox - 1), x1 = Math.Min(w - 1, ox + r.Width);
                    int y0 = Math.Max(0, oy - 1), y1 = Math.Min(h - 1, oy + r.Height);
                    double u = (double)(x - x0) / Math.Max(1, x1 - x0);
                    double v = (double)(y - y0) / Math.Max(1, y1 - y0);
                    double along = px[(y * w + x0) * 4 + c] * (1 - u) + px[(y * w + x1) * 4 + c] * u;
                    double across = px[(y0 * w + x) * 4 + c] * (1 - v) + px[(y1 * w + x) * 4 + c] * v;
                    b[i] = (float)((along + across) / 2);
                }
            // The iteration count is twice the longer side, kept between 40 and 600. Example: 10
            // by 5 gives 40, and 400 by 20 gives 600.
            int iters = Math.Clamp(Math.Max(r.Width, r.Height) * 2, 40, 600);
            for (int it = 0; it < iters; it++)
                for (int y = Math.Max(1, oy); y < Math.Min(h - 1, oy + r.Height); y++)
                    for (int x = Math.Max(1, ox); x < Math.Min(w - 1, ox + r.Width); x++)
                    {
                        int i = y * w + x;
                        b[i] = (b[i - 1] + b[i + 1] + b[i - w] + b[i + w]) * 0.25f;
                    }
            work[c] = b;
        }
        // Only the region, not the padding, is copied out, with values clamped to bytes and alpha
        // set to 255.
        var outPx = new byte[r.Width * r.Height * 4];
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
            {
                int i = (oy + y) * w + ox + x, o = (y * r.Width + x) * 4;
                outPx[o + 0] = (byte)Math.Clamp(work[0][i], 0, 255);
                outPx[o + 1] = (byte)Math.Clamp(work[1][i], 0, 255);
                outPx[o + 2] = (byte)Math.Clamp(work[2][i], 0, 255);
                outPx[o + 3] = 255;
            }
        // 96 DPI, so drawing the result into the region rectangle maps one pixel to one unit.
        var bmp = BitmapSource.Create(r.Width, r.Height, 96, 96, PixelFormats.Bgra32, null, outPx, r.Width * 4);
        bmp.Freeze();
        if (FillCache.Count > 128) FillCache.Clear();
        return FillCache[(img, r)] = bmp;
    }

    /// <summary>Flattens the content only: crop + annotations, effects not applied.</summary>
    public static BitmapSource FlattenContent(ClipDocument doc)
    {
        // The render target is the crop size (or the full image) at 96 DPI, so units are pixels;
        // DrawDocument's crop translation puts the crop at the origin, and everything outside it
        // falls off the bitmap.
        var size = ContentSize(doc);
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
            DrawDocument(dc, doc);
        var rtb = new RenderTargetBitmap(size.Width, size.Height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(vis);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Flattens content, then applies the document's page effects.</summary>
    public static BitmapSource Flatten(ClipDocument doc)
    {
        var content = FlattenContent(doc);
        var fx = doc.Page.Effects;
        // When Any is false, ApplyEffects is skipped and the content bitmap is returned unchanged.
        return fx.Any ? ApplyEffects(content, fx) : content;
    }

    /// <summary>Wraps content in a shadow/rounded/bordered/captioned backdrop.</summary>
    public static BitmapSource ApplyEffects(BitmapSource content, Effects fx)
    {
        // Grayscale goes through a gray8 round-trip so screenshots get true monochrome.
        BitmapSource src = content;
        // Gray8 has a single channel, so converting to it and back to Pbgra32 removes all colour.
        if (fx.Grayscale)
            src = new FormatConvertedBitmap(
                new FormatConvertedBitmap(src, PixelFormats.Gray8, null, 0),
                PixelFormats.Pbgra32, null, 0);
        int cw = src.PixelWidth, ch = src.PixelHeight;

        // Layout: a 44 px caption strip goes under the content when the caption is not blank, and
        // a 28 px margin on every side when shadowed. Example: 800 by 600 with both gives 856 by
        // 700.
        double strip = string.IsNullOrWhiteSpace(fx.Caption) ? 0 : 44;
        double pad = fx.Shadow ? 28 : 0;
        double W = cw + pad * 2, H = ch + strip + pad * 2;
        var radius = fx.Rounded ? fx.Radius : 0;
        // Builds the content outline used both as the clip and, when Border is set, as the border
        // path; torn and wave edges take precedence over rounding.
        PathGeometry RectOrTorn()
        {
            var g = new PathGeometry();
            if (fx.TornEdge)
            {
                var fig = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true };
                fig.Segments.Add(new LineSegment(new Point(cw, 0), true));
                // Seeded from the size, so the same dimensions give the same jagged edge on every
                // render.
                var rnd = new Random(cw * 31 + ch); // stable per image
                // The bottom edge runs from right to left, 10 px above the bottom, in 14 px steps
                // with points 2 to 9 px lower, so the tear stays above the image bottom.
                double by = ch - 10;
                fig.Segments.Add(new LineSegment(new Point(cw, by), true));
                for (double x = cw; x > 0; x -= 14)
                    fig.Segments.Add(new LineSegment(new Point(Math.Max(0, x - 7), by + rnd.Next(2, 10)), true));
                fig.Segments.Add(new LineSegment(new Point(0, by), true));
                g.Figures.Add(fig);
            }
            else if (fx.WaveEdge)
            {
                var fig = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true };
                fig.Segments.Add(new LineSegment(new Point(cw, 0), true));
                double by = ch - 9;
                for (double x = cw; x >= 0; x -= 3)
                    fig.Segments.Add(new LineSegment(new Point(x, by + 6 * Math.Sin(x / 22.0)), true));
                g.Figures.Add(fig);
            }
            else
                g.AddGeometry(new RectangleGeometry(new Rect(0, 0, cw, ch), radius, radius));
            g.Freeze();
            return g;
        }

        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            // All later drawing is offset by the shadow margin, leaving room for the shadow on the
            // left and top.
            dc.PushTransform(new TranslateTransform(pad, pad));
            var innerGroup = new DrawingGroup();
            using (var idc = innerGroup.Open())
            {
                // The clip limits the image, fade, curl and watermark to the outline; it is popped
                // before the border and caption so those are not cut off.
                idc.PushClip(RectOrTorn());
                if (fx.FadeEdge)
                {
                    // The opacity mask keeps the top 80% fully opaque and fades the last 20% to
                    // transparent.
                    var fade = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(0, 1)
                    };
                    fade.GradientStops.Add(new GradientStop(Colors.Black, 0));
                    fade.GradientStops.Add(new GradientStop(Colors.Black, 0.8));
                    fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
                    idc.PushOpacityMask(fade);
                }
                idc.DrawImage(src, new Rect(0, 0, cw, ch));
                if (fx.FadeEdge) idc.Pop();
                if (fx.PageCurl)
                {
                    // Peel the bottom-right corner: a white sliver suggests a page curling up.
                    var k = Math.Min(cw, ch) * 0.14;
                    var curl = new StreamGeometry();
                    using (var xc = curl.Open())
                    {
                        xc.BeginFigure(new Point(cw - k, ch), true, true);
                        xc.LineTo(new Point(cw, ch - k), true, false);
                        xc.LineTo(new Point(cw - k * 0.85, ch - k * 0.85), true, false);
                    }
                    curl.Freeze();
                    var under = new StreamGeometry();
                    using (var xc = under.Open())
                    {
                        xc.BeginFigure(new Point(cw - k, ch), true, true);
                        xc.LineTo(new Point(cw, ch - k), true, false);
                        xc.LineTo(new Point(cw, ch), true, false);
                    }
                    under.Freeze();
                    idc.DrawGeometry(BrushOf(fx.Background), null, under);
                    idc.DrawGeometry(new LinearGradientBrush(Color.FromRgb(246, 246, 248),
                        Color.FromRgb(200, 200, 206), 45), new Pen(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), 1), curl);
                }
                if (!string.IsNullOrWhiteSpace(fx.Watermark))
                {
                    // The watermark text is 1/28 of the width but at least 18 px, in 46-alpha
                    // black.
                    var wm = Text(fx.Watermark, Math.Max(18, cw / 28.0),
                        new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)), bold: true);
                    // Rotated -24 degrees about the centre; the tiling covers three times the
                    // image in each direction so the rotation leaves no bare corners, with rows
                    // four text heights apart and each row shifted by an offset that depends on
                    // its position.
                    idc.PushTransform(new RotateTransform(-24, cw / 2.0, ch / 2.0));
                    for (double y = -ch; y < ch * 2; y += wm.Height * 4)
                        for (double x = -cw; x < cw * 2; x += wm.Width + 80)
                            idc.DrawText(wm, new Point(x + (y / (wm.Height * 4)) % 2 * 60, y));
                    idc.Pop();
                }
                idc.Pop(); // clip
                if (fx.Border)
                    idc.DrawGeometry(null, new Pen(BrushOf(fx.BorderColor), fx.BorderWidth), RectOrTorn());
                if (strip > 0)
                {
                    // The caption strip sits below the content at y = ch in the background colour;
                    // the 17 px text is centred but starts at least 10 px from the left.
                    idc.DrawRectangle(BrushOf(fx.Background), null, new Rect(0, ch, cw, strip));
                    var ft = Text(fx.Caption, 17, BrushOf("#1C2024"), bold: false);
                    idc.DrawText(ft, new Point(Math.Max(10, (cw - ft.Width) / 2), ch + (strip - ft.Height) / 2));
                }
            }
            // Drawn before the content group so it sits behind. ShadowBitmap places its box 30 px
            // in, so drawing it at (-30, -24) puts the blurred box 6 px lower than the content.
            if (fx.Shadow)
                dc.DrawImage(ShadowBitmap(cw, ch + strip), new Rect(-30, -24, cw + 60, ch + strip + 60));
            dc.DrawDrawing(innerGroup);
            dc.Pop();
        }
        // Rounds the floating-point layout up to whole pixels; OutputSize computes the same
        // numbers.
        var final = new RenderTargetBitmap((int)Math.Ceiling(W), (int)Math.Ceiling(H), 96, 96, PixelFormats.Pbgra32);
        final.Render(vis);
        final.Freeze();
        // Perspective runs last and keeps the pixel size.
        return fx.Perspective ? Perspective(final) : final;
    }

    /// <summary>2.5D look: narrow horizontal slices tilted away from you, like cards fanned on a table.</summary>
    private static BitmapSource Perspective(BitmapSource img)
    {
        int w = img.PixelWidth, h = img.PixelHeight;
        // About one slice per 4 px of width. Each slice's height shrinks linearly toward 86% at
        // the right edge, centred vertically, and its x is pulled in by up to 6%, with 0.6 px of
        // extra width so neighbouring slices overlap. Example: w 400, slice 50 has t 0.5, 93%
        // height, and is drawn at x 194.
        int slices = Math.Max(1, w / 4);
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            for (int i = 0; i < slices; i++)
            {
                double t = (double)i / slices;
                double sx = t * w;
                double sw = (double)w / slices;
                double scale = 1 - 0.14 * t; // right edge falls away
                double sh = h * scale;
                double y = (h - sh) / 2;
                var r = new Int32Rect((int)sx, 0, Math.Max(1, Math.Min(w - (int)sx, (int)Math.Ceiling(sw))), h);
                dc.DrawImage(new CroppedBitmap(img, r),
                    new Rect(sx * (1 - 0.06 * t), y, sw + 0.6, sh));
            }
        }
        // The output keeps the input size; the corners left uncovered by the shrunken slices stay
        // transparent.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(vis);
        rtb.Freeze();
        return rtb;
    }

    private static BitmapSource ShadowBitmap(double w, double h)
    {
        // A box of 120-alpha black, inset 30 px with radius 10, blurred with radius 16; the 60 px
        // of extra size leaves room for the blur.
        var vis = new DrawingVisual { Effect = new BlurEffect { Radius = 16 } };
        using (var dc = vis.RenderOpen())
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null,
                new Rect(30, 30, w, h), 10, 10);
        var rtb = new RenderTargetBitmap((int)(w + 60), (int)(h + 60), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(vis);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Scaled-down flattened copy for the queue list and the Share preview.</summary>
    public static BitmapSource Thumbnail(ClipDocument doc, int maxSide)
    {
        var full = Flatten(doc);
        // Builds the full Flatten first, effects included. The scale is capped at 1 so small
        // documents are never enlarged. Example: 1600 by 900 with maxSide 200 gives 0.125, a 200
        // by 112.5 thumbnail.
        double scale = Math.Min(1.0, (double)maxSide / Math.Max(full.PixelWidth, full.PixelHeight));
        var t = new TransformedBitmap(full, new ScaleTransform(scale, scale));
        t.Freeze();
        return t;
    }

    public static Int32Rect ContentSize(ClipDocument doc)
    {
        // Only the crop's width and height count here; its origin is handled by DrawDocument's
        // translation.
        if (doc.Page.Crop is Int32Rect c) return new Int32Rect(0, 0, c.Width, c.Height);
        return new Int32Rect(0, 0, doc.Original.PixelWidth, doc.Original.PixelHeight);
    }

    /// <summary>Final pixel size including page effects, matching what Flatten produces.</summary>
    public static Int32Rect OutputSize(ClipDocument doc)
    {
        var c = ContentSize(doc);
        var fx = doc.Page.Effects;
        // Mirrors the padding and caption strip of ApplyEffects; Perspective keeps the size, so it
        // adds nothing.
        if (!fx.Any) return c;
        int pad = fx.Shadow ? 28 : 0;
        int strip = string.IsNullOrWhiteSpace(fx.Caption) ? 0 : 44;
        return new Int32Rect(0, 0, c.Width + pad * 2, c.Height + pad * 2 + strip);
    }
}
