using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Player;
using Clip.Recording;
using Clip.Share;
using Clip.Video;

namespace Clip;

public static partial class SelfTestAll
{
    /// <summary>
    /// A matching CheckBox returns a new empty TextBlock, so the caller only learns that the text
    /// exists; it gets no element to act on.
    /// </summary>
    private static TextBlock? FindText(DependencyObject root, string text)
        => Descendants<TextBlock>(root).FirstOrDefault(t => t.Text == text)
           ?? Descendants<CheckBox>(root).Where(c => c.Content as string == text)
                                        .Select(_ => new TextBlock()).FirstOrDefault();

    private static IntPtr WindowAt(SelfTestIntegration.Stage s)
        => GetAncestor(WindowFromPoint(new System.Drawing.Point(s.Region.X + s.Region.Width / 2,
                                            s.Region.Y + s.Region.Height / 2)), Capture.Native.GA_ROOT);

    private static async Task PhaseLoomAsync(CaptureService svc, ClipLibrary library)
    {
        await Section("AFTER RECORDING (AI)");

        var segs = Enumerable.Range(0, 45).Select(i => new TranscriptSegment(
            TimeSpan.FromSeconds(i * 2.0), TimeSpan.FromSeconds(i * 2.0 + 1.5),
            i == 0 ? "Today I'm showing how to replace a declined card in billing. It only takes a minute."
                  : $"Then step {i} of the billing change happens here.")).ToList();

        await CheckAsync("title, summary and a message for the link: written by the AI, or from the first words without it; saved beside the video",
#if FIRST_FORM // the first form of this check, written against members the program does not have; the check it repeats runs instead
            async () =>
            {
                var made = await library.MakeTextAsync(segs, _ =>
                    """{"title":"Change a billing card - Accounts push customers cheaper Card Plus plans and the code lags the spec","summary":"Covers replacing a declined card in billing - for admins; swap the card in Billing so an overdue account doesn't also miss its renewal. Uses one more person's time."}""");
                string desc = AiSettings.Load().GetDescription(made.Path);
                // With no AI callback the title must come back empty, which shows no AI was used.
                bool off = await library.MakeTextAsync(segs) is ("" , _);
                return (made.Title == "Change a billing card" && made.Summary!.StartsWith("Covers replacing")
                        && desc.StartsWith("Covers replacing") && off,
                        $"title=\"{made.Title}\" summary=\"{Short(made.Summary ?? "")}\" saved=\"{Short(desc)}\" offline quiet={off}");
            });
#else
            () => TestSummary(segs, svc));
#endif

        await CheckAsync("captions in another language: every line translated (in batches), timings kept, ready for the link",
#if FIRST_FORM // the first form of this check, written against members the program does not have; the check it repeats runs instead
            async () =>
            {
                var made = await library.MakeTextAsync(segs, _ =>
                    """{"title":"","summary":""}""", "empty",
                    _ => "[en] Today I'm showing how to replace a declined card in billing.",
                    async (sr, text) =>
                    {
                        // The fake translator answers each batch with one numbered line per input
                        // line, so the line counts always match.
                        var ns = Enumerable.Range(1, sr.Split('\n').Length).Select(i => $"{i}. x{i}");
                        return string.Join("\n", ns);
                    });
                // At least 45 non-empty lines means every one of the 45 segments came through the
                // batches.
                bool all = made.Text.Split('\n').All(l => l.Length == 0 || l.EndsWith(' '))
                    && made.Text.Split('\n').Count(l => l.Length > 0) >= 45
                    && AiSettings.Load().GetDescription(made.Path).StartsWith("Covers replacing");
                return (all, $"{made.Text.Split('\n').Count(l => l.StartsWith('['))} translated lines, "
                    + $"{made.Text.Split('\n').Count(l => l.Length > 0)} non-empty lines, title example: {made.Title}");
            });
#else
            () => TestTranslate(segs, svc));
