using System.IO;
using System.Windows.Media;
using Clip.Capture;
using Clip.Model;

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
        using (var sb = new MockSupabase())
            await Check2("a shared video takes its summary and captions and hides private details", () => VideoSummaryWithSharing(sb));

        await Section("SETTINGS, BUG REPORTS");
        await Check2("screen memory settings apply at once", run.MemorySettings);
        await Check2("a bug report hides private details and marks the clicks", run.BugReport);
        svc.SelectHook = run.PickSelection;  // the bug report check clears the hook it set
        await Check2("a bug report goes to Jira, Linear, GitHub, Slack and the clipboard", run.SendToTrackers);

        await Section("EDIT A VIDEO BY ITS TEXT");
        await Check2("removing words from the transcript cuts them from the video", () => RunTextEdit(svc));

        await Section("TEAM SERVER, SEMANTIC SEARCH");
        foreach (var (name, ok, detail) in await RunAsync(svc, new Progress<string>()))
            Check(name, () => (ok, detail));
    }
}
