using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Capture;
using Clip.Recording;
using Clip.Video;
using static Clip.Dialogs;

namespace Clip;

/// <summary>The harness the self-test pieces share: counters, dialog answers, CheckAsync/Case/Assert and small
/// helpers that have no other copy in the pieces.</summary>
public static partial class SelfTestAll
{
    private static readonly StringBuilder Log = new();
    private static string _dir = "";

    private static readonly List<string> Asked = new();
    private static readonly List<string> Errors = new();
    private static readonly List<string> Shell = new();
    private static readonly List<string> Texts = new();
    private static readonly List<string> Chosen = new();
    private static MessageBoxResult _answer = MessageBoxResult.OK;
    private static GifOpts _gifOpts = new(800, 10, true);
    private static readonly Queue<string> _textAnswers = new();

    private static readonly string[] ShellKeys =
    [
        @"Software\Classes\CLSID\{6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C11}\InprocServer32",
        @"Software\Classes\CLSID\{6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C12}\InprocServer32",
        @"Software\Classes\.clip",
        @"Software\Classes\.clip\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}",
        @"Software\Classes\Clip.Capture\shell\open\command",
        @"Software\Classes\Clip.Capture\DefaultIcon",
    ];

    private static int _filmBitrate        = 1_800_000;
    private static double _filmPage        = 860;

    static int _pass, _total;
    /// <summary>The last meeting bar <see cref="ArmMeetingStandIns"/> saw.</summary>
    static MeetingBar? _seenMeetingBar;
    /// <summary>Answers of the next save / open / pick-list / font dialog (see InstallHooks).</summary>
    static string? _nextSave;
    static string[]? _nextOpen;
    static string? _nextChoice;
    static Dialogs.FontChoice _font = new("Segoe UI", 14, false, false);
    /// <summary>How often the settings dialog was asked for.</summary>
    static int _settingsOpened;
    /// <summary>A check's own answer to the next question / open dialog; null falls back to _answer / _nextOpen.</summary>
    static Func<MessageBoxResult>? Confirm;
    static Func<string, string[]?>? Open;

    /// <summary>The async twin of Check: same filter, count, log line and rewrite of the log.</summary>
    static async Task CheckAsync(string name, Func<Task<(bool ok, string detail)>> test)
    {
        string filter = Environment.GetEnvironmentVariable("CLIP_TEST_FILTER") ?? "";
        if (filter.Length > 0 && !filter.Split('|').Any(o => name.Contains(o, StringComparison.OrdinalIgnoreCase)))
            return;
        _total++;
        try
        {
            var (ok, detail) = await test();
            if (ok) _pass++;
            Log.AppendLine($"{(ok ? "PASS" : "FAIL")} {name}: {detail}");
        }
        catch (Exception e) { Log.AppendLine($"FAIL {name}: {e.GetType().Name}: {e.Message}"); }
        File.WriteAllText(Path.Combine(_dir, "all-selftest.txt"), Log.ToString());
    }

