/*
 * Two self-test checks run against a live screen recording, and one more runs the privacy cover
 * both directly and through the video window. RewindMovie shows a borderless window with a counter
 * that changes about every 33 ms and a line of small text. It asks the service to save the last
 * seconds of that screen area, then reads the file back to count how many frames differ and to run
 * text recognition on them. PrivacyCover and PrivacyWindow both depend on privVideo being set
 * before they run. Each check returns a pass flag with a readable summary, and PrivacyCover and
 * PrivacyWindow pass without testing when text recognition is unavailable.
 */
namespace Clip;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Clip.Model;

public static partial class SelfTestAll
{
// The rewind and privacy checks read the run's service, library and test video.
private sealed partial class RunState
{
    /// <summary>A video that shows an email address for a while (MakeTextVideo).</summary>
    public string privVideo;

    /// <summary>The screen tape against a real recording: save the last seconds, read the file back, prove the screen really moved and small text on it stays readable.</summary>
    public async Task<(bool ok, string msg)> RewindMovie()
    {
        if (!Capture.ScreenMemory.Running) Capture.ScreenMemory.Start(5);
        var counter = new System.Windows.Controls.TextBlock { FontSize = 40, FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Black };
        var note = new System.Windows.Controls.TextBlock { Text = "Invoice INV-48213 failed: card declined", FontSize = 15, Foreground = System.Windows.Media.Brushes.Black, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        var win = new Window { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false, Width = 520, Height = 220, Left = 120, Top = 140,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 60, 160)),
            Content = new System.Windows.Controls.StackPanel { Margin = new Thickness(24), Children = { counter, note } } };
        int tick = 0;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        // The counter text changes roughly 30 times a second, so a tape that keeps up records a
        // different picture on almost every frame; the check at the end needs at least 10
        // different pictures a second.
        timer.Tick += (_, _) => counter.Text = "MARK " + tick++;
        // Margins of -1 on every side extend the window frame over the whole client area.
        win.Loaded += (_, _) => { var glass = new AppWindow.MARGINS(-1, -1, -1, -1); DwmExtendFrameIntoClientArea(new System.Windows.Interop.WindowInteropHelper(win).Handle, ref glass); };
        win.Show();
        win.Activate();
        timer.Start();
        var me = Process.GetCurrentProcess();
        var cpuBefore = me.TotalProcessorTime;
        var clockBefore = DateTime.UtcNow;
        // Waits 6.5 s so the tape holds more than the 3.5 s of footage that the final check
        // requires.
        await Task.Delay(6500);
        me.Refresh();
        var cpuUsedSeconds = (me.TotalProcessorTime - cpuBefore).TotalSeconds;
        var wallSeconds = (DateTime.UtcNow - clockBefore).TotalSeconds;
        // CPU time is divided by wall time. For example, 3.25 s of CPU over 6.5 s comes to 50%,
        // and the figure can pass 100 when several cores are busy.
        double cpuPercentOfOneCore = cpuUsedSeconds / wallSeconds * 100;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(win);
        // Converts the window bounds to physical pixels and rounds width and height down to even
        // numbers. At a scale of 1.25, a height of 220 gives 275, which becomes 274.
        var box = new Int32Rect((int)(win.Left * dpi.DpiScaleX), (int)(win.Top * dpi.DpiScaleY), (int)(win.Width * dpi.DpiScaleX) & ~1, (int)(win.Height * dpi.DpiScaleY) & ~1);
        bool tapeOn = Capture.ScreenMemory.OnTape;
        var file = await svc.SaveLastSecondsAsync(box, "Rewind quality", "Test");
        timer.Stop();
        win.Close();
        // Returns a failure before any frame is read when nothing was saved.
        if (file == null) return (false, "nothing saved; tape: " + Capture.ScreenTape.Status);
        int frames = 0, distinct = 0; ulong prev = 0; double first = -1, last = 0;
        System.Windows.Media.Imaging.BitmapSource? readableFrame = null;
        var probes = new List<System.Windows.Media.Imaging.BitmapSource>();
        Video.AutoZoom.ReadFrames(file, (bm, sec) =>
        {
            // Hashes a 32x18 thumbnail of each frame as a 64-bit fingerprint, so a frame counts as
            // new only when the picture changes.
            var px = new byte[4 * 32 * 18]; new System.Windows.Media.Imaging.TransformedBitmap(bm, new System.Windows.Media.ScaleTransform(32.0 / bm.PixelWidth, 18.0 / bm.PixelHeight)).CopyPixels(px, 4 * 32, 0); ulong h = 1469598103934665603UL; foreach (var b in px) h = (h ^ b) * 1099511628211UL;
            if (first < 0) first = sec;
            // Every frame is kept in probes so the text-recognition pass below can search them in
            // order.
            last = sec; frames++; if (h != prev) distinct++; prev = h; probes.Add(bm);
            return true;
        });
        // The floor of 0.1 s keeps the division below from using zero. A single frame gives 1 /
        // 0.1 = 10 pictures a second, but it still fails the check that the duration is over 3.5
        // s.
        double durationSec = Math.Max(0.1, last - first);
        double framesPerSecond = distinct / durationSec;
        string read = "";
        bool found = false;
        foreach (var probe in probes)
        {
            // With no text recognition the loop stops, found stays false and the check fails;
            // PrivacyCover and PrivacyWindow instead pass as skipped.
            if (!Clip.Vision.LocalVision.OcrAvailable) break;
            (read, _) = await Clip.Vision.LocalVision.OcrAsync(probe);
            // Accepts the invoice number with a hyphen or with a space. The first frame that
            // matches is kept and searching stops.
            if (read.Contains("INV-48213") || read.Contains("INV 48213")) { found = true; readableFrame = probe; break; }
        }
        // Writes the matching frame to the run directory as a PNG so it can be looked at later.
        if (readableFrame != null) File.WriteAllBytes(Path.Combine(_dir, "rewind-frame.png"), ClipFile.EncodePng(readableFrame));
        bool good = tapeOn && framesPerSecond >= 10 && found && durationSec > 3.5;
        return (good, $"from the tape={tapeOn} ({Capture.ScreenTape.Fps} fps grabbing, Solvivan used {cpuPercentOfOneCore:0}% of one processor core meanwhile), {distinct} different pictures in {durationSec:0.0} s = {framesPerSecond:0.0} a second, small text read “{read.Replace('\n', ' ').Trim()}”={found}; tape: {Capture.ScreenTape.Status}");
    }

