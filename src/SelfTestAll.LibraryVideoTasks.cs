/*
 * Self-test checks, each returning a pass flag and a readable detail string, that drive real
 * windows by clicking their buttons and waiting for the results. They cover combining library
 * clips into one image, AI and offline video summaries, caption translation, step guides built
 * from clicks and speech in a recording, the grouped settings window with theme switching, and
 * range tasks in the video player. Results are read back from files on disk, the library index or
 * window state. The shared _library window must be set before TestMergeStack or Cards is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Clip.Ai;
using Clip.Guides;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Setup;
using Clip.Share;
using Clip.Ui;
using Clip.Video;

namespace Clip;

public static partial class SelfTestAll
{
    /// <summary>The library window the library checks work in.</summary>
    static LibraryWindow? _library;

    /// <summary>The cards the library window shows, in order.</summary>
    static IEnumerable<CardVm> Cards() => _library!.Items.Items.Cast<CardVm>();

    /// <summary>
    /// Loads the first three cards' clips and takes each one's rendered output size as the expected
    /// input. It then clicks Combine with the layout stored in _nextChoice and waits up to 5000 for
    /// the newest editor. Horizontal must be at least the summed widths, Vertical at least the
    /// summed heights, and any other layout must be smaller than both sums. For example, three
    /// 800x600 clips need at least 2400 width for Horizontal, while a grid must be under 2400x1800.
    /// </summary>
    static async Task<(bool Ok, string Detail)> TestMergeStack(string layout)
    {
        // Refresh first so the cards and their order match the library on disk before three are
        // selected.
        _library!.Refresh();
        SelectItems(3);
        var firstThree = Cards().Take(3).Select(c => ClipFile.Load(c.Item.Path)).ToList();
        var sizes = firstThree.Select(d => Renderer.OutputSize(d)).ToList();
        _nextChoice = layout;
        Click(FindButton(_library, "Combine"));
        var edWin = await NewestEditor(5000);
        // If no editor appears within the wait, edWin and combined are null and the check fails
        // rather than throwing.
        var combined = edWin?.Document.Original;
        Close(edWin);
        bool ok = combined is not null && layout switch
        {
            "Horizontal" => combined.PixelWidth >= sizes.Sum(p => p.Width),
            "Vertical" => combined.PixelHeight >= sizes.Sum(p => p.Height),
            _ => combined.PixelWidth < sizes.Sum(p => p.Width) && combined.PixelHeight < sizes.Sum(p => p.Height),
        };
        // The detail reads like "2400x600 from 800x600 + 800x600 + 800x600".
        return (ok, $"{combined?.PixelWidth}x{combined?.PixelHeight} from {string.Join(" + ", sizes.Select(p => $"{p.Width}x{p.Height}"))}");
    }

    static async Task<(bool Ok, string Detail)> TestSummary(List<TranscriptSegment> segs, CaptureService svc)
    {
        string video = Path.Combine(_dir, "summary-test.mp4");
        // A zero-length file is written so the video path exists for MakeAsync and for the later
        // Load.
        File.WriteAllBytes(video, Array.Empty<byte>());
        // With svc.Ai the summary must be marked ByAi and match the exact title, three points and
        // message opening.
        var ai = await VideoSummaries.MakeAsync(video, segs, svc.Ai, default);
        bool byAi = ai.ByAi && ai.Title == "Updating a card in billing" && ai.Points.Count == 3 && ai.Message.StartsWith("Here's how to fix");
        // Passing null as the AI service gives the offline summary, which is expected to draw its
        // title and summary from the transcript text.
        var offline = await VideoSummaries.MakeAsync(video, segs, null, default);
        bool offlineOk = !offline.ByAi && offline.Title.StartsWith("Today I'm showing how to replace")
                         && offline.Summary.Contains("declined card") && offline.Message.Contains("video:");
        // Load must return the offline title, so the summary made last is the one kept for this
        // video.
        bool saved = VideoSummaries.Load(video)?.Title == offline.Title;
        // The expected text is the AI message, a newline, then the link; the "x" argument does not
        // appear in it.
        bool link = VideoSummaries.MessageWithLink(ai, "https://share.example/s/abc", "x")
                    == "Here's how to fix the declined card in two minutes.\nhttps://share.example/s/abc";
        return (byAi & offlineOk & saved & link,
            $"AI: “{ai.Title}” ({ai.Points.Count} points); offline: “{offline.Title}”; saved={saved}; message+link={link}");
    }

    static async Task<(bool Ok, string Detail)> TestTranslate(List<TranscriptSegment> segs, CaptureService svc)
    {
        string video = Path.Combine(_dir, "translate-test.mp4");
        File.WriteAllBytes(video, Array.Empty<byte>());
        // TranslateAsync returns a path to the written SRT file, which is read back whole.
        string srt = File.ReadAllText(await VideoSummaries.TranslateAsync(video, segs, "de", svc.Ai, null, default));
        // Carriage returns are removed first so splitting on a blank line yields exactly one block
        // per cue on any line ending.
        string[] blocks = srt.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
        bool all = blocks.Length == segs.Count && srt.Contains("[de] Zeile 0") && srt.Contains("[de] Zeile 4");
        // The length guard keeps the index in range. Block 44 is the 45th cue, whose timing must
        // come through unchanged.
        bool timings = blocks.Length > 44 && blocks[44].Contains("00:01:28,000 --> 00:01:29,500");
        bool listed = VideoSummaries.CaptionLanguages(video).SequenceEqual(new[] { "de" });
        string? vttText = LinkExtras.Vtt(video, "de");
        // WebVTT uses a period before the milliseconds where SRT uses a comma, so the same cue is
        // matched in the other form.
        bool vtt = vttText != null && vttText.StartsWith("WEBVTT") && vttText.Contains("00:01:28.000 --> 00:01:29.500");
        string? noAi = null;
        try
        {
            // The service is built from default AiSettings and is expected to throw. The message
            // is kept for the detail, and the check passes only if it was caught.
            await VideoSummaries.TranslateAsync(video, segs, "fr", new OpenAiCompatService(new AiSettings()), null, default);
        }
        catch (Exception ex)
        {
            noAi = ex.Message;
        }
        return (all & timings & listed & vtt && noAi != null,
            $"{blocks.Length}/{segs.Count} lines, timings kept={timings}, listed={listed}, WebVTT={vtt}, without AI: “{noAi}”");
    }

    static async Task<(bool Ok, string Detail)> TestVideoGuide(string privVideo, CaptureService svc, ClipLibrary library)
    {
        // Three clicks are written to the video's click log. The first two are 0.1 s apart at
        // almost the same point, and the third comes at 2.8 s. Two steps are expected.
        File.WriteAllText(AutoZoom.ClicksPath(privVideo),
            "[{\"t\":0.6,\"X\":120,\"Y\":60,\"Right\":false},{\"t\":0.7,\"X\":121,\"Y\":61,\"Right\":false},{\"t\":2.8,\"X\":400,\"Y\":150,\"Right\":false}]");
        // The speech is timed so that the first line falls before the 2.8 s click and the second
        // falls just before it. Each step should therefore carry its own words.
        var spoken = new List<TranscriptSegment>
        {
            new(TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(1), "open the contact page"),
            new(TimeSpan.FromSeconds(2.2), TimeSpan.FromSeconds(3), "then press send"),
        };
        var (steps, said) = await VideoGuide.BuildStepsAsync(privVideo, spoken, null);
        // Each step's page must hold a click object, and the first step's image must be 640 pixels
        // wide.
        bool two = steps.Count == 2 && steps.All(s => s.Page.Objects.Any(o => o.Reason == "click"))
                   && steps[0].Original.PixelWidth == 640;
        bool words = said[0].Contains("open the contact page") && said[1].Contains("press send");
        var withAi = await VideoGuide.WriteAsync(privVideo, steps, said, svc.Ai);
        var offline = await VideoGuide.WriteAsync(privVideo, steps, said, null);
        bool written = withAi.Title == "How to update a card" && offline.Steps.Count == 2
                       && offline.Steps[0].Instruction.StartsWith("Open the contact page");
        Guide? opened = null;
        int openedSteps = 0;
        // GuideWriter is replaced so the player hands over the guide and its step count instead of
        // opening it, and AiService is null so the offline path is taken.
        var vw = new VideoWindow(privVideo, library, _ => { })
        {
            AiService = null,
            GuideWriter = (d, g) =>
            {
                opened = g;
                openedSteps = d.Count;
                return Task.CompletedTask;
            },
        };
        // An SRT beside the video gives the player the same transcript the direct build used.
        File.WriteAllText(Path.ChangeExtension(privVideo, ".srt"), Transcriber.ToSrt(spoken));
        vw.Show();
        await Settle();
        await vw.GuideForTest();
        vw.Close();
        bool fromPlayer = opened is not null && openedSteps == 2;
        return (two & words & written & fromPlayer,
            $"steps={steps.Count} (double click merged), said per step={words}, AI guide “{withAi.Title}”, offline step 1 “{offline.Steps[0].Instruction}”, from the player={fromPlayer}");
    }

    static async Task<(bool Ok, string Detail)> TestSettingsGroups(CaptureService svc)
    {
        var w = new SettingsWindow(null, svc) { ShowActivated = false };
        w.Show();
        await Settle();
        // Expects exactly 8 groups, all collapsed when the window first shows.
        bool allClosed = w.Groups.Count == 8 && w.Groups.Values.All(g => g.Panel.Visibility == Visibility.Collapsed);
        var scroll = Descendants<ScrollViewer>(w).First();
        bool fits = scroll.ScrollableHeight < 1 || w.ActualHeight >= 700; // the intrinsic height already fits the screen
        Snap(w, "settings-grouped.png");
        Click(w.Groups["AI"].Header);
        await Settle();
        // Opening AI must show its key field while HoldCheck, outside that group, stays hidden.
        bool opens = w.AiKey.IsVisible && w.Groups["AI"].Panel.IsVisible && !w.HoldCheck.IsVisible;
        w.Reveal(w.HoldCheck); // reveal still scrolls to a closed group's setting
        await Settle();
        bool reveal = w.HoldCheck.IsVisible;
        Snap(w, "settings-open.png");
        // one open at a time, and each group fits the window on its own
        w.OpenGroup("Capture");
        // Each group is opened with true for its snapshot, then OpenGroup is called with the name
        // alone before the next one.
        w.OpenGroup("Privacy and shared links", true);
        await Settle();
        Snap(w, "settings-privacy.png");
        w.OpenGroup("Privacy and shared links");
        w.OpenGroup("Library and system", true);
        await Settle();
        Snap(w, "settings-system.png");
        w.OpenGroup("Library and system");
        Click(w.Groups["AI"].Header);
        await Settle();
        bool closes = !w.AiKey.IsVisible;
        // nothing outside a group: every select, box and toggle lives under one
        var outside = new FrameworkElement[] { w.PrivateCombo, w.CrashCombo, w.SharedLinksPanel, w.ThemeCombo, w.LanguageCombo,
            w.JiraUrl, w.SpeechModelCombo, w.RecordQuiet, w.AutoSummary, w.AutoUpdate, w.PresetList, w.TimedDelay };
        // IsInside checks that each listed control sits under some group's panel.
        bool none = outside.All(c => w.Groups.Values.Any(g => IsInside(c, g.Panel)));
        bool version = w.VersionText.IsVisible && w.VersionText.Text == "Solvivan " + Installer.CurrentVersion.ToString(3);
        // a randomly coloured dialog fails checkout, so the forced theme stays forced
        bool themeOk = true;
        string themeDetail = "skipped (theme forced for this run)";
        // The theme round trip runs only when CLIP_THEME is unset or empty.
        if (Environment.GetEnvironmentVariable("CLIP_THEME") is not { Length: > 0 })
        {
            w.OpenGroup("Look and language", true);
            await Settle();
            w.AppearanceCombo.SelectedItem = w.AppearanceCombo.Items.Cast<ComboBoxItem>()
                .First(i => (string?)i.Tag == "Dark");
            await Settle();
            // Dark mode must set the Panel brush to the dark colour and save "Dark" to the
            // settings file.
            bool dark = Theme.IsDark && ((SolidColorBrush)Theme.Brush("Panel")).Color == Color.FromRgb(0x2c, 0x2c, 0x2e)
                        && AiSettings.Load().Appearance == "Dark";
            // every in-app window follows at once, the capture bar included; put it back as it was
            var bar = Application.Current.Windows.OfType<CaptureWindow>().FirstOrDefault();
            // The capture bar is shown for its snapshot and hidden again only if it was hidden
            // before.
            if (bar is not null) { bool was = bar.IsVisible; bar.Show(); await Settle(); Snap(bar, "appearance-dark-capturebar.png"); if (!was) bar.Hide(); }
            Snap(w, "appearance-dark-settings.png");
            w.AppearanceCombo.SelectedItem = w.AppearanceCombo.Items.Cast<ComboBoxItem>()
                .First(i => (string?)i.Tag == "Light");
            await Settle();
            bool light = !Theme.IsDark && ((SolidColorBrush)Theme.Brush("Panel")).Color == Colors.White;
            w.AppearanceCombo.SelectedItem = w.AppearanceCombo.Items.Cast<ComboBoxItem>()
                .First(i => (string?)i.Tag == "System");
            await Settle();
            // Ending on System leaves the saved appearance as it was meant to be after the run,
            // and the check confirms it was stored.
            themeOk = dark & light && AiSettings.Load().Appearance == "System";
            themeDetail = $"Dark={dark}, Light={light}, back to Match Windows={AiSettings.Load().Appearance == "System"}";
        }
        // closing with edits in hand asks instead of quietly throwing them away
        w.AskOverride = _ => MessageBoxResult.No;
        // AskOverride answers No, so closing does not wait on a dialog.
        w.Close();
        return (allClosed & fits & opens & reveal & closes & none & version & themeOk,
            $"appearance: {themeDetail}, 8 groups closed={allClosed}, fits without scrolling={fits}, click opens={opens}, reveal a setting={reveal}, closes again={closes}, every option in a group={none}, version shown “{w.VersionText.Text}”={version}");
    }

    // The video player: each task on the chosen range is a button that saves a new video and opens it.
    static async Task<(bool Ok, string Detail)> TestVideoTask(VideoWindow video, ClipLibrary library, string label, string suffix)
    {
        video.SetRange(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.5));
        // The current VideoWindow count is kept so a new window is detected when the count rises.
        // Until polls for up to 30000 and returns the newest window.
        int windows = Application.Current.Windows.OfType<VideoWindow>().Count();
        Click(FindButton(video, label));
        var result = await Until(() => Application.Current.Windows.OfType<VideoWindow>().Count() > windows
            ? Application.Current.Windows.OfType<VideoWindow>().Last()
            : null, 30000);
        // The saved video is found among up to 500 newest library videos by the suffix in its
        // path.
        var saved = library.Search("", 500, "video", null, null, null, null, "newest").FirstOrDefault(i => i.Path.Contains(suffix));
        result?.Close();
        // The pass needs both the file on disk and the new window, and the player's status text is
        // the detail.
        return (saved is not null && File.Exists(saved.Path) && result is not null, video.StatusText ?? "");
    }
}
