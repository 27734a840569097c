/*
 * Builds one mp4 from a JSON spec. RunAsync reads the spec, draws each title item as a PNG card
 * through Card in a fresh temp folder, and turns cards and video files into MediaClips with
 * optional trims. It then renders the composition to the output path with an MP4 profile sized to
 * the spec. It returns one summary line per item plus a total line, and deletes the temp folder
 * afterwards.
 */
using System.IO;
using System.Text.Json;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Clip.Video;

/// <summary>Advanced editor: assemble clips and title cards into one mp4.</summary>
public static class Compose
{
    /// <summary>spec json: {width?,height?,items:[{clip:"file"}|{title:"..",sub:"..",seconds:2}]}
    ///  Trim: optional "from"/"to" seconds inside a clip item.</summary>
    public static async Task<string> RunAsync(string outPath, string specPath)
    {
        using var spec = JsonDocument.Parse(File.ReadAllText(specPath));
        var root = spec.RootElement;
        // Width and height default to 1280 by 720 when the spec omits them; the same values size
        // both the cards and the encoded video.
        int width = root.TryGetProperty("width", out var w) ? w.GetInt32() : 1280;
        int height = root.TryGetProperty("height", out var h) ? h.GetInt32() : 720;
        // Clip names resolve against the spec's own folder, so a spec at C:\a\spec.json naming
        // "x.mp4" loads C:\a\x.mp4.
        var dir = Path.GetDirectoryName(Path.GetFullPath(specPath))!;
        // An 8-hex-digit GUID suffix gives each run its own folder, so card files from separate
        // runs never collide.
        var work = Path.Combine(Path.GetTempPath(), "solvivan-compose-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        var comp = new MediaComposition();
        var info = new List<string>();
        int cards = 0;
        foreach (var item in root.GetProperty("items").EnumerateArray())
        {
            if (item.TryGetProperty("title", out var t))
            {
                // The running card count numbers each PNG so that several title items in one spec
                // don't overwrite each other's image.
                var png = Path.Combine(work, $"card-{++cards}.png");
                File.WriteAllBytes(png, Card(t.GetString() ?? "",
                    item.TryGetProperty("sub", out var s) ? s.GetString() : null, width, height));
                // A card with no "seconds" value lasts 2 seconds.
                double secs = item.TryGetProperty("seconds", out var dur) ? dur.GetDouble() : 2;
                var clip = await MediaClip.CreateFromImageFileAsync(
                    await StorageFile.GetFileFromPathAsync(png), TimeSpan.FromSeconds(secs));
                comp.Clips.Add(clip);
                info.Add($"card {secs:0.0} s: {t.GetString()}");
                continue;
            }
            string file = Path.Combine(dir, item.GetProperty("clip").GetString()!);
            var mc = await MediaClip.CreateFromFileAsync(
                await StorageFile.GetFileFromPathAsync(file));
            var full = mc.OriginalDuration;
            if (item.TryGetProperty("from", out var from)) mc.TrimTimeFromStart = TimeSpan.FromSeconds(from.GetDouble());
            // TrimTimeFromEnd counts back from the clip's end, so "to" is converted: a 10 s clip
            // with to=7 trims 3 s, and a "to" past the end is clamped to the full length, trimming
            // nothing.
            if (item.TryGetProperty("to", out var to)) mc.TrimTimeFromEnd = full - TimeSpan.FromSeconds(Math.Min(to.GetDouble(), full.TotalSeconds));
            comp.Clips.Add(mc);
            info.Add($"clip {mc.TrimmedDuration.TotalSeconds:0.0} s of {full.TotalSeconds:0.0} s: {Path.GetFileName(file)}");
        }
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p);
        profile.Video.Width = (uint)width;
        profile.Video.Height = (uint)height;
        // The bitrate scales with pixel count at 4.5 bits per pixel: 1280 × 720 × 4.5 = 4,147,200
        // bits per second.
        profile.Video.Bitrate = (uint)(width * height * 4.5);
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        var outF = await folder.CreateFileAsync(Path.GetFileName(outPath), CreationCollisionOption.ReplaceExisting);
        await comp.RenderToFileAsync(outF, MediaTrimmingPreference.Precise, profile);
        // The folder is removed only after rendering because the image clips read their card
        // files; a failed delete is ignored so the result is still returned.
        try { Directory.Delete(work, true); } catch { }
        info.Add($"total {comp.Duration.TotalSeconds:0.0} s → {outPath}");
        return string.Join("\n", info);
    }

    /// <summary>Generates a wallpaper-style title card PNG with the logo.</summary>
    private static byte[] Card(string title, string? sub, int w, int h)
    {
        var dv = new System.Windows.Media.DrawingVisual();
        // Layout is designed for a 720-pixel height and scaled by s, so at 1080 high s is 1.5 and
        // a 64-size title draws at 96.
        double s = h / 720.0;
        // Text wraps at 82% of the width and is centred within that box, which starts at 9% of the
        // width so it sits centred on the card.
        System.Windows.Media.FormattedText T(string str, double size, System.Windows.Media.Brush m, System.Windows.FontWeight weight) =>
            new(str, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"),
                    System.Windows.FontStyles.Normal, weight, System.Windows.FontStretches.Normal),
                size * s, m, 1.0) { MaxTextWidth = w * 0.82, TextAlignment = System.Windows.TextAlignment.Center };
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(16, 16, 20), System.Windows.Media.Color.FromRgb(34, 36, 52), 60), null,
                new System.Windows.Rect(0, 0, w, h));
            var logo = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/mark-white-reddot-128.png"));
            // The logo is a 72·s square centred horizontally with its top at 20% of the height.
            dc.DrawImage(logo, new System.Windows.Rect(w / 2.0 - 36 * s, h * 0.20, 72 * s, 72 * s));
            var t = T(title, sub == null ? 64 : 58, System.Windows.Media.Brushes.White, System.Windows.FontWeights.Bold);
            // The title starts 100·s below the logo's top, leaving 28·s of space under the 72·s
            // logo.
            double y = h * 0.20 + 100 * s;
            dc.DrawText(t, new System.Windows.Point(w * 0.09, y));
            if (sub != null)
                dc.DrawText(T(sub, 28, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 255, 255, 255)), System.Windows.FontWeights.Normal),
                    new System.Windows.Point(w * 0.09, y + t.Height + 18 * s));
        }
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly w by h
        // pixels.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