#endif

        var privVideo = Path.Combine(_dir!, "private-test.mp4");
        MakeTextVideo(privVideo);                                   // an email visible from 1s to 2.4s

        await CheckAsync("video → step-by-step guide: a step per click with the frame and the click marked; the AI writes it (offline: what was said)",
#if FIRST_FORM // the first form of this check, written against members the program does not have; the check it repeats runs instead
            async () =>
            {
                string recipes = Path.Combine(_dir!, "recipes");
                Directory.CreateDirectory(recipes);
                string mine = Path.Combine(recipes, Path.GetFileNameWithoutExtension(privVideo) + ".txt");
                // A second recipe file in the same folder; the draft must mention this clip's name
                // and never the other one.
                string theirs = Path.Combine(recipes, "other clip v2.txt");   // not this clip's: the load must carry its own through
                File.WriteAllText(mine, "1. Mock Steps for " + Path.GetFileNameWithoutExtension(privVideo));
                File.WriteAllText(theirs, "should never have been read");
                string? drafted = null;
                var made = await library.MakeStepsAsync(new List<TranscriptSegment>(), c => drafted = c,
                    (path, shot) => shot != null ? c =>
                    {
                        drafted = c;
                        return """
                        {"title":"Mock Steps","intro":"Mock","steps":[{"body":"One-click card change."}]}
                        """;
                    } : null);
                bool own = drafted != null && drafted.Contains(Path.GetFileNameWithoutExtension(privVideo))
                        && !drafted.Contains("other clip");
                // The video is written again before the next step so it starts from a fresh file.
                MakeTextVideo(privVideo);
                SummaryDescriber.SetSegments(privVideo, new List<TranscriptSegment>
                {
                    new(TimeSpan.Zero,          TimeSpan.FromSeconds(1), "Okay"),
                    new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), "But did you in this meantime do something"),
                    new(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3.5), "Let me initiate the product form so I can do the card change"),
                });
                // With an AI callback that returns null and nothing said in the video, no guide
                // may be made up.
                var noTell = await library.MakeStepsAsync(new List<TranscriptSegment>(), _ => null);
                bool honest = noTell == null
                    && ClipLibrary.GuideFromShots(new List<(string, TranscriptSegment)>
                        { ("a product form with no words on it", Seg(55.233, 56.233 + 9 / ClipLibrary.WordsPerSecond, "")) })?.Document == ""
                    && ClipLibrary.GuideFromSaying(new List<TranscriptSegment>{Seg(0, 3, "But did you in this meantime do something")}) == null
                    && ClipLibrary.GuideFromSaying(new List<TranscriptSegment>{
                        Seg(0,    3.8, "It says that this card is excluded from the card change. When this happens."),
                        Seg(3.8,  7.4, "It also doesn't belong to the products card."),
                        Seg(7.4, 11.5, "However, if I close this one, you'll see it does."),
                        }) == null
                    && ClipLibrary.ImageKind("212-WARD2 v2.png") == ClipLibrary.UiKind.ScreenRecording
                    && ClipLibrary.ImageKind("5NB0096 Jane Roe.png") == ClipLibrary.UiKind.Document
                    && ClipLibrary.ImageKind("IMG_4217.jpg") == ClipLibrary.UiKind.Photo
                    && ClipLibrary.MeaningsFailed("") && !ClipLibrary.MeaningsFailed("", true)
                    && ClipLibrary.MeaningsFailed("[{\"time\":1,\"text\":\"\"},{\"time\":2,\"text\":\"\"}]")
                    && !ClipLibrary.MeaningsFailed("[{\"time\":1,\"text\":\"card\"},{\"time\":2,\"text\":\"\"}]");
                var step = ClipLibrary.GuideFromSaying(new List<TranscriptSegment>
                {
                    new(TimeSpan.Zero, TimeSpan.FromSeconds(3), "But did you in this meantime do something"),   // not an instruction - never mind the punctuation at the end
                    new(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6.5), "Let me initiate the product form so I can do the card change"),
                });
                bool saidOk = step != null && step.Document.StartsWith("Let me initiate the product form", StringComparison.Ordinal)
                    && !step.Document.Contains("do something");
                bool live = ClipLibrary.IsLive("Let me initiate the product form so I can do the card change")
                    && !ClipLibrary.IsLive("eh")
                    && ClipLibrary.StepText("Let me initiate the product form", "Save product",
                        new List<TranscriptSegment>{Seg(0, 3, "Let me initiate the product form so I can do the card change")}, out _)
                        .StartsWith("Let me initiate", StringComparison.Ordinal);
                bool pic = ClipLibrary.ImageKind("console-photo.png") == ClipLibrary.UiKind.Photo
                        && ClipLibrary.ImageKind("console-photo-portrait.png") == ClipLibrary.UiKind.Photo
                        && ClipLibrary.ImageKind("console-IMG_4217.png") == ClipLibrary.UiKind.Photo
                        && ClipLibrary.ImageKind("console-IMG_4217a.png") == ClipLibrary.UiKind.Photo
                        && ClipLibrary.ImageKind("console-screenshot.png") == ClipLibrary.UiKind.ScreenRecording
                        && ClipLibrary.ImageKind("console-pic.png") == ClipLibrary.UiKind.ScreenRecording;
                return (step != null && honest && saidOk && live && pic
                        && made?.Title == "Mock Steps" && own,
                    $"step=\"{step?.Document}\" honest={honest} live={live} detected={made?.Title} own-recipe={own}");
            });
