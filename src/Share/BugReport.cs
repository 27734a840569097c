using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Setup;
using Clip.Vision;

namespace Clip.Share;

/// <summary>What's known about one problem report — taken on the spot, before anything changes.</summary>
public sealed class BugReport
{
    /// <summary>
    /// This is how long a click ring stays on the replay after the click.
    /// </summary>
    static readonly TimeSpan Ring = TimeSpan.FromMilliseconds(600);

    /// <summary>A short title: the app and window the person was using.</summary>
    public string Title { get; set; } = "";

    /// <summary>What happened, as the person wrote it (possibly empty).</summary>
    public string WhatHappened { get; set; } = "";

    /// <summary>What they expected instead (possibly empty).</summary>
    public string Expected { get; set; } = "";

    public string App { get; init; } = "";
    public string WindowTitle { get; init; } = "";
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;

    /// <summary>(seconds into the replay, x, y, right-click) — for "steps to reproduce".</summary>
    public List<(double T, int X, int Y, bool Right)> Clicks { get; init; } = new();

    /// <summary>The machine details included when the person allows it.</summary>
    public List<string> Details { get; init; } = new();

    /// <summary>What Solvivan hid from the screenshot and the replay (already described in prose).</summary>
    public string Hidden { get; init; } = "";

    /// <summary>The folder this capture was saved to.</summary>
    public string Folder { get; init; } = "";

    /// <summary>The last few seconds of the screen around the area, GIF'd.</summary>
    public bool IncludeReplay { get; set; } = true;

    /// <summary>The screenshot itself.</summary>
    public bool IncludeScreenshot { get; set; } = true;

    /// <summary>Where you clicked.</summary>
    public bool IncludeClicks { get; set; } = true;

    /// <summary>The details in <see cref="Details"/>.</summary>
    public bool IncludeSystem { get; set; } = true;

    /// <summary>The web address.</summary>
    public bool IncludeUrl { get; set; } = true;

    /// <summary>The web address of the tab, page or file — or null.</summary>
    public string? Url { get; init; }

    /// <summary>How many seconds the replay covers (the part of it that's actually recorded).</summary>
    public double ReplaySeconds { get; init; }

    // The files to send along with the message.
    public string? ReplayPath { get; init; }
    public string? ScreenshotPath { get; init; }

    /// <summary>The files to send along (skipping anything that was turned off).</summary>
    public IEnumerable<string> Files()
    {
        // A file is offered only if it is switched on and still exists on disk. Deleting one after
        // the report is gathered just drops it.
        if (IncludeReplay && ReplayPath is { } r && File.Exists(r)) yield return r;
        if (IncludeScreenshot && ScreenshotPath is { } s && File.Exists(s)) yield return s;
    }

    /// <summary>
    /// The report as Markdown. If images is given, each one is linked in
    /// there by name.
    /// </summary>
    public string Markdown(IReadOnlyDictionary<string, string>? images = null)
    {
        var b = new StringBuilder();
        foreach (var (head, body) in Sections())
        {
            b.AppendLine($"### {head}");
            // Trailing whitespace is trimmed so each body ends exactly before its blank separator
            // line.
            b.AppendLine(body.TrimEnd());
            b.AppendLine();
        }
        if (images is not null)
            foreach (var (alt, file) in images)
                b.AppendLine($"![{alt}]({file})");
        b.AppendLine("_Reported with [Solvivan](https://bugreports.example)_");
        // The final TrimEnd drops the trailing newline left by the footer line.
        return b.ToString().TrimEnd();
    }

