/*
 * Blurs the background of a video frame while keeping a soft ellipse around the subject's face
 * sharp. Feed samples incoming frames and starts a face detection in the background, which
 * publishes the largest face to Face as fractions of the frame, mirrored horizontally. Apply reads
 * whatever Face holds at that moment, or a fixed central box if there is none, and blends each
 * pixel between the original and a BoxBlur copy. Pixels are four bytes each; the first three are
 * blended and the fourth is left as is.
 */
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;

namespace Clip.Recording;

/// <summary>Classic feathered portrait blur around the largest face found by a WinRT
/// <see cref="FaceDetector"/>. Detection runs every 6th frame and is skipped while a previous
/// detection is still busy.</summary>
public sealed class BackgroundBlur
{
    FaceDetector? _detector;
    public (double X, double Y, double W, double H)? Face { get; private set; }
    int _frame;
    bool _busy;

    public void Feed(SoftwareBitmap source)
    {
        // The bitmap is copied because detection finishes later; DetectAsync disposes the copy and
        // sets _busy before its first await, so the next Feed already sees it.
        if (_frame++ % 6 == 0 && !_busy) _ = DetectAsync(SoftwareBitmap.Copy(source), source.PixelWidth, source.PixelHeight);
    }

    /// <summary>Blurs the picture in place everywhere outside an ellipse around the face and shoulders.</summary>
    public void Apply(byte[] px, int w, int h)
    {
        var blur = BoxBlur(px, w, h, Math.Max(6, w / 60), 3);
        var f = Face ?? (0.35, 0.18, 0.3, 0.4); // shoulders-up fallback so the picture is at least framed
        // The ellipse centre sits at 90% of the face height, so the shoulders fall inside it; the
        // radius floors keep a usable window around a small face.
        double cx = (f.X + f.W / 2) * w, cy = (f.Y + f.H * 0.9) * h, rx = Math.Max(f.W * w * 1.25, w * 0.18), ry = Math.Max(f.H * h * 1.9, h * 0.35);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                double dx = (x - cx) / rx, dy = (y - cy) / ry, d = Math.Sqrt(dx * dx + dy * dy);
                // Feather: sharp up to 0.8 of the radius, fully blurred from 1.05, linear between;
                // at d = 0.925, keep = 1 - 0.125/0.25 = 0.5.
                double keep = d <= 0.8 ? 1 : d >= 1.05 ? 0 : 1 - (d - 0.8) / 0.25;
                if (keep >= 1) continue;
                var i = (y * w + x) * 4;
                for (var c = 0; c < 3; c++) px[i + c] = (byte)(px[i + c] * keep + blur[i + c] * (1 - keep));
            }
    }

    async Task DetectAsync(SoftwareBitmap frame, int w, int h)
    {
        _busy = true;
        try
        {
            _detector ??= FaceDetector.IsSupported ? await FaceDetector.CreateAsync() : null;
            if (_detector == null) return;
            using var small = SoftwareBitmap.Convert(frame, BitmapPixelFormat.Gray8);
            var faces = await _detector.DetectFacesAsync(small);
            if (faces.OrderByDescending(f => f.FaceBox.Width * f.FaceBox.Height).FirstOrDefault() is { } f)
            {
                var r = f.FaceBox;
                // X counts from the right edge: a box at X 100, width 50, in a 640-wide frame
                // gives 1 - 150/640 ≈ 0.766.
                double mirroredX = 1 - (double)(r.X + r.Width) / w;
                Face = (mirroredX, (double)r.Y / h, (double)r.Width / w, (double)r.Height / h);
            }
        }
        catch { }
        finally { frame.Dispose(); _busy = false; }
    }

    /// <summary>Repeated passes of an O(1)-amortised rolling box sum per line, O(w·h) regardless of radius.</summary>
    public static byte[] BoxBlur(byte[] src, int w, int h, int radius, int passes)
    {
        // The source stays intact; each pass goes horizontal into b, then vertical back into a, so
        // the result is always in a.
        var a = (byte[])src.Clone();
        var b = new byte[src.Length];
        for (var p = 0; p < passes; p++)
        {
            Pass(a, b, w, h, radius, horizontal: true);
            Pass(b, a, w, h, radius, horizontal: false);
        }
        return a;
    }

    static void Pass(byte[] src, byte[] dst, int w, int h, int r, bool horizontal)
    {
        var lines = horizontal ? h : w;
        var len = horizontal ? w : h;
        var step = horizontal ? 4 : w * 4;
        Parallel.For(0, lines, line =>
        {
            var baseIdx = horizontal ? line * w * 4 : line * 4;
            for (var c = 0; c < 3; c++)
            {
                int sum = 0, n = 0;
                // Edge pixels repeat past the ends, so n is always 2r+1 and the sum slides by
                // adding the entering pixel and removing the leaving one.
                for (var i = -r; i <= r; i++) { sum += src[baseIdx + Math.Clamp(i, 0, len - 1) * step + c]; n++; }
                for (var i = 0; i < len; i++)
                {
                    dst[baseIdx + i * step + c] = (byte)(sum / n);
                    sum += src[baseIdx + Math.Clamp(i + r + 1, 0, len - 1) * step + c] - src[baseIdx + Math.Clamp(i - r, 0, len - 1) * step + c];
                }
            }
            // Alpha is set opaque rather than blurred.
            for (var i = 0; i < len; i++) dst[baseIdx + i * step + 3] = 255;
        });
    }
}
