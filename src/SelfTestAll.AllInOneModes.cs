/*
 * Self-test helpers and scenarios that drive the capture app with synthetic mouse input and preset
 * answers, then report a pass flag with a readable description. The gesture helpers move the real
 * pointer and poll Application.Windows through Until until an overlay or editor shows up. The
 * scenarios set options through ctx and preload ctx.next or ctx.svc.AllInOneHook so no user choice
 * is needed. They then call ctx.cw.CaptureAsync and compare library counts or window state from
 * before and after. The small predicates return null for "not yet", which is how Until is used
 * here to wait.
 */
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;
using System.IO.Compression;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Clip.Ai;
using Clip.Capture;
using static Clip.Capture.Native;
using Clip.Editor;
using Clip.Library;
using Clip.Recording;
using Clip.Video;
using RECT = Clip.Capture.Native.RECT;
namespace Clip;

public static partial class SelfTestAll
{
    /// <summary>Presses and holds at a point until the area overlay opens, then lets go. Returns how long
    /// the overlay took (99 when it never came) and whether the hold counted as a quick press.</summary>
    private static async System.Threading.Tasks.Task<(double Seconds, bool Quick)> Hold(HoldGesture hold, int x, int y)
    {
        MouseTo(x, y);
        // Pauses at the new position before the button goes down, so the press lands where the
        // pointer was sent.
        await System.Threading.Tasks.Task.Delay(150);
        LeftButton(true);
        // The stopwatch starts right at the press, so seconds measures the time from press to
        // overlay, waiting up to 5 s.
        Stopwatch sw = Stopwatch.StartNew(); RegionSelectWindow? overlay = await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 5000);
        double seconds = sw.ElapsedMilliseconds / 1000.0; LeftButton(false);
        // Waits up to 3 s for the overlay to close after release, so the next gesture does not
        // begin over a stale overlay; the result is ignored.
        await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().Any(w => w.IsVisible) ? null : "gone", 3000);
        await System.Threading.Tasks.Task.Delay(400);
        // 99 is far above the 5 s wait limit, so callers can tell a missing overlay from a slow
        // one.
        return (overlay == null ? 99 : seconds, hold.LastQuick);
    }

    /// <summary>Drags out an area from a point and waits for the editor that it opens.</summary>
    private static async System.Threading.Tasks.Task<EditorWindow?> DragToEditor(List<EditorWindow> before, int x, int y)
    {
        MouseTo(x, y);
        await System.Threading.Tasks.Task.Delay(120);
        LeftButton(true);
        RegionSelectWindow? overlay = await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 4000);
        // Eight steps of (15, 10) end the drag 120 px right and 80 px down from the start,
        // outlining a 120×80 area.
        for (int i = 1; i <= 8; i++)
        {
            MouseTo(x + 15 * i, y + 10 * i);
            await System.Threading.Tasks.Task.Delay(30);
        }
        await System.Threading.Tasks.Task.Delay(120);
        LeftButton(false);
        // The button is released even when no overlay came, and no editor can be expected then.
        if (overlay == null) return null;
        // Snapshot of editors open right after release: prefer an editor that appears later than
        // both snapshots, else fall back to the last visible editor not in before, which covers
        // one already open at release time.
        List<EditorWindow> known = Application.Current.Windows.OfType<EditorWindow>().ToList();
        return await Until(() =>
            Application.Current.Windows.OfType<EditorWindow>().FirstOrDefault(e => e.IsVisible && !before.Contains(e) && !known.Contains(e))
            ?? Application.Current.Windows.OfType<EditorWindow>().LastOrDefault(e => e.IsVisible && !before.Contains(e)), 6000);
    }

    /// <summary>
    /// True for any editor missing from before, and for first even if it was already there.
    /// </summary>
    private static bool NewOrFirst(List<EditorWindow> before, EditorWindow first, EditorWindow e)
        => !before.Contains(e) || e == first;

    /// <summary>
    /// Returns non-null only after 750 ms, so polling it through Until acts as a fixed wait.
    /// </summary>
    private static object? Waited(Stopwatch sw) => sw.ElapsedMilliseconds > 750 ? true : null;

    private static EditorWindow? NewEditor(List<EditorWindow> before)
        => Application.Current.Windows.OfType<EditorWindow>().FirstOrDefault(e => e.IsVisible && !before.Contains(e));

    /// <summary>
    /// Null unless the video count grew past videos; otherwise picks the most recent by CapturedAt,
    /// whatever order Search returned.
    /// </summary>
    private static LibraryItem? NewestVideo(Ctx ctx, int videos)
        => ctx.library.Search("", 500, "video", null, null, null, null, "newest").Count <= videos
            ? null
            : ctx.library.Search("", 500, "video", null, null, null, null, "newest").OrderByDescending(g => g.CapturedAt).First();

    /// <summary>
    /// Returns true so the preset edit can be used inside an expression that expects a bool.
    /// </summary>
    private static bool ToFolder(CapturePreset p, string folder)
    {
        p.Name = "Full screen → folder";
        p.Area = "FullScreen";
        p.Output = "File";
        p.Folder = folder;
        p.Border = true;
        p.Hotkey = "Ctrl+Alt+Shift+F9";
        return true;
    }

    private static string? FirstPng(string folder)
        => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.png").FirstOrDefault() : null;

    private static string AskChooser()
        => AllInOneChooser.Ask(new Int32Rect(200, 200, 300, 200), 30, new System.Drawing.Point(400, 400), true);

    /// <summary>
    /// Maps any answer other than "not yet" to a non-null value for polling.
    /// </summary>
    private static string? Answered(string answer) => answer != "not yet" ? "done" : null;

    private static void Check(List<string> notes, ref bool ok, string what, bool pass)
    {
        // Every check is recorded as name=result, and ok is ANDed, so one failure makes the whole
        // run fail while all notes are kept.
        notes.Add($"{what}={pass}");
        ok &= pass;
    }

    private static double Gap(List<(DateTime, BitmapSource, Int32Rect)> mem, int i)
        => (mem[i].Item1 - mem[i - 1].Item1).TotalSeconds;

    /// <summary>Distance from a point to the box of the given size at the given corner; 0 inside it.</summary>
    private static double DistanceTo(System.Windows.Point at, System.Windows.Size size, System.Windows.Point p)
    {
        Rect box = new(at, size);
        // Each axis uses the larger of the gap before the edge and the gap past it, or 0 between
        // edges. Example: box at (0,0) sized 100×50 and p=(130,90) give dx=30 and dy=40, so the
        // distance is 50.
        double dx = Math.Max(Math.Max(box.Left - p.X, 0), p.X - box.Right);
        double dy = Math.Max(Math.Max(box.Top - p.Y, 0), p.Y - box.Bottom);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static void CloseChoosers(DispatcherTimer closer)
    {
        // The timer is stopped first so it cannot fire again while the choosers close.
        closer.Stop();
        // ToList takes a copy, because closing a window changes Application.Windows during the
        // loop.
        foreach (AllInOneChooser chooser in Application.Current.Windows.OfType<AllInOneChooser>().ToList())
            chooser.Close();
    }

    private static Selection InsideWindow(RECT b, Int32Rect vs)
        => new(new Int32Rect(b.Left - vs.X + 20, b.Top - vs.Y + 20, 300, 200), null, null);

    private static QuickPreview? NewPreview(QuickPreview old)
    {
        QuickPreview? p = QuickPreview.Current;
        // A preview counts only when it is visible, differs from old and has been laid out with a
        // width above 0.
        return p == null || !p.IsVisible || p == old || !(p.ActualWidth > 0) ? null : p;
    }

    private static string? Closed(Window chooser) => !chooser.IsVisible ? "closed" : null;

    private static string? AllGone(params UIElement?[] parts)
        => parts.All(p => p == null || !p.IsVisible) ? "gone" : null;

    private static bool OnScreen(RecorderBar bar, System.Drawing.Rectangle scr, string text)
    {
        Button? button = FindButton(bar, text);
        if (button == null || !button.IsVisible) return false;
        // The centre of the button in screen pixels must fall inside scr, edges included.
        System.Windows.Point c = button.PointToScreen(new System.Windows.Point(button.ActualWidth / 2, button.ActualHeight / 2));
        return c.X >= scr.Left && c.X <= scr.Right && c.Y >= scr.Top && c.Y <= scr.Bottom;
    }

    private static Int32Rect OnStage(Ctx ctx, SelfTestIntegration.Stage stage, int dx, int dy, int w, int h)
        => new(stage.Region.X - ctx.vs.X + dx, stage.Region.Y - ctx.vs.Y + dy, w, h);

    /// <summary>A capture with the shadow effect on, then Reset: setup back to defaults, mode kept.</summary>
    private static async System.Threading.Tasks.Task<(bool, string)> ShadowThenReset(Ctx ctx, SelfTestIntegration.Stage stage)
    {
        ctx.ToggleBox("Shadow", "Effect");
        ctx.next = new Selection(OnStage(ctx, stage, 0, 0, 200, 120), null, null);
        await ctx.cw.CaptureAsync();
        // False when no quick capture was recorded.
        bool shadow = ctx.svc.LastQuickCapture?.Page.Effects.Shadow ?? false;
        ctx.ToggleBox("Reset", null);
        // Reads the setup back from saved settings, so the check covers what Reset persisted and
        // not just what the UI shows.
        CaptureSetup setup = AiSettings.Load().Capture;
        return (shadow && setup.Effect == "None" && setup.OpenIn == "Editor" && setup.Share == "None" && ctx.cw.CurrentMode == "Area",
            $"shadow on capture={shadow}, after reset: effect={setup.Effect}, save to={setup.OpenIn}, share={setup.Share}, mode kept={ctx.cw.CurrentMode}");
    }

    /// <summary>All-in-One answered with Image opens the area in the editor.</summary>
    private static async System.Threading.Tasks.Task<(bool, string)> AllInOneImage(Ctx ctx, SelfTestIntegration.Stage stage)
    {
        ctx.cw.SelectMode("AllInOne");
        // The hook answers the All-in-One question with Image instead of asking the user.
        ctx.svc.AllInOneHook = () => "Image";
        ctx.next = new Selection(OnStage(ctx, stage, 20, 20, 260, 180), null, null);
        await ctx.cw.CaptureAsync();
        EditorWindow? editor = await NewestEditor(5000);
        // Both sizes are nullable, so a missing editor gives (null, null) and fails the comparison
        // with the 260×180 selection.
        var size = (editor?.Document.Original.PixelWidth, editor?.Document.Original.PixelHeight);
        bool hinted = ctx.lastHint.StartsWith("All-in-One");
        Close(editor);
        return (size == (260, 180) && hinted, $"editor image {size}, overlay hint \"{ctx.lastHint}\"");
    }

    /// <summary>All-in-One answered with GIF records one GIF into the library.</summary>
    private static async System.Threading.Tasks.Task<(bool, string)> AllInOneGif(Ctx ctx, SelfTestIntegration.Stage stage)
    {
        ctx.svc.AllInOneHook = () => "Gif";
        ctx.next = new Selection(OnStage(ctx, stage, 0, 0, 320, 200), null, null);
        // GIF count before the run, so exactly one new GIF can be required.
        int gifs = ctx.library.Search("", 500, "gif", null, null, null, null, "newest").Count;
        // Not awaited yet: the capture runs until recording stops, and the bar has to be driven in
        // the meantime.
        System.Threading.Tasks.Task run = ctx.cw.CaptureAsync();
        RecorderBar? bar = await Until(() => Application.Current.Windows.OfType<RecorderBar>().FirstOrDefault(b => b.IsVisible), 6000);
        if (bar == null)
        {
            // The hook is cleared on this early exit too, so later captures are not answered with
            // Gif.
            ctx.svc.AllInOneHook = null;
            return (false, "recorder bar never appeared");
        }
        bool isGif = Descendants<TextBlock>(bar).Any(t => t.Text.Contains("GIF"));
        Click(FindButton(bar, "● Record"));
        Button? stop = await Until(() => FindButton(bar, "■ Stop"), 6000);
        await System.Threading.Tasks.Task.Delay(1500);
        Click(stop);
        await run;
        ctx.svc.AllInOneHook = null;
        // Closes any player windows opened after recording, so they do not get in the way of later
        // scenarios.
        foreach (VideoWindow player in Application.Current.Windows.OfType<VideoWindow>().ToList())
            player.Close();
        int after = ctx.library.Search("", 500, "gif", null, null, null, null, "newest").Count;
        return (isGif && after == gifs + 1, $"bar says GIF={isGif}, GIFs {gifs} → {after}");
    }

    /// <summary>Record Area straight to the library with audio and pointer off and Screen Draw on.</summary>
    private static async System.Threading.Tasks.Task<(bool, string)> RecordArea(Ctx ctx, SelfTestIntegration.Stage stage)
    {
        ctx.cw.SelectMode("RecordArea");
        ctx.ToggleBox("Library only", null);
        ctx.ToggleBox("Off", "Microphone");
        ctx.SetBox("System audio", false, null);
        ctx.SetBox("Show mouse pointer ", false, null);
        ctx.SetBox("Start with Screen Draw on", true, null);
        ctx.SetBox("Record as GIF (no sound)", false, null);
        ctx.next = new Selection(OnStage(ctx, stage, 0, 0, 400, 240), null, null);
        // Video count before the run, compared with the count after it to require one new library
        // entry.
        int videos = ctx.library.Search("", 500, "video", null, null, null, null, "newest").Count;
        System.Threading.Tasks.Task run = ctx.cw.CaptureAsync();
        RecorderBar? bar = await Until(() => Application.Current.Windows.OfType<RecorderBar>().FirstOrDefault(b => b.IsVisible), 6000);
        if (bar == null)
            return (false, "recorder bar never appeared");
        // AutoStart decides below whether Record still has to be clicked.
        bool atOnce = bar.AutoStart;
        bool aside = !ctx.cw.IsVisible;
        bool notModal = !System.Windows.Interop.ComponentDispatcher.IsThreadModal;
        await Settle();
        bool trayRed = ctx.svc.TrayShowsRecording;
        // The recorder must show the audio and pointer boxes unchecked, matching the setup chosen
        // above.
        bool opts = bar.SystemAudioCheck.IsChecked == false && bar.MicCheck.IsChecked == false && bar.CursorCheck.IsChecked == false;
        if (!atOnce)
            Click(FindButton(bar, "● Record"));
        Button? stop = await Until(() => FindButton(bar, "■ Stop"), 6000);
        await System.Threading.Tasks.Task.Delay(400);
        // Sampled again once recording is under way, replacing the earlier reading.
        aside = !ctx.cw.IsVisible;
        bool drawing = bar.Draw?.Drawing ?? false;
        await System.Threading.Tasks.Task.Delay(1200);
        Click(stop);
        await run;
        await Settle();
        // The capture window must come back once the run finishes.
        bool back = ctx.cw.IsVisible;
        await Settle();
        bool idle = !ctx.svc.TrayShowsRecording;
        // Library-only output means no player window should open.
        bool player = Application.Current.Windows.OfType<VideoWindow>().Any(v => v.IsVisible);
        int after = ctx.library.Search("", 500, "video", null, null, null, null, "newest").Count;
        // Puts back the options changed above and returns to Area mode, so later scenarios start
        // from the usual setup.
        ctx.ToggleBox("Windows default", "Microphone");
        ctx.SetBox("System audio", true, null);
        ctx.SetBox("Show mouse pointer ", true, null);
        ctx.SetBox("Start with Screen Draw on", false, null);
        ctx.ToggleBox("Solvivan Editor", null);
        ctx.cw.SelectMode("Area");
        return (aside && notModal && back && opts && drawing && !player && after == videos + 1 && trayRed && idle,
            $"tray red dot while recording={trayRed}, back to idle after={idle}, bar hidden while recording={aside}, other windows usable (not modal)={notModal}, bar back after={back}, audio/pointer off in recorder={opts}, Screen Draw on={drawing}, player opened={player}, videos {videos} → {after}");
    }
}
