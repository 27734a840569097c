/*
 * Runs a fixed series of self-tests, one after another, and records one PASS, FAIL or INFO line
 * per check into a shared StringBuilder. The synchronous checks go through the local Test helper,
 * which keeps a failure from stopping the later checks. The window-capture and upload checks need
 * awaits, so they write to the same log directly. The final log is saved as selftest-log.txt in
 * the target folder and returned to the caller. The upload check reuses selftest.mp4, so it
 * depends on the mp4 test having written that file.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Model;
using Clip.Recording;
using Clip.Render;
using Clip.Share;

namespace Clip;

/// <summary>
/// `Clip --selftest`: verifies every hard-won invariant end-to-end and writes the output to the
/// given folder. The WGC capture test RENDERS ACTUAL WINDOWS (a panel, then an opaque cover that
/// partly hides it) and grabs the panel through its HWND — no screen-grab-and-hope, no desktop state.
/// </summary>
public static class SelfTest
{
    public static async Task<string> RunAsync(string dir)
    {
        // Does nothing if the folder already exists, so repeated runs overwrite the same output
        // files.
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        // Whatever string body returns becomes the PASS detail. Any exception is logged as FAIL
        // with its type name and message and is not rethrown.
        void Test(string name, Func<string> body)
        {
            try { log.AppendLine($"PASS {name}: {body()}"); }
            catch (Exception ex) { log.AppendLine($"FAIL {name}: {ex.GetType().Name}: {ex.Message}"); }
        }

        Test("mp4 (h264+aac)", () =>
        {
            string path = Path.Combine(dir, "selftest.mp4");
            // One buffer is allocated and rewritten on every pass, and each frame is written out
            // before the next overwrites it.
            var frame = new byte[640 * 360 * 4];
            using (var mp4 = new Mp4Writer(path, 640, 360, 30, includeAudio: true, 48000, 2))
            {
                for (int f = 0; f < 60; f++)
                {
                    for (int y = 0; y < 360; y++)
                        for (int x = 0; x < 640; x++)
                        {
                            int i = (y * 640 + x) * 4;
                            // The box is 80 px wide and moves 8 px per frame, so on the last frame
                            // (f = 59) it spans x 472..552 of the 640-px frame.
                            bool box = x > f * 8 && x < f * 8 + 80 && y is > 140 and < 220;
                            frame[i] = (byte)(box ? 60 : x / 3);
                            frame[i + 1] = (byte)(box ? 80 : y / 2);
                            frame[i + 2] = (byte)(box ? 230 : 40);
                            frame[i + 3] = 255;
                        }
                    // Frame f is stamped at f/30 s and lasts 1/30 s, so the 60 frames cover
                    // exactly 2 s, matching the audio.
                    mp4.WriteVideo(frame, 640 * 4, 0, 0, TimeSpan.FromSeconds(f / 30.0), TimeSpan.FromSeconds(1.0 / 30.0));
                }
                // 2 s audio as one block
                var pcm = new short[48000 * 2 * 2];
                // Interleaved stereo: 48000 × 2 s × 2 channels = 192000 shorts, i.e. 96000 sample
                // frames. Each gets the same 440 Hz sine with amplitude 8000 on both channels.
                for (int i = 0; i < pcm.Length / 2; i++)
                    pcm[2 * i] = pcm[2 * i + 1] = (short)(Math.Sin(440 * Math.PI * 2 * i / 48000.0) * 8000);
                mp4.WriteAudio(pcm, pcm.Length, TimeSpan.Zero);
            }
            var bytes = File.ReadAllBytes(path);
            // An ISO base media file starts with a 4-byte box size followed by the ftyp box type,
            // so bytes 4..7 must read "ftyp". The 10000-byte floor rejects a file holding little
            // more than headers.
            if (bytes.Length < 10000 || Encoding.ASCII.GetString(bytes, 4, 4) != "ftyp")
                throw new InvalidDataException($"bad mp4 ({bytes.Length} bytes)");
            return $"{bytes.Length / 1024} KB, 2 s, 640x360";
        });

        Test("gif", () =>
        {
            string path = Path.Combine(dir, "selftest.gif");
            using (var gif = new GifWriter(path, 320, 180, loop: true))
            {
                var frame = new byte[320 * 180 * 4];
                for (int f = 0; f < 10; f++)
                {
                    for (int i = 0; i < frame.Length; i += 4)
                    {
                        int x = i / 4 % 320;
                        // The 40-px box steps 25 px per frame, so every one of the 10 frames
                        // differs from the previous one.
                        bool box = x > f * 25 && x < f * 25 + 40;
                        frame[i] = (byte)(box ? 220 : 245);
                        frame[i + 1] = (byte)(box ? 99 : 246);
                        frame[i + 2] = (byte)(box ? 62 : 248);
                        frame[i + 3] = 255;
                    }
                    gif.AddFrame(frame, 320 * 4, 0, 0, 100);
                }
            }
            using var s = File.OpenRead(path);
            var d = new GifBitmapDecoder(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Decoding the file back with WPF's GIF decoder checks that all 10 frames were written
            // as separate frames.
            if (d.Frames.Count != 10) throw new InvalidDataException($"decoded {d.Frames.Count} frames");
            return $"{new FileInfo(path).Length / 1024} KB, {d.Frames.Count} frames decode OK";
        });

        Test("scroll stitching", () =>
        {
            // Builds a 300×400 frame: rows 0..59 and 360..399 are fixed header and footer bands
            // that differ in one channel. The 300 rows between them are copied from content
            // starting at row scroll.
            static ScrollingCapture.Frame Strip(int scroll, (byte[] content, int contentHeight) c)
            {
                var pixels = new byte[300 * 400 * 4];
                for (int y = 0; y < 400; y++)
                {
                    bool chrome = y < 60 || y >= 360;
                    for (int x = 0; x < 300; x++)
                    {
                        int i = (y * 300 + x) * 4;
                        if (chrome) { pixels[i] = 40; pixels[i + 1] = 40; pixels[i + 2] = y < 60 ? (byte)200 : (byte)90; pixels[i + 3] = 255; }
                        else Buffer.BlockCopy(c.content, ((scroll + y - 60) * 300 + x) * 4, pixels, i, 4);
                    }
                }
                return new ScrollingCapture.Frame(300, 400, pixels);
            }
            // A fixed seed keeps the random per-row shades, and so the whole test, the same on
            // every run.
            var rng = new Random(7);
            var content = new byte[300 * 2000 * 4];
            for (int y = 0; y < 2000; y++)
            {
                byte shade = (byte)rng.Next(30, 250);
                for (int x = 0; x < 300; x++)
                {
                    int i = (y * 300 + x) * 4;
                    content[i] = shade; content[i + 1] = (byte)(x ^ y); content[i + 2] = (byte)(y / 8); content[i + 3] = 255;
                }
            }
            var st = new ScrollingCapture.Stitcher(Strip(0, (content, 2000)));
            int pos = 0, frames = 0;
            do
            {
                // Scroll positions run 137, 274, …, 1644, then clamp at 1700. Content row 1700 +
                // 299 = 1999 is the last of the 2000 rows.
                pos = Math.Min(pos + 137, 1700);
                // The loop stops as soon as Add returns false. The do/while condition caps it at
                // 51 Add calls.
                if (!st.Add(Strip(pos, (content, 2000)))) break;
            } while (++frames <= 50);
            var result = st.Result();
            // The header and footer should each appear once, with all 2000 content rows between
            // them: 60 + 2000 + 40 = 2100.
            int expect = 60 + 2000 + 40;
            if (result.PixelHeight != expect) throw new InvalidDataException($"stitched height {result.PixelHeight}, expected {expect}");
            var cmp = new byte[300 * 4];
            // Output row 60 + 1500 must equal content row 1500 byte for byte, which checks the
            // vertical alignment of the stitched content.
            result.CopyPixels(new Int32Rect(0, 60 + 1500, 300, 1), cmp, 300 * 4, 0);
            if (!cmp.AsSpan().SequenceEqual(content.AsSpan(1500 * 300 * 4, 300 * 4)))
                throw new InvalidDataException("row 1500 mismatch");
            return $"{frames} scroll steps → {result.PixelWidth}x{result.PixelHeight}, pixel-exact";
        });

        Test("content-aware erase", () =>
        {
            const int W = 400, H = 120;
            var bg = new byte[W * H * 4];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int i = (y * W + x) * 4;
                    // Smooth gradient: channel 0 runs 120..219 across x, channel 1 falls from 200
                    // toward 141 down y, channel 2 stays at 230. The erase has to rebuild this
                    // from the surrounding pixels.
                    bg[i] = (byte)(120 + x / 4); bg[i + 1] = (byte)(200 - y / 2); bg[i + 2] = 230; bg[i + 3] = 255;
                }
            var source = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, bg, W * 4);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawImage(source, new Rect(0, 0, W, H));
                dc.DrawText(Renderer.Text("SECRET 4242", 28, Brushes.Black, bold: true), new Point(110, 40));
            }
            var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // RenderTargetBitmap only gives premultiplied Pbgra32. Since every pixel is opaque,
            // converting to Bgra32 leaves the channel values unchanged and comparable with bg.
            var base0 = new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0);
            var doc = new ClipDocument { Original = base0 };
            // The Fill rectangle 100,34 to 300,86 encloses the text drawn at (110, 40) in a 28-pt
            // font.
            doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Fill, X1 = 100, Y1 = 34, X2 = 300, Y2 = 86 });
            var erased = new FormatConvertedBitmap(Renderer.Flatten(doc), PixelFormats.Bgra32, null, 0);
            var cmp = new byte[W * H * 4];
            erased.CopyPixels(cmp, W * 4, 0);
            double err = 0; int n = 0;
            // Error is compared against the clean background, not the rendered input. Over 200 ×
            // 52 pixels × 3 channels = 31200 samples, the mean must stay at or below 6 out of 255.
            for (int y = 34; y < 86; y++)
                for (int x = 100; x < 300; x++)
                {
                    int i = (y * W + x) * 4;
                    err += Math.Abs(cmp[i] - bg[i]) + Math.Abs(cmp[i + 1] - bg[i + 1]) + Math.Abs(cmp[i + 2] - bg[i + 2]);
                    n += 3;
                }
            err /= n;
            // The PNG is written before the threshold check, so the result is kept for inspection
            // even when the test fails.
            File.WriteAllBytes(Path.Combine(dir, "selftest-erase.png"), ClipFile.EncodePng(erased));
            if (err > 6) throw new InvalidDataException($"mean abs error {err:0.0} (text not removed cleanly)");
            return $"text removed, mean abs error vs clean background {err:0.00} / 255";
        });

        Test("effects + pdf", () =>
        {
            var src = new byte[300 * 200 * 4];
            for (int i = 0; i < src.Length; i += 4) { src[i] = 250; src[i + 1] = 200; src[i + 2] = 120; src[i + 3] = 255; }
            var doc = new ClipDocument
            {
                Original = BitmapSource.Create(300, 200, 96, 96, PixelFormats.Bgra32, null, src, 300 * 4)
            };
            doc.Page.Effects = new Effects { Border = true, Shadow = true, Rounded = true, Caption = "Caption text", Watermark = "DRAFT" };
            var flat = Renderer.Flatten(doc);
            var size = Renderer.OutputSize(doc);
            File.WriteAllBytes(Path.Combine(dir, "selftest-effects.png"), ClipFile.EncodePng(flat));
            // Checks that Renderer.Flatten and Renderer.OutputSize agree on the dimensions once
            // all five effects are enabled.
            if (flat.PixelWidth != size.Width || flat.PixelHeight != size.Height)
                throw new InvalidDataException($"size {flat.PixelWidth}x{flat.PixelHeight} vs {size.Width}x{size.Height}");
            var pdf = PdfWriter.Images([flat, flat]);
            File.WriteAllBytes(Path.Combine(dir, "selftest.pdf"), pdf);
            // Decoding the binary PDF as ASCII turns non-ASCII bytes into '?', but the ASCII
            // markers checked below stay intact. "/Count 2" checks that the page tree lists both
            // images.
            var text = Encoding.ASCII.GetString(pdf);
            if (!text.StartsWith("%PDF-1.4") || !text.TrimEnd().EndsWith("%%EOF") || !text.Contains("/Count 2"))
                throw new InvalidDataException("malformed pdf");
            return $"effects output {flat.PixelWidth}x{flat.PixelHeight}; 2-page PDF {pdf.Length / 1024} KB";
        });

        // WGC against a real window, occluded: panel window + opaque cover, capture the panel.
        var panel = new Window
        {
            Title = "Solvivan WGC test", Width = 480, Height = 300, Left = 40, Top = 40,
            WindowStyle = WindowStyle.ToolWindow, ShowActivated = false,
            Content = new Border
            {
                Background = Brushes.MediumSeaGreen,
                Child = new TextBlock { Text = "WGC TEST 12345", FontSize = 40, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            }
        };
        // The topmost cover spans screen x 60..300, y 60..220, overlapping the left part of the
        // panel's area (x 40..520, y 40..340).
        var cover = new Window
        {
            Width = 240, Height = 160, Left = 60, Top = 60, Background = Brushes.Crimson, WindowStyle = WindowStyle.None,
            Topmost = true, ShowActivated = false
        };
        panel.Show();
        cover.Show();
        // Gives both windows time to show and render before capturing.
        await Task.Delay(400);
        try
        {
            // The handle is valid only after Show, so this line must follow panel.Show().
            var hwnd = new WindowInteropHelper(panel).Handle;
            var frame = await WgcSession.GrabAsync(() => WgcSession.ForWindow(hwnd), 1500);
            if (frame == null) log.AppendLine("FAIL wgc window: no frame");
            else
            {
                File.WriteAllBytes(Path.Combine(dir, "selftest-wgc-window.png"), ClipFile.EncodePng(frame));
                // sample a pixel of the panel that the crimson cover hides; the capture should still see green
                var px = new byte[4];
                // The quarter-width, half-height point lies inside the cover's area. A green
                // reading there shows the capture got the panel's own content, not what is on
                // screen.
                frame.CopyPixels(new Int32Rect(frame.PixelWidth / 4, frame.PixelHeight / 2, 1, 1), px, 4, 0);
                // Green high and red low distinguishes MediumSeaGreen from the Crimson cover,
                // which has high red and low green.
                bool greenish = px[1] > 120 && px[2] < 120;
                log.AppendLine($"{(greenish ? "PASS" : "FAIL")} wgc window (occluded): {frame.PixelWidth}x{frame.PixelHeight}, covered pixel BGR=({px[0]},{px[1]},{px[2]})");
            }
        }
        catch (Exception ex) { log.AppendLine($"FAIL wgc window: {ex.Message}"); }
        finally { cover.Close(); panel.Close(); }

        // Client → share server round trip, only when CLIP_TEST_SERVER is set.
        string? server = Environment.GetEnvironmentVariable("CLIP_TEST_SERVER");
        // Without the variable this check is skipped entirely, with no log line. The token
        // variable may be unset, in which case null is passed.
        if (!string.IsNullOrEmpty(server))
            try
            {
                // Uploads the mp4 written by the first test. If that file is missing, the
                // exception is caught and logged as FAIL.
                var res = await ShareService.UploadFileAsync(Path.Combine(dir, "selftest.mp4"), "Self-test video", "uploaded by --selftest",
                    server: server, token: Environment.GetEnvironmentVariable("CLIP_TEST_TOKEN"));
                using var http = new System.Net.Http.HttpClient();
                string page = await http.GetStringAsync(res.Url);
                var raw = await http.GetByteArrayAsync(res.Url + "/raw");
                // The share page must embed a video element, and the /raw download must be exactly
                // as long as the local file.
                bool ok = page.Contains("<video") && raw.Length == new FileInfo(Path.Combine(dir, "selftest.mp4")).Length;
                log.AppendLine($"{(ok ? "PASS" : "FAIL")} client upload → share link: {res.Url} (video page, {raw.Length / 1024} KB round-trip)");
            }
            catch (Exception ex) { log.AppendLine($"FAIL client upload: {ex.Message}"); }

        // Logged as INFO rather than PASS/FAIL, so a machine without a microphone does not fail
        // the self-test.
        log.AppendLine($"INFO microphone present: {AudioMixer.HasMicrophone()}");
        File.WriteAllText(Path.Combine(dir, "selftest-log.txt"), log.ToString());
        return log.ToString();
    }
}
