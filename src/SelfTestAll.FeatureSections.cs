using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Share;
using Clip.Templates;
using Clip.Video;
using Clip.Vision;

namespace Clip;

/// <summary>The sections of the feature checks, from the capture bar to the team server (and the two moved from SelfTestAll.NewFeatures.cs), run by the driver with its shared state.</summary>
public static partial class SelfTestAll
{
    static async Task FeatureSections(RunState run)
    {
        var svc = run.svc;
        var cw = run.ShowCapture();
        var ctx = new Ctx { svc = svc, library = run.library, cw = cw, vs = ScreenCapture.VirtualScreen, shot = run.shot };
        await Settle();

        await Section("CAPTURE BAR");
        await CheckAsync("the capture bar: modes, timer and place", () => CaptureBar(cw));
        await CheckAsync("the capture bar can be dragged by its grip", () => ToolbarDrag(cw));
        await CheckAsync("closing the capture bar", () => ToolbarClose(cw));
        await CheckAsync("without a link server sharing still works", () => NoLinkServer(svc, cw));
        await CheckAsync("more ways to capture", () => CaptureMoreWays(cw));
        await CheckAsync("the options menu shows the sections of the mode", () => CaptureOptionsMenu(cw));
        await CheckAsync("a preset keeps the setting and is listed", () => CaptureExtras(svc, cw));
        await CheckAsync("the bar's place, keep on top and the shortcut", () => CaptureOnScreen(svc, cw));

        await Section("RECORD BAR, PICTURE COPIES, MEETING SETTINGS, TRAY");
        await CheckAsync("the record bar: buttons, options, redo, stop and throw away", ctx.RecordScreenOptions);
        await CheckAsync("a copy of each picture goes to the copies folder", ctx.PictureCopies);
        await CheckAsync("settings offer the offline speech model and language", ctx.MeetingSettings);
        await CheckAsync("the tray hides and shows the capture bar", ctx.TrayHideShow);

        await Section("EDITOR: CROP, ZOOM, TOOL GROUPS");
        // A 2400×1500 picture holding an arrow inside the area the crop keeps.
        var big = new ClipDocument { Original = Solid(2400, 1500, Colors.White) };
        big.Page.Objects.Add(new Annotation { Kind = ShapeKind.Arrow, X1 = 600, Y1 = 400, X2 = 1100, Y2 = 700, Color = "#E5484D", Stroke = 6 });
        var es = new EditorSession { editor = svc.OpenEditor(big), cw = cw, svc = svc };
        await Settle();
        await CheckAsync("crop keeps the dragged part and can be undone", es.CropAsync);
        await CheckAsync("zoom to fit, 100% and 200%", es.ZoomAsync);
        await CheckAsync("the tool groups", es.GroupsAsync);
        Check("the quick style tiles and themes", () => AnnotationPalette(es.editor));
        await CheckAsync("chapters by AI and offline", es.ChaptersAsync);
        await CheckAsync("library, capture, copy all, recent and size from the editor", es.NavAsync);
        es.editor.MarkClean();
        es.editor.Close();

        await Section("SOLVIVAN TEXT: FIND, REPLACE, MENUS, AI");
        // "beta" three times and a line broken in two, as the find and join checks expect.
        var text = svc.OpenText("alpha beta\r\nbeta gamma\r\nthe end of a\r\nbroken line.\r\nzeta\r\nbeta gamma", "Test");
        await Settle();
        Check("find, wrap round, match case, replace one and all, undo", () => TextEditorOperations(text));
        Check("join lines and uppercase", () => TextEditorCaseAndJoin(text));
        await CheckAsync("every menu button opens a menu with items", () => Menus(text));
        await CheckAsync("AI › Summarize replaces the text and Undo brings it back", () => TranscriptAi(text));
        ctx.text = text;
        Check("go to line, date, zoom, word wrap, font and status bar", ctx.Texts);
        await CheckAsync("text read from a picture is added", ctx.GrabText);
        Check("save, new, open, copy all and print", ctx.NewSaveOpen);
        text.Close();
        await CheckAsync("grabbed text opens in Solvivan Text and goes on the clipboard", () => FitsInTheText(svc, ScreenCapture.VirtualScreen));
        svc.SelectHook = run.PickSelection;  // the check above answers the selection itself

        await Section("REWIND QUALITY, PRIVATE DETAILS IN VIDEOS, MEETINGS");
        await CheckAsync("the screen tape saves the last seconds smoothly and readably", run.RewindMovie);
        run.privVideo = Path.Combine(_dir, "private-test.mp4");
        MakeTextVideo(run.privVideo);
        await CheckAsync("an email in a video is covered only while it shows", run.PrivacyCover);
        await CheckAsync("the video window hides private details", run.PrivacyWindow);
        await CheckAsync("meeting notes: who said what, action items, in the library", () => MeetingNotes(svc, run.library));

        await Section("VIDEO: MARKS + GIF OPTIONS");
        var clip = run.library.Search("", 500, "video", null, null, null, null, "newest").FirstOrDefault(v => File.Exists(v.Path) && !v.Path.Contains("("));
        if (clip != null)
        {
            svc.OpenMedia(clip.Path);
            var vw = await Until(() => Application.Current.Windows.OfType<VideoWindow>().LastOrDefault(w => w.IsVisible), 4000);
            await Until(() => VideoLoaded(vw), 5000);
            var errorsBefore = Errors.Count;
            await CheckAsync("trim like on an iPhone: Trim shows the film strip with yellow edges; dragging them chooses the part; Keep/Cut only once a part is chosen; Cancel leaves", () => Trim(vw, errorsBefore));
            await CheckAsync("video player like the editor: Play · Trim · ✦ Enhance in the middle, the timeline and name under the video, Summary / Transcript / Chapters on the side, Copy · Share ▾ · Save as in the editor", () => PlayerLayout(vw));
            await CheckAsync("Make GIF options: small size, 5 fps, play once", () => Gif(vw));
            vw?.Close();
        }
        else Fail("video marks", "no video in the library");

        await Section("SCREEN DRAW + CAMERA");
        // A camera that plays a fixed picture, magenta on one half and green on the other, and one folder
        // offered as the only cloud folder.
        var camera = new byte[320 * 240 * 4];
        for (var i = 0; i < camera.Length; i += 4)
            (camera[i], camera[i + 1], camera[i + 2], camera[i + 3]) = i / 4 % 320 < 160 ? ((byte)255, (byte)0, (byte)255, (byte)255) : ((byte)60, (byte)200, (byte)40, (byte)255);
        CameraBubble.FakeCamera = () => (320, 240, camera);
        ctx.cloudRoot = Path.Combine(_dir, "cloud");
        Directory.CreateDirectory(ctx.cloudRoot);
        CloudFolders.Override = [new("TestCloud", ctx.cloudRoot)];
        svc.SelectHook = (_, _, hint) => { ctx.lastHint = hint; return ctx.next; };
        try
        {
            await CheckAsync("Screen Draw + webcam bubble appear IN the recording (green box, magenta camera)", ctx.RecordAndDraw);
            await CheckAsync("Record camera only → camera video in the library", ctx.Camera);
            await CheckAsync("real webcam opens and delivers frames (nothing is recorded or saved)", async () =>
            {
                if (Environment.GetEnvironmentVariable("CLIP_SKIP_REAL_CAMERA") == "1")
                    return (true, "skipped (CLIP_SKIP_REAL_CAMERA=1: the camera is held by another process)");
                var fake = CameraBubble.FakeCamera;
                CameraBubble.FakeCamera = null;
                try
                {
                    if (!await CameraBubble.AvailableAsync())
                        return (true, "no camera on this PC, skipped");
                    var cam = new CameraBubble(140, true) { Left = 40, Top = 40 };
                    cam.Show();
                    // The wait ends once more than five frames have arrived or an error is reported;
                    // the predicate returns null to keep waiting.
                    await Until<object>(() => cam.Frames <= 5 && cam.Error == null ? null : (object)true, 13000);
                    var frames = cam.Frames;
                    var err = cam.Error;
                    cam.Close();
                    // Closing is given up to five seconds to release the camera before the fake is put
                    // back.
                    await Task.WhenAny(cam.Stopped, Task.Delay(5000));
                    return (frames > 5, err ?? $"{frames} frames from the webcam in a live bubble");
                }
                finally
                {
                    // Restored whether the test passed, skipped or threw.
                    CameraBubble.FakeCamera = fake;
                }
            });

            await Section("EDITOR: NEW TOOLS");
            ctx.billing = new ClipDocument { Original = run.shot, Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud" } };
            (ctx.billing.Meta.OcrText, ctx.billing.Meta.OcrWords) = await LocalVision.OcrAsync(run.shot);
            ClipFile.Save(ctx.billing, AppPaths.NewCapturePath(ctx.billing.Meta.CapturedAt));
            run.library.Upsert(ctx.billing);
            ctx.ed = svc.OpenEditor(ctx.billing);
            ctx.surface = ctx.ed.Surface;
            await Settle();
            Check("Smart Move: click the red banner → it's lifted, the gap is filled, it can be dragged elsewhere", ctx.MoveFlow);
            await CheckAsync("Text Replace: click \"Maria Kovacs\" → retyped as \"Jane Doe\" in the same colour; OCR of the export agrees", ctx.ReplaceEditFlow);
            Check("stickers (badges, cursors) and step styles 1-2-3 / A-B-C / a-b-c / I-II-III", ctx.StampsFlow);
            Check("favorites: save the current tool + style, re-apply it in one click, remove it", ctx.FavouritesFlow);
            await CheckAsync("Share: pin to screen, save to a cloud folder, export Word + PowerPoint (valid Office files)", ctx.PinAndExportFlow);
            ctx.ed.MarkClean();
            ctx.ed.Close();
        }
        finally
        {
            CameraBubble.FakeCamera = null;
            CloudFolders.Override = null;
            svc.SelectHook = run.PickSelection;
        }

        await Section("LIBRARY: TEMPLATES");
        var lib = svc.ShowLibrary();
        foreach (var template in TemplateBuilder.Names)
            await CheckAsync("template: " + template, () => Template(lib, SelectItems, template));
        await CheckAsync("scrolling a page with a fixed sidebar and a header that changes: measured on the part that moves, the sidebar not repeated", async () =>
        {
            // A sidebar that never moves and a header that changes as the
            // page loads: the view must be measured on the column that
            // keeps scrolling.
            const int w = 600, h = 2400;
            var rnd = new Random(7);
            var page = new byte[w * h * 4];
            for (var r = 0; r < h; r++)
            {
                // In each run of 22 rows, rows 0 to 13 carry random dark specks between columns 21
                // and 429; rows 14 to 21 stay plain.
                var band = r % 22 < 14;
                for (var c = 0; c < w; c++)
                {
                    var i = (r * w + c) * 4;
                    var bg = (byte)(band && c > 20 && c < 430 && rnd.Next(3) == 0 ? 40 : 250);
                    page[i] = page[i + 1] = page[i + 2] = bg;
                    page[i + 3] = 255;
                }
                // One pixel per row carries the row number, with r % 251 in blue and r / 251 in
                // green, so no two rows match and the stitcher cannot lock onto the wrong offset.
                // Row 300, for example, puts 49 in blue and 1 in green at column 300 * 37 % 380 +
                // 30 = 330.
                var xx = r * 37 % 380 + 30;
                var q = (r * w + xx) * 4;
                page[q] = (byte)(r % 251);
                page[q + 1] = (byte)(r / 251);
                page[q + 2] = 7;
            }
            // Builds one 700 x 160 view of the page starting at row y, from 140 px of each page
            // row starting at column 560. With the header on, its first 40 rows are painted over
            // in the first 140 columns.
            BitmapSource Stage(int y, bool withHeader)
            {
                var full = new byte[700 * 160 * 4];
                for (var r = 0; r < 160; r++)
                {
                    Buffer.BlockCopy(page, ((y + r) * w + 560) * 4, full, r * 700 * 4, 140 * 4);
                    if (withHeader && r < 40)
                        for (var c = 0; c < 140; c++)            // the header only exists at first
                        {
                            var i = (r * 700 + c) * 4;
                            full[i] = full[i + 2] = 200;         // the sidebar column copies the page's blue
                            full[i + 1] = 0;
                        }
                }
                return BitmapSource.Create(700, 160, 96, 96, PixelFormats.Bgra32, null, full, 700 * 4);
            }
            // The first view has no header; every later one has it, so the stitcher sees a top
            // band that changes between views.
            var stitcher = new ScrollingCapture.Stitcher(ScrollingCapture.FromBitmap(Stage(0, false)));
            int steps = 0, scrolled = 0;
            // Scrolls 150 rows at a time, stopping at 2000, since h - 400 = 2000; that is 14 views
            // after the first.
            while (scrolled + 400 < h)
            {
                scrolled = Math.Min(h - 400, scrolled + 150);
                if (stitcher.Add(ScrollingCapture.FromBitmap(Stage(scrolled, true)))) steps++;
            }
            var got = ScrollingCapture.FromBitmap(stitcher.Result());
            var wrong = 0;
            // Only the blue channel of every third column in the first 420 is compared; a row
            // counts as wrong at its first mismatch.
            for (var r = 0; r < Math.Min(got.Height, h); r++)
                for (var c = 0; c < 420; c += 3)
                    if (got.Px[(r * got.Width + c) * 4] != page[(r * w + c) * 4]) { wrong++; break; }
            // Every sidebar row seen more than once: a row counted again
            // because the seam moved in under it before the walk reached it.
            var doubled = 0;
            // Sidebar rows are sampled every tenth row from row 420 down, at column 490.
            for (var r = 420; r < got.Height; r += 10)
            {
                var greenPx = got.Px[(r * got.Width + 450 + 40) * 4 + 1];
                if (greenPx >= 120 && greenPx < 170 && got.Px[(r * got.Width + 450 + 40) * 4] == 200) doubled++;
            }
            // A pass needs the full 2400 rows, no wrong page row, no repeated sidebar row, and the
            // last view measured on the moving part.
            return (got.Height == h && wrong == 0 && doubled == 0 && stitcher.LastSticky,
                $"{steps} steps, {got.Height} px tall (page {h}), page rows wrong={wrong}, sidebar repeated below the first view in {doubled} places, measured on the moving part={stitcher.LastSticky}, wheel aimed at {stitcher.MovingCentre:0.00} across");
        });
        await CheckAsync("scrolling capture: Esc part-way finishes there and the editor opens with what was scrolled", () => Scroll(svc, ScreenCapture.VirtualScreen, sel => run.next = sel));

        await Section("SHARING, EXPLORER, LANGUAGES, PICTURES, ICONS, THE GUIDE");
        (_svc, _lib, _billing) = (svc, run.library, run.doc);
        await CheckAsync("sharing a link asks about private details first: Cancel stops, Yes redacts and uploads", ShareAppliesTheOwnersRedactions);
        await CheckAsync("Explorer makes a thumbnail of a .clip and reads its properties", ExplorerShowsAPicture);
        await CheckAsync("the editor, library, capture bar and settings speak German, French, Spanish, Italian and Chinese", SharingSaysItCameFromSolvivan);
        await CheckAsync("Italian and Chinese are offered and the restart is asked in that language", LanguageOffersMoreThanEnglish);
        await CheckAsync("captures are saved as pictures beside a hidden project folder", CapturesAreSavedAsPictures);
        Check("Solvivan has an icon of its own, the tray icon suits the taskbar", SolvivanHasAnIconOfItsOwn);
        await CheckAsync("the hold lasts three seconds by default", PrintScreenHoldDefaultsToThree);
        await CheckAsync("picture verbs, the jump list, app links and the guide's tips one at a time", GuideTipsComeOneAtATime);

        await Section("SETTINGS, BUG REPORTS");
        await CheckAsync("screen memory settings apply at once", run.MemorySettings);
        await CheckAsync("a bug report hides private details and marks the clicks", run.BugReport);
        // The bug report check clears the selection hook it set and leaves its answer to the all-in-one menu.
        svc.SelectHook = run.PickSelection;
        svc.AllInOneHook = null;
        await CheckAsync("a bug report goes to Jira, Linear, GitHub, Slack and the clipboard", run.SendToTrackers);
        await WindowChecks(run, "bug report", run.OpenReport());

        await Section("EDIT A VIDEO BY ITS TEXT");
        await CheckAsync("removing words from the transcript cuts them from the video", () => RunTextEdit(svc));

        await Section("TEAM SERVER, SEMANTIC SEARCH");
        foreach (var (name, ok, detail) in await RunAsync(svc, new Progress<string>()))
            Check(name, () => (ok, detail));
    }
}
