namespace Clip;

using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Setup;
using Clip.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>Drives the app's windows through their own menus/buttons, screenshotting each.</summary>
public static partial class SelfTestAll
{
    static TranscriptSegment Seg(double a, double b, string t) => new(TimeSpan.FromSeconds(a), TimeSpan.FromSeconds(b), t);

    /// <summary>
    /// Gap in device-independent units between the element's right edge and the window's right
    /// edge. Zero means the element is flush with that edge.
    /// </summary>
    static double Flush(FrameworkElement e, Window w) => w.ActualWidth - e.TranslatePoint(new Point(e.ActualWidth, 0), w).X;

    /// <summary>
    /// Builds one synthetic 600x400 BGRA frame of a scrolling capture, cut from a taller page of
    /// the same 600-pixel width starting at row offset. The page must hold at least offset + 400
    /// rows, or the block copy throws.
    /// </summary>
    static ScrollingCapture.Frame ScrollFrame(int offset, bool header, byte[] page)
    {
        var raw = new byte[600 * 400 * 4];
        // Each row is 600 * 4 = 2400 bytes, so an offset of 100 starts the copy at byte 240000 of
        // the page.
        Buffer.BlockCopy(page, offset * 600 * 4, raw, 0, raw.Length);
        // Columns 450 to 599 are overwritten with the same striped band in every frame, so that
        // strip stays fixed while the rest scrolls. Green is 120 + (ry * 7) % 41 and so stays
        // within 120 to 160.
        for (int ry = 0; ry < 400; ry++)
            for (int rx = 450; rx < 600; rx++)
            {
                int p = (ry * 600 + rx) * 4;
                raw[p] = 200; raw[p + 1] = (byte)(120 + ry * 7 % 41); raw[p + 2] = 60;
            }
        // The optional header covers the top 60 rows with a pattern that does not depend on the
        // offset, so it looks the same in every frame while the page moves beneath it.
        if (header)
            for (int ry = 0; ry < 60; ry++)
                for (int x = 0; x < 600; x++)
                {
                    int p = (ry * 600 + x) * 4;
                    raw[p] = 90; raw[p + 1] = 60; raw[p + 2] = (byte)(x % 200);
                }
        return new(600, 400, raw);
    }

    /// <summary>
    /// Mean absolute difference of the first byte (blue in BGRA) over a 10x10 block whose top-left
    /// corner is at x0, y0. Both buffers share the row width w, and the block must lie inside them.
    /// </summary>
    static double ColDiff(int x0, int y0, byte[] px, byte[] orig, int w)
    {
        double diff = 0;
        for (int yy = y0; yy < y0 + 10; yy++)
            for (int xx = x0; xx < x0 + 10; xx++)
                diff += Math.Abs(px[(yy * w + xx) * 4] - orig[(yy * w + xx) * 4]);
        // 100 is the pixel count of the 10x10 block, so the result falls between 0 and 255.
        return diff / 100;
    }

    /// <summary>
    /// Blocks the calling thread on both WinRT calls until the clip has loaded.
    /// </summary>
    static double VideoDur(string p) => Windows.Media.Editing.MediaClip.CreateFromFileAsync(Windows.Storage.StorageFile.GetFileFromPathAsync(p).AsTask().Result).AsTask().Result.OriginalDuration.TotalSeconds;

    static TranscriptWord W(double a, double b, string t) =>
        new(TimeSpan.FromSeconds(a), TimeSpan.FromSeconds(b), t);

    static double Sum(List<(TimeSpan a, TimeSpan b)> r) =>
        r.Sum(x => (x.b - x.a).TotalSeconds);

    static string Resp(params object[] items) =>
        JsonSerializer.Serialize(new { content = items });

    /// <summary>Loads the saved AI settings, lets <paramref name="change"/> adjust them,
    /// and saves them back.</summary>
    static void EditSettings(Action<AiSettings> change)
    {
        var settings = AiSettings.Load();
        change(settings);
        settings.Save();
    }