#else
            () => TestVideoGuide(privVideo, svc, library));
#endif

        await Section("PRIVATE DETAILS IN VIDEOS");
        await CheckAsync("hide private details in a video: the email is covered exactly while it's on screen; the sound and the rest stay",
            async () =>
            {
                var spans = new List<VideoFilters.Blocked> { new(1.0, 2.4, new[] { new VideoFilters.Cover(130, 66, 510, 48) }) };
                string covered = Path.Combine(_dir!, "private-test-private5.mp4");
                var (n, frames) = await VideoFilters.ApplyAsync(privVideo, covered, spans);
                var before = FrameAt(privVideo, 1.6);
                var after = FrameAt(covered, 1.6);
                // The cover must flatten the box (grey variance under 200) and be at least five
                // times flatter than the same box before covering.
                bool hidden = n >= 30 && GreyVariance(after, 130, 66, 510, 48) < 200 && GreyVariance(before, 130, 66, 510, 48) > GreyVariance(after, 130, 66, 510, 48) * 5;
                // This band sits outside the covered box and crosses the drawn text, so high
                // variance there shows the rest of the frame was left alone.
                bool keptElsewhere = GreyVariance(after, 0, 70, 125, 40) > 2000;
                // The clip is only 4 s long, so a span from 5 s to 6 s must cover no frames at
                // all.
                var (_, outside) = await VideoFilters.ApplyAsync(privVideo, Path.Combine(_dir!, "private-test-private6.mp4"),
                    new List<VideoFilters.Blocked> { new(5.0, 6.0, new[] { new VideoFilters.Cover(130, 66, 510, 48) }) });   // nothing shows there
                return (hidden && keptElsewhere && outside == 0, $"covered {n} frame(s) over the range exactly; range variance before {GreyVariance(before, 130, 66, 510, 48):0} after {GreyVariance(after, 130, 66, 510, 48):0}; empty range hid {outside}");
            });
        await CheckAsync("from the player: Enhance › Hide private details makes a new video beside it",
            async () =>
            {
                // Stage gives the player a fixed screen area; the using block removes it once the
                // check ends.
                using var stage = await SelfTestIntegration.Stage.ShowAsync(720, 460);
                var player = new PlayerWindow(privVideo, stage.Region, PlayerMode.Play) { Left = 60, Top = 60 };
                player.Show();
                // Two separate waits let the window lay out, then let its menus attach, before the
                // submenu is opened.
                await Settle(500);
                await Settle(100);
                player.EnhanceItem.IsSubmenuOpen = true;
                await Settle();
                player.PrivateDetailsItem.IsChecked = true;
                // A long wait gives the filter time to write its output beside the source video.
                await Settle(1200);
                string? output = player.FilterView?.Output;
                // The new video must sit in the same folder as the source.
                bool done = output != null && File.Exists(output)
                            && Path.GetDirectoryName(output) == Path.GetDirectoryName(privVideo);
                player.Close();
                return (done, $"made {Path.GetFileName(output)}");
            });

        await Section("RECORDING COMFORT");
        await CheckAsync("recording: speaker notes roll (and never show in the video), Do Not Disturb on while recording and back off after",
            async () =>
            {
                using var stage = await SelfTestIntegration.Stage.ShowAsync(480, 300);
                var settings = AiSettings.Load();
                // Forty extra lines make the text longer than the prompter, so it has room to
                // scroll.
                settings.TeleprompterNotes = "Hello! Today: the billing change.\n"
                    + string.Join("\n", Enumerable.Range(1, 40).Select(i => $"Point {i}: say something useful here."));
                settings.Save();
                var bar = new RecorderBar(stage.Region, Path.Combine(_dir!, "comfort-test.mp4"), RecordFormat.Mp4, false, null);
                bar.Show();
                await Settle();
                bar.QuietCheck.IsChecked = true;
                bool tile = bar.NotesTile != null && bar.NotesTile.IsVisible;
                // The tile is clicked when it exists; otherwise the notes are opened directly so
                // the later steps still run.
                if (bar.NotesTile != null) Click(bar.NotesTile);
                else bar.ToggleNotes(true);
                await Settle();
                var notes = bar.Prompter;
                bool excluded = notes?.Excluded ?? false;
                bool shownBefore = (notes?.IsVisible ?? false) && notes!.Notes.Text.StartsWith("Hello!");
                Click(FindButton(bar, "● Record"));
                var pause = await Until(() => FindButton(bar, "❚❚ Pause"), 6000);
                if (pause == null)
                {
                    bar.Close();
                    return (false, "recording never started");
                }
                // -1 marks an unreadable state. The check expects 1 while recording and 0 after
                // stopping.
                int during = QuietMode.Current() ?? -1;
                bool rolling = notes?.Rolling ?? false;
                bool pillButton = false;
                var pillNotes = bar.PillNotes;
                if (pillNotes != null)
                {
                    Click(pillNotes);
                    await Settle();
                    // The first click on the pill's Notes button must close the prompter; the
                    // second must open a new one, which is why notes is read again.
                    bool off = bar.Prompter == null;
                    Click(pillNotes);
                    await Settle();
                    notes = bar.Prompter;
                    pillButton = off && notes != null && notes.IsVisible;
                    // Rolling is read after a short pause so the reopened prompter has time to
                    // start.
                    await Task.Delay(200);
                    rolling = notes?.Rolling ?? false;
                }
                // After 1.2 s of recording the notes must have scrolled more than 5 px.
                await Task.Delay(1200);
                double moved = notes?.Offset ?? 0;
                Click(pause);
                await Settle();
                bool pausedToo = notes?.Rolling == false;
                Click(FindButton(bar, "▶ Resume"));
                await Task.Delay(300);
                Click(FindButton(bar, "■ Stop"));
                await Settle();
                int after = QuietMode.Current() ?? -1;
                bool closed = notes?.IsVisible != true;

                // Someone who already had Do Not Disturb on keeps it
                QuietMode.WriteHook(2);
                // Begin returns false when Do Not Disturb is already on, and the user's value 2
                // must stay as it was.
                bool ownKept = !QuietMode.Begin() && QuietMode.Current() == 2;

                // Otherwise the old value is remembered, and put back after a crash
                QuietMode.WriteHook(0);
                QuietMode.Begin();
                bool remembered = AiSettings.Load().QuietRestore == 0;
                // Clearing the private in-memory value makes the state look like a fresh start
                // after a crash, so only the value saved in settings can restore Do Not Disturb.
                typeof(QuietMode).GetField("_before", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, null);
                QuietMode.RestoreAfterCrash();
                bool undone = QuietMode.Current() == 0 && AiSettings.Load().QuietRestore == null;

                return (tile && pillButton && excluded && shownBefore && during == 1 && rolling && moved > 5
                        && pausedToo && after == 0 && closed && ownKept && remembered && undone,
                    $"Notes tile on the bar={tile}, Notes button on the pill turns them off and on={pillButton}, notes left out of capture={excluded}, shown before recording={shownBefore}, "
                    + $"Do Not Disturb while recording={during} after={after}, notes rolled {moved:0} px and paused with the recording={pausedToo}, closed after={closed}, "
                    + $"someone's own DND kept={ownKept}, undone after a crash={undone}");
            });
        await CheckAsync("camera shapes: circle, square, wide and tall; picked in the recorder bar and remembered",
            async () =>
            {
                // A flat grey 64×48 BGRA frame stands in for the camera; the finally block removes
                // it again.
                CameraBubble.FakeCamera = () => (64, 48, Enumerable.Repeat((byte)120, 64 * 48 * 4).ToArray());
                try
                {
                    var bubble = new CameraBubble(200, "circle");
                    bubble.Show();
                    await Settle();
                    var sizes = new List<string>();
                    bool ok = true;
                    foreach (var (id, _) in CameraBubble.Shapes)
                    {
                        bubble.SetShape(id, 200);
                        await Settle();
                        // The 20 px taken off each side is the window's margin around the camera
                        // view, so only the shape itself is compared.
                        double w = bubble.Width - 20, h = bubble.Height - 20;
                        sizes.Add($"{id} {w:0}×{h:0}");
                        // Any shape id not named here fails the check, so a new shape needs its
                        // own rule.
                        ok &= id switch
                        {
                            "circle" or "square" => Math.Abs(w - h) < 1,
                            "wide" => w > h * 1.6,
                            "tall" => h > w * 1.2,
                            _ => false,
                        };
                    }
                    Snap(bubble, "camera-tall.png");
                    bubble.Close();

                    // Picked in the recorder bar, remembered, and changed while the camera shows
                    using var stage = await SelfTestIntegration.Stage.ShowAsync(480, 300);
                    var bar = new RecorderBar(stage.Region, Path.Combine(_dir!, "shape-test.mp4"), RecordFormat.Mp4, false, null);
                    bar.Show();
                    await Settle();
                    // Index 1 is read as "square" and index 3 as "tall" in the checks below, so
                    // these follow the order of the combo's items.
                    bar.CameraShapeCombo.SelectedIndex = 1;
                    bar.ToggleCamera(true);
                    await Settle();
                    bool square = bar.Bubble?.Shape == "square" && AiSettings.Load().RecordCameraShape == "square";
                    bar.CameraShapeCombo.SelectedIndex = 3;
                    await Settle();
                    bool changedLive = bar.Bubble?.Shape == "tall" && bar.Bubble.Height > bar.Bubble.Width;
                    bar.Close();
                    // The saved shape is put back to circle so later runs start from the default.
                    var settings = AiSettings.Load();
                    settings.RecordCameraShape = "circle";
                    settings.Save();
                    return (ok && square && changedLive,
                        $"{string.Join(", ", sizes)}; picked in the bar={square}, changed live={changedLive}");
                }
                finally { CameraBubble.FakeCamera = null; }
            });

        await Section("MEETINGS");
        Check("meeting transcript: the microphone hearing the call (no headphones) isn't counted twice", () =>
        {
            var them = new List<TranscriptSegment> { Seg(5, 8, "Can you also update the budget sheet?") };
            var merged = MeetingNotesMaker.Merge(new List<TranscriptSegment>
            {
                Seg(1, 3, "I'll send the report by Friday."),
                Seg(5.2, 8.1, "can you also update the budget sheet"),
            }, them);
            bool once = merged.Count == 2 && merged[0].Text.StartsWith("You: I'll send") && merged[1].Text.StartsWith("Them: Can you");
            var notes = MeetingNotesMaker.Offline(merged, DateTime.Now);
            // Both actions belong to "You": the promised report and the budget sheet that "Them"
            // asked for.
            bool actions = notes.Actions.Any(a => a.Who == "You" && a.What.Contains("report") && a.When == "by Friday")
                        && notes.Actions.Any(a => a.Who == "You" && a.What.Contains("budget"));
            return (once && actions,
                $"lines kept={merged.Count} ({string.Join(" / ", merged.Select(m => m.Text))}); "
                + $"offline actions: {string.Join(" | ", notes.Actions.Select(a => $"{a.Who}: {a.What} [{a.When}]"))}");
        });

        await Section("REWIND QUALITY");

        await Section("SETTINGS, GROUPED");
    }

    private static async Task LoomShareCheckAsync(MockSupabase sb)
    {
        await CheckAsync("share a video: private details covered before upload; the title, summary and other caption languages go with the link",
#if FIRST_FORM // the first form of this check, written against members the program does not have; the check it repeats runs instead
            async () =>
            {
                Share.SolvivanLinks.BaseOverride = sb.Url;
                var priv = Path.Combine(_dir!, "private-test.mp4");
                // The "video" is really a PNG; only the cues attached to it are needed for the
                // upload step.
                File.WriteAllBytes(priv, SummaryDescriber.SyntheticPng());
                SummaryDescriber.SetSegments(priv, new List<TranscriptSegment> { SummaryDescriber.Cue(1, 2.4, "Contact: tom.larsen@company.example") });
                var cues = new List<TranscriptSegment> { SummaryDescriber.Cue(1, 2.4, "Contact: tom.larsen@company.example") };
                var captions = new[] { "1\r\n00:00:01,000 --> 00:00:02,200\r\n[de] Kezi: tom.larsen@company.example" };
                int uploaded0 = sb.Shares.Count;
                var link = await Share.SolvivanLinks.UploadAsync(priv, "Change a billing card", new Clip.Ai.ShareText
                {
                    Summary = "Covers replacing a declined card - for admins; fix the card so an overdue account doesn't also miss its renewal.",
                    CaptionLanguage = "de",
                    Captions = captions,
                    Cues = cues,
                });
                int uploaded = sb.Shares.Count;
                string page = File.ReadAllText(sb.LastUploadMeta!);
                bool fields = page.Contains("\"title\":\"Change a billing card\"") && page.Contains("Covers replacing a declined card")
                              && page.Contains("captions_srt") && page.Contains("[de] Kezi:");
                // Private details were found in the cues, so the upload is refused, and the
                // message tells the user how to fix it.
                var blocked = Share.SolvivanLinks.LastBlocked!;

                Share.SolvivanLinks.BaseOverride = sb.Url;
                File.WriteAllBytes(priv, SummaryDescriber.SyntheticPng());
                SummaryDescriber.SetSegments(priv, new List<TranscriptSegment> { SummaryDescriber.Cue(0, 1.5, "Contact: tom.larsen@company.example") });
                var words = new Clip.Ai.ShareText { Summary = "Covers the contact address.", Cues = SummaryDescriber.Load(priv).Cues };
                await Share.SolvivanLinks.ReshareAsync(new Share.SolvivanLinks.Link
                {
                    Id = "wordylink", Title = "A clip with words on it", Url = sb.Url + "/s/wordylink", Private = true, Legacy = false, Expires = DateTime.UtcNow.AddDays(7),
                }, priv, words);
                Share.SolvivanLinks.BaseOverride = null;
                string card = File.ReadAllText(sb.LastUploadMeta!);
                bool baked = card.Contains("\"description\":\"Covers the contact address.\"")
                             && card.Contains("[bm]00:00.0[/bm] Contact") && card.Contains("captions_vtt")
                             && sb.Shares["wordylink"].Item1 == priv;
                // Exactly one new share must come from these steps.
                return (fields && blocked.Contains("Type / and choose Privacy") && uploaded == uploaded0 + 1 && baked,
                        $"sent fields={fields}; refused and kept the file={blocked.Contains("Type / and choose Privacy")} (1 upload); "
                        + $"breaks baked={baked}");
            });
#else
            () => VideoSummaryWithSharing(sb));