    /// <summary>
    /// The heads and bodies of the report, in order.
    /// </summary>
    public List<(string heading, string text)> Sections()
    {
        var s = new List<(string, string)>
        {
            ("What happened", string.IsNullOrWhiteSpace(WhatHappened) ? "(not described)" : WhatHappened.Trim()),
        };
        if (!string.IsNullOrWhiteSpace(Expected))
            s.Add(("What I expected", Expected.Trim()));
        if (IncludeClicks && Clicks.Count > 0)
            s.Add(("Steps (clicks in the replay)",
                string.Join("\n", Clicks.Select((c, i) =>
                    $"{i + 1}. {c.T:0.0} s: {(c.Right ? "right-click" : "click")} at {c.X}, {c.Y}"))));
        var where = new List<string>
        {
            "- App: " + App + (string.IsNullOrWhiteSpace(WindowTitle) ? "" : " \"" + WindowTitle + "\""),
        };
        if (IncludeUrl && !string.IsNullOrWhiteSpace(Url))
            where.Add("- Web address: " + Url);
        where.Add($"- When: {At:yyyy-MM-dd HH:mm:ss zzz}");
        // The replay line appears only if a GIF was made and the replay is still switched on.
        if (IncludeReplay && ReplayPath is not null)
            where.Add($"- Replay: the last {ReplaySeconds:0.#} s before the report");
        s.Add(("Where", string.Join("\n", where)));
        if (IncludeSystem && Details.Count > 0)
            s.Add(("System", string.Join("\n", Details.Select(l => "- " + l))));
        // The privacy section is always present. When nothing was found it says so, instead of
        // being left out.
        s.Add(("Privacy",
            Hidden.Length > 0
                ? "Solvivan hid " + Hidden + " before sending."
                : "Solvivan checked for private details before sending; none were found."));
        return s;
    }

