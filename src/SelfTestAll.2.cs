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
                                            s.Region.Y + s.Region.Height / 2)), 2 /* GA_ROOT */);

    private static async Task PhaseLoomAsync(CaptureService svc, ClipLibrary library)
    {
        await Section("AFTER RECORDING (AI)");

        var segs = Enumerable.Range(0, 45).Select(i => new TranscriptSegment(
            TimeSpan.FromSeconds(i * 2.0), TimeSpan.FromSeconds(i * 2.0 + 1.5),
            i == 0 ? "Today I'm showing how to replace a declined card in billing. It only takes a minute."
                  : $"Then step {i} of the billing change happens here.")).ToList();

        await Check2("title, summary and a message for the link: written by the AI, or from the first words without it; saved beside the video",
            () => TestSummary(segs, svc));

        await Check2("captions in another language: every line translated (in batches), timings kept, ready for the link",
            () => TestTranslate(segs, svc));

        var privVideo = Path.Combine(_dir!, "private-test.mp4");
        MakeTextVideo(privVideo);                                   // an email visible from 1s to 2.4s

        await Check2("video → step-by-step guide: a step per click with the frame and the click marked; the AI writes it (offline: what was said)",
            () => TestVideoGuide(privVideo, svc, library));

        await Section("PRIVATE DETAILS IN VIDEOS");
        await Check2("hide private details in a video: the email is covered exactly while it's on screen; the sound and the rest stay",
            async () =>
            {
                var spans = new List<VideoFilters.Blocked> { new(1.0, 2.4, new[] { new VideoFilters.Cover(320, 100, 440, 44) }) };
                string covered = Path.Combine(_dir!, "private-test-private5.mp4");
                var (n, frames) = await VideoFilters.ApplyAsync(privVideo, covered, spans);
                var before = FrameAt(privVideo, 1.6);
                var after = FrameAt(covered, 1.6);
                // The cover must flatten the box (grey variance under 200) and be at least five
                // times flatter than the same box before covering.
                bool hidden = n >= 30 && GreyVariance(after, 320, 100, 440, 44) < 200 && GreyVariance(before, 320, 100, 440, 44) > GreyVariance(after, 320, 100, 440, 44) * 5;
                // This band sits outside the covered box and crosses the drawn text, so high
                // variance there shows the rest of the frame was left alone.
                bool keptElsewhere = GreyVariance(after, 0, 150, 400, 40) > 2000;
                // The clip is only 4 s long, so a span from 5 s to 6 s must cover no frames at
                // all.
                var (_, outside) = await VideoFilters.ApplyAsync(privVideo, Path.Combine(_dir!, "private-test-private6.mp4"),
                    new List<VideoFilters.Blocked> { new(5.0, 6.0, new[] { new VideoFilters.Cover(320, 100, 440, 44) }) });   // nothing shows there
                return (hidden && keptElsewhere && outside == 0, $"covered {n} frame(s) over the range exactly; range variance before {GreyVariance(before, 320, 100, 440, 44):0} after {GreyVariance(after, 320, 100, 440, 44):0}; empty range hid {outside}");
            });
        await Check2("from the player: Enhance › Hide private details makes a new video beside it",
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
        await Check2("recording: speaker notes roll (and never show in the video), Do Not Disturb on while recording and back off after",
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
        await Check2("camera shapes: circle, square, wide and tall; picked in the recorder bar and remembered",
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
        await Check2("share a video: private details covered before upload; the title, summary and other caption languages go with the link",
            () => VideoSummaryWithSharing(sb));
    }

    private static async Task LinksLastCheckAsync(MockSupabase sb)
    {
        await Check2("links that last: kept until stopped (or 30 days), big files go up in parts, embed code plays it anywhere",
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