    /// <summary>A three-segment unsigned JWT carrying only these claims.</summary>
    static string Jwt(object claims) =>
        "e30." + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>Renders the window's content over the theme background at double scale
    /// and writes it as a PNG to the output folder.</summary>
    static void Shot(Window w, string file)
    {
        var panel = (FrameworkElement)w.Content;
        // 192 DPI is twice the 96 default, so the bitmap holds two pixels per unit while drawing
        // still happens in units.
        var bmp = new RenderTargetBitmap((int)(panel.ActualWidth * 2), (int)(panel.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
        var canvas = new DrawingVisual();
        using (var dc = canvas.RenderOpen())
        {
            // The theme background goes down first, so transparent parts of the panel show it and
            // not empty pixels.
            dc.DrawRectangle(Theme.Brush("Bg"), null, new Rect(0, 0, panel.ActualWidth, panel.ActualHeight));
            dc.DrawRectangle(new VisualBrush(panel), null, new Rect(0, 0, panel.ActualWidth, panel.ActualHeight));
        }
        bmp.Render(canvas);
        File.WriteAllBytes(Path.Combine(_dir, file), ClipFile.EncodePng(bmp));
    }

    /// <summary>Runs <paramref name="change"/> against the on-disk settings and saves them back.</summary>
    static void ApplySettings(Action<AiSettings> change)
    {
        var s = AiSettings.Load();
        change(s);
        s.Save();
    }

    /// <summary>True when the bytes carry an 'ftyp' box type at offset 4, as an MP4 or MOV does.</summary>
    static bool HasFtypBox(byte[] b) => b.Length > 12 && Encoding.ASCII.GetString(b, 4, 4) == "ftyp";

    /// <summary>The BGRA bytes of one decoded pixel of an image file.</summary>
    static byte[] PixelAt(string file, int x, int y)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the image at EndInit, so the file is not kept open afterwards.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.UriSource = new Uri(file);
        img.EndInit();
        var px = new byte[4];
        // Converting to Bgra32 fixes the byte order of the result, whatever format the file holds.
        new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
        return px;
    }

    /// <summary>How many opaque pixels of an icon are a strong red.</summary>
    static int RedPixels(System.Drawing.Icon i)
    {
        using var bmp = i.ToBitmap();
        int n = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var p = bmp.GetPixel(x, y);
                // A pixel counts when its alpha is over 128, red is over 180, and both green and
                // blue are under 90.
                if (p.A > 128 && p.R > 180 && p.G < 90 && p.B < 90) n++;
            }
        return n;
    }