    /// <summary>
    /// Gathers the report: the screenshot (private details hidden and saved), and
    /// the last few seconds of the screen replayed as a GIF. Anything that can't
    /// be gathered is just left out.
    /// </summary>
    public static async Task<BugReport> CollectAsync(Int32Rect area, BitmapSource screenshot,
        string app, string windowTitle, string? url, IProgress<string>? progress = null)
    {
        var at = DateTimeOffset.Now;
        // The folder is named after the report's time, down to the second. Two reports in the same
        // second share a folder, and the second one overwrites the first one's files.
        var folder = Path.Combine(AppPaths.CapturesDir, "Bug reports", at.ToString("yyyy-MM-dd HH.mm.ss"));
        Directory.CreateDirectory(folder);
        var hidden = new List<RedactHit>();

        // The screenshot — with the private things blacked out, and saved.
        progress?.Report("Checking the screenshot for private details…");
        var (shot, h1) = await Privacy.HideAsync(screenshot);
        hidden.AddRange(h1);
        var shotPath = Path.Combine(folder, "screenshot.png");
        File.WriteAllBytes(shotPath, ClipFile.EncodePng(shot));

        // The replay: the frames the screen recorder kept of this area for the last
        // bit, each pasted at its time, with the clicks rung on it.
        var window = TimeSpan.FromSeconds(ScreenMemory.Seconds + 0.5);
        var frames = ScreenMemory.Frames(window, area: area);
        var clicks = ScreenMemory.Clicks(window)
            .Where(c => c.X >= area.X && c.Y >= area.Y && c.X < area.X + area.Width && c.Y < area.Y + area.Height)
            .ToList();
        string? replayPath = null;
        double seconds = 0;
        var clickList = new List<(double T, int X, int Y, bool Right)>();
        // With no frames, there is no replay, no steps and 0 seconds. The report still has its
        // screenshot.
        if (frames.Count >= 1)
        {
            progress?.Report("Making the replay…");
            var start = frames[0].At;
            // The replay runs up to the moment of gathering (while screen memory is paused, the
            // moment it was paused), not up to the last frame. This lets the last screen stay visible until then.
            var end = ScreenMemory.PausedAt ?? DateTime.UtcNow;
            seconds = (end - start).TotalSeconds;
            // A click from just before the first frame is clamped to 0 s, so the steps list never
            // shows a negative time. Coordinates are made relative to the area, to match the
            // replay image.
            clickList = clicks.Select(c => (Math.Max(0, (c.At - start).TotalSeconds), c.X - area.X, c.Y - area.Y, c.Right)).ToList();
            // Hide the private things in each distinct frame (most frames are the same screen).
            var crops = new Dictionary<BitmapSource, BitmapSource>(ReferenceEqualityComparer.Instance);
            foreach (var (_, img, screen) in frames)
            {
                if (crops.ContainsKey(img)) continue;
                var cut = Crop(img, screen, area);
                var (hide, found) = await Privacy.HideAsync(cut);
                foreach (var f in found)
                    if (!hidden.Any(x => x.Category == f.Category && x.Text == f.Text)) hidden.Add(f);
                crops[img] = hide;
            }
            // The instants to draw: each frame, each click and the end of its ring, the end.
            var times = new SortedSet<DateTime>(frames.Select(f => f.At));
            foreach (var c in clicks) { times.Add(c.At); times.Add(c.At + Ring); }
            times.Add(end);
            // Clicks from before the first kept frame, or ring ends after the end, fall outside the
            // replay, so they are dropped here.
            var spots = times.Where(t => t >= start && t <= end).ToList();

            replayPath = Path.Combine(folder, "replay.gif");
            await Task.Run(() =>
            {
                using var gif = new GifWriter(replayPath, area.Width, area.Height, loop: true);
                for (int k = 0; k < spots.Count; k++)
                {
                    var t = spots[k];
                    // Each frame is held until the next instant, and the last one for 1200 ms.
                    // Instants under 20 ms apart are skipped, so the previous frame covers them,
                    // and the GIF never gets a burst of near-zero delays.
                    int delay = k + 1 < spots.Count ? (int)(spots[k + 1] - t).TotalMilliseconds : 1200;
                    if (delay < 20) continue;
                    // The first spot is always the first frame's own time, so there is always a
                    // frame at or before t.
                    var current = frames.Last(f => f.At <= t);
                    var background = crops[current.Img];
                    var marks = clicks
                        .Where(c => c.At <= t && t < c.At + Ring)
                        .Select(c => (c.X - area.X, c.Y - area.Y, c.Right)).ToList();
                    var img = marks.Count == 0 ? background : Mark(background, marks);
                    // The delay never drops below 40 ms. The stride is four bytes per pixel, which
                    // matches what Pixels returns.
                    gif.AddFrame(Pixels(img), area.Width * 4, 0, 0, Math.Max(40, delay));
                }
            });
        }

        return new BugReport
        {
            Title = string.IsNullOrWhiteSpace(windowTitle) ? "Problem in " + app : "Problem in " + app + ": " + windowTitle,
            App = app,
            WindowTitle = windowTitle,
            Url = url,
            At = at,
            ReplaySeconds = Math.Round(seconds, 1),
            Clicks = clickList,
            Details = SystemDetails(),
            ReplayPath = replayPath,
            ScreenshotPath = shotPath,
            Hidden = Privacy.Describe(hidden),
            Folder = folder,
        };
    }

    // ===== Replay rendering =====

