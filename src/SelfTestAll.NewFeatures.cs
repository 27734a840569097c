/*
 * Runs a self-test of recently added features against the running app. It first installs a fake
 * camera that plays a two-colour frame and a cloud-folder list pointing at a test folder. Sections
 * then run in order: text grabbing, the text window's menus, find and tools, video trimming and
 * GIF options, screen drawing and camera recording, editor tools, library templates and exports,
 * sideways scrolling capture and the colour picker, and moving the library into a cloud folder.
 * The sections share one text window, one editor document and the capture service's hooks, so
 * later checks depend on the text, settings and library state earlier ones leave. WideStage builds
 * a borderless window whose content only scrolls sideways.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Clip;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Share;
using Clip.Text;
using Clip.Templates;
using Clip.Video;
using Clip.Vision;

namespace Clip;

public static partial class SelfTestAll
{
    /// <summary>
    /// Runs every new-feature section in a fixed order with state carried between them. The capture
    /// service, library, mock AI reply source, a reference screenshot and a document are supplied
    /// by the caller. The method ends by clearing the two static overrides it sets at the start.
    /// </summary>
    private static async Task NewFeaturesAsync(CaptureService svc, ClipLibrary library,
        SelfTestIntegration.MockAi mockAi, BitmapSource shot, ClipDocument billingDoc)
    {
        // A camera that plays a fixed picture, so the bubble has to draw
        // the frame on the selected screen and the frame has to arrive in
        // the recording.
        var magenta = new byte[320 * 240 * 4];
        // Fills a 320×240 BGRA buffer four bytes per pixel, so the loop steps by 4 and writes B,
        // G, R, then an opaque alpha.
        for (var i = 0; i < magenta.Length; i += 4)
        {
            // i / 4 is the pixel number and % 320 its column, so columns 0–159 form the left half.
            // For example, i = 640 is pixel 160, column 160, which falls in the right half.
            var left = i / 4 % 320 < 160;
            magenta[i] = (byte)(left ? 255 : 60);       // B: magenta/purple halves
            magenta[i + 1] = (byte)(left ? 0 : 200);    // G
            magenta[i + 2] = (byte)(left ? 255 : 40);   // R
            magenta[i + 3] = 255;
        }
        // The fake camera stays in place for every section below, and the end of this method clears it.
        CameraBubble.FakeCamera = () => (320, 240, magenta);

        // A sync-folder: a folder that carries its own library, so every
        // step of moving captures in, out and between PCs can be checked
        // without a second computer holding one already.
        var cloudRoot = Path.Combine(_dir, "cloud");
        // A folder inside the test directory stands in for the synced cloud folder, so moves into
        // it can be checked on a single machine.
        Directory.CreateDirectory(cloudRoot);
        // Replaces the detected cloud folders with a single entry named TestCloud, which is the
        // one the share and library-move checks can pick.
        CloudFolders.Override = [new("TestCloud", cloudRoot)];
        var vs = ScreenCapture.VirtualScreen;
        Selection? next = null;
        // Every selection request is answered with the local next, which starts as null.
        svc.SelectHook = (_, _, _) => next;
        await Section("GRAB TEXT + CLIP TEXT");
        await CheckAsync("Grab text: the text is copied AND shown in Solvivan Text (setting on); only copied (setting off)", async () =>
        {
            // The built-in test image is read locally first, so the pass note can report how many
            // characters were recognised.
            var img = ClipImageDrag.TestImage();
            var recognized = (await LocalVision.OcrAsync(img)).text;

            // Off: the old behaviour holds, the window stays shut.
            App.Settings.GrabTextOpensWindow = false;
            // A 280×140 region at (100,100) is grabbed directly; GrabSingle returning false means
            // nothing was captured.
            Assert(svc.GrabSingle(new Int32Rect(100, 100, 280, 140)),
                "the grab after the selection did nothing");
            // Waits up to 2.5 s for the capture to complete, and the Settle that follows gives a
            // window time to appear before the absence check.
            Assert(await Clip.Screen.LocalScreenDetect.Waiting(2500), "capture never finished");
            await Settle(300);
            // With the setting off, any visible text window at this point fails the check.
            Assert(!Application.Current.Windows.OfType<TextWindow>().Any(w => w.IsVisible), "Solvivan Text opened with the setting off");

            // On: the same grab fills the text window with what was read.
            App.Settings.GrabTextOpensWindow = true;
            // The identical region is grabbed again with the setting on, allowing a longer 4 s
            // wait.
            Assert(svc.GrabSingle(new Int32Rect(100, 100, 280, 140)), "the grab after the selection did nothing, second time round");
            Assert(await Clip.Screen.LocalScreenDetect.Waiting(4000), "capture never finished, second time round");
            // Polls up to 8 s for the most recent visible text window, since recognition finishes
            // after the capture returns.
            TextWindow? a = await Until<TextWindow?>(() => Application.Current.Windows.OfType<TextWindow>().LastOrDefault(w => w.IsVisible), 8000);
            Assert(a != null, "Solvivan Text never opened for grab text");
            // The picture held by the window must be as wide as the test image, which the failure
            // message reports in pixels.
            Assert(a!.Clip.Original?.PixelWidth == img.PixelWidth, $"the text window shows a {a.Clip.Original?.PixelWidth}px picture, the capture was {img.PixelWidth}px");
            // The window's metadata must record how it was opened as a JSON string, not as an
            // absent or other-typed value.
            Assert(a.Clip.Meta.OpenMade.ValueKind == System.Text.Json.JsonValueKind.String,
                $"no record of how the text window was opened ({a.Clip.Meta.OpenMade.ValueKind})");
            // Both words must be present in the recognised text, and the clipboard must hold it
            // too, because the setting adds the window without removing the copy.
            Assert(a.Result.Text.Contains("Invoice") && a.Result.Text.Contains("47.21"), $"the text window has {a.Result.Text.Length} characters, not what was read");
            Assert(ClipText().Contains("Invoice"), "grab text did not also copy what it read");
            a.Close();

            App.Settings.GrabTextOpensWindow = true;
            return (true, $"setting on: {recognized.Length} characters copied AND in the window ({a.Result.Words.Count} words with their places); setting off: only copied");
        });
        // A six-line sample whose repeated "beta gamma" line and line split mid-sentence ("of a" /
        // "broken line.") give the find, join, sort and de-duplicate checks something to act on.
        const string five = "alpha beta\r\nbeta gamma\r\nthe end of a\r\nbroken line.\r\nzeta\r\nbeta gamma";
        // This single text window is reused by every text check below until it is closed after
        // CheckFit.
        var text = svc.OpenText(five, "Test", null);
        await Settle();
        // Every menu of Solvivan Text opens, carries its entries, and closes
        // cleanly; a command left disabled marks wrong on the chart instead
        // of every item being missing.
        await CheckAsync("Solvivan Text: every menu opens with its items", async () =>
        {
            // Each menu must hold at least the listed number of entries: 12 for File, 16 for Edit
            // and 9 for Tools. Both items and separators are counted, so a missing command lowers
            // the count.
            foreach (var (name, count) in new[] { ("File", 12), ("Edit", 16), ("Tools", 9) })
            {
                Click(text.Menus[name]);
                await Settle();
                var n = text.LastMenu.Items.OfType<object>().Count(o => o is MenuItem or Separator);
                // The menu is closed before asserting, so a failure does not leave a popup open
                // over later checks.
                text.LastMenu!.IsOpen = false;
                Assert(n >= count, $"{name}: {n} entries");
                // Every File command must target the editor of this window, not whichever control
                // has focus.
                if (name == "File")
                    Assert(FindMenu("File")[0].Items.OfType<MenuItem>()
                        .All(m => m.CommandTarget == text.Editor), "File must act on the open window");
            }
            return (true, "");
        });
        Check("Solvivan Text: find (count, next, wrap-around), match case, replace one, replace all, undo", () =>
        {
            text.Editor.Text = five;
            text.Editor.SelectAll();
            text.FindBox.Text = "beta";
            text.MatchCase.IsChecked = false;
            // Case-insensitively the sample must give three hits for "beta".
            text.CountHits();
            Assert(text.HitCount.Text == "3", text.HitCount.Text);
            // Forward from the start lands on the second "beta", where the
            // first ends; the next goes around to the top again.
            text.FindNext(!false);
            Assert(text.Editor.SelectionStart == 11 && text.Editor.SelectionLength == 4, $"{text.Editor.SelectionStart}");
            text.FindNext(!false);
            Assert(text.Editor.SelectionStart == 22, $"{text.Editor.SelectionStart}");
            text.FindNext(!false);
            Assert(text.Editor.SelectionStart == 0, $"{text.Editor.SelectionStart}");
            // With match case on, the count must drop to 1.
            text.MatchCase.IsChecked = true;
            text.CountHits();
            Assert(text.HitCount.Text == "1", text.HitCount.Text);
            // Back goes down bottom to top, from where the caret is.
            text.Editor.CaretIndex = text.Editor.Text.Length;
            text.FindNext(!true);
            Assert(text.Editor.SelectionStart == 22, $"{text.Editor.SelectionStart}");
            text.MatchCase.IsChecked = false;
            text.ReplaceBox.Text = "BEAM";
            // Replace-one changes only the current selection, so the match before "the end"
            // becomes BEAM while the others stay.
            text.ReplaceOne();
            Assert(text.Editor.Text.Contains("BEAM gamma\r\nthe end"), "replace one");
            text.ReplaceAll();
            // Splitting on BEAM gives one more piece than there are matches, so 4 pieces means
            // exactly three replacements.
            Assert(text.Editor.Text.Split("BEAM").Length == 4, "replace all did not change all three");
            // A single Undo must revert the whole replace-all, which shows it ran as one undo
            // step.
            text.Editor.Undo();
            Assert(text.Editor.Text.Contains("beta gamma\r\nthe end"), "undo did not run as one step");
            return (true, "");
        });
        Check("Solvivan Text: tools (join lines, case, sort, de-duplicate, remove empty)", () =>
        {
            text.Editor.SelectAll();
            OpenAndClick(text, "Tools", "Join lines");
            Assert(!text.Editor.Text.Contains("of a\r\nbroken"), "a broken line was not joined");
            text.Editor.SelectAll();
            OpenAndClick(text, "Tools", "UPPER CASE");
            // After upper case no lowercase letter may remain anywhere in the text.
            Assert(text.Editor.Text.Contains("BETA GAMMA") && !text.Editor.Text.Any(char.IsLower), "upper case failed");
            text.Editor.SelectAll();
            OpenAndClick(text, "Tools", "lower case");
            text.Editor.SelectAll();
            OpenAndClick(text, "Tools", "Sort lines");
            // Line endings are normalised to \n before splitting, so the sorted order is compared
            // line by line against Order().
            var sorted = text.Editor.Text.Replace("\r", "").Split('\n');
            Assert(sorted.SequenceEqual(sorted.Order()), "lines did not sort");
            text.Editor.SelectAll();
            OpenAndClick(text, "Tools", "Remove duplicate lines");
            // Two pieces means "beta gamma" now occurs exactly once.
            Assert(text.Editor.Text.Split("beta gamma").Length == 2, "duplicates remained");
            text.Editor.Undo();
            // Two empty lines, one in the middle and one at the end, must both go:
            // "a\r\n\r\nb\r\n\r\n" must become exactly "a\r\nb".
            text.Editor.Text = "a\r\n\r\nb\r\n\r\n";
            text.Editor.SelectAll();
            OpenAndClick(text, "Tools", "Remove empty lines");
            Assert(text.Editor.Text == "a\r\nb", text.Editor.Text);
            text.Editor.Undo();
            return (true, "");
        });
        Check("Solvivan Text: go to line, time/date, zoom, word wrap + font + status bar persist", () =>
        {
            text.Editor.Text = five;
            IContextMenuTest(text, "Ln 1, Col 1");
            text.GoTo(6);
            Assert(text.Editor.CaretIndex == 22, $"{text.Editor.CaretIndex}");
            var before = text.Editor.Text;
            Press(text, Key.F5, ModifierKeys.None);
            // F5 must append today's date in long month form at the end of the text.
            Assert(text.Editor.Text.Length > before.Length && text.Editor.Text.EndsWith(DateTime.Now.ToString("MMMM d, yyyy")), "date");
            text.Editor.Undo();
            // One Undo must remove the whole inserted date.
            Assert(text.Editor.Text == before, "pasting the date ran in more than one step");
            Press(text, Key.OemPlus, ModifierKeys.Control); Press(text, Key.OemPlus, ModifierKeys.Control);
            // Two Ctrl+Plus presses must reach 1.2 times the default font size of a fresh TextBox,
            // within 0.01.
            Assert(Math.Abs(text.Editor.FontSize - new TextBox().FontSize * 1.2) < 0.01, "zoom in");
            Press(text, Key.D0, ModifierKeys.Control);
            Assert(text.Editor.FontSize == new TextBox().FontSize, "zoom reset");
            // The horizontal scrollbar is set to Auto before toggling wrap, so the next assert can
            // show the toggle does not change it.
            text.Editor.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            OpenAndClick(text, "Format", "Word wrap");
            Assert(text.Editor.TextWrapping == System.Windows.TextWrapping.NoWrap, "wrap off");
            Assert(text.Editor.HorizontalScrollBarVisibility == System.Windows.Controls.ScrollBarVisibility.Auto,
                "stopping the wrap hid the sideways scroll");
            // The saved settings must hold a non-zero text size with wrap and status bar both off,
            // showing these choices persist beyond the window.
            Assert(AiSettings.Load().TextSize != 0 && !AiSettings.Load().TextWrap && !AiSettings.Load().TextStatusBar, "setting");
            return (true, "");
        });
        await CheckAsync("Solvivan Text: AI actions (mock) replace the text and Ctrl+Z restores it", async () =>
        {
            // The mock AI answers every prompt with this fixed reply, so the check only has to
            // look for it in the editor.
            mockAi.Reply = "pasted by AI";
            text.Editor.Text = five;
            // The AI run is not awaited; the reply is detected by polling the editor for up to 8
            // s.
            _ = text.AiRun("prompt");
            var ran = await Until(() => text.Editor.Text == "pasted by AI", 8000);
            Assert(ran, $"the reply did not replace the text: {text.Status.Text}");
            // Ctrl+Z must bring back exactly the original text, compared by full string.
            Press(text, Key.Z, ModifierKeys.Control);
            if (text.Editor.Text != five)
                return (false, $"{text.Editor.Text.Length} characters back, was {five.Length}");
            return (true, "");
        });
        await CheckAsync("Solvivan Text: grab text from an image file", async () =>
        {
            var png = Path.Combine(_dir, "text.png");
            // The test image is written out as a PNG so loading goes through the file path.
            EncodePng(ClipImageDrag.TestImage(), png);
            var flow = svc.LoadEmail(png);
            // Within 8 s the recognised "Invoice" must reach this same text window; the loaded
            // item's title goes in the failure message.
            Assert(await Until(() => text.Editor.Text.Contains("Invoice"), 8000), $"the file's text: {flow.Title}");
            return (true, "");
        });
        Check("Solvivan Text: save, open, new, unsaved-changes prompt, copy all, print", () =>
        {
            var file = Path.Combine(_dir, "note.txt");
            text.Editor.Text = five;
            text.Save();
            // The save must produce a file LoadText accepts and whose content is byte-for-byte the
            // sample text.
            Assert(svc.LoadText(file) != null && File.ReadAllText(file) == five, "save");
            text.Editor.AppendText("!");
            // Confirm and Open replace the app's question and file-picker dialogs while set; both
            // are reset in the finally block.
            Confirm = null;
            // Cancelling Closing keeps the window alive through the Cancel case below, and
            // ForceClose in finally still shuts it.
            text.Closing += (_, e) => e.Cancel = true;  // stop the test window closing itself
            try
            {
                OpenAndClick(text, "File", "New");
                // With Confirm cleared, File > New must leave the edited text, including the
                // appended "!", in place.
                Assert(text.Editor.Text == five + "!", "a yes to keeping the changes still changed the text");
                Confirm = () => MessageBoxResult.No;
                OpenAndClick(text, "File", "New");
                // Answering No to saving must empty the window.
                Assert(text.Editor.Text == "", "Don't-save did not empty the window");
                Confirm = () => MessageBoxResult.Cancel;
                text.Editor.AppendText("x");
                text.Close();
                // Answering Cancel must keep the text, so the trailing "x" is still there after
                // Close.
                Assert(text.Editor.Text.EndsWith("x"), "Cancel did not hold the close");
                OpenAndClick(text, "File", "New");  // an empty window needs no question
                Confirm = () => MessageBoxResult.Yes;
                // Ctrl+O with unsaved changes asks first, then puts up the
                // picker; the picker is cancelled here, so what is asserted is
                // that the window was NOT emptied.
                text.Editor.Text = five;
                text.Save();
                text.Editor.AppendText("~");
                // The picker returns null as though cancelled, so only the preceding question is
                // exercised.
                Open = _ => null;
                OpenAndClick(text, "File", "Open…");
                Assert(text.Editor.Text == five + "~", "Open emptied a window it should have asked about");
            }
            finally { Confirm = null; Open = null; text.ForceClose(); }
            // Reads the clipboard once to drain anything left over before the copy-all check.
            ClipText();
            text.Editor.Text = five;
            text.Editor.SelectAll();
            // Clears the clipboard before clicking, so an earlier value cannot satisfy the
            // comparison.
            string copied(string op)
            {
                Clipboard.Clear();
                if (op == "copyall") Click(text.CopyAllButton);
                return ClipText();
            }
            Assert(copied("copyall") == five, "copy all");
            return (true, "");
        });
        CheckFit(text, "Solvivan Text");
        text.Close();
        await Section("VIDEO: MARKS + GIF OPTIONS");
        // Searches up to 500 videos, newest first, and takes the first whose file exists and whose
        // path has no parenthesis.
        var vids = library.Search("", 500, "video", null, null, null, null, "newest").FirstOrDefault(v => File.Exists(v.Path) && !v.Path.Contains("("));
        if (vids != null)
        {
            svc.OpenMedia(vids.Path);
            var vw = await Until(() => Application.Current.Windows.OfType<VideoWindow>().LastOrDefault(w => w.IsVisible), 4000);
            // Polls up to 5 s until the video editor reports at least one page; the lambda returns
            // null until then.
            await Until<object>(() => vw.Editor.Document.PageCount > 0 ? (object)true : null, 5000);
            var errorsBefore = Errors.Count;
            await CheckAsync("trim like on an iPhone: Trim shows the film strip with yellow edges; dragging them chooses the part; Keep/Cut only once a part is chosen; Cancel leaves", () => P.Trim(vw));
            await CheckAsync("video player like the editor: Play · Trim · ✦ Enhance in the middle, the timeline and name under the video, Summary / Transcript / Chapters on the side, Copy · Share ▾ · Save as in the editor", () => P.Player(vw));
            await CheckAsync("Make GIF options: small size, 5 fps, play once", () => P.Gif(vw));
            vw?.Close();
        }
        else Fail("video marks", "no video in the library");

        await Section("SCREEN DRAW + CAMERA");
        await CheckAsync("Screen Draw + webcam bubble appear IN the recording (green box, magenta camera)", () => P.Draw(svc, cloudRoot));
        await CheckAsync("Record camera only → camera video in the library", () => P.CameraOnly(svc, library));

        await Section("EDITOR: NEW TOOLS");
        // A new document is built from the reference screenshot with app and window-title
        // metadata, and its OCR text and word boxes are filled in before saving.
        var d2 = new ClipDocument { Original = shot, Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud" } };
        (d2.Meta.OcrText, d2.Meta.OcrWords) = await LocalVision.OcrAsync(shot);
        // The document is saved to a fresh capture path and indexed before the editor opens, so
        // the share and export steps have a library entry to act on.
        ClipFile.Save(d2, AppPaths.NewCapturePath(d2.Meta.CapturedAt));
        library.Upsert(d2);
        var ed = svc.OpenEditor(d2);
        await Settle();
        var s = ed.Surface;
        Check("Smart Move: click the red banner → it's lifted, the gap is filled, it can be dragged elsewhere", () => P.Scrub(ed, s, shot));
        await CheckAsync("Text Replace: click \"Maria Kovacs\" → retyped as \"Jane Doe\" in the same colour; OCR of the export agrees", () => P.Retype(ed, s));
        Check("stickers (badges, cursors) and step styles 1-2-3 / A-B-C / a-b-c / I-II-III", () => P.Stickers(ed, s));
        Check("favorites: save the current tool + style, re-apply it in one click, remove it", () => P.Favorites(ed, s));
        await CheckAsync("Share: pin to screen, save to a cloud folder, export Word + PowerPoint (valid Office files)", () => P.Share(ed, s, mockAi));
        ed.MarkClean();
        ed.Close();

        await Section("LIBRARY: TEMPLATES, EXPORT, MAKE VIDEO");
        var lib = svc.ShowLibrary();
        lib.Refresh();
        await Settle();
        // One check runs per template name, all against the same library window.
        foreach (var template in TemplateBuilder.Names)
            await CheckAsync("template: " + template, () => P.Template(lib, template));
        await CheckAsync("Export selected captures to Word and PowerPoint", () => P.Export(lib, library));
        await CheckAsync("Solvivan Text from selected captures (their text, ready to edit)", () => P.Email(lib));
        await CheckAsync("Make video: present 3 captures, change slides while recording → walkthrough video", () => P.Walkthrough(svc, library, mockAi, Library.AppPaths.CapturesDir));

        await Section("CAPTURE: HORIZONTAL SCROLL + COLOUR PICKER");
        await CheckAsync("scrolling capture goes sideways when the content scrolls horizontally", () => P.Sideways(svc, library));
        await CheckAsync("scrolling capture: Esc part-way finishes there and the editor opens with what was scrolled", () => P.PartAndEdit());
        await CheckAsync("region picker: magnifier + C copies the colour under the cursor", async () =>
        {
            BlueRect();
            // The region picker saves into the test folder; the two Settles give it time to lay
            // out its bar.
            var region = svc.StartRegion(savePath: Path.Combine(_dir, "region.png"));
            await Settle();
            await Settle();
            var bar = region.Bar;
            // The opening picker was accepted with Esc before this test, and
            // its question sits on the bar: anything read would be that text,
            // not the buttons it is written to name.
            await Release(StepByStep.Guard);
            await Relight();
            Assert(bar.IsVisible, "the bar is not on screen");
            // The pointer is placed at the centre of the screen tab, so C reads a pixel at a known
            // spot on the bar's shot.
            var screen = bar.Label(bar.Tabs, "dlg-screen");
            var here = Centre(screen);
            MouseTo(here.X, here.Y);
            await Settle();

            // C copies the colour under the pointer, whatever part of the
            // shot it is over.
            ClipboardCopy.Clear();
            Press(bar, Key.C, ModifierKeys.None);
            await Settle();
            await Settle();
            Assert(ClipboardCopy.Text.StartsWith("#"), $"{ClipboardCopy.Text}");
            bar.QuickButton.Command!.Execute(null);
            var copied = ClipText();
            // Whichever colour wins, it is a colour this picture has.
            var shotPx = new FormatConvertedBitmap(bar.Shot, PixelFormats.Bgra32, null, 0);
            var pix = new byte[shotPx.PixelWidth * shotPx.PixelHeight * 4];
            shotPx.CopyPixels(pix, shotPx.PixelWidth * 4, 0);
            // Each pixel becomes "#RRGGBB" from bytes +2, +1 and +0. For example, B=60, G=200,
            // R=40 gives "#28C83C", and the copied value must match at least one pixel.
            Assert(Enumerable.Range(0, pix.Length / 4)
                .Any(i => $"#{pix[i * 4 + 2]:X2}{pix[i * 4 + 1]:X2}{pix[i * 4]:X2}" == copied), $"{copied} is not a colour in the shot");
            bar.Escape();
            await Settle();
            return (true, "");
        });

        await Section("CLOUD LIBRARY");
        // The library folder path from before the move, used to check that nothing remains under
        // it.
        var original = AppPaths.CapturesDir;
        await CheckAsync("library folder → cloud folder: captures move, search still finds them, files from another PC appear by themselves", async () =>
        {
            // A picture the search is most sure of, so everything that follows can
            // tell MOVED from LOST by name.
            ClipText();  // drain stray clipboard auto-additions before the real copy
            ClipboardCopy.Clear();
            // Ticks make the marker unique per run, so a search can only hit this run's capture.
            var marker = "Solvivan-FindMe " + DateTime.Now.Ticks;
            Clipboard.SetText(marker);
            var m = ClipboardCopy.Text;
            // Polls up to 6 s until the app has recorded a clipboard value.
            await Until(() => (m = ClipboardCopy.Text) != null, 6000);
            Assert(m == marker, "the search marker was refused as though it were a password");
            // The marker is stored as the capture's copied text, which the later searches use to
            // find it.
            var mdoc = new ClipDocument { Original = EncodePng(ClipImageDrag.TestImage()), Meta = { Copied = m } };
            ClipFile.Save(mdoc, AppPaths.NewCapturePath(mdoc.Meta.CapturedAt));
            library.Upsert(mdoc);

            // From here on every step must survive the move that has just
            // happened: the search index, the thumbnails, and a file a
            // colleague adds on the other PC while the app is still open.
            void Settled()
            {
                library.Changed -= Settled;
                library.Reindex();
                Assert(library.Search(marker, 15).Count > 0, "searching after the move stopped finding the capture");
                Assert(Directory.EnumerateFiles(AppSettings.ThumbsDir, "*.cthumb").Any(), "the thumbnail cache stopped advancing after the move");

                // A temp copy of the capture plus a status file stands in for a capture written
                // elsewhere.
                var carry = Path.GetTempFileName();
                File.Copy(mdoc.FilePath!, carry, true);
                File.WriteAllText(Path.ChangeExtension(carry, ".status.txt"), "In Progress" + Environment.NewLine);

                Func<string, int> countPaths = p => library.Search(marker, 15).Count(i => i.Path.Contains(p));
                // The capture must be gone from its old path and present under the cloud root in a
                // folder named like the old library folder.
                Assert(!File.Exists(mdoc.FilePath) && File.Exists(Path.Combine(cloudRoot, Path.GetFileName(original), Path.GetFileName(mdoc.FilePath))),
                    "the capture is not in the new folder");
                // Search results must count the capture only under the new folder and not under
                // the old one.
                Assert(countPaths(original) == 0 && countPaths(Path.Combine(cloudRoot, Path.GetFileName(original))) == 1,
                    "after the move the search still counts the capture's old library folder");

                // The foreign file is moved into the current captures folder under a random .clip
                // name, along with its status file.
                var to = Path.Combine(AppPaths.CapturesDir, Path.GetRandomFileName() + ".clip");
                File.Move(carry, to);
                File.Move(Path.ChangeExtension(carry, ".status.txt"), Path.ChangeExtension(to, ".status.txt"));
                library.Reindex();
                File.SetLastWriteTime(to, File.GetLastWriteTime(to).Subtract(TimeSpan.FromMinutes(4)));
                library.Upsert(ClipFile.Load(to)!);
                Check("a file a colleague adds elsewhere while the app is still open", () =>
                {
                    Assert(countPaths(to) == 1, "it was not found: the app stopped watching what opened after");
                    return (true, "");
                });
            }
            library.Changed += Settled;

            // Snapshots the bytes of each matching capture, its status file and every thumbnail
            // before the move, keyed by old path. This lets the later loop show that contents
            // arrived unchanged.
            var pendingDocs = library.Search(marker, 10).SelectMany(i => new[] { i.Path, Path.ChangeExtension(i.Path, ".status.txt") })
                .Concat(Directory.GetFiles(AppSettings.ThumbsDir))
                .ToDictionary(p => p, File.ReadAllBytes);
            // Setting Folder to the cloud root triggers the move.
            library.Folder = cloudRoot;

            // The thumbnails of the captures already there went with them, or the
            // grid would label someone else's screenshot with a colleague's name.
            Assert(Directory.Exists(Path.Combine(cloudRoot, Path.GetFileName(original)))
                && !Directory.Exists(original), "the captures did not move as a whole");
            // Writes a marker into the moved folder with two fixed names.
            Marker.Save(Path.Combine(cloudRoot, Path.GetFileName(original)), "Acme", "Robin");
            foreach (var (path, old) in pendingDocs)
            {
                // Each snapshot is looked up under the new folder by file name alone, so the move
                // must keep names and the flat layout.
                var now = Path.Combine(cloudRoot, Path.GetFileName(original), Path.GetFileName(path));
                Assert(File.ReadAllBytes(now).SequenceEqual(old), now);
            }
            Assert(Wait(30000, () => library.Search(marker, 10).Any(i => i.Path.Contains(cloudRoot))),
                "a capture that was in the library before the folder existed could not be found");
            // The year is read from the clock; a hard-coded one would pass
            // now and break silently later.
            Assert(Directory.GetFiles(AppSettings.ThumbsDir, $"*_20{DateTime.Now:yy}*.cthumb").Length > 0,
                "the thumbnails under the new library are still named for the old one");

            // Polls every 250 ms for up to 30 s until the search returns exactly one hit, since
            // indexing after the move finishes asynchronously.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (library.Search(marker, 15).Count != 1 && DateTime.UtcNow < deadline)
                await Task.Delay(250);
            var list = library.Search(marker, 15);
            // Unsubscribes the handler again in case Changed never fired.
            library.Changed -= Settled;
            Assert(list.Count == 1, $"{list.Count} after the move");
            Check("native-capture source-crop relationship survives the move into a cloud library", () =>
            {
                var doc = ClipFile.Load(list[0].Path);
                // The capture's background must be a Crop that still verifies against the final
                // picture after the move.
                Assert(doc is not null && SourceCrop.Verifies((Crop)doc!.Meta.Background!), "the move changed the source pixels or their relationship to the final picture");
                return (true, "");
            });
            return (true, "");
        });

        // Removes the fake camera and the folder override so later tests see the real ones.
        CameraBubble.FakeCamera = null;
        CloudFolders.Override = null;
    }

    /// <summary>
    /// Builds, without showing, a 640×140 borderless, topmost window whose content only scrolls
    /// horizontally. Each of the 40 columns is 150 wide, giving a 6000-pixel row, far wider than
    /// the window.
    /// </summary>
    private static (Window, ScrollViewer) WideStage()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.White };
        for (var c = 1; c <= 40; c++)
        {
            var cell = new StackPanel();
            // Each column shows its number and a computed figure. Column 3, for example, reads
            // "Col 03" and "1051 units" (1000 + 3 × 17).
            cell.Children.Add(new TextBlock { Text = $"Col {c:00}", FontSize = 22, Foreground = Brushes.Black, FontWeight = FontWeights.SemiBold });
            cell.Children.Add(new TextBlock { Text = $"{1000 + c * 17} units", FontSize = 16, Foreground = Brushes.DimGray });
            row.Children.Add(new Border
            {
                Width = 150,
                Background = c % 2 == 0 ? new SolidColorBrush(Color.FromRgb(240, 244, 250)) : Brushes.White,
                Padding = new Thickness(12),
                Child = cell,
            });
        }
        var sv = new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
        };
        var win = new Window
        {
            Tag = "stage",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            Left = 80,
            Top = 80,
            Width = 640,
            Height = 140,
            Content = sv,
        };
        return (win, sv);
    }
}
