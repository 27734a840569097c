/*
 * Drives the real app with simulated mouse input to check the hold-and-drag chooser, the quick
 * preview that drops under it, right-click and ✕ cancelling, the Record bar, and a held press that
 * goes straight to a picture. Two helpers press at an offset from the centre point (cx, cy), drag
 * out a 200x120 area once the selection window shows, and wait for a chooser. Each check returns
 * an (ok, detail) pair whose detail lists every sub-check. Smooth and RightClickCancels load
 * AiSettings first to save back in their finally, turn HoldPreview on, and clear svc.AllInOneHook.
 * Their finally sets the hook to return "Image", the hook HoldPreview also sets.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Model;
using Clip.Recording;
using Clip.Ui;
using Clip.Video;
using Microsoft.Win32;

namespace Clip;

public static partial class SelfTestAll
{
    sealed partial class HoldScene
    {
    /// <summary>
    /// Read by Smooth to count the videos before and after Rewind; it must be assigned before
    /// Smooth runs.
    /// </summary>
    public Clip.Library.ClipLibrary library;

    /// <summary>The real chooser, open on screen (waits for it).</summary>
    internal async Task<AllInOneChooser?> DraggedChooser()
    {
        // Wait until no chooser is left on screen.
        await Until(() => Application.Current.Windows.OfType<AllInOneChooser>().Any(w => w.IsVisible) ? null : "clear", 3000);
        // Remembered so the wait at the end only accepts a different chooser; a chooser from an
        // earlier step would otherwise pass at once.
        var before = svc!.LastChooser;
        // Start point 120 px left of and 70 px above the centre; the drag below ends at (cx + 80,
        // cy + 50).
        MouseTo(cx - 120, cy - 70);
        await Task.Delay(150);
        LeftButton(true);
        // Drag out a small area once the selection window is up.
        await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 5000);
        // Ten steps of 20 by 12 px make a 200x120 area, moved in small steps so the selection sees
        // a drag rather than a jump.
        for (var i = 1; i <= 10; i++)
        {
            MouseTo(cx - 120 + 20 * i, cy - 70 + 12 * i);
            await Task.Delay(30);
        }
        // Pause before releasing so the last move is taken before the button comes up.
        await Task.Delay(150);
        LeftButton(false);
        // A new chooser, not the one that was there before.
        return await Until(() =>
        {
            var ch = svc!.LastChooser;
            // Visible and not the same instance as before; the caller treats null as no chooser
            // after 4 s.
            return ch != null && ch.IsVisible && ch != before ? ch : null;
        }, 4000);
    }

    /// <summary>The chooser, open on screen and not busy (waits for it).</summary>
    internal async Task<AllInOneChooser?> ReadyChooser()
    {
        // Same drag as DraggedChooser, but the result is any visible chooser that isn't busy, with
        // no check against an earlier instance.
        await Until(() => Application.Current.Windows.OfType<AllInOneChooser>().Any(w => w.IsVisible) ? null : "clear", 3000);
        MouseTo(cx - 120, cy - 70);
        await Task.Delay(150);
        LeftButton(true);
        await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 5000);
        for (var i = 1; i <= 10; i++)
        {
            MouseTo(cx - 120 + 20 * i, cy - 70 + 12 * i);
            await Task.Delay(30);
        }
        await Task.Delay(150);
        LeftButton(false);
        // Waiting on IsWorking being false means the tiles and buttons can be clicked at once by
        // the caller.
        return await Until(() =>
            Application.Current.Windows.OfType<AllInOneChooser>().FirstOrDefault(w => w.IsVisible && !w.IsWorking), 4000);
    }

    /// <summary>
    /// The moment the choice is made, the picture goes up at once, under the
    /// bar, rather than hanging there while it's taken or saved. And when it
    /// was a video, the chooser stays on screen showing what it's saying and
    /// closes when the recording does.
    /// </summary>
    public async Task<(bool ok, string detail)> Smooth(Window win)
    {
        // keep is saved back in the finally, so the HoldPreview change below only lasts for this
        // check.
        var keep = AiSettings.Load();
        var set = AiSettings.Load();
        set.HoldPreview = true;
        set.Save();
        svc!.AllInOneHook = null;
        // Any preview left on screen would pass the wait below straight away, so it is closed
        // first.
        QuickPreview.Current?.Dismiss();
        try
        {
            // Held true through the drag and the screenshot, and set back to false on both early
            // returns and once the screenshot is written.
            Exclusion.Filming = true;
            var ch = await DraggedChooser();
            if (ch == null) { Exclusion.Filming = false; return (false, "no chooser"); }
            // ActualWidth > 0 makes sure the preview is laid out, so the position sums below use
            // real sizes.
            var pv = await Until(() =>
            {
                var p = QuickPreview.Current;
                return p != null && p.IsVisible && p.ActualWidth > 0 ? p : null;
            }, 4000);
            if (pv == null) { Exclusion.Filming = false; return (false, "no preview"); }
            await Task.Delay(500);

            var bar = ch.Bounds;
            // The preview window has a margin around its card, so the card's own top is the window
            // top plus the margin.
            var pad = ((FrameworkElement)pv.Content).Margin;
            double cardTop = pv.Top + pad.Top;
            double cardCentre = pv.Left + pv.ActualWidth / 2;
            // Passes only when the preview dropped down and the gap from the bar's bottom to the
            // card's top is 0 to 15 px; bar bottom 300 and card top 310 passes, card top 318
            // fails.
            bool under = pv.DroppedDown == true && cardTop - bar.Bottom is >= 0 and < 16;
            // Within 3 px of the bar's centre, or pressed against the left or right edge of the
            // work area.
            bool centred = Math.Abs(cardCentre - (bar.Left + bar.Width / 2)) < 3 || pv.Left <= Theme.WorkArea().Left + 1 || pv.Left + pv.ActualWidth >= Theme.WorkArea().Right - 1;
            bool barStays = ch.IsVisible;
            double pvCard = ((FrameworkElement)pv.Content).ActualWidth;
            // The card and the bar's card must be within 1.5 px of the same width.
            bool sameWidth = Math.Abs(pvCard - ch.CardWidth) < 1.5;
            try
            {
                // The picture and the bar it dropped from, below one another.
                File.WriteAllBytes(Path.Combine(_dir, "smooth-dropdown.png"), ClipFile.EncodePng(ScreenCapture.CaptureVirtualScreen()));
            }
            catch { }
            Exclusion.Filming = false;

            // Close it; the bar must go with it.
            pv.Dismiss();
            await Until(() => ch.IsVisible ? null : "closed", 2000);
            bool together = !ch.IsVisible;
            await Settle();

            // The second time, Rewind: the chooser says it's making the video,
            // and closes when the video is made.
            var ch2 = await DraggedChooser();
            if (ch2 == null) return (false, "no chooser the second time");
            // Video count before Rewind, newest first, up to 500; the wait further down looks for
            // it to go up.
            int videos = library!.Search("", 500, "video", null, null, null, null, "newest").Count;
            // Windows already open, so only the ones Rewind opens are closed afterwards.
            var opened = Application.Current.Windows.OfType<VideoWindow>().ToList();
            ClickTile(ch2, "Rewind");
            await Task.Delay(120);
            // Read 120 ms after the click while the chooser is still up; null if it had already
            // closed.
            string? working = ch2.IsVisible ? ch2.WorkingText : null;
            if (ch2.IsVisible) Snap(ch2, "smooth-working.png");
            // Up to 15 s for a new video to appear in the library.
            await Until(() => library.Search("", 500, "video", null, null, null, null, "newest").Count > videos ? "yes" : null, 15000);
            await Until(() => ch2.IsVisible ? null : "closed", 3000);
            bool closed = !ch2.IsVisible;
            // Close the video windows it opened.
            foreach (var v in Application.Current.Windows.OfType<VideoWindow>().Where(v => !opened.Contains(v)).ToList()) v.Close();

            // Every flag must hold and the bar must have shown exactly "Making the video…".
            return (under && centred && barStays && sameWidth && together && working == "Making the video…" && closed,
                $"picture at once {cardTop - bar.Bottom:0} px under the bar={under}, centred={centred}, " +
                $"card as wide as the bar ({pvCard:0}/{ch.CardWidth:0})={sameWidth}, " +
                $"bar stays while it's open={barStays}, both close together={together}; " +
                $"Rewind: bar said \"{working}\", closed when the video was ready={closed}");
        }
        finally
        {
            // Runs on the early returns too, putting back the settings and the Image hook.
            keep.Save();
            svc!.AllInOneHook = () => "Image";
        }
    }

    /// <summary>
    /// A right-click clears the chooser without reaching the program underneath,
    /// the chooser's ✕ cancels, and a right-click cancels the Record bar too.
    /// </summary>
    public async Task<(bool ok, string detail)> RightClickCancels(Window win)
    {
        var keep = AiSettings.Load();
        var set = AiSettings.Load();
        set.HoldPreview = true;
        set.Save();
        svc!.AllInOneHook = null;
        var notes = new List<string>();
        bool ok = true;
        // Counts right-button-ups that reach the test window, through the handler added below and
        // removed in the finally.
        int rights = 0;
        // Adds name=pass to the notes and ANDs it into ok, so one failure fails the check but
        // every sub-check is still reported.
        void Check(string what, bool pass)
        {
            notes.Add($"{what}={pass}");
            ok &= pass;
        }
        MouseButtonEventHandler count = (_, _) => rights++;
        win.MouseRightButtonUp += count;
        try
        {
            var ch = await ReadyChooser();
            if (ch == null) return (false, "no choices");
            await Task.Delay(300);
            // Right-click away from the dragged area, which ends at (cx + 80, cy + 50).
            MouseTo(cx + 180, cy + 120);
            await Task.Delay(100);
            RightClick();
            await Until(() => ch.IsVisible ? null : "gone", 2000);
            await Task.Delay(300);
            Check("cleared", !ch.IsVisible);
            // Still zero means the right-click that cleared the chooser never reached the window
            // underneath.
            Check("program underneath got no right-click", rights == 0);
            await Task.Delay(300);
            // With no chooser up, this one must reach the window, taking the count to 1.
            RightClick();
            await Task.Delay(300);
            Check("later right-clicks reach the program", rights == 1);

            ch = await ReadyChooser();
            if (ch == null) return (false, "no choices (2) | " + string.Join(", ", notes));
            Click(FindButton(ch, "Cancel"));
            // Long enough for the cancel to close the chooser and any preview before both are
            // checked.
            await Task.Delay(1200);
            var pv = QuickPreview.Current;
            Check("quick ✕ → cancelled, no picture left", !ch.IsVisible && !(pv != null && pv.IsVisible));
            await Settle();

            var scr = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
            // Primary work area inset 2 px at each side and 60 px from the top, at most 500 px
            // high; a 1920x1040 area at 0,0 gives 2,60 1916x500.
            var area = new Int32Rect(scr.X + 2, scr.Y + 60, scr.Width - 4, Math.Min(500, scr.Height - 200));
            // Kept so that, after the bar is cancelled, the task having ended can stand for
            // nothing being recorded.
            Task rec = svc.RecordRegionAsync(RecordFormat.Mp4, area, "wide", "test", AiSettings.Load().Capture, false, null);
            var bar = await Until(() =>
                Application.Current.Windows.OfType<RecorderBar>().FirstOrDefault(b => b.IsVisible), 6000);
            if (bar == null) return (false, "no Record bar | " + string.Join(", ", notes));
            await Task.Delay(500);
            var dpi = VisualTreeHelper.GetDpi(bar);
            // The work area is in device pixels while the bar's Left and ActualWidth are in WPF
            // units, so it is divided by the DPI scale; 1920 px at 150% becomes 1280.
            var work = new Rect(scr.X / dpi.DpiScaleX, scr.Y / dpi.DpiScaleY, scr.Width / dpi.DpiScaleX, scr.Height / dpi.DpiScaleY);
            // Both bar edges within the work area, with 1 px of slack for rounding.
            bool fits = bar.Left >= work.Left - 1 && bar.Left + bar.ActualWidth <= work.Right + 1;
            Snap(bar, "record-bar-wide.png");
            Check($"bar {bar.ActualWidth:0} px wide fits the screen ({work.Width:0})", fits);
            Check("Record and Cancel on screen", FindButton(bar, "● Record") != null && FindButton(bar, "Cancel") != null);
            await Task.Delay(300);
            // Baseline so the check below looks only at this right-click.
            int r0 = rights;
            MouseTo(cx + 180, cy + 120);
            await Task.Delay(100);
            RightClick();
            await Until(() => bar.IsVisible ? null : "gone", 2000);
            await Task.Delay(300);
            Check("right-click cancels the Record bar", !bar.IsVisible);
            Check("…without a menu underneath", rights == r0);
            // Waits at most 5 s; a recording still running after that counts as a failure.
            await Task.WhenAny(rec, Task.Delay(5000));
            Check("nothing recorded", rec.IsCompleted);
            return (ok, string.Join(", ", notes));
        }
        finally
        {
            win.MouseRightButtonUp -= count;
            keep.Save();
            svc!.AllInOneHook = () => "Image";
        }
    }

    /// <summary>A held press opens the selection, and the drag becomes a picture taken under the pressed button.</summary>
    public async Task<(bool ok, string detail)> HoldPreview(Window win)
    {
        // With the hook answering "Image", the hold goes to an editor window, which is what this
        // check waits for.
        svc!.AllInOneHook = () => "Image";
        var editorsBefore = Application.Current.Windows.OfType<EditorWindow>().ToList();
        // Baselines: the hold must fire exactly once, and only errors raised during this check are
        // listed.
        int triggersBefore = svc.Hold.Triggers;
        int errorsBefore = Errors.Count;
        MouseTo(cx, cy);
        await Task.Delay(120);

        LeftButton(true);
        var sw = Stopwatch.StartNew();
        // 450 ms into the hold, with the button still down.
        await Task.Delay(450);

        // Paint the pressed colour while the button is still down.
        bg.Background = new SolidColorBrush(Color.FromRgb(30, 170, 80));
        await Until(() => svc.Hold.RingVisible ? "ring" : null, 3000);
        bool ring = svc.Hold.RingVisible;
        var overlay = await Until(() =>
            Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 3000);
        // Seconds from the press until the selection window showed.
        double selectAt = sw.ElapsedMilliseconds / 1000.0;
        if (overlay == null)
        {
            // Releases the button so the mouse isn't left held down when giving up.
            LeftButton(false);
            return (false, $"no selection after {selectAt:0.0}s (ring at 2.3s={ring})");
        }
        bool heldStart = overlay.HeldStart;

        // The same ten 20 by 12 px steps from the press point, giving the 200x120 size checked
        // within 6 px below.
        for (int i = 1; i <= 10; i++) { MouseTo(cx + 20 * i, cy + 12 * i); await Task.Delay(30); }
        await Task.Delay(150);
        LeftButton(false);

        var ed = await Until(() => Application.Current.Windows.OfType<EditorWindow>().FirstOrDefault(), 6000);
        bool overlayStillOpen = Application.Current.Windows.OfType<RegionSelectWindow>().Any(w => w.IsVisible);
        string extra = "";
        if (ed == null)
        {
            extra = $" | no editor: overlay still open={overlayStillOpen}, " +
                    $"errors={string.Join(";", Errors.Skip(errorsBefore))}, " +
                    $"last={svc.LastQuickCapture?.Original.PixelWidth}";
        }
        if (overlayStillOpen)
        {
            // Closes selection windows left open so later checks start clear.
            foreach (var w in Application.Current.Windows.OfType<RegionSelectWindow>().ToList()) w.Close();
        }
        // The picture's colour — it was captured UNDER the pressed button.
        BitmapSource? src = ed?.Document?.Original;
        // Stays all zero when there is no picture, which makes red false.
        var px = new byte[4];
        if (src != null)
        {
            var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            var dpi = VisualTreeHelper.GetDpi(btn);
            // Samples one pixel 45% across and 42% down the button's size in device pixels,
            // clamped inside the picture; a 100x50 button at 125% gives (56, 26).
            bgra.CopyPixels(new(Math.Min(src.PixelWidth - 1, (int)(btn.ActualWidth * 0.45 * dpi.DpiScaleX)),
                Math.Min(src.PixelHeight - 1, (int)(btn.ActualHeight * 0.42 * dpi.DpiScaleY)), 1, 1), px, 4, 0);
        }
        // Bgra32 keeps bytes as blue, green, red, alpha, so px[2] is red and px[1] green.
        bool red = px[2] > 150 && px[1] < 100;
        // And the file it was sent through.
        if (src != null) File.WriteAllBytes(Path.Combine(_dir, "hold-picture.png"), ClipFile.EncodePng(src));
        string under = svc.Hold.LastTarget;
        var heldFrame = svc.Hold.LastFrame;
        if (heldFrame != null) File.WriteAllBytes(Path.Combine(_dir, "hold-frame.png"), ClipFile.EncodePng(heldFrame));
        Close(ed);
        await Settle();

        // Zero clicks means the press that opened the selection never went through as a click on
        // the button.
        bool notClicked = clicks == 0;
        bool ok = ring && heldStart && src != null &&
                  Math.Abs(src.PixelWidth - 200) <= 6 && Math.Abs(src.PixelHeight - 120) <= 6 &&
                  red && notClicked && svc.Hold.Triggers == triggersBefore + 1;
        return (ok, $"ring visible at 0.75 s={ring}, selection after {selectAt:0.0} s, " +
                    $"button still held into the selection={heldStart}, " +
                    $"picture {src?.PixelWidth}x{src?.PixelHeight} (dragged 200x120), " +
                    $"colour then=rgb({px[2]},{px[1]},{px[0]}) (red = when pressed), " +
                    $"pressed button clicked={!notClicked}{extra}, under the press: {under}, " +
                    $"test window {win.ActualWidth:0}x{win.ActualHeight:0} at {win.Left:0},{win.Top:0} " +
                    $"topmost={win.Topmost}, press at {cx},{cy}" +
                    (strays.Length > 0 ? $" (hid on-top windows left by earlier checks: {strays})" : "") +
                    $" | visible at start: {allVisible}");
    }
    }
}