    /// <summary>The part of a stored screen frame that covers the recorded area (the area can run past the screen's edge).</summary>
    static BitmapSource Crop(BitmapSource full, Int32Rect screen, Int32Rect area)
    {
        // The offset is clamped inside the frame, so CroppedBitmap always gets a valid rectangle.
        // w and h then shrink to whatever of the area the frame really holds.
        int x = Math.Clamp(area.X - screen.X, 0, full.PixelWidth - 1);
        int y = Math.Clamp(area.Y - screen.Y, 0, full.PixelHeight - 1);
        // Where the area starts left of or above the frame, the crop sits that far in on the canvas.
        int ox = Math.Max(0, screen.X - area.X), oy = Math.Max(0, screen.Y - area.Y);
        int w = Math.Min(area.Width - ox, full.PixelWidth - x), h = Math.Min(area.Height - oy, full.PixelHeight - y);
        var cut = new CroppedBitmap(full, new Int32Rect(x, y, w, h));
        // When the crop is already full size it is used as is. Otherwise it is pasted at its
        // offset onto a black canvas of the area's size, so every GIF frame has the same
        // dimensions.
        if (w == area.Width && h == area.Height) { cut.Freeze(); return cut; }
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, area.Width, area.Height));
            dc.DrawImage(cut, new Rect(ox, oy, w, h));
        }
        var rt = new RenderTargetBitmap(area.Width, area.Height, 96, 96, PixelFormats.Pbgra32);
        rt.Render(dv);
        rt.Freeze();
        return rt;
    }

    /// <summary>Each click (x, y within the image, whether it was the right button) rung in red/orange.</summary>
    internal static BitmapSource Mark(BitmapSource img, IEnumerable<(int x, int y, bool right)> rings)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(img, new Rect(0, 0, img.PixelWidth, img.PixelHeight));
            foreach (var (x, y, right) in rings)
            {
                var color = right ? Color.FromRgb(255, 149, 0) : Color.FromRgb(255, 59, 48);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(70, color.R, color.G, color.B)), new Pen(new SolidColorBrush(color), 3), new Point(x, y), 16, 16);
                dc.DrawEllipse(new SolidColorBrush(color), null, new Point(x, y), 3, 3);
            }
        }
        var rt = new RenderTargetBitmap(img.PixelWidth, img.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rt.Render(dv);
        rt.Freeze();
        return rt;
    }

    static byte[] Pixels(BitmapSource img)
    {
        // Pbgra32 is accepted as it is, alongside Bgra32. Any other format is converted to Bgra32
        // so the buffer is always 4 bytes per pixel.
        var raw = img.Format == PixelFormats.Bgra32 || img.Format == PixelFormats.Pbgra32 ? img : new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        var buffer = new byte[raw.PixelWidth * raw.PixelHeight * 4];
        raw.CopyPixels(buffer, raw.PixelWidth * 4, 0);
        return buffer;
    }

    // ===== The machine, in readable words =====

    /// <summary>"Microsoft Windows 11 Pro 64-bit" style lines, for a report (never throws).</summary>
    public static List<string> SystemDetails()
    {
        var lines = new List<string>();
        string os = RuntimeInformation.OSDescription;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string? product = k?.GetValue("ProductName") as string;            // e.g. "Windows 10 Pro"
            string? display = k?.GetValue("DisplayVersion") as string;          // e.g. "24H2"
            string? build = k?.GetValue("CurrentBuildNumber") as string;
            // Build 22000 and later is Windows 11, even though ProductName still says Windows 10.
            if (product is not null && int.TryParse(build, out int b) && b >= 22000)
                product = product.Replace("Windows 10", "Windows 11");            // ProductName lies on 11
            if (product is not null) os = $"{product} {display} (build {build})";
        }
        catch { /* registry unavailable — fall back to .NET's description */ }
        lines.Add($"{os}, {RuntimeInformation.OSArchitecture}");
        lines.Add("Solvivan " + Installer.CurrentVersion.ToString(3));
        foreach (var s in System.Windows.Forms.Screen.AllScreens)
            lines.Add($"Screen {s.Bounds.Width}×{s.Bounds.Height}{(s.Primary ? " (main)" : "")}");
        try
        {
            // Any failure here just leaves out the scale.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(System.Windows.Application.Current.MainWindow ?? new System.Windows.Window());
            // The scale is added to the last screen line, whichever screen that is. The DPI is
            // taken from the main window, or from a fresh window if there is none.
            lines[^1] += $", scale {dpi.DpiScaleX * 100:0}%";
        }
        catch { /* not worth a failed report */ }
        // The value is rounded to whole GiB. For example, 17,045,651,456 bytes gives 15.87, shown
        // as "16 GB".
        lines.Add($"Memory {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024:0} GB");
        lines.Add("Language " + CultureInfo.CurrentUICulture.Name + ", time zone " + TimeZoneInfo.Local.DisplayName);
        return lines;
    }
}
