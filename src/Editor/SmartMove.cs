using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;

namespace Clip.Editor;

/// <summary>What Smart Move and Text Replace pick out of a screenshot: the element under a click
/// (a button, a banner, a line of text), the line of recognised words under a click, and the
/// colours and type size to retype a line with. The pixel work runs over BGRA bytes.</summary>
public static class SmartMove
{
    /// <summary>The on-screen element under the point, padded a little; Rect.Empty when there is
    /// none (Lift then does nothing).</summary>
    public static Rect ElementAt(BitmapSource img, IReadOnlyList<OcrWord> words, Point p)
    {
        var (px, w, h) = Pixels(img);
        if (BlockAt(px, w, h, (int)p.X, (int)p.Y) is { } b)
            return new Rect(b.X, b.Y, b.W, b.H);
        // On the page's own background: the line of text under the press, if any.
        if (TextLineAt(words, p) is { } line)
        {
            var r = line.Box;
            r.Inflate(4, 4);
            return r;
        }
        return Rect.Empty;
    }

    /// <summary>The run of recognised words on one line around the point: words joined by spaces
    /// in reading order, a wide gap (over 1.6 × the line height, as in Simplify) ending a run.</summary>
    public static (Rect Box, string Text)? TextLineAt(IReadOnlyList<OcrWord> words, Point p) =>
        LineAt(words, p.X, p.Y) is { } l ? (new Rect(l.X, l.Y, l.W, l.H), l.Text) : null;

    /// <summary>The dominant background and the text (ink) colour inside the area, as "#RRGGBB".</summary>
    public static (string Background, string Ink) Colors(BitmapSource img, Rect area)
    {
        var (px, w, h) = Pixels(img);
        return ColorsIn(px, w, h, (int)Math.Floor(area.X), (int)Math.Floor(area.Y), (int)Math.Ceiling(area.Right), (int)Math.Ceiling(area.Bottom));
    }

    /// <summary>A label font size whose drawn height matches a recognised box of this height.</summary>
    public static double FontSizeFor(double boxHeight) => Math.Max(8, Math.Round(boxHeight * 0.8, 1));

    private static (byte[] Px, int W, int H) Pixels(BitmapSource img)
    {
        var fc = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        int w = fc.PixelWidth, h = fc.PixelHeight;
        var px = new byte[w * h * 4];
        fc.CopyPixels(px, w * 4, 0);
        return (px, w, h);
    }

    internal static (double X, double Y, double W, double H, string Text)? LineAt(IReadOnlyList<OcrWord> words, double x, double y)
    {
        foreach (var line in words.GroupBy(w => w.Line))
        {
            double height = line.Average(w => w.H);
            var run = new List<OcrWord>();
            foreach (var w in line.OrderBy(w => w.X).Append(null))
            {
                if (w is null || (run.Count > 0 && w.X - (run[^1].X + run[^1].W) > height * 1.6))
                {
                    double l = run.Min(r => r.X), t = run.Min(r => r.Y), ri = run.Max(r => r.X + r.W), b = run.Max(r => r.Y + r.H);
                    if (x >= l - 3 && x <= ri + 3 && y >= t - 3 && y <= b + 3)
                        return (l, t, ri - l, b - t, string.Join(" ", run.Select(r => r.Text)));
                    run.Clear();
                }
                if (w is not null) run.Add(w);
            }
        }
        return null;
    }

    // The coarse colour key used by ImageOps: 5 bits of each of B, G and R.
    private static int Key(byte[] px, int i) => (px[i] >> 3) | ((px[i + 1] >> 3) << 5) | ((px[i + 2] >> 3) << 10);

    private static int Diff(byte[] px, int i, (int B, int G, int R) c) =>
        Math.Abs(px[i] - c.B) + Math.Abs(px[i + 1] - c.G) + Math.Abs(px[i + 2] - c.R);