    /// <summary>Mean brightness over opaque pixels that are not red, or 0 when there are none.</summary>
    static double GlyphBrightness(System.Drawing.Icon i)
    {
        using var bmp = i.ToBitmap();
        double sum = 0;
        int n = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var p = bmp.GetPixel(x, y);
                // Here red is excluded by R and G alone, without looking at B.
                if (p.A > 128 && !(p.R > 180 && p.G < 90))
                {
                    sum += (p.R + p.G + p.B) / 3d;
                    n++;
                }
            }
        return n == 0 ? 0 : sum / n;
    }

    /// <summary>Lets <paramref name="change"/> adjust the saved settings and writes them back.</summary>
    static void Edit(Action<AiSettings> change)
    {
        var s = AiSettings.Load();
        change(s);
        s.Save();
    }

    /// <summary>Renders the window's content at double scale, without a background,
    /// and writes it as a PNG to the output folder.</summary>
    static void RenderShot(Window w, string file)
    {
        var panel = (FrameworkElement)w.Content;
        var bmp = new RenderTargetBitmap((int)(panel.ActualWidth * 2), (int)(panel.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
        bmp.Render(panel);
        File.WriteAllBytes(Path.Combine(_dir, file), ClipFile.EncodePng(bmp));
    }

    /// <summary>Grab from the region tile and drag out a region, then wait for the picker
    /// to come back as a visible window.</summary>
    static async Task<AllInOneChooser> DragRegionGrab(int x, int y)
    {
        MouseTo(x, y);
        await Task.Delay(150);
        LeftButton(true);
        // Waits for the region overlay before moving, so the drag lands on it and not on the tile.
        await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 5000);
        // Ten steps of (20, 12) drag out a 200x120 box from the press point.
        for (int i = 1; i <= 10; i++) { MouseTo(x + 20 * i, y + 12 * i); await Task.Delay(30); }
        await Task.Delay(150);
        LeftButton(false);
        return await Until(() => Application.Current.Windows.OfType<AllInOneChooser>().FirstOrDefault(w => w.IsVisible), 4000);
    }

    /// <summary>Clicks the picker's button whose automation name starts with <paramref name="name"/>.</summary>
    static void ClickTile(AllInOneChooser ch, string name) =>
        Descendants<Button>(ch).First(b => AutomationProperties.GetName(b).StartsWith(name))
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    static void Check(string what, bool pass, List<string> notes, ref bool ok)
    {
        notes.Add($"{what}={pass}");
        // The &= keeps ok false once any check has failed.
        ok &= pass;
    }

    /// <summary>Waits for the quick preview to be visible and laid out, skipping <paramref name="not"/>.</summary>
    static async Task<QuickPreview> WaitPreview(QuickPreview @not = null) =>
        await Until(() =>
        {
            var p = QuickPreview.Current;
            // A width above zero means layout has run. Passing a preview as not lets the caller
            // wait for a replacement after closing it.
            if (p == null || !p.IsVisible || !(p.ActualWidth > 0) || p == @not) return null;
            return p;
        }, 4000);

    static void PressEscape(Window w) =>
        w.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w), 0, Key.Escape) { RoutedEvent = Keyboard.KeyDownEvent });

    static Button ButtonNamed(Window w, string name) =>
        Descendants<Button>(w).FirstOrDefault(b => AutomationProperties.GetName(b).StartsWith(name));

    static void Press(Button b) => b?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    static void Expect(string what, bool pass, List<string> notes, ref bool ok)
    {
        notes.Add($"{what}={pass}");
        ok &= pass;
    }

    static void Push(Button b) => b?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    static Button ExactButton(DependencyObject root, string name) =>
        Descendants<Button>(root).FirstOrDefault(b => AutomationProperties.GetName(b) == name);

    /// <summary>The duration in an MP4's 'mvhd' box, or zero when there is none.</summary>
    static TimeSpan Mp4Duration(string path)
    {
        // Scans for the 'mvhd' box type. The size field takes four bytes before it, so the search
        // starts at 4.
        var bytes = File.ReadAllBytes(path);
        uint Be(int at) => (uint)bytes[at] << 24 | (uint)bytes[at + 1] << 16 | (uint)bytes[at + 2] << 8 | bytes[at + 3];
        for (int i = 4; i + 24 < bytes.Length; i++)
        {
            if (bytes[i] == 'm' && bytes[i + 1] == 'v' && bytes[i + 2] == 'h' && bytes[i + 3] == 'd')
            {
                int at = i + 4;
                // A version 1 box stores its times in 64 bits, so timescale and duration sit
                // further along than in version 0, where both are 32-bit.
                bool v1 = bytes[at] == 1;
                uint scale = v1 ? Be(at + 20) : Be(at + 12);
                ulong duration = v1 ? (ulong)Be(at + 24) << 32 | Be(at + 28) : Be(at + 16);
                // For example, a timescale of 1000 and a duration of 5000 give 5 seconds. A zero
                // timescale gives zero rather than a division by zero.
                return scale != 0 ? TimeSpan.FromSeconds((double)duration / scale) : TimeSpan.Zero;
            }
        }
        return TimeSpan.Zero;
    }

    /// <summary>A frozen, opaque bitmap of one colour.</summary>
    static BitmapSource Solid(int w, int h, Color c)
    {
        var px = new byte[w * h * 4];
        for (int i = 0; i < px.Length; i += 4)
        {
            px[i] = c.B; px[i + 1] = c.G; px[i + 2] = c.R; px[i + 3] = 255;
        }
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        // Freezing makes the bitmap read-only and usable from other threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Asks the transcriber whether to keep <paramref name="t"/>, remembering it when kept.</summary>
    static bool Keeps(string t, List<string> said, float p = 0.9f, float ns = 0.1f)
    {
        bool keep = Transcriber.Keep(t, p, ns, said);
        // Remembers the text trimmed and lower-cased, so later repeats match regardless of case
        // and surrounding spaces.
        if (keep) said.Add(t.Trim().ToLowerInvariant());
        return keep;
    }

    /// <summary>Finds a menu item by tag or header, searching only below the item tagged
    /// <paramref name="under"/> when one is given.</summary>
    static MenuItem FindItem(ItemsControl menu, string tag, string under = null)
    {
        foreach (var m in menu.Items.OfType<MenuItem>())
        {
            if (under == null && (m.Tag as string == tag || m.Header as string == tag)) return m;
            // Once the item tagged under is passed, its subtree is searched with under set to
            // null, which turns matching on. Matches anywhere outside that item are never
            // returned.
            var found = FindItem(m, tag, under != null && m.Tag as string == under ? null : under);
            if (found != null) return found;
        }
        return null;
    }

    static void Verify(string what, bool pass, List<string> notes, ref bool ok)
    {
        notes.Add($"{what}={pass}");
        ok &= pass;
    }

    static IEnumerable<MenuItem> AllItems(ItemsControl c) =>
        c.Items.OfType<MenuItem>().SelectMany(m => new[] { m }.Concat(AllItems(m)));

    static void Note(string what, bool ok, List<string> notes) => notes.Add($"{what}={ok}");

    /// <summary>Presses at <paramref name="a"/>, moves to <paramref name="b"/> in twelve steps and releases.</summary>
    static async Task Drag(Point a, Point b)
    {
        MouseTo((int)a.X, (int)a.Y);
        await Task.Delay(120);
        LeftButton(true);
        await Task.Delay(80);
        for (int i = 1; i <= 12; i++)
        {
            // Each step is rounded down to whole pixels, and step 12 lands exactly on b.
            MouseTo((int)(a.X + (b.X - a.X) * i / 12), (int)(a.Y + (b.Y - a.Y) * i / 12));
            await Task.Delay(25);
        }
        await Task.Delay(80);
        LeftButton(false);
        await Settle();
    }

    /// <summary>
    /// An empty list selects every name.
    /// </summary>
    static bool Wanted(string name, string[] only) => only.Length == 0 || only.Contains(name);

    sealed record CardSel(object Vm, LibraryItem Item);

    /// <summary>A local stand-in upload service: answers /api/upload with a fixed link,
    /// records every request, and refuses everything else.</summary>
    sealed class FakeServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Url { get; }
        public List<(string path, string body)> Requests { get; } = [];
        public IEnumerable<string> Paths => Requests.Select(r => r.path);

        public FakeServer()
        {
            // Picks a port from 19600 to 19899 at random, so runs close together are less likely
            // to collide.
            int port = 19600 + Random.Shared.Next(300);
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The accept loop runs on a pool thread. Requests is appended under its own lock, so
            // readers on other threads should take the same lock.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once Stop is called, which ends the loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { break; }
                    // Latin1 maps every byte to one character, so binary request bodies are kept
                    // byte for byte.
                    var body = await new StreamReader(ctx.Request.InputStream, Encoding.Latin1).ReadToEndAsync();
                    lock (Requests) Requests.Add((ctx.Request.Url.AbsolutePath, body));
                    if (ctx.Request.Url.AbsolutePath.StartsWith("/api/upload"))
                    {
                        var ok = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id = "abc", url = $"{Url}/s/abc" }));
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(ok);
                    }
                    else
                        ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }

    sealed partial class Set : IDisposable
    {
        public Window Window { get; }
        public Grid App { get; }
        public double Scale { get; private set; } = 1;
        Set(Window w, Grid app) { Window = w; App = app; }
    }

    /// <summary>A second instance of the app started in its test-stage mode and brought to
    /// the front, standing in for another application behind the window under test.</summary>
    sealed class OtherApp : IDisposable
    {
        Process _p;
        public nint Handle { get; private set; }

        public static async Task<OtherApp> StartAsync()
        {
            var a = new OtherApp { _p = Process.Start(new ProcessStartInfo(Environment.ProcessPath, "--test-stage") { UseShellExecute = false }) };
            // Polls for the main window handle up to 80 times, 150 ms apart, which is about 12
            // seconds.
            for (int i = 0; i < 80 && a.Handle == 0; i++) { await Task.Delay(150); a._p.Refresh(); a.Handle = a._p.MainWindowHandle; }
            if (a.Handle != 0) SetForegroundWindow(a.Handle);
            await Task.Delay(600);
            return a;
        }

        public void Dispose() { try { _p?.Kill(); _p?.WaitForExit(2000); } catch { } }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint h);
    }

    /// <summary>A read-only COM stream over a byte array.</summary>
    sealed class ReadStream(byte[] data) : System.Runtime.InteropServices.ComTypes.IStream
    {
        byte[] _data = data;
        int _pos;

        public void Read(byte[] pv, int cb, nint pcbRead)
        {
            // Reads are clamped to the bytes that remain, so a read at the end returns 0 bytes.
            var n = Math.Min(cb, _data.Length - _pos);
            Array.Copy(_data, _pos, pv, 0, n);
            _pos += n;
            if (pcbRead != 0) System.Runtime.InteropServices.Marshal.WriteInt32(pcbRead, n);
        }

        public void Write(byte[] pv, int cb, nint pcbWritten) => throw new NotSupportedException();

        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
        {
            // Origin 0 seeks from the start, 1 from the current position, and any other value from
            // the end.
            _pos = (int)(dwOrigin switch { 1 => _pos + dlibMove, 0 => dlibMove, _ => _data.Length + dlibMove });
            if (plibNewPosition != 0) System.Runtime.InteropServices.Marshal.WriteInt64(plibNewPosition, _pos);
        }

        public void SetSize(long libNewSize) { }

        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, nint pcbRead, nint pcbWritten) => throw new NotSupportedException();

        public void Commit(int grfCommitFlags) { }

        public void Revert() { }

        public void LockRegion(long libOffset, long cb, int dwLockType) { }

        public void UnlockRegion(long libOffset, long cb, int dwLockType) { }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            // Type 2 marks the object as a stream in STATSTG.
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = _data.Length, type = 2 };
        }

        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm) => ppstm = new ReadStream(_data);
    }
}
