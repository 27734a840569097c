using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Model;
using Clip.Recording;
using Clip.Ui;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Clip;

/// <summary>
/// Self tests for the overlays: the first-run tour, where the all-in-one
/// chooser lands next to a selection and the pointer, and the corner preview
/// that a hold leaves behind.
/// </summary>
public static partial class SelfTestAll
{
    sealed partial class HoldScene
    {
    /// <summary>
    /// A brand-new user: start the tour and its Try card is on screen. Then hold
    /// out a region — the tour moves on to its Got it card, which has to mention
    /// Rewind. Finishing it is saved, and starting the tour again shows nothing.
    /// </summary>
    async Task<(bool, string)> OverlayTour()
    {
        AiSettings ai = AiSettings.Load();
        ai.TourDone = false; // a fresh install is exactly this: first run, zero taps
        ai.Save();
        svc.AllInOneHook = () => "Image"; // hold on the Image row, like a tap on it

        Tour.Begin();
        // Waits up to 3 seconds for a tour window that is actually visible. Tour.Current may be
        // set before the window is shown.
        Tour? tour = await Until(() => { var t = Tour.Current; return t is { IsVisible: true } ? t : null; }, 3000);
        await Task.Delay(300); // let the slide settle before the proof
        if (tour != null) Snap(tour, "tour-1-try.png");
        bool tried = tour?.Showing == Tour.Step.Try && tour.Headline.Text == "Try it now";

        // Hold the button down and drag out a region next to the test window.
        MouseTo(cx - 60, cy - 40);
        await Task.Delay(120);
        LeftButton(true);
        // The region window opens from the held button. The drag must not start until it is
        // visible, or the moves would be lost.
        await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible), 5000);
        // Eight steps of 15,10 drag the pointer 120×80 away from where the hold started.
        for (int i = 1; i <= 8; i++)
        {
            MouseTo(cx - 60 + 15 * i, cy - 40 + 10 * i);
            await Task.Delay(30);
        }
        await Task.Delay(120);
        LeftButton(false);

        // Only the Got it step counts. The Try card may still be visible while the capture
        // finishes.
        Tour? got = await Until(() => { var t = Tour.Current; return t is { IsVisible: true } && t.Showing == Tour.Step.GotIt ? t : null; }, 8000);
        await Task.Delay(300);
        if (got != null) Snap(got, "tour-2-gotit.png");
        bool taught = got?.Body.Text.Contains("Rewind") == true;
        // Raising Click directly finishes the tour without any pointer movement over the card.
        got?.MainButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Settle();
        bool persisted = AiSettings.Load().TourDone;