    /// <summary>The connected block of non-background pixels at (x, y): the page background is the
    /// most common colour, pixels within 2 px across and 1 px down of a different pixel join it, so
    /// letters and their button or banner make one block. Null on the background or when the block
    /// is over half the picture.</summary>
    internal static (int X, int Y, int W, int H)? BlockAt(byte[] px, int w, int h, int x, int y)
    {
        if (x < 0 || y < 0 || x >= w || y >= h) return null;
        var counts = new Dictionary<int, int>();
        for (int i = 0; i < px.Length; i += 4 * 7) counts[Key(px, i)] = counts.GetValueOrDefault(Key(px, i)) + 1;
        int best = counts.MaxBy(kv => kv.Value).Key;
        var bg = ((best & 31) * 8 + 4, ((best >> 5) & 31) * 8 + 4, ((best >> 10) & 31) * 8 + 4);

        var across = new bool[w * h];
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
                if (Diff(px, (yy * w + xx) * 4, bg) > 36)
                    for (int dx = Math.Max(0, xx - 2); dx <= Math.Min(w - 1, xx + 2); dx++) across[yy * w + dx] = true;
        var mask = new bool[w * h];
        for (int i = 0; i < across.Length; i++)
            mask[i] = across[i] || (i >= w && across[i - w]) || (i + w < across.Length && across[i + w]);

        // The press may fall just beside the element: the nearest block pixel within 6 px counts.
        int start = -1;
        for (int r = 0; r <= 6 && start < 0; r++)
            for (int dy = -r; dy <= r && start < 0; dy++)
                for (int dx = -r; dx <= r && start < 0; dx++)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx >= 0 && ny >= 0 && nx < w && ny < h && mask[ny * w + nx]) start = ny * w + nx;
                }
        if (start < 0) return null;

        var seen = new bool[w * h];
        var stack = new Stack<int>();
        stack.Push(start); seen[start] = true;
        int minx = w, miny = h, maxx = 0, maxy = 0;
        while (stack.Count > 0)
        {
            int i = stack.Pop(), cx = i % w, cy = i / w;
            minx = Math.Min(minx, cx); maxx = Math.Max(maxx, cx); miny = Math.Min(miny, cy); maxy = Math.Max(maxy, cy);
            void Visit(int n) { if (mask[n] && !seen[n]) { seen[n] = true; stack.Push(n); } }
            if (cx > 0) Visit(i - 1);
            if (cx < w - 1) Visit(i + 1);
            if (cy > 0) Visit(i - w);
            if (cy < h - 1) Visit(i + w);
        }
        int bw = maxx - minx + 1, bh = maxy - miny + 1;
        if ((double)bw * bh > w * h * 0.5) return null;
        // Padded by 2 px, clipped to the picture.
        int l = Math.Max(0, minx - 2), t = Math.Max(0, miny - 2), ri = Math.Min(w, maxx + 3), b = Math.Min(h, maxy + 3);
        return (l, t, ri - l, b - t);
    }

    /// <summary>The most common colour in the area is the background; the most common colour
    /// clearly apart from it is the ink. With no ink, black on a light background, white on a dark one.</summary>
    internal static (string Background, string Ink) ColorsIn(byte[] px, int w, int h, int left, int top, int right, int bottom)
    {
        left = Math.Clamp(left, 0, w); right = Math.Clamp(right, left, w);
        top = Math.Clamp(top, 0, h); bottom = Math.Clamp(bottom, top, h);
        (int B, int G, int R) Dominant(Func<int, bool> take)
        {
            var counts = new Dictionary<int, (int N, long B, long G, long R)>();
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    int i = (y * w + x) * 4;
                    if (!take(i)) continue;
                    var c = counts.GetValueOrDefault(Key(px, i));
                    counts[Key(px, i)] = (c.N + 1, c.B + px[i], c.G + px[i + 1], c.R + px[i + 2]);
                }
            if (counts.Count == 0) return (-1, -1, -1);
            var m = counts.Values.MaxBy(v => v.N);
            return ((int)(m.B / m.N), (int)(m.G / m.N), (int)(m.R / m.N));
        }
        string Hex((int B, int G, int R) c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        var bg = Dominant(_ => true);
        if (bg.B < 0) return ("#FFFFFF", "#000000");
        var ink = Dominant(i => Diff(px, i, bg) > 90);
        if (ink.B < 0) ink = bg.R + bg.G + bg.B > 384 ? (0, 0, 0) : (255, 255, 255);
        return (Hex(bg), Hex(ink));
    }
}
