/*
 * Applies destructive edits to a document's base bitmap (crop, rotate, flip, resize, band cut-out,
 * background removal) and keeps the annotations, OCR words and page crop aligned with the new
 * pixel grid. A transform that changes the image stores the result in doc.Original through Freeze,
 * then passes a point-mapping function to MapPoints for each remaining annotation. Rotate, flip,
 * crop and cut-out clear Page.Crop, and resize rescales it. DetectElements only reads pixels: it
 * estimates the background color, builds a half-resolution difference mask, dilates it, and
 * returns the boxes of the connected regions, swapping very large regions for OCR line boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;

namespace Clip.Editor;

/// <summary>Destructive image transformations + coordinate remapping.
/// Each op replaces doc.Original (frozen) and remaps every annotation point;
/// resize also rescales stroke widths and font sizes, crop also shifts OCR words.</summary>
public static class ImageOps
{
    /// <summary>
    /// Converts any source to Bgra32 and copies it into a WriteableBitmap before freezing, so each
    /// operation leaves a detached, immutable bitmap in one known pixel format.
    /// </summary>
    static BitmapSource Freeze(BitmapSource b)
    {
        var wb = new WriteableBitmap(new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0));
        wb.Freeze();
        return wb;
    }

    /// <summary>
    /// Maps both endpoints, each (x, y) pair in the flat Points list and, for Image annotations,
    /// the source rectangle. A trailing odd element in Points is left untouched.
    /// </summary>
    static void MapPoints(Annotation a, Func<Point, Point> f, bool normalize = true)
    {
        var p1 = f(new Point(a.X1, a.Y1));
        var p2 = f(new Point(a.X2, a.Y2));
        a.X1 = p1.X; a.Y1 = p1.Y; a.X2 = p2.X; a.Y2 = p2.Y;
        if (a.Points != null)
            for (int i = 0; i + 1 < a.Points.Count; i += 2)
            {
                var p = f(new Point(a.Points[i], a.Points[i + 1]));
                a.Points[i] = p.X; a.Points[i + 1] = p.Y;
            }
        if (a.Kind == ShapeKind.Image)
        {
            var s1 = f(new Point(a.SrcX, a.SrcY));
            var s2 = f(new Point(a.SrcX + a.SrcW, a.SrcY + a.SrcH));
            // Rebuilding the source rect from two mapped corners through Rect keeps its width and
            // height positive after a flip or rotation.
            var r2 = new Rect(s1, s2);
            a.SrcX = r2.X; a.SrcY = r2.Y; a.SrcW = r2.Width; a.SrcH = r2.Height;
        }
        // flips/rotations can swap corners of rect/ellipse → normalize; arrows/text keep direction
        if (normalize && a.Kind is not (ShapeKind.Arrow or ShapeKind.Text or ShapeKind.Step or ShapeKind.Line or ShapeKind.Stamp or ShapeKind.Label or ShapeKind.Callout))
        {
            // Rect orders the corners, so (10,5)-(2,8) becomes left 2, top 5, right 10, bottom 8.
            var r = new Rect(new Point(a.X1, a.Y1), new Point(a.X2, a.Y2));
            a.X1 = r.Left; a.Y1 = r.Top; a.X2 = r.Right; a.Y2 = r.Bottom;
        }
    }

    public static void Crop(ClipDocument doc, Int32Rect r)
    {
        int W = doc.Original.PixelWidth, H = doc.Original.PixelHeight;
        // Clamps the origin into the image and the size to between 1 and the remaining pixels.
        // With W=100, X=150 gives x=99 and width 1, and X=-10 with width 50 gives x=0 and width
        // 50.
        int x = Math.Clamp(r.X, 0, W - 1), y = Math.Clamp(r.Y, 0, H - 1);
        r = new Int32Rect(x, y, Math.Clamp(r.Width, 1, W - x), Math.Clamp(r.Height, 1, H - y));

        doc.Original = Freeze(new CroppedBitmap(doc.Original, r));

        var kept = new Rect(r.X, r.Y, r.Width, r.Height);
        // Only annotations entirely outside the kept area are dropped. Partly outside ones are
        // kept and may end up with negative coordinates.
        doc.Page.Objects.RemoveAll(a => !a.Bounds.IntersectsWith(kept));
        foreach (var a in doc.Page.Objects)
            MapPoints(a, p => new Point(p.X - r.X, p.Y - r.Y), normalize: false);

        // A word is kept when its center lies in the kept area, and its position is shifted by the
        // crop origin. A null list stays null.
        doc.Meta.OcrWords = doc.Meta.OcrWords?
            .Where(o => kept.Contains(new Point(o.X + o.W / 2, o.Y + o.H / 2)))
            .Select(o => { o.X -= r.X; o.Y -= r.Y; return o; }).ToList()
            ?? doc.Meta.OcrWords;
        // The old crop rectangle refers to the previous image, so it is discarded.
        doc.Page.Crop = null;
    }

    public static void Rotate(ClipDocument doc, int degrees)
    {
        // The old width and height are read before replacing the bitmap because the point mappings
        // are written in terms of the pre-rotation size.
        int W = doc.Original.PixelWidth, H = doc.Original.PixelHeight;
        doc.Original = Freeze(new TransformedBitmap(doc.Original, new RotateTransform(degrees)));
        // Normalizes the angle into 0..359, so -90 becomes 270. Angles other than 90, 180 and 270
        // leave points where they were.
        int d = ((degrees % 360) + 360) % 360;
        Func<Point, Point> f = d switch
        {
            90 => p => new Point(H - p.Y, p.X),
            180 => p => new Point(W - p.X, H - p.Y),
            270 => p => new Point(p.Y, W - p.X),
            _ => p => p
        };
        foreach (var a in doc.Page.Objects) MapPoints(a, f);
        doc.Page.Crop = null;
    }

    public static void Flip(ClipDocument doc, bool horizontal)
    {
        int W = doc.Original.PixelWidth, H = doc.Original.PixelHeight;
        doc.Original = Freeze(new TransformedBitmap(doc.Original,
            new ScaleTransform(horizontal ? -1 : 1, horizontal ? 1 : -1)));
        foreach (var a in doc.Page.Objects)
        {
            // Mirrors across the full width or height. MapPoints then re-orders rectangle corners
            // that the mirror swapped.
            MapPoints(a, horizontal ? p => new Point(W - p.X, p.Y) : p => new Point(p.X, H - p.Y));
        }
        doc.Page.Crop = null;
    }

    /// <summary>
    /// Accepts "N%" with N above 1 and up to 800, "WxH" with both values at least 8, or a single
    /// width of at least 8 that keeps the aspect ratio. Any other spec returns false and leaves the
    /// document unchanged.
    /// </summary>
    public static bool Resize(ClipDocument doc, string spec)
    {
        int W = doc.Original.PixelWidth, H = doc.Original.PixelHeight;
        // Makes "1920 × 1080" and "1920x1080" parse the same way.
        spec = spec.Trim().ToLowerInvariant().Replace("×", "x").Replace(" ", "");
        double sx, sy;
        if (spec.EndsWith('%') && double.TryParse(spec[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pct) && pct > 1 && pct <= 800)
        { sx = sy = pct / 100.0; }
        else if (spec.Contains('x') &&
                 spec.Split('x') is { Length: 2 } p &&
                 int.TryParse(p[0], out var nw) && int.TryParse(p[1], out var nh) && nw >= 8 && nh >= 8)
        { sx = (double)nw / W; sy = (double)nh / H; }
        else if (int.TryParse(spec, out var nwOnly) && nwOnly >= 8)
        { sx = sy = (double)nwOnly / W; }
        else return false;

        var bmp = new TransformedBitmap(doc.Original, new ScaleTransform(sx, sy));
        RenderOptions.SetBitmapScalingMode(bmp, BitmapScalingMode.HighQuality);
        doc.Original = Freeze(bmp);
        // Uses the geometric mean of the two scales for widths and font sizes. With sx=2 and
        // sy=0.5 the factor is 1, so strokes and text keep their size.
        double avg = Math.Sqrt(sx * sy);
        foreach (var a in doc.Page.Objects)
        {
            MapPoints(a, p => new Point(p.X * sx, p.Y * sy));
            a.Stroke = Math.Max(1, a.Stroke * avg);
            a.FontSize = Math.Max(6, a.FontSize * avg);
        }
        // The crop is scaled and truncated to whole pixels, with width and height kept at 1 or
        // more.
        if (doc.Page.Crop is { } c) doc.Page.Crop = new Int32Rect(
            (int)(c.X * sx), (int)(c.Y * sy), Math.Max(1, (int)(c.Width * sx)), Math.Max(1, (int)(c.Height * sy)));
        return true;
    }

    /// <summary>Cut a band out (horizontal = rows y∈[from,to); else cols x∈[from,to)) and join rest.</summary>
    public static void CutOut(ClipDocument doc, bool horizontal, int from, int to, string seam)
    {
        int W = doc.Original.PixelWidth, H = doc.Original.PixelHeight;
        int total = horizontal ? H : W;
        // Clamps the band to the image. The cut is then skipped if it is under 2 pixels or would
        // leave 4 pixels or fewer.
        from = Math.Clamp(from, 0, total); to = Math.Clamp(to, 0, total);
        if (to - from < 2 || to - from >= total - 4) return;
        int cut = to - from;
        // With H=100, from=30 and to=50, cut is 20 and the new image is 80 pixels tall.
        int nw = horizontal ? W : W - cut, nh = horizontal ? H - cut : H;

        // Draws the part before the band unchanged and the part after it shifted back to start at
        // from, so the two pieces meet at from.
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var src = doc.Original;
            if (horizontal)
            {
                if (from > 0) dc.DrawImage(new CroppedBitmap(src, new Int32Rect(0, 0, W, from)), new Rect(0, 0, W, from));
                if (H - to > 0) dc.DrawImage(new CroppedBitmap(src, new Int32Rect(0, to, W, H - to)), new Rect(0, from, W, H - to));
            }
            else
            {
                if (from > 0) dc.DrawImage(new CroppedBitmap(src, new Int32Rect(0, 0, from, H)), new Rect(0, 0, from, H));
                if (W - to > 0) dc.DrawImage(new CroppedBitmap(src, new Int32Rect(to, 0, W - to, H)), new Rect(from, 0, W - to, H));
            }
            // Any seam value other than "straight" draws a visible joint over the meeting line.
            if (seam != "straight") DrawSeam(dc, horizontal, from, horizontal ? W : H, seam);
        }
        var rtb = new RenderTargetBitmap(nw, nh, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        doc.Original = Freeze(rtb);

        // Removes annotations that lie wholly inside the removed band along the cut axis.
        doc.Page.Objects.RemoveAll(a =>
        {
            var r = a.Bounds;
            var (start, end) = horizontal ? (r.Top, r.Bottom) : (r.Left, r.Right);
            return start >= from && end <= to;
        });
        foreach (var a in doc.Page.Objects)
            MapPoints(a, p =>
            {
                double v = horizontal ? p.Y : p.X;
                // Coordinates at or past to move back by cut, coordinates inside the band collapse
                // onto from, and earlier ones stay put. With from=30 and to=50, 60 becomes 40, 40
                // becomes 30 and 10 stays 10.
                double nv = v >= to ? v - cut : (v > from ? from : v);
                return horizontal ? new Point(p.X, nv) : new Point(nv, p.Y);
            }, normalize: false);
        doc.Page.Crop = null;
    }

    static void DrawSeam(DrawingContext dc, bool horizontal, int at, int length, string seam)
    {
        // Converts a distance along the seam and an offset across it into image coordinates
        // relative to the joint line.
        Point P(double along, double off) => horizontal ? new Point(along, at + off) : new Point(at + off, along);
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            // Seeding from length and position makes the same cut produce the same jagged line
            // every time.
            var rnd = new Random(length * 7 + at);
            gc.BeginFigure(P(0, 0), false, false);
            // "wave" steps 4 pixels along a sine of amplitude 5 (period about 113 pixels). Other
            // styles step 10 pixels with a random offset from -5 to 5.
            for (double t = 0; t <= length; t += seam == "wave" ? 4 : 10)
                gc.LineTo(P(t, seam == "wave" ? 5 * Math.Sin(t / 18.0) : rnd.Next(-5, 6)), true, true);
        }
        g.Freeze();
        // A 7-pixel white band covers the join, and a thin translucent dark line is drawn down its
        // middle.
        dc.DrawGeometry(null, new Pen(Brushes.White, 7) { LineJoin = PenLineJoin.Round }, g);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), 1.2), g);
    }

    // --- background removal (flood from edges over a clean border) ------------

    public static double RemoveBackground(ClipDocument doc, int tolerance = 26)
    {
        var fc = new FormatConvertedBitmap(doc.Original, PixelFormats.Bgra32, null, 0);
        int w = fc.PixelWidth, h = fc.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        fc.CopyPixels(px, stride, 0);

        // dominant coarse color along the image border
        var counts = new Dictionary<int, int>();
        void Count(int x, int y)
        {
            int i = y * stride + x * 4;
            // Packs the top 5 bits of blue, green and red into a 15-bit bucket key, so colors
            // differing only in their low 3 bits count together.
            int k = (px[i] >> 3) | ((px[i + 1] >> 3) << 5) | ((px[i + 2] >> 3) << 10);
            counts[k] = counts.GetValueOrDefault(k) + 1;
        }
        for (int x = 0; x < w; x++) { Count(x, 0); Count(x, h - 1); }
        for (int y = 0; y < h; y++) { Count(0, y); Count(w - 1, y); }
        int best = counts.MaxBy(kv => kv.Value).Key;
        // Rebuilds the bucket's center color: bucket 25 becomes 25*8+4 = 204.
        int bgB = (best & 31) * 8 + 4, bgG = ((best >> 5) & 31) * 8 + 4, bgR = ((best >> 10) & 31) * 8 + 4;

        // A pixel counts as background when its summed channel difference is at most tolerance*3/2
        // (39 for the default 26) and it is not already fully transparent.
        bool IsBg(int i) => Math.Abs(px[i] - bgB) + Math.Abs(px[i + 1] - bgG) + Math.Abs(px[i + 2] - bgR) <= tolerance * 3 / 2 && px[i + 3] > 0;

        var seen = new bool[w * h];
        var stack = new Stack<int>();
        // Marking a pixel as seen when it is pushed keeps each pixel on the stack at most once.
        void Seed(int x, int y) { int ai = y * w + x; if (!seen[ai] && IsBg(y * stride + x * 4)) { seen[ai] = true; stack.Push(ai); } }
        for (int x = 0; x < w; x++) { Seed(x, 0); Seed(x, h - 1); }
        for (int y = 0; y < h; y++) { Seed(0, y); Seed(w - 1, y); }
        int erased = 0;
        while (stack.Count > 0)
        {
            int ai = stack.Pop();
            int x = ai % w, y = ai / w;
            // Only the alpha byte is cleared, and the color bytes stay in the buffer.
            px[y * stride + x * 4 + 3] = 0;
            erased++;
            if (x > 0) Seed(x - 1, y);
            if (x < w - 1) Seed(x + 1, y);
            if (y > 0) Seed(x, y - 1);
            if (y < h - 1) Seed(x, y + 1);
        }
        // When nothing matches, the bitmap is left unchanged.
        if (erased == 0) return 0;

        // soften the rim of erased area a little (1px antialias)
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int ai = y * w + x;
                if (seen[ai]) continue;
                // Rim pixels are those not erased but with an erased 4-neighbor. Border rows and
                // columns are skipped so the neighbor indexes stay in range.
                if (!(seen[ai - 1] || seen[ai + 1] || seen[ai - w] || seen[ai + w])) continue;
                int i = y * stride + x * 4;
                int d = Math.Abs(px[i] - bgB) + Math.Abs(px[i + 1] - bgG) + Math.Abs(px[i + 2] - bgR);
                // Alpha grows with color distance from the background and is clamped to 60..255.
                // With tolerance 26 the divisor is 156: a distance of 39 gives 63, and 156 or more
                // stays opaque.
                px[i + 3] = (byte)Math.Clamp(d * 255 / (tolerance * 6), 60, 255);
            }

        doc.Original = Freeze(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride));
        // Returns the fraction of pixels erased, from 0 to 1.
        return (double)erased / (w * h);
    }

    // --- auto-detect screenshot elements -------------------------------------

    public static List<Rect> DetectElements(BitmapSource img, IReadOnlyList<OcrWord> words)
    {
        var fc = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        int w = fc.PixelWidth, h = fc.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        fc.CopyPixels(px, stride, 0);

        // background = most common coarse color
        var counts = new Dictionary<int, int>();
        // Samples every 7th pixel to estimate the dominant color cheaply.
        for (int i = 0; i < px.Length; i += 4 * 7)
        {
            int k = (px[i] >> 3) | ((px[i + 1] >> 3) << 5) | ((px[i + 2] >> 3) << 10);
            counts[k] = counts.GetValueOrDefault(k) + 1;
        }
        int best = counts.MaxBy(kv => kv.Value).Key;
        int bgB = (best & 31) * 8 + 4, bgG = ((best >> 5) & 31) * 8 + 4, bgR = ((best >> 10) & 31) * 8 + 4;

        // diff mask at half resolution
        int mw = (w + 1) / 2, mh = (h + 1) / 2;
        var mask = new bool[mw * mh];
        for (int y = 0; y < h; y += 2)
            for (int x = 0; x < w; x += 2)
            {
                int i = y * stride + x * 4;
                if (Math.Abs(px[i] - bgB) + Math.Abs(px[i + 1] - bgG) + Math.Abs(px[i + 2] - bgR) > 36)
                    mask[(y / 2) * mw + x / 2] = true;
            }

        // dilate 5px x / 3px y so lines (1-2px wide) connect into blocks
        var dil = new bool[mask.Length];
        for (int cy = 0; cy < mh; cy++)
            for (int cx = 0; cx < mw; cx++)
            {
                if (!mask[cy * mw + cx]) continue;
                // A radius of 5 cells across and 3 down equals 10 and 6 image pixels.
                for (int dy = -3; dy <= 3; dy++)
                    for (int dx = -5; dx <= 5; dx++)
                    {
                        int nx = cx + dx, ny = cy + dy;
                        if (nx >= 0 && ny >= 0 && nx < mw && ny < mh) dil[ny * mw + nx] = true;
                    }
            }

        // connected components
        var seenC = new bool[dil.Length];
        var rects = new List<Rect>();
        var q = new Stack<int>();
        // Flood-fills each unvisited dilated cell with an explicit stack and tracks the
        // component's bounding box in mask cells.
        for (int s = 0; s < dil.Length; s++)
        {
            if (!dil[s] || seenC[s]) continue;
            int minx = int.MaxValue, miny = int.MaxValue, maxx = 0, maxy = 0;
            q.Push(s); seenC[s] = true;
            while (q.Count > 0)
            {
                int i = q.Pop();
                int x = i % mw, y = i / mw;
                minx = Math.Min(minx, x); maxx = Math.Max(maxx, x);
                miny = Math.Min(miny, y); maxy = Math.Max(maxy, y);
                if (x > 0 && dil[i - 1] && !seenC[i - 1]) { seenC[i - 1] = true; q.Push(i - 1); }
                if (x < mw - 1 && dil[i + 1] && !seenC[i + 1]) { seenC[i + 1] = true; q.Push(i + 1); }
                if (y > 0 && dil[i - mw] && !seenC[i - mw]) { seenC[i - mw] = true; q.Push(i - mw); }
                if (y < mh - 1 && dil[i + mw] && !seenC[i + mw]) { seenC[i + mw] = true; q.Push(i + mw); }
            }
            // Scales the box back to image pixels and clips it, since the dilation and rounding up
            // can overshoot the edge.
            var r = new Rect(minx * 2, miny * 2, (maxx - minx + 1) * 2, (maxy - miny + 1) * 2);
            r.Intersect(new Rect(0, 0, w, h));
            // Drops boxes narrower than 12 or shorter than 10 pixels. It also drops boxes spanning
            // at least 92% of the width or 85% of the height.
            if (r.Width < 12 || r.Height < 10 || r.Width >= w * 0.92 || r.Height >= h * 0.85) continue;
            rects.Add(r);
        }

        // sort big→small; a huge blob is replaced by the OCR lines inside it,
        // other blocks are kept unless an already kept block contains them
        var keep = new List<Rect>();
        foreach (var r in rects.OrderByDescending(r => r.Width * r.Height))
        {
            // A region covering over a quarter of the image is replaced by one box per OCR line
            // fully inside it: the union of that line's words, grown by 3 pixels.
            bool isContainer = r.Width * r.Height > w * h * 0.25;
            if (isContainer)
            {
                // oversized blob: replace with its OCR-line groups inside
                foreach (var g in words.GroupBy(x => x.Line)
                             .Select(g => g.Select(x => x.Rect).Aggregate(Rect.Union))
                             .Where(l => r.Contains(l)))
                { g.Inflate(3, 3); keep.Add(g); }
                continue;
            }
            // Boxes are visited from largest to smallest, so a box is kept only if no earlier kept
            // box, including an OCR line box, contains it.
            if (!keep.Any(x => x.Contains(r))) keep.Add(r);
        }
        // At most 150 boxes are returned.
        return keep.Take(150).ToList();
    }
}