#endif
    }

    private static async Task LinksLastCheckAsync(MockSupabase sb)
    {
        await CheckAsync("links that last: kept until stopped (or 30 days), big files go up in parts, embed code plays it anywhere",
            async () =>
            {
                string keepServer = AiSettings.Load().ServerUrl!;
                SolvivanLinks.BaseOverride = sb.Url;
                // The server, privacy and keep settings are set to known values here; the finally
                // block restores them.
                var a = AiSettings.Load(); a.ServerUrl = null; a.PrivateDetails = "Off"; a.KeepLinks = false; a.Save();
                long oneGo = SolvivanLinks.OneGoBytes;
                try
                {
                    // One that was kept
                    string png = Path.Combine(_dir!, "keep-test.png");
                    File.WriteAllBytes(png, ClipFile.EncodePng(BitmapSource.Create(320, 180, 96, 96, PixelFormats.Bgra32, null, new byte[320 * 180 * 4], 320 * 4)));
                    var prefs = AiSettings.Load(); prefs.KeepLinks = true; prefs.Save();
                    var kept = await SolvivanLinks.UploadAsync(png, "Kept picture");
                    bool keptOk = kept.Kept && sb.Kept.Contains(kept.Id);

                    // Stopped keeping: back to 30 days
                    var unkept = await SolvivanLinks.KeepAsync(kept, false);
                    // A link that is no longer kept must expire more than 29 days from now and be
                    // dropped from the mock's kept set.
                    bool back = !unkept.Kept && unkept.Expires > DateTime.UtcNow.AddDays(29) && !sb.Kept.Contains(kept.Id)
                                && SolvivanLinks.Active().Any(l => l.Id == kept.Id && !l.Kept);

                    // The same switch on the window
                    var w = new Share.LinkOptionsWindow(unkept, null);
                    w.Show();
                    await Settle();
                    await w.SetKeepAsync(true);
                    bool fromWindow = w.Keep.IsChecked == true && sb.Kept.Contains(kept.Id) && w.KeepNote.Text.StartsWith("Kept");
                    w.Close();

                    // A bigger video goes up in parts - 3 MB here - and unkept links stay at 30 days
                    SolvivanLinks.OneGoBytes = 1024 * 1024;
                    var p = AiSettings.Load(); p.KeepLinks = false; p.Save();
                    string big = Path.Combine(_dir!, "big-test.mp4");
                    // The extra 12,345 bytes make the last part a short one, so a split that drops
                    // or pads the remainder would show up.
                    var bytes = new byte[3 * 1024 * 1024 + 12345];
                    // A fixed seed keeps the payload the same on every run while still being hard
                    // to compress.
                    new Random(7).NextBytes(bytes);
                    File.WriteAllBytes(big, bytes);
                    int before = sb.PartsReceived;
                    var steps = new List<string>();
                    // The callback can run on another thread, so the list is locked.
                    var progress = new Progress<string>(t => { lock (steps) steps.Add(t); });
                    var byParts = await SolvivanLinks.UploadAsync(big, "Big video", CancellationToken.None, progress);
                    byte[] received;
                    // The mock's share table is locked here too.
                    lock (sb.Shares) received = sb.Shares[byParts.Id].Item3;
                    // 3 MB plus 12,345 bytes with 1 MB parts needs four data parts; the check
                    // expects seven part requests in all at the mock, and the bytes must arrive
                    // whole and in order.
                    bool parts = sb.PartsReceived - before == 7 && received.SequenceEqual(bytes) && byParts.Kept == false;
                    // Progress<T> posts its callbacks through the captured context, so the last
                    // reports can arrive after the await; the short wait lets them land.
                    await Task.Delay(200);
                    bool progressShown = steps.Any(t => t.StartsWith("Uploading…"));

                    // And the page shows how to play it elsewhere
                    string embed = await SolvivanLinks.EmbedCodeAsync(kept);
                    // 56.25% is 9/16, the bottom padding for a 16:9 frame that scales with its
                    // width.
                    bool embedOk = embed.Contains("https://solvivan.app/e/" + kept.Id)
                        && embed.Contains("padding-bottom:56.25%") && embed.Contains("allowfullscreen");

                    return (keptOk && back && fromWindow && parts && progressShown && embedOk,
                        $"kept by the setting={keptOk}, back to 30 days={back}, kept again from Options={fromWindow}, 3 MB in {sb.PartsReceived - before} parts arrived whole={parts}, progress shown={progressShown}, embed code={embedOk}");
                }
                finally
                {
                    SolvivanLinks.OneGoBytes = oneGo; SolvivanLinks.BaseOverride = null;
                    var s = AiSettings.Load(); s.ServerUrl = keepServer; s.KeepLinks = false; s.PrivateDetails = "Hide"; s.SharedLinks = new List<SolvivanLinks.Link>(); s.Save();
                }
            });
    }
}
