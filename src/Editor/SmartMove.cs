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
        // The smallest element the editor's own detection finds at the press, padded a little.
        if (ImageOps.DetectElements(img, words).Where(r => r.Contains(p)).OrderBy(r => r.Width * r.Height).Select(r => (Rect?)r).FirstOrDefault() is { } b)
        {
            b.Inflate(2, 2);
            b.Intersect(new Rect(0, 0, img.PixelWidth, img.PixelHeight));
            return b;
        }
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
