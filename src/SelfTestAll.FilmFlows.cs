/*
 * Films scripted demo flows and takes still screenshots of the app's own windows by driving the
 * real cursor over content shown through Set.ShowAsync. Each Film method moves and presses the
 * mouse through Glide, LeftButton and ClickAt. It waits for windows such as the region selector,
 * Quick Preview, the chooser or the recorder bar to become visible, and calls the camera callback
 * with a label at each moment worth recording. PointAt turns fractions of an element's size into
 * screen pixels, HoldAndDrag performs the press-hold-drag gesture, and Find and ChooserButton
 * locate controls inside visual trees. Stills instead installs hooks on CaptureService so a
 * capture runs without a user selection, then frames each window with Shot, which saves a padded
 * JPEG of the screen around it. Every Film method returns its Set to its caller, while Stills
 * disposes its own Sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Editor;
using Clip.Guides;
using Clip.Model;
using Clip.Recording;
using Clip.Share;
using Clip.Ui;
using Clip.Video;
using static Clip.Dialogs;
using WpfButton = System.Windows.Controls.Button;
using WpfPoint = System.Windows.Point;

namespace Clip;

/// <summary>Self-test filmer: writes real app screenshots plus camera-view sequences of
/// cursor-driven flows.</summary>
public static partial class SelfTestAll
{
    /// <summary>
    /// Maps a point given as fractions of an element's rendered size to a screen pixel; fx = 1, fy
    /// = 0.78 on a 400×200 element is local (400, 156). The dx, dy offsets are added after
    /// PointToScreen, so they are screen pixels, not element units.
    /// </summary>
    private static System.Drawing.Point PointAt(FrameworkElement el, double fx, double fy, double dx = 0, double dy = 0)
    {
        var p = el.PointToScreen(new WpfPoint(el.ActualWidth * fx, el.ActualHeight * fy));
        // The int casts truncate toward zero, so a screen point of 12.9 becomes 12.
        return new System.Drawing.Point((int)(p.X + dx), (int)(p.Y + dy));
    }

    /// <summary>
    /// Returns the first descendant of type T that passes ok, or null when none does; callers that
    /// use ! therefore throw if the expected control is absent.
    /// </summary>
    private static T? Find<T>(DependencyObject root, Func<T, bool> ok) where T : DependencyObject =>
        Descendants<T>(root).FirstOrDefault(ok);

    // Press at `at`, hold until region selection opens, then drag to `to` and release.
    private static async Task HoldAndDrag(System.Drawing.Point at, System.Drawing.Point to)
    {
        // The pause before pressing keeps the glide and the press apart on camera; the press is
        // held until a visible RegionSelectWindow appears or the 6000 wait ends, and the drag runs
        // either way.
        await Glide(at.X, at.Y, 700);
        await Task.Delay(250);
        LeftButton(true);
        await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible),
            6000);
        await Task.Delay(250);
        await Glide(to.X, to.Y, 900);
        await Task.Delay(200);
        LeftButton(false);
    }

    private static async Task<WpfButton?> ChooserButton(string startsWith)
    {
        // Returns null when no chooser becomes visible within the wait, and also when no button's
        // automation name starts with the prefix.
        AllInOneChooser? ch = await Until(() => Application.Current.Windows.OfType<AllInOneChooser>()
            .FirstOrDefault(w => w.IsVisible), 4000);
        if (ch is null) return null;
        await Task.Delay(150);
        // Buttons are matched by their AutomationProperties name rather than their content, with a
        // missing name treated as empty so StartsWith never sees null.
        return Find<WpfButton>(ch, b => (AutomationProperties.GetName(b) ?? "").StartsWith(startsWith));
    }

    /// <summary>Shows the error mock, holds to start a capture, drags over the error card
    /// and saves it from Quick Preview.</summary>
    private static async Task<Set> FilmCaptureAndSave(Int32Rect region, CaptureService svc,
        Func<string, Task> camera)
    {
        Set set = await Set.ShowAsync(region, Demo.MockError(), true, _filmPage);
        // The error card is taken to be the grandparent of the "Deploy failed" title in the
        // logical tree; if that text is missing, the ! makes the next line throw.
        TextBlock b = Find<TextBlock>(set.App, t => t.Text == "Deploy failed")!;
        FrameworkElement cardBox = (FrameworkElement)((FrameworkElement)b.Parent).Parent;
        // Parks the cursor near the bottom left of the region so the opening frame shows it away
        // from the card.
        MouseTo(region.X + 260, region.Y + region.Height - 90);
        await camera("start");
        await Task.Delay(600);

        // The drag starts 6 pixels up and left of the card's top-left corner, so the selection
        // fully encloses the card's edge.
        System.Drawing.Point from = PointAt(cardBox, 0, 0, -6, -6);
        await Glide(from.X, from.Y, 800);
        await Task.Delay(300);
        // The press is done by hand instead of through HoldAndDrag so the "capture-hold" frame can
        // be taken while the button is still down, 1900 after the press.
        LeftButton(true);
        await Task.Delay(1900);
        await camera("capture-hold");

        await Until(() => Application.Current.Windows.OfType<RegionSelectWindow>().FirstOrDefault(w => w.IsVisible),
            6000);
        await Task.Delay(250);

        // The drag ends 6 pixels right of the card and at 78% of its height, so the selection
        // covers the card's top part but not its bottom.
        var to = PointAt(cardBox, 1, 0.78, 6);
        await Glide(to.X, to.Y, 900);
        await Task.Delay(200);
        LeftButton(false);

        QuickPreview? pv = await Until(() =>
        {
            // Quick Preview is read through its static Current and counts only once it is visible,
            // so a window that exists but is not yet shown keeps the wait going.
            QuickPreview? w = QuickPreview.Current;
            return w != null && w.IsVisible ? w : null;
        }, 6000);
        await Task.Delay(1200);
        await camera("capture-preview");

        if (pv != null)
        {
            // The target file name is assigned before Save is clicked, so it is already in place
            // when the click is handled.
            _nextSave = Path.Combine(_dir, "Deploy failed.png");
            await ClickAt(pv.SaveButton, 550);
        }

        await Task.Delay(700);
        await camera("capture-saved");
        await Task.Delay(1700);
        return set;
    }

    /// <summary>Captures the error card with a held drag and links it from Quick Preview.</summary>
    private static async Task<Set> FilmCaptureAndLink(Int32Rect region, CaptureService svc, Func<string, Task> camera)
    {
        Set set = await Set.ShowAsync(region, Demo.MockError(), true, _filmPage);
        TextBlock b = Find<TextBlock>(set.App, t => t.Text == "Deploy failed")!;
        FrameworkElement cardBox = (FrameworkElement)((FrameworkElement)b.Parent).Parent;
        MouseTo(region.X + 260, region.Y + region.Height - 90);
        await camera("start");
        await Task.Delay(500);

        // The same rectangle as FilmCaptureAndSave, but done through HoldAndDrag, since no frame
        // is taken during the hold.
        await HoldAndDrag(PointAt(cardBox, 0, 0, -6, -6), PointAt(cardBox, 1, 0.78, 6));

        await Task.Delay(900);
        await camera("capture-chooser");

        // Quick Preview opens after the drag; press Link and wait until the link is there.
        QuickPreview? pv = await Until(() =>
        {
            QuickPreview? w = QuickPreview.Current;
            return w != null && w.IsVisible ? w : null;
        }, 6000);
        await Task.Delay(1100);
        if (pv != null)
        {
            await ClickAt(pv.LinkButton, 550);
            // Waits up to 15000 for LastLink to become non-null, so the "capture-link" frame is
            // taken after the link exists, or after the wait runs out.
            await Until(() => pv.LastLink, 15000);
        }

        await Task.Delay(400);
        await camera("capture-link");
        await Task.Delay(1800);
        return set;
    }

    // Region to select on demo banners: just the visible strip, a little past its edges
    private static (System.Drawing.Point From, System.Drawing.Point To) BannerArea(Set set)
    {
        // The banner is found by its title's visual parent, not its logical Parent as for the
        // error card.
        TextBlock? title = Find<TextBlock>(set.App, t => t.Text.StartsWith("Payment failed"));
        FrameworkElement? box = title == null ? null : (FrameworkElement)VisualTreeHelper.GetParent(title);
        // Without a "Payment failed" title, fixed fractions of the whole app are used: from 5%
        // across and 12% down to 60% across and half way down.
        if (box is null) return (PointAt(set.App, 0.05, 0.12), PointAt(set.App, 0.6, 0.5));
        // The end point reaches 14 pixels past the banner's right edge and 150 below its bottom,
        // so the selection takes in the strip below the banner too.
        return (PointAt(box, 0, 0, -10, -12), PointAt(box, 1, 1, 14, 150));
    }

    /// <summary>Capture a persistent app card through the normal region-selection flow.</summary>
    private static async Task<Set> FilmTakePicture(Int32Rect region, CaptureService svc, Func<string, Task> camera)
    {
        Set set = await Set.ShowAsync(region, Demo.MockBilling(), true, _filmPage);
        MouseTo(region.X + region.Width / 2, region.Y + region.Height - 140);
        await camera("start");
        await Task.Delay(800);
        var (from, to) = BannerArea(set);
        await HoldAndDrag(from, to);
        QuickPreview? pv = await Until(() =>
        {
            QuickPreview? w = QuickPreview.Current;
            return w != null && w.IsVisible ? w : null;
        }, 6000);
        // The Quick Preview found here is only used for its Save button; if none appears, no save
        // is attempted and the film still ends after the delay.
        await Task.Delay(1500);                       // Quick Preview shown
        await camera("film-picture-card");
        if (pv != null)
        {
            _nextSave = Path.Combine(_dir, "Payment failed.png");
            await ClickAt(pv.SaveButton, 700);
        }

        await Task.Delay(2200);
        return set;
    }

    /// <summary>Record the billing mock through the All-in-one chooser's video path.</summary>
    private static async Task<Set> FilmTakeVideo(Int32Rect region, CaptureService svc, Func<string, Task> camera)
    {
        Set set = await Set.ShowAsync(region, Demo.MockBilling(), true, _filmPage);
        MouseTo(region.X + region.Width / 2, region.Y + region.Height - 140);

        var (from, to) = BannerArea(set);
        await camera("start");
        await Task.Delay(600);
        await HoldAndDrag(from, to);
        // Waits for Quick Preview to appear but discards the result; the chooser is then read from
        // svc.LastChooser rather than from the open windows.
        await Until(() =>
        {
            QuickPreview? w = QuickPreview.Current;
            return w != null && w.IsVisible ? w : null;
        }, 6000);
        await Task.Delay(1100);
        AllInOneChooser? ch = svc.LastChooser;
        if (ch != null)
        {
            await ClickAt(ch.VideoKind, 650);
            RecordCard? card = await Until(() =>
            {
                RecordCard? w = svc.LastRecordCard;
                // ActualWidth > 0 requires the card to have been laid out, so its Record button
                // has a screen position before ClickAt uses it.
                return w != null && w.IsVisible && w.ActualWidth > 0 ? w : null;
            }, 4000);
            await Task.Delay(1600);
            await camera("film-video-card");
            if (card != null) await ClickAt(card.RecordButton, 700);
            RecorderBar? rec = await Until(() => Application.Current.Windows.OfType<RecorderBar>()
                .FirstOrDefault(b => b.IsVisible), 6000);
            // The recorder runs for this delay after its bar becomes visible, before Stop is
            // pressed, which sets the length of the filmed recording.
            await Task.Delay(5200);
            WpfButton? stop = rec == null ? null : Find<WpfButton>(rec,
                b => { string n = AutomationProperties.GetName(b); return n == "Stop" || n == "■ Stop"; });
            if (stop != null) await ClickAt(stop, 600);
            await Task.Delay(2500);
        }

        return set;
    }

    // Flash a toast over the billing mock and let it fade, then drag over the app, press
    // Rewind in the chooser and play the rewound clip.
    private static async Task<Set> FilmRewind(Int32Rect region, CaptureService svc, Func<string, Task> camera)
    {
        FrameworkElement app = Demo.MockBilling();
        Set set = await Set.ShowAsync(region, app, true, _filmPage);
        // The toast starts at opacity 0 and sits top right, 110 down and 60 in from the right
        // edge, so it is in the tree but invisible until animated.
        var toast = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 35, 40)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 16, 22, 16),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 110, 60, 0),
            Opacity = 0,
        };
        toast.Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.3 };
        var lines = new StackPanel();
        lines.Children.Add(new TextBlock
        {
            Text = "Payout sent to the wrong account",
            Foreground = Brushes.White,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
        });
        lines.Children.Add(new TextBlock
        {
            Text = "Transfer TR-55190 · €12,400.00 · Undo within 10 seconds",
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(201, 205, 211)),
            FontSize = 17,
            Margin = new Thickness(0, 6, 0, 0),
        });
        toast.Child = lines;
        ((Panel)set.App).Children.Add(toast);
        await Task.Delay(300);

        // ScreenMemory is stopped and started with 30 before the camera starts and before the
        // toast fades in, so the flash happens after the restart.
        ScreenMemory.Stop();
        ScreenMemory.Start(30);
        MouseTo(region.X + 300, region.Y + region.Height - 120);
        await camera("start");
        await Task.Delay(1100);

        toast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        await Task.Delay(1500);
        // The fade-out starts 1500 after the fade-in began, so the toast is fully visible for
        // about 1.3 s before it disappears.
        toast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250)));
        await Task.Delay(1200);

        // The drag covers most of the app, from 6%/9% to 97%/66% of its size, where the toast had
        // been shown.
        await HoldAndDrag(PointAt(set.App, 0.06, 0.09), PointAt(set.App, 0.97, 0.66));
        WpfButton? rewind = await ChooserButton("Rewind");
        await Task.Delay(900);
        await camera("rewind-chooser");
        if (rewind != null) await ClickAt(rewind, 550);

        VideoWindow? player = await Until(() => Application.Current.Windows.OfType<VideoWindow>()
            .FirstOrDefault(w => w.IsVisible), 15000);
        if (player != null)
        {
            // set.Scale converts the region's pixels to WPF units; with a region at x 1920 and
            // scale 1.5 the player's left is 1280 + 36.
            double k = set.Scale;
            player.Left = region.X / k + 36;
            player.Top = region.Y / k + 18;
            // Subtracting twice the left and top offsets leaves an equal 36-unit margin on both
            // sides and 18 on top and bottom.
            player.Width = region.Width / k - 72;
            player.Height = region.Height / k - 36;
            player.Activate();
            await Task.Delay(900);
            // The Play button is matched by its string content, so a button whose content is not
            // that exact string is not found and nothing is clicked.
            WpfButton? play = Find<WpfButton>(player, b => b.Content as string == "▶ Play");
            if (play != null) await ClickAt(play, 650);
            await Task.Delay(1300);
            await camera("rewind-playing");
            await Task.Delay(2600);
        }

        return set;
    }

    private static async Task<Set> FilmMarkup(Int32Rect region, CaptureService svc, Func<string, Task> camera)
    {
        // The screen behind the editor is plain white, so only the editor window shows in the
        // film.
        Set set = await Set.ShowAsync(region, new Border { Background = Brushes.White }, true, _filmPage);
        // The billing mock is rendered to a 1400×860 image that becomes the editor's document;
        // annotation coordinates below are in that image's pixels.
        var shot = Demo.RenderElement(Demo.MockBilling(), 1400, 860);
        var doc = new ClipDocument { Original = shot, Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud" } };
        Clip.Editor.EditorWindow ed = svc.OpenEditor(doc);
        double f = set.Scale;
        ed.WindowState = WindowState.Normal;
        // Dividing by set.Scale converts the pixel region to WPF units, so the editor exactly
        // covers the filmed region.
        ed.Left = region.X / f;
        ed.Top = region.Y / f;
        ed.Width = region.Width / f;
        ed.Height = region.Height / f;
        await Task.Delay(1200);
        MouseTo(region.X + region.Width - 120, region.Y + region.Height - 80);
        await camera("start");
        await Task.Delay(700);
        var tour = new AnnotationTour { surface = ed.Surface, shot = shot };

        // Each Place also gets a point on or inside its annotation; the first redaction spans x
        // 112 to 560 and y 400 to 428 and is given (330, 414).
        await tour.Place(new Annotation { Kind = ShapeKind.Arrow, X1 = 1060, Y1 = 250, X2 = 860, Y2 = 160, Color = "#E5484D", Stroke = 8 },
            1060, 250);
        await tour.Place(new Annotation { Kind = ShapeKind.Step, X1 = 92, Y1 = 118, X2 = 92, Y2 = 118, Step = 1 },
            92, 118);
        await tour.Place(new Annotation { Kind = ShapeKind.Redact, Redact = RedactStyle.Blackout, X1 = 112, Y1 = 400, X2 = 560, Y2 = 428, Reason = "card" },
            330, 414);
        await tour.Place(new Annotation { Kind = ShapeKind.Redact, Redact = RedactStyle.Blackout, X1 = 112, Y1 = 496, X2 = 640, Y2 = 522, Reason = "key" },
            380, 509);
        await tour.Place(new Annotation { Kind = ShapeKind.Text, X1 = 1080, Y1 = 262, X2 = 1340, Y2 = 320, Text = "Card declined", FontSize = 30, Color = "#E5484D" },
            1150, 290);
        await Task.Delay(900);
        await camera("markup-done");
        await Task.Delay(900);
        // The editor is marked clean after the tour, with the annotations left in place.
        ed.MarkClean();
        return set;
    }

    private static async Task<string> Stills(string outDir, Int32Rect region, CaptureService svc)
    {
        var log = new StringBuilder();

        // 1) The bug report window, opened from a capture of the error card.
        Set set = await Set.ShowAsync(region, Demo.MockError(), true, _filmPage);
        try
        {
            FrameworkElement cardBox = (FrameworkElement)((FrameworkElement)Find<TextBlock>(set.App, t => t.Text == "Deploy failed")!.Parent).Parent;
            // Unlike the films, the selection uses the card's exact bounds with no padding.
            var (from, to) = (PointAt(cardBox, 0, 0), PointAt(cardBox, 1, 1));
            Int32Rect vs = ScreenCapture.VirtualScreen;

            // The rectangle is shifted by the virtual-screen origin because the hook's selection
            // is relative to the virtual screen, while PointAt returns screen coordinates; with a
            // monitor left of the primary, vs.X is negative and an unshifted rectangle would land
            // off target.
            svc.SelectHook = (_, _, _) => new Selection(new Int32Rect(from.X - vs.X, from.Y - vs.Y, to.X - from.X, to.Y - from.Y), null, null);
            // With these hooks set, HoldCaptureAsync takes its selection, chooser answer and bug
            // window from this code rather than from user input.
            svc.AllInOneHook = () => "Bug";
            BugReportWindow? bw = null;
            svc.BugWindowHook = w => bw = w;

            TextBlock? retry = Find<TextBlock>(set.App, x => x.Text.StartsWith("Retry"));
            // If a "Retry" text exists it is clicked first, with a pause after, so the card is
            // captured after that click.
            if (retry != null) { await ClickAt(retry, 400); await Task.Delay(800); }
            await svc.HoldCaptureAsync(from, null);

            // The hooks are cleared right after the capture so later captures use the normal flow.
            svc.SelectHook = null;
            svc.AllInOneHook = null;
            svc.BugWindowHook = null;

            if (bw != null)
            {
                bw.Show();
                await Task.Delay(800);
                var boxes = Descendants<TextBox>(bw).Where(t => t.IsVisible).ToList();
                // The first three visible text boxes, in tree order, get title, steps and expected
                // text; with fewer than three, the window is shot with its fields as they are.
                if (boxes.Count >= 3)
                {
                    boxes[0].Text = "Deploy fails with ETIMEDOUT after Retry";
                    boxes[1].Text = "Clicked Retry on build #4812. It spins for 30 s, then fails the same way.";
                    boxes[2].Text = "The build goes out to production.";
                }
                await Shot(bw, set, 760, 740, Path.Combine(outDir, "bug.jpg"));
                bw.Close();
                log.Append("bug.jpg ");
            }
        }
        finally
        {
            set?.Dispose();
        }

        // 2) The guide window.
        set = await Set.ShowAsync(region, new Border { Background = Brushes.White }, false, _filmPage);
        try
        {
            // Each of the three mocks is rendered at 1400×860 as a document for the guide window;
            // the guide has three steps.
            List<ClipDocument> docs = new[] { Demo.MockChat(), Demo.MockError(), Demo.MockBilling() }
                .Select(m => new ClipDocument { Original = Demo.RenderElement(m, 1400, 860) })
                .ToList();
            var guide = new Guide("How to retry a failed deploy", "3 steps recorded with Solvivan.",
                [
                    new("Open the deploy alert in the “#support” channel.", null),
                    new("Click “Retry” on the failed build.", "Only maintainers see Retry."),
                    new("Check the payment method in “Billing settings”.", null),
                ]);
            var gw = new GuideWindow(guide, docs, Path.Combine(_dir, "guide"));
            gw.Show();
            await Shot(gw, set, 900, 640, Path.Combine(outDir, "guide.jpg"));
            gw.Close();
            log.Append("guide.jpg");
        }
        finally
        {
            set?.Dispose();
        }

        return "stills: " + log?.ToString();
    }

    private static async Task Shot(Window w, Set set, double width, double height, string file)
    {
        // The window is centred in the work area at the given size and made topmost so nothing
        // covers it during the capture.
        Rect wa = Theme.WorkArea();
        w.WindowState = WindowState.Normal;
        w.Width = width;
        w.Height = height;
        w.Left = wa.Left + (wa.Width - width) / 2;
        w.Top = wa.Top + (wa.Height - height) / 2;
        w.Topmost = true;
        w.Activate();
        // The delay lets the window finish showing before its bounds are read and the screen is
        // captured.
        await Task.Delay(1800);

        Clip.Capture.Native.RECT r = Clip.Capture.Native.FrameBounds(new WindowInteropHelper(w).Handle);
        const int pad = 48;
        System.Drawing.Rectangle primary = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        // The capture box is the window's bounds from FrameBounds widened by 48 on each side but
        // clamped to the primary screen; a frame whose left is 20 gives max(0, -28) = 0 on a
        // primary screen starting at 0.
        int l = Math.Max(primary.Left, r.Left - pad), t = Math.Max(primary.Top, r.Top - pad);
        int ri = Math.Min(primary.Right, r.Right + pad), b = Math.Min(primary.Bottom, r.Bottom + pad);
        Int32Rect box = new(l, t, ri - l, b - t);
        var src = ScreenCapture.CaptureRect(box);
        // The captured screen area is saved as a single-frame JPEG at quality 90, and File.Create
        // replaces any file already at that path.
        var enc = new JpegBitmapEncoder { QualityLevel = 90 };
        enc.Frames.Add(BitmapFrame.Create(src));
        using FileStream fs = File.Create(file);
        enc.Save(fs);
    }
}
