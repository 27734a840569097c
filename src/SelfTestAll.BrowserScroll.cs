using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using static Clip.Capture.Native;

namespace Clip;

public static partial class SelfTestAll
{
    /// <summary>Drives the real scrolling-capture path against a long local page shown in a browser window.</summary>
    public static async Task<string> ScrollTestAsync(string dir, string browser, bool realFlow)
    {
        var log = new System.Text.StringBuilder();
        Directory.CreateDirectory(dir);
        string page = Path.Combine(dir, "long-page.html");
        // Alternating row colours and numbered text make each row distinct, so overlapping frames
        // differ visibly.
        var sb = string.Join("\n", Enumerable.Range(1, 120).Select(i =>
            $"<p style=\"margin:0;padding:14px 24px;border-bottom:1px solid #ddd;background:{(i % 2 == 0 ? "#f6f8fb" : "#fff")};font:18px Segoe UI\">Row {i}, {Words(i)} <b style=\"float:right\">#{i}</b></p>"));
        File.WriteAllText(page, $"<!doctype html><html><head><title>Solvivan scroll test</title></head><body style=\"margin:0\"><h1 style=\"padding:20px 24px;margin:0;font:28px Segoe UI\">Scroll test (top)</h1>{sb}<h2 style=\"padding:24px;font:24px Segoe UI\">The end</h2></body></html>");

        // Chrome is looked up under Program Files and Edge under Program Files (x86). Any other
        // browser name means Edge.
        string exe = browser == "chrome"
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe");
        if (!File.Exists(exe)) return $"FAIL no {browser} at {exe}";
        string profile = Path.Combine(dir, "browser-profile"); // fresh profile: no stored window state, so bounds below are deterministic
        string? url = Environment.GetEnvironmentVariable("SOLVIVAN_SCROLL_URL"); // overrides the generated long page (for example an x.com thread)
        // With a custom address and no title variable, titlePart is empty, so the first new window
        // of any title is taken.
        string titlePart = url != null ? Environment.GetEnvironmentVariable("SOLVIVAN_SCROLL_TITLE") ?? "" : "Solvivan scroll test";
        // Snapshot the windows already open so the search below only accepts a window that
        // appeared after launch, even if an older one has the same title.
        var existing = ScreenCapture.EnumerateWindows().Select(w => w.Handle).ToHashSet();
        var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
        // ArgumentList quotes each entry separately, so profile and page paths with spaces pass
        // through intact.
        foreach (var arg in new[] { $"--user-data-dir={profile}", "--no-first-run", "--no-default-browser-check", "--new-window", $"--app={url ?? "file:///" + page.Replace('\\', '/')}" })
            startInfo.ArgumentList.Add(arg);
        Process.Start(startInfo);
        nint hwnd = 0;
        // Polls 80 times every 250 ms, giving the browser about 20 seconds to show its window.
        for (int i = 0; i < 80 && hwnd == 0; i++)
        {
            await Task.Delay(250);
            hwnd = ScreenCapture.EnumerateWindows().FirstOrDefault(w => !existing.Contains(w.Handle) && w.Title.Contains(titlePart))?.Handle ?? 0;
        }
        if (hwnd == 0) return "FAIL browser window not found";

        if (url == null) MoveWindow(hwnd, 1240, 60, 670, 940, true); // small, in the screen's view at once
        else MoveWindow(hwnd, 60, 30, 1760, 980, true);              // long session: most of the height
        SetForegroundWindow(hwnd);
        await Task.Delay(url == null ? 1500 : 7000); // a rendered thread has no wait-for-paint moment the way a static page does
        var wr = FrameBounds(hwnd);
        // browsers keep large transparent shadow ring around the window, and the first content (or a real site's toolbar row) would be its empty part
        var region = url == null
            ? new Int32Rect(wr.Left + 40, wr.Top + 160, wr.Width - 120, 420)
            : new Int32Rect(wr.Left + 30, wr.Top + 60, wr.Width - 60, wr.Height - 90);
        log.AppendLine($"browser={browser} realFlow={realFlow} window={wr.Left},{wr.Top} {wr.Width}x{wr.Height} region={region.X},{region.Y} {region.Width}x{region.Height}");

        ScrollingCapture.Diagnostics = msg => log.AppendLine("  | " + msg);
        BitmapSource? raw = null;
        if (!realFlow)
        {
            try { raw = await ScrollingCapture.RunAsync(region, new Progress<string>(_ => { })); }
            catch (Exception e) { log.AppendLine("FAIL ERROR " + e); }
        }
        else
        {
            // Everything the user does: the setup window, pick Image -> Scrolling, open In -> Library, then
            // draw the region with the mouse, watch it scroll by itself, and let it finish on its own.
            _dir = dir;
            // Point captures and data at the test folder so everything this run stores lands under
            // dir.
            AppPaths.CapturesDir = Path.Combine(dir, "captures");
            AppPaths.DataDir = Path.Combine(dir, "data");
            Directory.CreateDirectory(AppPaths.DataDir);
            InstallHooks();
            using var library = new ClipLibrary();
            // Capture stays behind the sign-in gate, as in the program.
            using var service = new CaptureService(library);
            var window = new CaptureWindow(service) { AllowClose = true };
            window.Show();
            window.Activate();
            await Task.Delay(800);
            log.AppendLine($"foreground before: {ScreenCapture.ForegroundSource().App}");
            var setup = new CaptureSetup { Tab = "Image", ImageSelection = "Scrolling", OpenIn = "Library" };
            var flow = service.RunSetupAsync(setup);
            var overlay = await Until(() => System.Windows.Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible));
            log.AppendLine($"overlay shown={overlay != null}");
            await Task.Delay(400);
            MouseTo(region.X, region.Y);
            await Task.Delay(150);
            LeftButton(true);
            await Task.Delay(100);
            // Starts only after dragging a visible amount, so move past the threshold in steps like a real mouse.
            for (int step = 1; step <= 15; step++)
            {
                // Integer division walks the pointer diagonally in 15 equal steps and ends exactly
                // at the far corner. For example, a 550-wide region moves 36 px on step 1 and
                // reaches 550 on step 15.
                MouseTo(region.X + region.Width * step / 15, region.Y + region.Height * step / 15);
                await Task.Delay(25);
            }
            await Task.Delay(150);
            LeftButton(false);
            await Task.Delay(1500); // let it scroll under its own power for a while
            log.AppendLine($"foreground while scrolling: {ScreenCapture.ForegroundSource().App} / under pointer: {WindowUnder(region)}");
            // Waits at most two minutes. If the flow is still running, the library lookup below
            // may find nothing new.
            await Task.WhenAny(flow, Task.Delay(120_000));
            // Takes the most recent image item, so the capture just made is picked from up to 500
            // results.
            var item = library.Search("", 500, kind: "image").OrderByDescending(i => i.CapturedAt).FirstOrDefault();
            // Only the original image of the saved item is kept for output.
            if (item != null) raw = ClipFile.Load(item.Path).Original;
            window.Close();
        }

        // Detach the hook so later captures do not keep writing into this run's log.
        ScrollingCapture.Diagnostics = null;
        if (raw != null)
        {
            File.WriteAllBytes(Path.Combine(dir, "scroll.png"), ClipFile.EncodePng(raw));
            // Compare the stitched height with the region height to see how far the capture
            // scrolled.
            log.AppendLine($"RESULT {raw.PixelWidth}x{raw.PixelHeight} (the region was {region.Height} high; the page is ~{6150} px)");
        }
        else log.AppendLine("FAIL RESULT none");
        PostMessageW(hwnd, 0x10, 0, 0); // close the test page
        File.WriteAllText(Path.Combine(dir, "scroll-log.txt"), log.ToString());
        return log.ToString();
    }
}