    /// <summary>Covering private details in a video: the email is found and hidden only while it is shown, a second run reuses the result, and a video without private details stays untouched.</summary>
    public async Task<(bool ok, string msg)> PrivacyCover()
    {
        if (!Clip.Vision.LocalVision.OcrAvailable) return (true, "Windows text recognition not installed, skipped");
        var result = await Video.VideoPrivacy.CoverAsync(privVideo, null, default);
        // Fails when the cover left the video unchanged or found nothing.
        if (!result.Changed || result.Finds.Count == 0) return (false, $"nothing found (reads={Video.VideoPrivacy.LastReads})");
        // First throws if no find has the category "email".
        var emailBox = result.Finds.First(f => f.Category == "email").Box;
        int cx = (int)(emailBox.X + emailBox.Width / 2), cy = (int)(emailBox.Y + emailBox.Height / 2);
        var at = new Dictionary<double, int>();
        Video.AutoZoom.ReadFrames(result.Path, (bm, sec) =>
        {
            var px = new byte[4]; bm.CopyPixels(new Int32Rect(cx, cy, 1, 1), px, 4, 0);
            // Each sample is keyed by its time rounded to 0.1 s, so frames at 1.58 s and 1.62 s
            // share the key 1.6 and the later frame overwrites the earlier one. The value is the
            // average of the pixel's first three bytes.
            at[Math.Round(sec, 1)] = (px[0] + px[1] + px[2]) / 3;
            return true;
        });
        // The default values make a missing sample fail: -1 is never above 200, and 999 is never
        // below 60.
        bool brightBefore = at.GetValueOrDefault(0.5, -1) > 200;
        bool darkWhileShown = at.GetValueOrDefault(1.6, 999) < 60;
        bool brightAfter = at.GetValueOrDefault(3.4, -1) > 200;
        bool described = Video.VideoPrivacy.Describe(result.Finds).Contains("email address");
        var again = await Video.VideoPrivacy.CoverAsync(privVideo, null, default);
        // Calling the cover a second time on the same video must return the path of the first
        // result.
        bool reused = again.Path == result.Path;
        string plain = Path.Combine(_dir, "plain-test.mp4");
        MakeTextVideo(plain, false);
        // The second video, built with the flag off, must come back unchanged with its own path.
        var clean = await Video.VideoPrivacy.CoverAsync(plain, null, default);
        bool ok = brightBefore && darkWhileShown && brightAfter && described && reused && !clean.Changed && clean.Path == plain;
        return (ok, $"found {Video.VideoPrivacy.Describe(result.Finds)} in {Video.VideoPrivacy.LastReads} readings; brightness at the email: before {at.GetValueOrDefault(0.5)}, while shown {at.GetValueOrDefault(1.6)}, after {at.GetValueOrDefault(3.4)}; reused={reused}; clean video untouched={!clean.Changed}");
    }

    /// <summary>The video window's own hide-private-details action writes the covered copy and reports the email it found.</summary>
    public async Task<(bool ok, string msg)> PrivacyWindow()
    {
        if (!Clip.Vision.LocalVision.OcrAvailable) return (true, "skipped (no text recognition)");
        var window = new Video.VideoWindow(privVideo, library, _ => { });
        window.Show();
        // Settle is awaited after Show and before the window's hide action runs.
        await Settle();
        await window.HidePrivateForTest();
        // Passes only when the named covered copy exists in the run directory, the status mentions
        // an email address, and the window has a derived result.
        bool ok = File.Exists(Path.Combine(_dir, "private-test (private details hidden).mp4")) && window.StatusText.Contains("email address") && window.LastDerived != null;
        // Closes the derived result first, then the video window.
        window.LastDerived?.Close();
        window.Close();
        return (ok, window.StatusText);
    }
}
}
