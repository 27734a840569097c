using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Ui;
using Clip.Video;
using Microsoft.Win32;

namespace Clip;

/// <summary>--selftest-all dir: builds the shared state, answers every dialog through the prompt hooks and
/// runs the sections in order, writing all-selftest.txt after every check.</summary>
public static partial class SelfTestAll
{
    /// <summary>Runs every section into <paramref name="dir"/>; 0 when every check passed.</summary>
    public static async Task<int> RunAllAsync(string dir)
    {
        using var mockAi = Prepare(dir);

        using var library = new ClipLibrary();
        using var svc = new CaptureService(library);
        var doc = Billing(library);
        var shot = (FormatConvertedBitmap)doc.Original;

        using var runKey = Registry.CurrentUser.CreateSubKey(Dialogs.RunKeyPath, true);
        var run = new RunState { svc = svc, library = library, mockAi = mockAi, shot = shot, doc = doc, dir = dir, hints = [], runKey = runKey };
        svc.ShowLibrary = run.ShowLibrary;
        svc.ShowCapture = run.ShowCapture;
        svc.SelectHook = run.PickSelection;

        await Section("CAPTURE");
        await CheckAsync("a cancelled capture adds nothing and brings the library back", run.CancelledCapture);
        await CheckAsync("scrolling capture stitches a long page", run.ScrollingShot);
        await CheckAsync("text capture puts the words on the clipboard", run.TextShot);
        await CheckAsync("the hold bar offers screenshot and video kinds", HoldBarKinds);

        await Section("VIDEO");
        run.videoPath = await RecordStage(library);
        svc.OpenMedia(run.videoPath);
        run.video = await Until(() => Application.Current.Windows.OfType<VideoWindow>().LastOrDefault(w => w.IsVisible), 8000);
        if (run.video == null) Fail("the video window opens", "no video window");
        else
        {
            await CheckAsync("the video window opens and knows the length", async () => (await Until(run.VideoHasDuration, 5000) != null, $"{run.video.Duration}"));
            await CheckAsync("the transcript status is shown", run.TranscriptStatus);
            await CheckAsync("Play toggles", run.PlayToggles);
            await CheckAsync("a frame opens in the editor", run.FrameOpensEditor);
        }
        await CheckAsync("no speech is heard in noise and tones", NoSpeechIsSilent);
        if (run.video != null) await CheckAsync("Transcribe runs, or asks for the speech model", run.CheckTranscribe);

        await Section("TRAY, START-UP, SETTINGS");
        await CheckAsync("every tray menu entry does what it says", run.CheckTrayMenu);
        await CheckAsync("start-up entries are written once and put right", run.VerifyStartGuard);
        await CheckAsync("a start loop stops at the third start", run.VerifyStartGuardCounting);
        await CheckAsync("Cancel in Settings keeps the saved settings", run.VerifySettingsCancel);

        await Section("WINDOWS: FIT, KEYBOARD, CONTRAST");
        foreach (var (name, open) in new (string, Func<Window?>)[]
                 { ("library", run.OpenLibrary), ("editor", run.OpenEditor), ("settings", run.OpenSettings),
                   ("capture bar", run.OpenCaptureBar), ("Solvivan Text", run.OpenText), ("guide", run.OpenGuide),
                   ("video", run.OpenVideo) })
            await WindowChecks(run, name, open());
        run.lib = run.ShowLibrary();
        await Settle();
        await CheckAsync("a recording opens from the library in an editor that fits", run.CheckEditorFromLibrary);

        await LibraryAndFilesAsync(run);

        await FeatureSections(run);
        await LaterSections(run);
        await PhaseLoomAsync(run.svc, run.library);

        Log.AppendLine($"SUMMARY {_pass}/{_total} passed");
        File.WriteAllText(Path.Combine(_dir, "all-selftest.txt"), Log.ToString());
        Println(Log.ToString());
        return _pass == _total ? 0 : 1;
    }