        // Once finished, starting the tour again must show nothing.
        Tour.Begin();
        await Settle();
        bool done = Tour.Current == null;
        foreach (var e in Application.Current.Windows.OfType<EditorWindow>().ToList()) e.Close();
        QuickPreview.Current?.Dismiss();
        bool ok = tried && got != null && taught && persisted && done;
        return (ok, $"try card={tried}, after the hold \"{got?.Headline.Text}\" mentions Rewind={taught}, done saved={persisted}, not shown again={done}");
    }

    /// <summary>
    /// The all-in-one chooser is placed next to the pointer, beside the selection
    /// rather than over it, and flips to stay on screen at the bottom edge. Then
    /// the real window is asked for and has to land at the pointer.
    /// </summary>
    async Task<(bool, string)> ChooserPlacement()
    {
        Rect screen = new Rect(0, 0, 1920, 1040);
        Size size = new Size(420, 44);
        Rect sel = new Rect(300, 200, 600, 400);

        // How far the pointer is from a chooser of this size placed at the given corner.
        double Gap(Point at, Point pointer) => DistanceTo(at, size, pointer);

        Point atEnd = AllInOneChooser.Place(sel, size, new Point(900, 600), screen);
        Point atStart = AllInOneChooser.Place(sel, size, new Point(300, 200), screen);
        // This selection reaches down to 1030 with the pointer at 1030. The screen ends at 1040,
        // which leaves no room below for a 44-high chooser, so it has to flip upward.
        Point atEdge = AllInOneChooser.Place(new Rect(300, 700, 600, 330), size, new Point(900, 1030), screen);
        bool nearPointer = Gap(atEnd, new Point(900, 600)) <= 20 && Gap(atStart, new Point(300, 200)) <= 20
                           && Gap(atEdge, new Point(900, 1030)) <= 20;
        // The selection is shrunk by 2 on each side, so a chooser that only touches its edge still
        // counts as beside it.
        bool beside = !new Rect(atEnd, size).IntersectsWith(Rect.Inflate(sel, -2, -2))
                      && !new Rect(atStart, size).IntersectsWith(Rect.Inflate(sel, -2, -2));
        bool onScreen = new Rect(atEdge, size).Bottom <= screen.Bottom && new Rect(atEnd, size).Right <= screen.Right;

        MouseTo(cx + 60, cy + 40);
        await Task.Delay(80);
        Int32Rect region = new Int32Rect(cx - 200, cy - 150, 260, 190);
        // Ask is awaited before LastBounds is read, so the chooser has to be closed from outside.
        // This timer closes every open chooser half a second later so the test can read where it
        // landed.
        var closer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        closer.Tick += (_, _) => CloseChoosers(closer);
        closer.Start();
        AllInOneChooser.Ask(region, 3, System.Windows.Forms.Cursor.Position, true);
        DpiScale dpi = VisualTreeHelper.GetDpi(win);
        Rect real = AllInOneChooser.LastBounds;
        // Cursor.Position is in physical pixels while window bounds are in DIPs, so the pointer is
        // divided by the test window's DPI scale. At 150% a pointer at 1200 becomes 800.
        Point pointer = new Point((cx + 60) / dpi.DpiScaleX, (cy + 40) / dpi.DpiScaleY);
        // Passes if the window's top-left corner is within 24 DIPs of the pointer, or if the
        // window sits beside the pointer without covering it and its top edge is within 24 DIPs of
        // the pointer's height.
        bool atPointer = Gap(real.TopLeft, pointer) <= 24 || !real.Contains(pointer) && Math.Abs(real.Top - pointer.Y) <= 24;
        bool ok = nearPointer && beside && onScreen && atPointer;
        return (ok, $"next to the pointer={nearPointer}, beside the selection={beside}, flips to stay on screen={onScreen}, real window {real.Width:0}×{real.Height:0} at {real.Left:0},{real.Top:0} for pointer {pointer.X:0},{pointer.Y:0}={atPointer}");
    }

    /// <summary>
    /// With the hold preview on, a hold leaves a preview in the corner of the work
    /// area instead of opening the editor. Its Copy button puts the picture on the
    /// clipboard and closes it; a second hold's Edit button opens the editor.
    /// </summary>
    async Task<(bool, string)> HoldPreviewCorner()
    {
        AiSettings ai = AiSettings.Load();
        ai.HoldPreview = true;
        ai.Save();
        var frame = Native.FrameBounds(new WindowInteropHelper(win).Handle);
        var vs = ScreenCapture.VirtualScreen;
        svc.SelectHook = (shot, at, mode) =>
            new Selection(new Int32Rect(frame.X - vs.X, frame.Y - vs.Y, frame.Width, frame.Height), null, null);
        svc.AllInOneHook = () => "Image";
        List<EditorWindow> editors = Application.Current.Windows.OfType<EditorWindow>().ToList();

        await svc.HoldCaptureAsync(new System.Drawing.Point(cx, cy), null);
        await Settle();
        await Task.Delay(300);
        QuickPreview? preview = svc.LastPreview;
        Rect wa = Theme.WorkArea();
        // The bottom-right corner of the preview must lie within 2 DIPs of the work area's corner,
        // which leaves room for rounding.
        bool corner = preview != null && preview.IsVisible
                      && Math.Abs(preview.Left + preview.ActualWidth - wa.Right) < 2
                      && Math.Abs(preview.Top + preview.ActualHeight - wa.Bottom) < 2;
        // Counts only editors opened since the snapshot taken before the hold, so editors that
        // were already open do not fail the check.
        bool noEditor = !Application.Current.Windows.OfType<EditorWindow>().Any(e => !editors.Contains(e));
        if (preview != null)
        {
            var content = (FrameworkElement)preview.Content;
            // Renders at twice the size and 192 DPI, so the saved picture is sharp on high-DPI
            // screens.
            var bmp = new RenderTargetBitmap((int)(content.ActualWidth * 2), (int)(content.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
            bmp.Render(content);
            File.WriteAllBytes(Path.Combine(_dir, "hold-preview.png"), ClipFile.EncodePng(bmp));
        }

        // Puts text on the clipboard first, so an image found there afterward can only have come
        // from the Copy button.
        SafeClipboard.SetText("before");
        if (preview != null) Click(preview.CopyButton);
        await Settle();
        bool copied = Clipboard.ContainsImage() && preview != null && !preview.IsVisible;

        await svc.HoldCaptureAsync(new System.Drawing.Point(cx, cy), null);
        await Settle();
        await Task.Delay(300);
        QuickPreview second = svc.LastPreview;
        Click(second.EditButton);
        EditorWindow? ed = await Until(() => Application.Current.Windows.OfType<EditorWindow>().FirstOrDefault(e => !editors.Contains(e)), 5000);
        bool edited = ed != null && !second.IsVisible;
        if (ed != null) Close(ed);

        // Clears the hook and turns the hold preview off again, so later tests get the normal hold
        // that opens the editor.
        svc.SelectHook = null;
        AiSettings after = AiSettings.Load();
        after.HoldPreview = false;
        after.Save();
        bool ok = corner && noEditor && copied && edited;
        return (ok, $"corner preview={corner}, editor not forced open={noEditor}, Copy → clipboard={copied}, Edit → editor={edited}");
    }
    }
}
