/*
 * These tests drive features end to end and each returns a pass flag with a readable detail
 * string. MeetingNotes feeds two synthesized voices through fake devices into a meeting recording,
 * presses Stop on the meeting bar, then checks speaker-labelled captions, notes, the Markdown
 * file, the library tag, a newly opened editor and the length. VideoSummaryWithSharing uploads a
 * captioned video to a mock server with private-detail hiding switched on, then inspects what
 * arrived and restores the saved settings. The text tests run find, replace, join and uppercase on
 * a given editor, and FitsInTheText grabs text from a staged region with the window option on and
 * then off.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Windows.Media.Editing;
using Drawing = System.Drawing;
using NAudio.Wave;

namespace Clip;

public static partial class SelfTestAll
{
    // ---------------------------------------------------------- meeting notes

    public static async Task<(bool, string)> MeetingNotes(CaptureService svc, Library.ClipLibrary library)
    {
        // A missing speech-to-text engine counts as a pass, so machines without it do not fail the
        // run.
        if (!Ai.Transcriber.Available) return (true, "speech-to-text not installed: skipped");

        // The "you" line says "report" and the "them" line says "budget"; the caption check
        // further down looks for exactly these words.
        string youWav = await Tts("meeting-you.wav",
            "Thanks everyone. I'll send the quarterly report by Friday.");
        string themWav = await Tts("meeting-them.wav",
            "Great. Can you also update the budget sheet? We agreed to launch on Monday.");

        // The hook hands the recorder three mixers: one with both sources and one for each side.
        // The flag is true for the "you" file and false for the "them" file, matching the
        // You:/Them: labels the captions must show.
        Recording.MeetingRecorder.MixersHook = () => (
            new Recording.AudioMixer([(SelfTestIntegration.FakeDevice.FromFile(youWav, 300), true),
                                      (SelfTestIntegration.FakeDevice.FromFile(themWav, 5500), false)]),
            new Recording.AudioMixer([(SelfTestIntegration.FakeDevice.FromFile(youWav, 300), true)]),
            new Recording.AudioMixer([(SelfTestIntegration.FakeDevice.FromFile(themWav, 5500), false)]));

        Recording.MeetingBar? bar = null;
        // Capturing the bar lets the test take a snapshot of it and press its Stop button.
        svc.MeetingBarHook = b => { bar = b; b.Show(); };

        // Taking the editor count before recording lets the check below notice the notes window
        // the meeting opens.
        int editorsBefore = Application.Current.Windows.OfType<Text.TextWindow>().Count();
        try
        {
            Task meeting = svc.RecordMeetingAsync();
            await Until(() => bar, 5000);
            // Recording runs about 11.5 seconds, which is what lets the length > 9 check pass.
            await Task.Delay(11500);
            if (bar != null) Snap(bar, "meeting-bar.png");
            // Raising Click goes through the button's own handler, just as a user's click would.
            bar?.StopButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await meeting;
        }
        finally
        {
            // Clearing both hooks sends later tests back to real devices and the normal bar.
            svc.MeetingBarHook = null;
            Recording.MeetingRecorder.MixersHook = null;
        }

        string? path = svc.LastMeeting;
        // The failure text reports bar, meeting and recording state, so a missing file can be told
        // apart from a recording that never started.
        if (path == null || !File.Exists(path))
            return (false, $"no meeting file (bar shown={bar != null}, meeting running={svc.MeetingRunning}, recording={svc.IsRecording})");

        // The captions sit beside the video with a .srt extension; an empty string makes both
        // speaker checks fail.
        var srt = File.Exists(Path.ChangeExtension(path, ".srt")) ? File.ReadAllText(Path.ChangeExtension(path, ".srt")) : "";
        // [^\n]* keeps the label and its word on the same caption line, so "You:" must really
        // precede "report".
        bool speakers = MatchesIgnoreCase(srt, @"You:[^\n]*report") && MatchesIgnoreCase(srt, @"Them:[^\n]*budget");

        var notes = Video.MeetingNotesMaker.Load(path);
        bool actions = notes != null && notes.Actions.Count >= 1;
        bool mdFile = File.Exists(Video.MeetingNotesMaker.MarkdownPath(path))
            && File.ReadAllText(Video.MeetingNotesMaker.MarkdownPath(path)).Contains("## Transcript");

        // An empty query with a limit of 500 and kind "video" lists recent videos; the meeting
        // must be among them with the "meeting" tag.
        bool shownInLibrary = library.Search("", 500, "video")
            .Any(v => v.Path == path && v.Tags.Contains("meeting"));
        bool notesOpen = Application.Current.Windows.OfType<Text.TextWindow>().Count() > editorsBefore;

        // The duration is read from the file itself through the Windows media editing API, not
        // from the recorder.
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
        double length = clip.OriginalDuration.TotalSeconds;
        // Video and text windows the test opened are closed so they don't leak into later tests.
        foreach (var w in Application.Current.Windows.OfType<Video.VideoWindow>().ToList()) w.Close();
        foreach (var w in Application.Current.Windows.OfType<Text.TextWindow>().ToList()) w.Close();

        bool ok = speakers && actions && mdFile && shownInLibrary && notesOpen && length > 9;
        return (ok, $"{length:0} s recorded; transcript knows who spoke={speakers} " +
                    $"({Flat(srt, 220)}…); notes{(notes?.ByAi == true ? " by AI" : "")}: {notes?.Actions.Count} action item(s) " +
                    $"[{string.Join(" | ", notes?.Actions.Select(a => $"{a.Who}: {a.What}") ?? [])}]; " +
                    $"notes file={mdFile}; in the library as a meeting={shownInLibrary}; notes opened in Solvivan Text={notesOpen}");
    }

    /// <summary>A video summary and German captions are sent along with the upload,
    /// and the private details the settings say to hide are covered before the
    /// video leaves the PC.</summary>
    static async Task<(bool, string)> VideoSummaryWithSharing(MockSupabase sb)
    {
        // Hiding private details depends on text recognition, so without OCR the test passes as
        // skipped.
        if (!Vision.LocalVision.OcrAvailable) return (true, "skipped (no text recognition)");
        string vid = Path.Combine(_dir, "share-private.mp4");
        MakeTextVideo(vid, withAudio: true);
        var segs = new List<Ai.TranscriptSegment>
        {
            new(TimeSpan.FromSeconds(0.2), TimeSpan.FromSeconds(1.8),
                "Here is where to reach Maria about the invoice."),
        };
        // The English transcript goes beside the video and the German captions to the path
        // CaptionsPath gives; the upload is expected to carry the German file as captions-de.vtt.
        File.WriteAllText(Path.ChangeExtension(vid, ".srt"), Ai.Transcriber.ToSrt(segs));
        File.WriteAllText(Video.VideoSummaries.CaptionsPath(vid, "de"), Ai.Transcriber.ToSrt(
            [new(TimeSpan.FromSeconds(0.2), TimeSpan.FromSeconds(1.8), "Hier erreichen Sie Maria.")]));

        // The summary is made first (it needs the transcript) and shipped with it.
        var sum = await Video.VideoSummaries.MakeAsync(vid, segs);

        // The current server, private-details and check settings are kept so the finally block can
        // put them back.
        var ai = Ai.AiSettings.Load();
        var server = ai.ServerUrl;
        var details = ai.PrivateDetails;
        bool check = ai.CheckBeforeSharing;
// Pointing the base address at the mock server makes the upload land in sb.Shares and sb.Assets.
Share.SolvivanLinks.BaseOverride = sb.Url;
        // A fresh load is changed and saved, because the upload reads the saved settings: no
        // server URL, private details set to "Hide" and checking before sharing switched on.
        var s = Ai.AiSettings.Load();
        s.ServerUrl = null;
        s.PrivateDetails = "Hide";
        s.CheckBeforeSharing = true;
        s.Save();
        try
        {
            var steps = new List<string>();
            // Progress callbacks can arrive on another thread, so each step is added under a lock.
            var link = await Share.SolvivanLinks.UploadAsync(vid, Path.GetFileNameWithoutExtension(vid),
                progress: new Progress<string>(t => { lock (steps) steps.Add(t); }));
            // The extras (summary and captions) upload separately; awaiting them keeps the asset
            // lookups below from running too early.
            await Share.SolvivanLinks.LastExtras;

            (string, string title, byte[] data, string) a;
            // The mock stores each share by link id; the lock guards against writes still coming
            // from the server side.
            lock (sb.Shares) a = sb.Shares[link.Id];
            // Generated audio may or may not make a spoken word to hide — and when one
            // is made, hiding replaces it with silence: a different file leaving the PC.
            bool hidden = Share.SolvivanLinks.LastHidden?.Contains("email address") == true
                          && !a.data.SequenceEqual(File.ReadAllBytes(vid));
            // The link title must equal the generated summary title, and the link must point at
            // the original file.
            bool titled = a.title == sum.Title && link.File == vid;

            // Assets are keyed by (link id, file name); a missing asset gives null and then an
            // empty string below.
            byte[]? assetOf(string n) { lock (sb.Assets) return sb.Assets.TryGetValue((link.Id, n), out var v) ? v : null; }
            var summaryJson = assetOf("summary.json") is { } sj ? Encoding.UTF8.GetString(sj) : "";
            var german = assetOf("captions-de.vtt") is { } gv ? Encoding.UTF8.GetString(gv) : "";
            // The title's ellipsis is removed and its first 10 characters are matched, so a
            // summary title that was shortened still counts.
            bool arrived = summaryJson.Contains("\"summary\"") && summaryJson.Contains(sum.Title.Replace("…", "").Substring(0, 10))
                           && german.StartsWith("WEBVTT") && german.Contains("Hier erreichen");
            // The progress reporter must have announced the privacy check before the upload.
            bool checkShown = steps.Any(t => t.StartsWith("Checking the video for private details"));
            return (hidden && titled && arrived && checkShown,
                $"covered before upload: {Share.SolvivanLinks.LastHidden} (different file sent={hidden}); link title “{a.title}”={titled}; "
                + $"summary + German captions sent={arrived}; progress shown={checkShown}");
        }
        finally
        {
            // Settings are restored even when an assertion throws, so the sharing options don't
            // stay changed for the user.
            Share.SolvivanLinks.BaseOverride = null;
            var x = Ai.AiSettings.Load();
            x.ServerUrl = server;
            x.PrivateDetails = details;
            x.CheckBeforeSharing = check;
            x.SharedLinks = new();                           // the fake sign-in must not linger
            x.Save();
        }
    }

    // ---------------------------------------------------------------- Solvivan Text

    /// <summary>Find and replace: finding, wrapping round, match case, replacing
    /// one and all — and undo after replacing.</summary>
    static (bool, string) TextEditorOperations(Text.TextWindow text)
    {
        text.ShowFind(false);
        text.FindBox.Text = "beta";
        // FindNext reports whether it matched; the selected text must be exactly "beta".
        bool found = text.FindNext(true) && text.Editor.SelectedText == "beta";
        int first = text.Editor.SelectionStart;
        // The wrap check expects "beta" three times in the text: the first find plus three more
        // comes back to the first match.
        text.FindNext(true); text.FindNext(true); text.FindNext(true);
        bool wrapped = text.Editor.SelectionStart == first;
        text.MatchCase.IsChecked = true;
        text.FindBox.Text = "BETA";
        // With match case on, "BETA" must not be found in text that only has lowercase matches.
        bool caseMiss = !text.FindNext(true);
        text.MatchCase.IsChecked = false;

        text.FindBox.Text = "beta"; text.ReplaceBox.Text = "BETA";
        text.ReplaceOne();
        // Splitting on "BETA" gives one more piece than there are occurrences, so exactly one
        // replacement leaves two pieces.
        bool oneOnly = text.Editor.Text.Split("BETA").Length - 1 == 1;
        int n = text.ReplaceAll();
        // n == 3 fits three matches with match case off, the earlier "BETA" included.
        bool allDone = !text.Editor.Text.Contains("beta") && n == 3;
        // A single undo must bring "beta" back, so replace-all has to be one undo step.
        text.Editor.Undo();
        bool undone = text.Editor.Text.Contains("beta");

        return (found && wrapped && caseMiss && oneOnly && allDone && undone && text.FindBarVisible,
            $"first={found}, wrap={wrapped}, match-case miss={caseMiss}, replace one={oneOnly}, replace all {n}, undo={undone}");
    }

    /// <summary>Join lines and the uppercase option behave like every editor's.</summary>
    static (bool, string) TextEditorCaseAndJoin(Text.TextWindow text)
    {
        // An empty selection at the start; the checks then look at the whole text.
        text.Editor.Select(0, 0);
        text.Transform(Text.TextWindow.JoinLines);
        // The sample's broken line must now read as one sentence.
        bool joined = text.Editor.Text.Contains("the end of a broken line.");

        text.Editor.Select(0, 0);
        text.Transform(t => t.ToUpperInvariant());
        bool upper = text.Editor.Text == text.Editor.Text.ToUpperInvariant();
        // Two undos, one for each transform, put the text back the way it was.
        text.Editor.Undo(); text.Editor.Undo();     // leave it the way it was found
        return (joined && upper, $"joined OCR line breaks={joined}, uppercase={upper}");
    }

    // ------------------------------------------------------------- text window

    /// <summary>Grabbed text appears in a window and on the clipboard; with the
    /// option off it only goes to the clipboard.</summary>
    static async Task<(bool, string)> FitsInTheText(CaptureService svc, Int32Rect vs)
    {
        // A 560×200 stage window supplies known text and is disposed when the method ends.
        using var stage = await SelfTestIntegration.Stage.ShowAsync(560, 200);
        // The stage position is made relative to the virtual screen origin, the coordinates the
        // selection uses.
        var next = new Capture.Selection(new Int32Rect(stage.Region.X - vs.X, stage.Region.Y - vs.Y,
                                                       stage.Region.Width, stage.Region.Height), null);
        // The hook returns this fixed region instead of waiting for the user to drag.
        svc.SelectHook = (a, b, c) => next;

        await svc.Run(Capture.CaptureMode.Text, false);
        // The newest visible text window is awaited for up to 3000 ms; null means none opened.
        var text = await Until(() => Application.Current.Windows.OfType<Text.TextWindow>()
                                                      .LastOrDefault(w => w.IsVisible), 3000);
        bool shown = text != null && text.Editor.Text.Contains("Solvivan", StringComparison.OrdinalIgnoreCase);
        bool copied = ClipText().Contains("Solvivan", StringComparison.OrdinalIgnoreCase);
        // Fits decides whether the window fits its text and returns a detail for the report.
        var (fit, detail) = Fits(text);
        text?.Close();

        // Window off: only the clipboard, and no window waiting behind the capture bar.
        var off = Ai.AiSettings.Load(); off.GrabTextOpensWindow = false; off.Save();
        // Counting visible editors first lets the second grab show that it opened none.
        int before = Application.Current.Windows.OfType<Text.TextWindow>().Count(w => w.IsVisible);
        await svc.Run(Capture.CaptureMode.Text, false);
        // Settle gives a window that might open the time to appear before counting.
        await Settle();
        bool onlyClipboard = Application.Current.Windows.OfType<Text.TextWindow>().Count(w => w.IsVisible) == before;
        // The option is switched back on so later tests see the usual behaviour.
        var on = Ai.AiSettings.Load(); on.GrabTextOpensWindow = true; on.Save();

        return (shown && copied && onlyClipboard && fit,
            $"window shows text={shown}, clipboard={copied}, off → only clipboard={onlyClipboard}; {detail}");
    }
}
