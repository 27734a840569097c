using System.IO;
using System.Windows;
using System.Windows.Media;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Share;
using Clip.Templates;
using Clip.Video;
using Clip.Vision;

namespace Clip;

/// <summary>The sections of the checks in SelfTestAll.14 to .24, run by the driver with its shared state.</summary>
public static partial class SelfTestAll
{
    static async Task Sections14(RunState run)
    {
        var svc = run.svc;
        var cw = run.ShowCapture();
        var ctx = new Ctx { svc = svc, library = run.library, cw = cw, vs = ScreenCapture.VirtualScreen, shot = run.shot };
        await Settle();

        await Section("CAPTURE BAR");
        await Check2("the capture bar: modes, timer and place", () => CaptureBar(cw));
        await Check2("the capture bar can be dragged by its grip", () => ToolbarDrag(cw));
        await Check2("closing the capture bar", () => ToolbarClose(cw));
        await Check2("without a link server sharing still works", () => NoLinkServer(svc, cw));
        await Check2("more ways to capture", () => CaptureMoreWays(cw));
        await Check2("the options menu shows the sections of the mode", () => CaptureOptionsMenu(cw));
        await Check2("a preset keeps the setting and is listed", () => CaptureExtras(svc, cw));
        await Check2("the bar's place, keep on top and the shortcut", () => CaptureOnScreen(svc, cw));

        await Section("RECORD BAR, PICTURE COPIES, MEETING SETTINGS, TRAY");
        await Check2("the record bar: buttons, options, redo, stop and throw away", ctx.RecordScreenOptions);
        await Check2("a copy of each picture goes to the copies folder", ctx.PictureCopies);
        await Check2("settings offer the offline speech model and language", ctx.MeetingSettings);
        await Check2("the tray hides and shows the capture bar", ctx.TrayHideShow);

        await Section("EDITOR: CROP, ZOOM, TOOL GROUPS");
        // A 2400×1500 picture holding an arrow inside the area the crop keeps.
        var big = new ClipDocument { Original = Solid(2400, 1500, Colors.White) };
        big.Page.Objects.Add(new Annotation { Kind = ShapeKind.Arrow, X1 = 600, Y1 = 400, X2 = 1100, Y2 = 700, Color = "#E5484D", Stroke = 6 });
        var es = new EditorSession { le = svc.OpenEditor(big), cw = cw, svc = svc };
        await Settle();
        await Check2("crop keeps the dragged part and can be undone", es.CropAsync);
        await Check2("zoom to fit, 100% and 200%", es.ZoomAsync);
        await Check2("the tool groups", es.GroupsAsync);
        Check("the quick style tiles and themes", () => AnnotationPalette(es.le));
        await Check2("chapters by AI and offline", es.ChaptersAsync);
        await Check2("library, capture, copy all, recent and size from the editor", es.NavAsync);
        es.le.MarkClean();
        es.le.Close();

        await Section("SOLVIVAN TEXT: FIND, REPLACE, MENUS, AI");
        // "beta" three times and a line broken in two, as the find and join checks expect.
        var text = svc.OpenText("alpha beta\r\nbeta gamma\r\nthe end of a\r\nbroken line.\r\nzeta\r\nbeta gamma", "Test");
        await Settle();
        Check("find, wrap round, match case, replace one and all, undo", () => TextEditorOperations(text));
        Check("join lines and uppercase", () => TextEditorCaseAndJoin(text));
        await Check2("every menu button opens a menu with items", () => Menus(text));
        await Check2("AI › Summarize replaces the text and Undo brings it back", () => TranscriptAi(text));
        ctx.text = text;
        Check("go to line, date, zoom, word wrap, font and status bar", ctx.Texts);
        await Check2("text read from a picture is added", ctx.GrabText);
        Check("save, new, open, copy all and print", ctx.NewSaveOpen);
        text.Close();
        await Check2("grabbed text opens in Solvivan Text and goes on the clipboard", () => FitsInTheText(svc, ScreenCapture.VirtualScreen));
        svc.SelectHook = run.PickSelection;  // the check above answers the selection itself

        await Section("REWIND QUALITY, PRIVATE DETAILS IN VIDEOS, MEETINGS");
        await Check2("the screen tape saves the last seconds smoothly and readably", run.RewindMovie);
        run.privVideo = Path.Combine(_dir, "private-test.mp4");
        MakeTextVideo(run.privVideo);
        await Check2("an email in a video is covered only while it shows", run.PrivacyCover);
        await Check2("the video window hides private details", run.PrivacyWindow);
        await Check2("meeting notes: who said what, action items, in the library", () => MeetingNotes(svc, run.library));

        await Section("VIDEO: MARKS + GIF OPTIONS");
        var clip = run.library.Search("", 500, "video", null, null, null, null, "newest").FirstOrDefault(v => File.Exists(v.Path) && !v.Path.Contains("("));
        if (clip != null)
        {
            svc.OpenMedia(clip.Path);
            var vw = await Until(() => Application.Current.Windows.OfType<VideoWindow>().LastOrDefault(w => w.IsVisible), 4000);
            await Until(() => VideoLoaded(vw), 5000);
            var errorsBefore = Errors.Count;
            await Check2("trim like on an iPhone: Trim shows the film strip with yellow edges; dragging them chooses the part; Keep/Cut only once a part is chosen; Cancel leaves", () => Trim(vw, errorsBefore));
            await Check2("video player like the editor: Play · Trim · ✦ Enhance in the middle, the timeline and name under the video, Summary / Transcript / Chapters on the side, Copy · Share ▾ · Save as in the editor", () => PlayerLayout(vw));
            await Check2("Make GIF options: small size, 5 fps, play once", () => Gif(vw));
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
            await Check2("Screen Draw + webcam bubble appear IN the recording (green box, magenta camera)", ctx.RecordAndDraw);
            await Check2("Record camera only → camera video in the library", ctx.Camera);

            await Section("EDITOR: NEW TOOLS");
            ctx.d2 = new ClipDocument { Original = run.shot, Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud" } };
            (ctx.d2.Meta.OcrText, ctx.d2.Meta.OcrWords) = await LocalVision.OcrAsync(run.shot);
            ClipFile.Save(ctx.d2, AppPaths.NewCapturePath(ctx.d2.Meta.CapturedAt));
            run.library.Upsert(ctx.d2);
            ctx.ed = svc.OpenEditor(ctx.d2);
            ctx.s = ctx.ed.Surface;
            await Settle();
            Check("Smart Move: click the red banner → it's lifted, the gap is filled, it can be dragged elsewhere", ctx.MoveFlow);
            await Check2("Text Replace: click \"Maria Kovacs\" → retyped as \"Jane Doe\" in the same colour; OCR of the export agrees", ctx.ReplaceEditFlow);
            Check("stickers (badges, cursors) and step styles 1-2-3 / A-B-C / a-b-c / I-II-III", ctx.StampsFlow);
            Check("favorites: save the current tool + style, re-apply it in one click, remove it", ctx.FavouritesFlow);
            await Check2("Share: pin to screen, save to a cloud folder, export Word + PowerPoint (valid Office files)", ctx.PinAndExportFlow);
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
            await Check2("template: " + template, () => Template(lib, SelectItems, template));
        await Check2("scrolling capture: Esc part-way finishes there and the editor opens with what was scrolled", () => Scroll(svc, ScreenCapture.VirtualScreen, sel => run.next = sel));

        await Section("SHARING, EXPLORER, LANGUAGES, PICTURES, ICONS, THE GUIDE");
        (_svc, _lib, _d) = (svc, run.library, run.doc);
        await Check2("sharing a link asks about private details first: Cancel stops, Yes redacts and uploads", ShareAppliesTheOwnersRedactions);
        await Check2("Explorer makes a thumbnail of a .clip and reads its properties", ExplorerShowsAPicture);
        await Check2("the editor, library, capture bar and settings speak German, French, Spanish, Italian and Chinese", SharingSaysItCameFromSolvivan);
        await Check2("Italian and Chinese are offered and the restart is asked in that language", LanguageOffersMoreThanEnglish);
        await Check2("captures are saved as pictures beside a hidden project folder", CapturesAreSavedAsPictures);
        Check("Solvivan has an icon of its own, the tray icon suits the taskbar", SolvivanHasAnIconOfItsOwn);
        await Check2("the hold lasts three seconds by default", PrintScreenHoldDefaultsToThree);
        await Check2("picture verbs, the jump list, app links and the guide's tips one at a time", TheGuideSettlesInTurnWithOnlySay);

        await Section("SETTINGS, BUG REPORTS");
        await Check2("screen memory settings apply at once", run.MemorySettings);
        await Check2("a bug report hides private details and marks the clicks", run.BugReport);
        // The bug report check clears the selection hook it set and leaves its answer to the all-in-one menu.
        svc.SelectHook = run.PickSelection;
        svc.AllInOneHook = null;
        await Check2("a bug report goes to Jira, Linear, GitHub, Slack and the clipboard", run.SendToTrackers);

        await Section("EDIT A VIDEO BY ITS TEXT");
        await Check2("removing words from the transcript cuts them from the video", () => RunTextEdit(svc));

        await Section("TEAM SERVER, SEMANTIC SEARCH");
        foreach (var (name, ok, detail) in await RunAsync(svc, new Progress<string>()))
            Check(name, () => (ok, detail));
    }
}
