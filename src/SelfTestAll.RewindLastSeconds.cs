/*
 * Two async self-test steps check rewinding the last seconds of screen memory into a video: one
 * starts it with a mouse drag after setting AllInOneHook, the other through the tray menu with
 * SelectHook returning a fixed area. Each counts library videos first, then polls with Until for
 * up to 15 seconds for a newer .mp4 and reads its duration through MediaClip. Both close every
 * VideoWindow and pass only if the clip lasts between 3.5 and 6.5 seconds and ScreenMemory is not
 * paused. NewestIfListed accepts a candidate only when the newest-sorted video search also holds
 * its path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using Clip.Capture;
using Clip.Library;
using Clip.Video;
using Windows.Media.Editing;
using Windows.Storage;

namespace Clip;

public static partial class SelfTestAll
{
    static async Task<(bool ok, string why)> SaveAndKeepRecordingAsync(RunState run, System.Windows.Controls.Border bg, int cx, int cy)
    {
        // The 5-second wait matches the clip length of about 5 s that is checked below.
        await Task.Delay(5000);
        bg.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 90, 220));
        await Task.Delay(700);
        run.svc.AllInOneHook = () => "Last";
        // Baseline count; a new video is recognised only once the count rises above it.
        int videos = run.library.Search("", 500, "video", null, null, null, null, "newest").Count;
        MouseTo(cx - 100, cy - 60);
        await Task.Delay(120);
        LeftButton(true);
        await Until(() =>
            System.Windows.Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 5000);
        // Ten steps of (20, 12) end the drag at (cx + 100, cy + 60), giving a 200 by 120 rectangle
        // around the centre.
        for (int i = 1; i <= 10; i++) { MouseTo(cx - 100 + 20 * i, cy - 60 + 12 * i); await Task.Delay(30); }
        await Task.Delay(150);
        LeftButton(false);
        // With no videos at the start, any newest .mp4 is accepted; otherwise the count must have
        // grown and the candidate must appear in the video search.
        LibraryItem? video = await Until(() => videos == 0
            ? run.library.Search("", 500).Where(v => v.Path.EndsWith(".mp4")).OrderByDescending(v => v.CapturedAt).FirstOrDefault()
            : NewestIfListed(run.library.Search("", 500, "video", null, null, null, null, "newest"),
               run.library.Search("", 500, "video", null, null, null, null, "newest").Count > videos
                ? run.library.Search("", 500).Where(v => v.Path.EndsWith(".mp4")).OrderByDescending(v => v.CapturedAt).FirstOrDefault()
                : null), 15000);
        TimeSpan length = video == null ? TimeSpan.Zero
            : (await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(video.Path))).OriginalDuration;
        // About 5 s, with 1.5 s allowed either way.
        bool lengthOk = length.TotalSeconds > 3.5 && length.TotalSeconds < 6.5;
        // Until gets a non-null "yes" only once memory is no longer paused.
        bool running = await Until(() => ScreenMemory.Paused ? null : "yes", 5000) != null;
        // ToList copies the windows first, because closing them changes the application's window
        // collection.
        foreach (VideoWindow w in System.Windows.Application.Current.Windows.OfType<VideoWindow>().ToList()) w.Close();
        bool ok = video != null && video.Path.EndsWith(".mp4") && lengthOk && video.Title.StartsWith("Rewind 5 s") && running;
        return (ok, $"video \"{video?.Title}\" {length.TotalSeconds:0.0} s (expected about 5), memory running again={running}");
    }

    static async Task<(bool ok, string why)> TrayOptionTest(RunState run, int cx, int cy)
    {
        run.svc.ReloadSettings();
        await Task.Delay(5500);
        DateTime before = DateTime.UtcNow;
        var mem = ScreenMemory.Frames(TimeSpan.FromSeconds(10), before);
        // Gap example: frames at 0, 1 and 2.5 s give gaps of 1 and 1.5, so 1.50 is shown; with one
        // frame the range is empty and DefaultIfEmpty yields 0.
        string memNote = mem.Count == 0 ? "empty" : $"{mem.Count} pictures, oldest {(before - mem[0].Item1).TotalSeconds:0.0} s ago, gaps up to {Enumerable.Range(1, Math.Max(0, mem.Count - 1)).Select(i => (mem[i].Item1 - mem[i - 1].Item1).TotalSeconds).DefaultIfEmpty(0).Max():0.00} s";
        // Uses the existing tray menu, or builds one if none exists yet.
        var items = (run.svc.TrayMenu ?? run.svc.BuildTrayMenu()).Items.OfType<ToolStripMenuItem>();
        var item = items.FirstOrDefault(i => i.Text.StartsWith("Rewind"));
        int videos = run.library.Search("", 500, "video", null, null, null, null, "newest").Count;
        var screen = ScreenCapture.VirtualScreen;
        // A 300 by 200 rectangle centred on (cx, cy), shifted so it is relative to the virtual
        // screen's origin.
        var area = new Selection(new Int32Rect(cx - 150 - screen.X, cy - 100 - screen.Y, 300, 200), null, null);
        run.svc.SelectHook = (_, _, _) => area;
        try
        {
            await run.svc.RewindFromTrayAsync(DateTime.UtcNow);
        }
        finally
        {
            // Cleared in finally so that a failing rewind does not leave the fixed area in place
            // for later steps.
            run.svc.SelectHook = null;
        }
        LibraryItem? video = await Until(() => NewestIfListed(run.library.Search("", 500, "video", null, null, null, null, "newest"),
            run.library.Search("", 500, "video", null, null, null, null, "newest").Count > videos
                ? run.library.Search("", 500).Where(v => v.Path.EndsWith(".mp4")).OrderByDescending(v => v.CapturedAt).FirstOrDefault()
                : null), 15000);
        TimeSpan length = video == null ? TimeSpan.Zero
            : (await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(video.Path))).OriginalDuration;
        foreach (VideoWindow w in System.Windows.Application.Current.Windows.OfType<VideoWindow>().ToList()) w.Close();
        // The menu item text must mention "5 seconds", matching the expected clip length.
        bool ok = item?.Text.Contains("5 seconds") == true && video != null && length.TotalSeconds is > 3.5 and < 6.5 && !ScreenMemory.Paused;
        return (ok, $"menu item \"{item?.Text}\", video \"{video?.Title}\" {length.TotalSeconds:0.0} s; memory: {memNote}");
    }

    /// <summary>The newest item when the list holds it, else null.</summary>
    static LibraryItem? NewestIfListed(List<LibraryItem> list, LibraryItem? newest) =>
        newest != null && list.Any(i => i.Path == newest.Path) ? newest : null;
}