    /// <summary>Points captures, settings and the library into the test folder (never the user's own),
    /// answers the dialogs through the hooks and sets the mock AI provider up; the caller disposes it.</summary>
    static SelfTestIntegration.MockAi Prepare(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        LocalModels.RootOverride ??= LocalModels.Root;   // the installed speech models stay in reach
        AppPaths.CapturesDir = Path.Combine(dir, "captures");
        AppPaths.DataDir = Path.Combine(dir, "data");
        Directory.CreateDirectory(AppPaths.DataDir);
        InstallHooks();
        var mockAi = new SelfTestIntegration.MockAi();
        new AiSettings { Provider = "custom", CustomName = "Mock", CustomBaseUrl = mockAi.BaseUrl, CustomApiKey = "k", CustomModel = "mock", CustomVision = true }.Save();
        return mockAi;
    }

    /// <summary>The billing screenshot, saved as a capture with its source page.</summary>
    static ClipDocument Billing(ClipLibrary library)
    {
        var shot = new FormatConvertedBitmap(Demo.RenderElement(Demo.MockBilling(), 1400, 860), PixelFormats.Bgra32, null, 0);
        shot.Freeze();
        var doc = new ClipDocument { Original = shot, Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud", Url = "https://console.acme.example/billing" } };
        ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt));
        library.Upsert(doc);
        return doc;
    }

    static (bool, string) Listed(List<string> hits) => (hits.Count == 0, hits.Count == 0 ? "none" : string.Join("; ", hits));

    /// <summary>A window's fit, Tab order and contrast, then it is closed; a window that did not open is a FAIL.
    /// The bug report's window is looked at once a bug report exists (FeatureSections).</summary>
    static async Task WindowChecks(RunState run, string name, Window? w)
    {
        if (w == null) { Fail(name + " opens", "no window"); return; }
        await Settle();
        CheckFit(w, name);
        Check(name + ": every control has a name and can be reached with Tab", () => Listed(Accessibility(w)));
        Check(name + ": text is readable against its background", () => Listed(Contrast(w)));
        // The library window is the service's own and is shown again later.
        if (w == run.libWin) w.Hide();
        else if (w is EditorWindow ed) Close(ed);
        else w.Close();
    }

    /// <summary>--selftest-film dir: films the flows (a video and posters per take) and the stills.</summary>
    public static async Task<int> FilmAsync(string dir)
    {
        using var mockAi = Prepare(dir);
        using var library = new ClipLibrary();
        using var svc = new CaptureService(library);
        svc.StartQuickCapture();

        // A 1600×1000 region in the middle of the primary screen, or the whole screen when smaller.
        var b = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        int w = Math.Min(1600, b.Width), h = Math.Min(1000, b.Height);
        var region = new Int32Rect(b.X + (b.Width - w) / 2, b.Y + (b.Height - h) / 2, w, h);

        var log = new List<string> { await Stills(dir, region, svc) };
        bool ok = true;
        foreach (var (name, film) in new (string, Func<Int32Rect, CaptureService, Func<string, Task>, Task<Set>>)[]
                 { ("capture-and-save", FilmCaptureAndSave), ("capture-and-link", FilmCaptureAndLink), ("take-picture", FilmTakePicture),
                   ("take-video", FilmTakeVideo), ("rewind", FilmRewind), ("markup", FilmMarkup) })
        {
            var take = new FilmTake { region = region, path = Path.Combine(dir, name + ".mp4"), outDir = dir };
            string? failed = null;
            try { using var set = await film(region, svc, take.Shoot); }
            catch (Exception e) { failed = $"{e.GetType().Name}: {e.Message}"; }
            finally { take.rec?.Stop(); }
            // A flow that threw failed, even when the recorder had already written its mp4.
            bool filmed = failed == null && File.Exists(take.path);
            ok &= filmed;
            log.Add($"{(filmed ? "PASS" : "FAIL")} {name}: {failed ?? take.path}");
        }
        File.WriteAllLines(Path.Combine(dir, "film-log.txt"), log);
        log.ForEach(Println);
        return ok ? 0 : 1;
    }

    /// <summary>Prints a runner's log and makes its exit code: 1 when any line is a FAIL.</summary>
    internal static async Task<int> ExitCode(Task<string> runner)
    {
        var log = await runner;
        Println(log);
        return log.Split('\n').Any(l => l.StartsWith("FAIL")) ? 1 : 0;
    }

    /// <summary>Routes every question the app asks into the harness: answers come from _answer, _nextSave,
    /// _nextOpen, _nextChoice, _textAnswers, _gifOpts and _font; what was asked or shown is kept.</summary>
    static void InstallHooks()
    {
        Prompt.AskHook = (text, _) => { Asked.Add(text); return Confirm?.Invoke() ?? _answer; };
        Prompt.SaveFileHook = (_, _) => _nextSave;
        Prompt.OpenFilesHook = filter => Open != null ? Open(filter) : _nextOpen;
        Prompt.ChooseHook = (title, _) => { Chosen.Add(title); return _nextChoice; };
        Prompt.TextHook = _ => _textAnswers.Count > 0 ? _textAnswers.Dequeue() : null;
        Prompt.ShellHook = s => Shell.Add(s);
        Prompt.ErrorHook = m => Errors.Add(m);
        Prompt.ShowTextHook = (_, content) => Texts.Add(content);
        Prompt.SettingsHook = () => { _settingsOpened++; return false; };
        Prompt.GifHook = () => _gifOpts;
        Prompt.FontHook = () => _font;
    }

    /// <summary>Records three seconds of a test stage (an MP4, or a GIF) into the captures and the library.</summary>
    static async Task<string> RecordStage(ClipLibrary library, bool gif = false)
    {
        using var stage = await SelfTestIntegration.Stage.ShowAsync(480, 300);
        var path = Path.Combine(AppPaths.CapturesDir, gif ? "selftest-recording.gif" : "selftest-recording.mp4");
        var rec = new ScreenRecorder(stage.Region, path, new RecordOptions(gif ? RecordFormat.Gif : RecordFormat.Mp4, false, false, false, gif ? 10 : 30));
        rec.Start();
        await Task.Delay(3000);
        rec.Stop();
        library.UpsertMedia(new MediaEntry(Guid.NewGuid().ToString("N"), path, DateTime.Now, gif ? "GIF" : "Screen recording", "Solvivan test", gif ? "gif" : "video", "", ""));
        return path;
    }

    /// <summary>Runs a task to its end on the UI thread, pumping the dispatcher meanwhile.</summary>
    static T Pumped<T>(Task<T> task)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        if (!task.IsCompleted) System.Windows.Threading.Dispatcher.PushFrame(frame);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>The quick set-up of Run(): a library holding the billing capture, a video and a GIF, the
    /// video open, the library window, and an editor over the billing shot; AI answers from the mock.</summary>
    static (ClipLibrary library, VideoWindow video, LibraryWindow lib, EditorWindow ed1, ClipDocument doc, AnnotationSurface s) Fast()
    {
        // The mock and the service serve the whole run, so they are not disposed here.
        Prepare(_dir.Length == 0 ? Path.Combine(Path.GetTempPath(), "solvivan-selftest-all") : _dir);
        var library = new ClipLibrary();
        var svc = new CaptureService(library);
        var doc = Billing(library);
        var videoPath = Pumped(RecordStage(library));
        Pumped(RecordStage(library, gif: true));

        svc.OpenMedia(videoPath);
        var video = Pumped(Until(() => Application.Current.Windows.OfType<VideoWindow>().LastOrDefault(w => w.IsVisible), 8000))!;
        var lib = new LibraryWindow(svc);
        lib.Show();
        var ed1 = svc.OpenEditor(doc);
        Pumped(Settle().ContinueWith(_ => true));
        return (library, video, lib, ed1, doc, ed1.Surface);
    }
}