    /// <summary>Runs one case of <see cref="Run"/> now; an exception is a failure.</summary>
    static (string name, bool ok, string detail) Case(string name, Func<(bool, string)> t)
    {
        try { var (ok, detail) = t(); return (name, ok, detail); }
        catch (Exception e) { return (name, false, $"{e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>Runs one async case to its end: Run() is synchronous, so the dispatcher is pumped meanwhile.</summary>
    static (string name, bool ok, string detail) Case(string name, Func<Task<(bool, string)>> t)
    {
        try { var (ok, detail) = Pumped(t()); return (name, ok, detail); }
        catch (Exception e) { return (name, false, $"{e.GetType().Name}: {e.Message}"); }
    }

    static void Println(string s) => Console.WriteLine(s);

    /// <summary>Polls a condition every 100 ms until it holds or the time runs out; then asks once more.</summary>
    static async Task<bool> Until(Func<bool> probe, int ms = 5000) =>
        await Until<object>(() => probe() ? true : null, ms) != null;

    /// <summary>Lets the dispatcher drain, then waits <paramref name="ms"/> more.</summary>
    static async Task Settle(int ms)
    {
        await Settle();
        await Task.Delay(ms);
    }

    /// <summary>Filler words that differ from row to row of a long test page.</summary>
    static string Words(int i)
    {
        string[] w = ["amber", "birch", "cobalt", "delta", "ember", "fjord", "garnet", "harbor", "indigo", "juniper"];
        return $"{w[i % w.Length]} {w[i * 3 % w.Length]} {w[i * 7 % w.Length]} line {i}";
    }

    /// <summary>One decoded frame of a video at the given time (the last one when the video is shorter).</summary>
    static Task<BitmapSource> VideoFrame(string path, TimeSpan at) => Task.Run(() => FrameAt(path, at.TotalSeconds));

    static BitmapSource FrameAt(string video, double sec)
    {
        BitmapSource? found = null;
        AutoZoom.ReadFrames(video, (f, t) =>
        {
            found = f;
            return t < sec;
        });
        return found ?? throw new InvalidOperationException("no frame in " + video);
    }

    /// <summary>Variance of the grey levels in a box of a frame.</summary>
    static double GreyVariance(BitmapSource f, int x, int y, int w, int h)
    {
        var px = new byte[w * h * 4];
        new FormatConvertedBitmap(f, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(x, y, w, h), px, w * 4, 0);
        var grey = Enumerable.Range(0, w * h).Select(i => (px[i * 4] + px[i * 4 + 1] + px[i * 4 + 2]) / 3.0).ToList();
        var mean = grey.Average();
        return grey.Sum(g => (g - mean) * (g - mean)) / grey.Count;
    }

    /// <summary>The transcript filter's memory of what was already said.</summary>
    struct TranscriptLog { public List<string> said; }

    /// <summary>Asks the transcriber whether to keep a line, remembering it when kept.</summary>
    static bool KeepLine(string t, float p, float noSpeech, ref TranscriptLog log)
    {
        log.said ??= [];
        bool keep = Transcriber.Keep(t, p, noSpeech, log.said);
        if (keep) log.said.Add(t.Trim().ToLowerInvariant());
        return keep;
    }

    /// <summary>A news manifest of these items, as NewsService.Parse reads it.</summary>
    static string NewsJson(object[] items) => JsonSerializer.Serialize(new { items });

    /// <summary>Selects the first <paramref name="n"/> cards of the visible library window.</summary>
    static void SelectItems(int n)
    {
        var lib = Application.Current.Windows.OfType<LibraryWindow>().Last(w => w.IsVisible);
        lib.Items.SelectedItems.Clear();
        foreach (var c in lib.Items.Items.Cast<object>().Take(n)) lib.Items.SelectedItems.Add(c);
    }

    /// <summary>The accumulator of Check(what, pass, ref CheckTally): notes and the running verdict.</summary>
    struct CheckTally { public List<string> notes; public bool ok; }

    /// <summary>The picture handed to LibraryRun.NudgeWindow.</summary>
    struct NudgePicture { public BitmapSource pic; }

    /// <summary>Asks the all-in-one chooser on the dispatcher and keeps its answer ("not yet" until it comes).</summary>
    class ChooserAnswer
    {
        public string? answer;
        public string Ask() => answer = AllInOneChooser.Ask(new Int32Rect(200, 200, 300, 200), 30, new System.Drawing.Point(400, 400), true);
        public string? Answered() => answer != "not yet" ? "done" : null;
    }

    /// <summary>A chooser answer with the notes and verdict of the checks made while it waits.</summary>
    sealed class HoldBarProbe : ChooserAnswer
    {
        public List<string> notes = [];
        public bool ok = true;
        public void Check(string what, bool pass)
        {
            var a = new CheckTally { notes = notes, ok = ok };
            SelfTestAll.Check(what, pass, ref a);
            ok = a.ok;
        }
    }
}

/// <summary>What PowerPoint shows after the library's "Add to PowerPoint": the pictures on the deck's slides.</summary>
static class PowerPointApp
{
    public static int CountAddedPics(string path)
    {
        using var deck = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(path, false);
        return deck.PresentationPart!.SlideParts.Sum(s => s.Slide.Descendants<DocumentFormat.OpenXml.Presentation.Picture>().Count());
    }
}
