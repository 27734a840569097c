/*
 * Drives the hold bar and its picture and video cards through a fixed sequence of user actions and
 * returns whether every check passed, plus a comma-joined list of notes. Each numbered step opens
 * a fresh bar with a picture card, acts on it with simulated presses, keys and mouse input, then
 * waits for windows, files or library entries to appear or vanish. Failed checks are recorded and
 * the run continues, while a missing bar, card or picture ends the run at once with false.
 * Preferences, the save-dialog hook and the all-in-one hook are changed at the start and restored
 * in the finally block.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Recording;
using Clip.Ui;
using Clip.Video;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Size = System.Windows.Size;

namespace Clip;

public static partial class SelfTestAll
{
    sealed partial class HoldScene
    {
    /// <summary>The hold bar and its cards driven like a user: Save from the picture card with ONE location dialog,
    /// a real Save dialog that outlives the 7 s hide, a video under a picture becoming a Video card of the same size,
    /// Screen/Area, Esc back, recording, the timer, rewind, Copy, Esc, the card's ✕ and right-click cancelling.</summary>
    public async Task<(bool ok, string details)> RunCore()
    {
        // This copy is left untouched so that the finally block can save the user's earlier
        // settings back, undoing the HoldPreview change made on the next lines.
        var oldPref = AiSettings.Load();
        var ai = AiSettings.Load();
        ai.HoldPreview = true;
        ai.Save();
        // Cleared for the run and set again in the finally block to a hook that returns "Image".
        svc.AllInOneHook = null;
        QuickPreview.Current?.Dismiss();
        var oldHook = Prompt.SaveFileHook;
        var notes = new List<string>();
        bool ok = true;
        // A failed check is marked with a leading ✗ in its note and clears ok, but the run keeps
        // going so that later steps are still reported.
        void Check(string n, bool v)
        {
            notes.Add((v ? "" : "✗") + n);
            if (!v) ok = false;
        }
        try
        {
            //1. Image, then the BIG BUTTON under the picture = Save: one location dialog, both cards closed
            var ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (1)");
            var pv = await WaitPreview(null);
            if (pv == null) return (false, "no picture (1)");
            // The bar must not hold a button whose automation name is "Capture" or "Record".
            Check("no big button on the bar", !Descendants<Button>(ch).Any(b =>
            {
                var n = AutomationProperties.GetName(b);
                return n == "Capture" || n == "Record";
            }));
            // This only passes when the brush is a solid colour equal to the Accent resource's
            // colour; any other brush type fails the check.
            Check("Save is blue", pv.SaveButton.Foreground is SolidColorBrush cs
                && cs.Color == ((SolidColorBrush)Application.Current.FindResource("Accent")).Color);
            // Snapshot names carry the current theme, so a dark and a light run give separate
            // files.
            Snap(pv, "hold-picture-card-" + (Theme.IsDark ? "dark" : "light") + ".png");
            Snap(ch, "hold-bar-" + (Theme.IsDark ? "dark" : "light") + ".png");
            string target = Path.Combine(_dir, "saved-from-preview.png");
            bool previewDuringDialog = false;
            string offeredName = null;
            // Stands in for the location dialog: it records the offered default name and returns
            // the target path. While the dialog would be open, it checks that the picture card is
            // still loaded, visible and showing more than 5000 opaque pixels. Exceptions are
            // logged to Errors instead of failing the run.
            Prompt.SaveFileHook = (filter, def) =>
            {
                offeredName = def;
                try { previewDuringDialog = pv.IsLoaded && pv.IsVisible && new PreviewOracle(pv.Thumb.Source as BitmapSource).CountOpaquePixels() > 5000; }
                catch (Exception ex) { Errors.Add("selftest pv seen: " + ex.Message); }
                return target;
            };
            Press(pv.SaveButton);
            // Waits up to 3 s for the file to appear.
            await Until(() => File.Exists(target) ? "y" : null, 3000);
            Check("Save asked where with the picture still open", previewDuringDialog);
            Check("file written", File.Exists(target));
            Check($"offered \"{offeredName}\"", offeredName?.StartsWith("Screenshot ") == true && offeredName.EndsWith(".png"));
            Check("all closed after Save", !pv.IsVisible && !ch.IsVisible);
            // Restored here because step 2 needs the real dialog, not this hook.
            Prompt.SaveFileHook = oldHook;

            //2. Save → cancel: the real dialog stays past 7 s with both cards open, closing it cancels cleanly
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (1b)");
            pv = await WaitPreview(null);
            if (pv == null) return (false, "no picture (1b)");
            Prompt.SaveFileHook = null;
            IntPtr dlg = IntPtr.Zero;
            var pvRef = pv;
            // Queued on the dispatcher rather than raised directly, so this method keeps running
            // and can find the modal dialog while the click is still inside it.
            Application.Current.Dispatcher.BeginInvoke((Action)(() => pvRef.SaveButton.RaiseEvent(
                new RoutedEventArgs(Button.ClickEvent))));
            // Polls up to 40 times at 100 ms, about 4 s in all, for the dialog's window handle.
            for (int i = 0; i < 40 && dlg == IntPtr.Zero; i++) { await Task.Delay(100); dlg = Native.OwnDialog(); }
            // The pointer goes to the dialog's centre; for example, a rect from 100 to 500 across
            // gives x = 300.
            if (dlg != IntPtr.Zero && Native.GetWindowRect(dlg, out var dr)) MouseTo((dr.Left + dr.Right) / 2, (dr.Top + dr.Bottom) / 2);
            await Task.Delay(9000);                                         //past EVERY 7 s timer on purpose
            // Sampled after the 9 s wait: both cards must still be visible and the dialog window
            // must still exist.
            bool dlgAliveAfterHide = pv.IsVisible && ch.IsVisible && Native.IsWindow(dlg);
            // WM_CLOSE closes the dialog the way its close box would, so the save is cancelled
            // rather than written.
            if (dlg != IntPtr.Zero) Native.PostMessage(dlg, 0x0010 /* WM_CLOSE */, IntPtr.Zero, IntPtr.Zero);
            await Until(() => pv.IsVisible || ch.IsVisible ? null : "y", 4000);
            Check("real Save dialog stays open past the 7 s hide, then cancelled cleanly",
                dlg != IntPtr.Zero && dlgAliveAfterHide && !ch.IsVisible);
            Prompt.SaveFileHook = oldHook;

            //3. Video under the PICTURE → it becomes a Video card on the same anchor, no size change
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (2) | " + string.Join(", ", notes));
            pv = await WaitPreview(null);
            if (pv == null) return (false, "no picture (2)");
            await Task.Delay(300);
            // The current capture's path is kept so that later checks can tell whether that
            // picture stayed in the library.
            var before = svc.LastQuickCapture?.FilePath;
            var oldSize = new Size(pv.ActualWidth, pv.ActualHeight);
            double oldW = ch.ActualWidth;
            Press(ch.VideoKind);
            // The card counts only once it is visible and laid out; an ActualWidth of 0 means it
            // has not been measured yet.
            var rc = await Until(() =>
            {
                var v = svc.LastRecordCard;
                return v != null && v.IsVisible && v.ActualWidth > 0 ? v : null;
            }, 4000);
            await Task.Delay(400);
            Check("Video → picture gone and removed", !pv.IsVisible && !InLibrary(before));
            Check("video card shown", rc != null);
            if (rc == null) return (false, string.Join(", ", notes));
            // A 1.5 px tolerance on each side; for example, 320 against 321.2 passes, while 320
            // against 322 fails.
            Check($"same size as the picture card ({oldSize.Width:0}×{oldSize.Height:0} / {rc.ActualWidth:0}×{rc.ActualHeight:0})",
                Math.Abs(rc.ActualWidth - oldSize.Width) < 1.5 && Math.Abs(rc.ActualHeight - oldSize.Height) < 1.5);
            Check($"bar keeps its width ({oldW:0} / {ch.ActualWidth:0})", Math.Abs(ch.ActualWidth - oldW) < 1);
            // An exact match with RGB 229, 72, 77 is required.
            Check("Record is red", rc.RecordButton.Foreground is SolidColorBrush cf
                && cf.Color == System.Windows.Media.Color.FromRgb(229, 72, 77));
            Snap(rc, "hold-video-card-" + (Theme.IsDark ? "dark" : "light") + ".png");

            //3b. Screen/Area: an existing card CHANGES size in place
            var oldArea = rc.Area;
            Press(ch.Way("Screen"));
            await Settle();
            var screenArea = rc.Area;
            Press(ch.Way("Area"));
            await Settle();
            // Screen must make both dimensions larger, and Area must restore a rect exactly equal
            // to the first.
            Check($"Screen → whole screen ({screenArea.Width}×{screenArea.Height}), Area → back",
                screenArea.Width > oldArea.Width && screenArea.Height > oldArea.Height && rc.Area == oldArea);

            //4. Esc → back to the picture
            ch.Activate(); await Task.Delay(100); PressEscape(ch);
            var pv2 = await WaitPreview(pv);
            Check("Esc → back to the picture", pv2 != null && !rc.IsVisible
                && ch.IsVisible && !ch.IsVideo);
            // Baseline of up to 500 video results; the recording below must raise this count.
            int videos = library.Search("", 500, "video").Count;

            //5. With the VIDEO card: Record → a real recording that STARTS ITSELF off the card's own button
            Press(ch.VideoKind);
            rc = await Until(() =>
            {
                var v = svc.LastRecordCard;
                return v != null && v.IsVisible && v.ActualWidth > 0 ? v : null;
            }, 4000);
            if (rc == null) return (false, "no video card the second time | " + string.Join(", ", notes));
            Press(rc.RecordButton);
            var rec = await Until(() => Application.Current.Windows.OfType<RecorderBar>().FirstOrDefault(
                b => b.IsVisible), 6000);
            Check("Record → recording", rec != null && !rc.IsVisible);
            if (rec != null)
            {
                // Record is clicked only when the recorder bar did not start on its own; both
                // paths then wait up to 6 s for Stop.
                if (!rec.AutoStart) Click(FindButton(rec, "● Record"));
                var stop = await Until(() => FindButton(rec, "■ Stop"), 6000);
                // Records for about 1.2 s before stopping.
                await Task.Delay(1200);
                Click(stop);
                await Until(() => library.Search("", 500, "video").Count > videos ? "y" : null, 15000);
                Check("video made", library.Search("", 500, "video").Count > videos);
                // ToList takes a snapshot before closing, so the windows opened by the new video
                // are closed before the next step.
                foreach (var vw in Application.Current.Windows.OfType<VideoWindow>().ToList()) vw.Close();
            }
            await Settle();

            //6. Image → Timer 3 s: the picture comes back ALIVE after ~3 s and nothing is left behind
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (3) | " + string.Join(", ", notes));
            pv = await WaitPreview(null);
            if (pv == null) return (false, "no picture (3)");
            before = svc.LastQuickCapture?.FilePath;
            Press(ch.Way("Timer"));
            await Settle();
            ContextMenu tm = ch.TimerMenu;
            // Picks the menu entry tagged "3". If the menu or the entry is missing, nothing is
            // clicked and the timer check below fails.
            var three = tm == null ? null : tm.Items.OfType<MenuItem>().FirstOrDefault(m => m.Tag as string == "3");
            if (three != null) three.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Closes the menu if it is still open after the click.
            if (ch.TimerMenu is { } menu) menu.IsOpen = false;
            var hold = Stopwatch.StartNew();
            var pv3 = await Until(() =>
                QuickPreview.Current is { } q && q.IsVisible && q.ActualWidth > 0 ? q : null,
                9000);
            // Passes only when a picture arrives after more than 2.5 s (3 s less a margin), the
            // old picture has left the library, and the bar's delay is back to 0.
            Check($"Timer 3 s → new picture after {hold.ElapsedMilliseconds / 1000.0:0.0} s",
                pv3 != null && hold.ElapsedMilliseconds > 2500 && !InLibrary(before)
                && ch.DelaySeconds == 0);
            // Falls back to the earlier card so that step 7 always has a card to test.
            pv = pv3 ?? pv;
            // This now refers to the timer's picture, which Rewind must remove as unused.
            before = svc.LastQuickCapture?.FilePath;

            //7. Rewind on the bar: the picture goes, the bar shows its work, a video is made and the unused picture removed
            videos = library.Search("", 500, "video").Count;
            Press(ButtonNamed(ch, "Rewind"));
            // After 150 ms the picture must already be hidden and the bar must show exactly
            // "Making the video…".
            await Task.Delay(150);
            Check("Rewind: picture gone", !pv.IsVisible);
            Check("bar shows its work", ch.WorkingText == "Making the video…");
            await Until(() => library.Search("", 500, "video").Count > videos ? "y" : null, 15000);
            // Waits up to 15 s for the video, then up to 3 s more for the bar to close.
            await Until(() => !ch.IsVisible ? "y" : null, 3000);
            Check("rewind made, bar closed", library.Search("", 500, "video").Count > videos
                && !ch.IsVisible);
            Check("unused picture removed", !InLibrary(before));
            foreach (var vw in Application.Current.Windows.OfType<VideoWindow>().ToList()) vw.Close();
            await Settle();

            //8. Copy → everything closes, the picture is kept
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (5) | " + string.Join(", ", notes));
            pv = await WaitPreview(null);
            if (pv == null) return (false, "no picture (5)");
            before = svc.LastQuickCapture?.FilePath;
            Press(pv.CopyButton);
            await Until(() => !ch.IsVisible ? "y" : null, 3000);
            // Unlike Esc, Copy keeps the picture in the library.
            Check("Copy → all closed, picture kept", !ch.IsVisible && InLibrary(before));

            //9. Esc on the bar cancels: both close and the picture is removed
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (6) | " + string.Join(", ", notes));
            pv = await WaitPreview(null);
            before = svc.LastQuickCapture?.FilePath;
            ch.Activate();
            await Task.Delay(100);
            PressEscape(ch);
            // pv can be null here because this step does not return early on a missing picture;
            // the check below then fails.
            await Until(() => !ch.IsVisible && (pv == null || !pv.IsVisible) ? "c" : null, 2000);
            Check("Esc → cancelled, picture removed", pv != null && !pv.IsVisible && !ch.IsVisible && !InLibrary(before));

            //10. the card's own ✕ closes both, the picture is kept
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (7) | " + string.Join(", ", notes));
            pv = await WaitPreview(null);
            before = svc.LastQuickCapture?.FilePath;
            // The last button in the card whose automation name is "Close"; Last throws when there
            // is none.
            Press(Descendants<Button>(pv).Last(b =>
                AutomationProperties.GetName(b) == "Close"));
            await Until(() => !ch.IsVisible && !pv.IsVisible ? "y" : null, 2000);
            Check("card ✕ → all closed, picture kept", !pv.IsVisible && !ch.IsVisible && InLibrary(before));

            //11. right-click → both into the tray at once, the picture kept
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (8) | " + string.Join(", ", notes));
            pv = await WaitPreview(null);
            before = svc.LastQuickCapture?.FilePath;
            // The pointer is placed 150 right of and 120 below cx, cy before right-clicking.
            MouseTo(cx + 150, cy + 120);
            await Task.Delay(100);
            var took = Stopwatch.StartNew();
            RightClick();
            await Until(() => !ch.IsVisible && !pv.IsVisible ? "y" : null, 2000);
            double ms = took.ElapsedMilliseconds;
            // Both windows must be gone within 900 ms of the right-click, measured after the 2 s
            // wait ends.
            Check($"right-click → both into the tray ({ms:0} ms)", !ch.IsVisible && !pv.IsVisible && ms < 900);
            Check("picture kept", InLibrary(before));

            //12. right-click with the video card up → both gone
            ch = await DraggedChooser();
            if (ch == null) return (false, "no bar (9) | " + string.Join(", ", notes));
            await WaitPreview(null);
            Press(ch.VideoKind);
            rc = await Until(() =>
            {
                var v = svc.LastRecordCard;
                return v != null && v.IsVisible && v.ActualWidth > 0 ? v : null;
            }, 4000);
            MouseTo(cx + 150, cy + 120);
            await Task.Delay(100);
            RightClick();
            // rc may be null if the video card never showed; the null guard keeps the wait safe
            // and the check then fails.
            await Until(() => !ch.IsVisible && (rc == null || !rc.IsVisible) ? "y" : null, 2000);
            Check("right-click with the video card → both gone", !ch.IsVisible && rc != null && !rc.IsVisible);

            //13. right-click while selecting an area cancels, and the next hold still works
            MouseTo(cx - 120, cy - 70);
            await Task.Delay(150);
            // The left button is held down to start an area selection; the right-click then
            // arrives while it is still down, and the button is released only afterwards.
            LeftButton(true);
            var ov = await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(
                w => w.IsVisible), 5000);
            RightClick();
            await Until(() => !ch.IsVisible && (ov == null || !ov.IsVisible) ? "c" : null, 2000);
            LeftButton(false);
            await Task.Delay(400);
            // The overlay must have been found and hidden, and no chooser window may remain
            // visible.
            Check("right-click while selecting → cancelled", ov != null && !ov.IsVisible
                && !Application.Current.Windows.OfType<AllInOneChooser>().Any(w => w.IsVisible));
            // A fresh hold must still produce a bar after the cancel; its picture is then
            // dismissed so that nothing stays open.
            var next = await DraggedChooser();
            Check("next hold works", next != null);
            if (next != null)
            {
                await WaitPreview(null);
                QuickPreview.Current?.Dismiss();
            }
        }
        finally
        {
            // Runs on every exit, including the early returns, so the save-dialog hook and the
            // saved settings are always restored.
            Prompt.SaveFileHook = oldHook; oldPref.Save();
            svc.AllInOneHook = () => "Image";
        }
        // ok is true only when every Check above passed.
        return (ok, string.Join(", ", notes));
    }

    /// <summary>Whether the library holds a capture at this path (as <c>RunState.Remembered</c>).</summary>
    bool InLibrary(string? path) => path != null && library.Search("", 500).Any(g => g.Path == path);
    }

    /// <summary>Reads a preview's picture: how many of its pixels are drawn (opaque).</summary>
    sealed class PreviewOracle(BitmapSource pic)
    {
        /// <summary>Opaque pixels of the picture; a picture that is not drawn has none.</summary>
        public int CountOpaquePixels()
        {
            // Converting to Bgra32 makes every pixel 4 bytes with alpha last, whatever the source
            // format is.
            var bgra = new FormatConvertedBitmap(pic, PixelFormats.Bgra32, null, 0);
            // One byte per channel; for example, a 100×80 picture needs 32000 bytes.
            var px = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            // A stride of width × 4 copies whole rows with no padding, matching the buffer size.
            bgra.CopyPixels(px, bgra.PixelWidth * 4, 0);
            int n = 0;
            // Starting at index 3 and stepping by 4 reads only the alpha bytes; only fully opaque
            // pixels (255) count, so partly transparent ones are left out.
            for (int i = 3; i < px.Length; i += 4) if (px[i] == 255) n++;
            return n;
        }
    }
}
