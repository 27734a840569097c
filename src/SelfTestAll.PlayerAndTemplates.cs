using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Editor;
using Clip.Model;
using Clip.Text;
using Clip.Video;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Clip;

/// <summary>Self-test checks for the transcript's menus and AI summary, scrolling capture, the
/// video player's trim, save and GIF export, and templates.</summary>
public static partial class SelfTestAll {
    const int WM_MOUSEHWHEEL = 0x020E;

    /// <summary>Every menu button opens a menu that has items in it.</summary>
    internal static async Task<(bool ok, string detail)> Menus(TextWindow text) {
        var counts = new List<string>();
        foreach (var (_, menu) in text.Menus) {
            Click(menu);
            await Settle();
            // Items that are not MenuItem, such as separators, are left out of the count, so a
            // menu holding only separators shows as =0.
            counts.Add($"{menu}={text.LastMenu?.Items.OfType<MenuItem>().Count()}");
            text.LastMenu!.IsOpen = false;
        }
        // Every button has to open something that is not empty.
        return (text.Menus.Count == 8 && counts.All(c => !c.EndsWith("=0")), string.Join(", ", counts));
    }

    /// <summary>The AI menu's Summarize replaces the transcript with the model's answer when
    /// nothing is selected, and Undo brings the transcript back.</summary>
    internal static async Task<(bool ok, string detail)> TranscriptAi(TextWindow text) {
        string before = text.Editor.Text;
        text.Editor.Select(0, 0);                            // no selection → whole transcript
        OpenAndClick(text, "✦ AI", "Summarize");
        // The wait ends only once the text has changed and the transcript is enabled again, so a
        // change made partway through is not read as the answer.
        await Until<object>(() => text.IsEnabled && text.Editor.Text != before ? true : null, 10000);
        bool ok = text.Editor.Text == "OK";
        text.Editor.Undo();                                  // leave the page where it was
        // Undo counts only when the summary worked, so an undo that merely brings back unchanged
        // text does not pass.
        bool undone = ok && text.Editor.Text == before;
        return (ok && undone,
            $"summary=\"{Short(text.Editor.Text == before ? "OK" : text.Editor.Text, 120)}\", undo restored={text.Editor.Text == before}");
    }

    /// <summary>A scrolling capture of a long page stops when Escape is pressed partway down and
    /// hands the editor a picture taller than the view it was taken from.</summary>
    internal static async Task<(bool ok, string detail)> Scroll(CaptureService svc, Int32Rect vs, Action<Selection> useSelection) {
        int steps = 0;
        var page = new StackPanel { Background = Brushes.White };
        for (int i = 1; i <= 200; i++)
            page.Children.Add(new TextBlock {
                Text = $"Line {i:000} of the long page",
                FontSize = 22,
                Padding = new Thickness(12, 6, 12, 6),
                Foreground = Brushes.Black,
                Background = i % 2 == 0 ? new SolidColorBrush(Color.FromRgb(240, 244, 250)) : Brushes.White,
            });
        var scroller = new ScrollViewer {
            Content = page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            CanContentScroll = false,
        };
        var stage = new Window {
            Tag = "stage",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            Left = 80,
            Top = 80,
            Width = 520,
            Height = 360,
            Content = scroller,
        };
        // Only the diagnostic lines that report added=True count as a step. The wait below needs
        // at least two of them before Escape is pressed.
        ScrollingCapture.Diagnostics = d => { if (d.Contains("added=True")) steps++; };
        stage.Show();
        stage.Activate();
        await Task.Delay(600);

        var bounds = Native.FrameBounds(new WindowInteropHelper(stage).Handle);
        // The frame bounds are in screen coordinates, but the selection is relative to the virtual
        // screen origin in vs. So a window at 80,80 on a screen starting at -1920,0 becomes
        // 2000,80.
        useSelection(new Selection(new Int32Rect(bounds.Left - vs.X, bounds.Top - vs.Y, bounds.Width, bounds.Height), null, null));
        Task capture = svc.Run(CaptureMode.Scrolling, false);
        await Until<object>(() => steps >= 2 ? true : null, 20000);

        // Escape ends the capture before the page runs out.
        keybd_event(VK_ESCAPE, 0, 0, UIntPtr.Zero);
        await Task.Delay(250);
        keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        await capture;

        var editor = await NewestEditor(8000);
        BitmapSource? picture = editor?.Document.Original;
        // A one-pixel tolerance lets the offset count as the end even when it stops just short of
        // ScrollableHeight.
        bool atEnd = scroller.VerticalOffset >= scroller.ScrollableHeight - 1;
        Close(editor);
        stage.Close();
        // The diagnostics hook is static, so clearing it stops later captures from updating this
        // test's counter.
        ScrollingCapture.Diagnostics = null;
        // The picture only counts if it is more than 1.3 times the view height. For a 360 px view
        // that means taller than 468 px, which rules out a single frame.
        bool taller = picture is not null && picture.PixelHeight > bounds.Height * 1.3;
        return (taller && !atEnd,
            $"editor opened={editor is not null}, picture {picture?.PixelWidth}x{picture?.PixelHeight} from a {bounds.Width}x{bounds.Height} view after {steps} steps, stopped before the end={!atEnd}");
    }

    /// <summary>Whether the player has opened the recording far enough to know its length.</summary>
    internal static object? VideoLoaded(VideoWindow? vw) => vw?.Duration > TimeSpan.Zero ? true : null;

    /// <summary>The trim strip over a recording: it appears when Trim is asked for, keeps its
    /// buttons off until the marks differ from the whole recording, follows its yellow edges when
    /// they are dragged, and Cancel leaves no marks behind.</summary>
    internal static async Task<(bool ok, string detail)> Trim(VideoWindow vw, int errorsBefore) {
        Click(vw.TrimButton);
        await Settle();
        var keep = FindButton(vw, "Keep only this")!;
        var del = FindButton(vw, "Cut this part out")!;
        bool shown = vw.Trimming && vw.HandleIn.IsVisible && vw.HandleOut.IsVisible;
        bool disabled = !keep.IsEnabled && !del.IsEnabled;
        bool hint = vw.TrimInfo.Contains("yellow edges");

        // Drag both edges in, then check where each one landed in time.
        double width = ((FrameworkElement)VisualTreeHelper.GetParent(vw.HandleIn)).ActualWidth;
        // Each edge is moved a quarter of the strip's width, so the marks should land near 25% and
        // 75%. The check allows plus or minus 10% for handle size and rounding.
        vw.HandleIn.RaiseEvent(new DragDeltaEventArgs(width * 0.25, 0));
        vw.HandleOut.RaiseEvent(new DragDeltaEventArgs(-width * 0.25, 0));
        await Settle();
        double i = vw.MarkIn.TotalSeconds / vw.Duration.TotalSeconds;
        double o = vw.MarkOut.TotalSeconds / vw.Duration.TotalSeconds;
        bool dragged = i is > 0.15 and < 0.35 && o is > 0.65 and < 0.85;
        bool enabled = keep.IsEnabled && del.IsEnabled && vw.StatusText.StartsWith("Marked part") && vw.TrimInfo.Contains(" to ");
        // Give the film strip a moment to fill in the new range before taking the picture.
        await Task.Delay(1500);
        Snap(vw, "video-trim.png");

        // Cancel puts everything back as it was.
        Click(FindButton(vw, "Cancel")!);
        await Settle();
        bool left = !vw.Trimming && !vw.HasMarks;

        // Marks over the whole recording are not a part.
        vw.SetRange(TimeSpan.FromSeconds(0.3), TimeSpan.FromSeconds(1.0));
        vw.SetRange(TimeSpan.Zero, vw.Duration);
        bool wholeIsNotAMark = !del.IsEnabled;
        Click(FindButton(vw, "Cancel")!);
        await Settle();

        // Any error logged while the strip was used fails the test, even if every visible check
        // passed.
        return (shown && disabled && hint && dragged && enabled && left && wholeIsNotAMark
                && Errors.Count == errorsBefore,
            $"strip shown={shown}, Keep/Cut disabled at first={disabled}, hint={hint}, dragged to {i:P0}–{o:P0}={dragged}, enabled after={enabled}, Cancel leaves={left}, whole video ≠ a part={wholeIsNotAMark}");
    }

    /// <summary>The video player: its tools sit centred over the video, the frame button opens
    /// the same editor a screenshot does with the same Copy, Share and Save, Copy puts the file
    /// on the clipboard and Save writes an MP4.</summary>
    internal static async Task<(bool ok, string detail)> PlayerLayout(VideoWindow vw) {
        await Settle();

        // Centred over the video.
        FrameworkElement group = (FrameworkElement)VisualTreeHelper.GetParent(vw.TrimButton);
        var player = Descendants<MediaElement>(vw).First();
        // This is the x position of an element's horizontal midpoint in the window's coordinates,
        // so both elements are measured on the same axis.
        double mid(FrameworkElement e) => e.TranslatePoint(new Point(e.ActualWidth / 2, 0), vw).X;
        // Being within 3 px counts as centred, which allows for layout rounding.
        bool centred = Math.Abs(mid(group) - mid(player)) < 3;

        // A transcript in the side panel.
        vw.TranscriptTab.IsChecked = true;
        await Settle();
        bool tabs = vw.SidePanel.IsVisible;

        // The frame button goes through the same editor a captured screenshot opens in.
        Click(vw.FrameButton);
        var ed = await Until(() => Application.Current.Windows.OfType<EditorWindow>().LastOrDefault(e => e.IsVisible), 6000);
        bool same = ed is not null
            && FindButton(ed, "Copy") is not null && FindButton(vw, "Copy") is not null
            && FindButton(ed, "Share ▾") is not null && FindButton(vw, "Share ▾") is not null
            && FindButton(ed, "Save") is not null && FindButton(vw, "Save") is not null
            && vw.SaveButton.Style == ed.FindResource("Primary") && vw.ShareButton.Style != vw.SaveButton.Style;
        ed?.Close();

        // The clipboard is cleared first so that a file list left over from an earlier test cannot
        // count as a copy.
        System.Windows.Clipboard.Clear();
        Click(vw.CopyButton);
        await Settle();
        bool copied = System.Windows.Clipboard.ContainsFileDropList();

        // Save → MP4 without the dialog.
        string outFile = Path.Combine(_dir, "saved-video.mp4");
        // This path is used instead of the save dialog for the next save.
        _nextSave = outFile;
        Click(vw.SaveButton);
        await Settle();
        // A file over 1000 bytes is taken as a real video rather than an empty or stub file.
        bool saved = File.Exists(outFile) && new FileInfo(outFile).Length > 1000;
        Snap(vw, "video-player.png");
        return (centred && tabs && ed is not null && same && copied && saved,
            $"tools over the video (off by {Math.Abs(mid(group) - mid(player)):0} px)={centred}, side panel={tabs}, frame button opened the editor={ed is not null}, same Copy · Share ▾ · Save as the editor={same}, Copy puts the file on the clipboard={copied}, Save → MP4={saved}");
    }

    /// <summary>Saving as a GIF at 480 px and 5 frames a second without looping gives a file of
    /// that width, about that many frames, and no loop block.</summary>
    internal static async Task<(bool ok, string detail)> Gif(VideoWindow vw) {
        // These options apply only to this export. The defaults are put back right after, before
        // any check can return early.
        _gifOpts = new Dialogs.GifOpts(480, 5, false);
        string gif = Path.Combine(_dir, "small.gif");
        _nextSave = gif;
        Click(vw.SaveButton);
        await Until<object>(() => vw.StatusText.StartsWith("GIF saved") ? true : null, 30000);
        _gifOpts = new Dialogs.GifOpts(800, 10, true);
        if (!File.Exists(gif)) return (false, "no file");

        byte[] bytes = File.ReadAllBytes(gif);
        // The NETSCAPE2.0 application block is what makes a GIF loop, so finding it anywhere in
        // the file means the no-loop option was ignored.
        bool loops = Encoding.ASCII.GetString(bytes).Contains("NETSCAPE2.0");
        using var stream = File.OpenRead(gif);
        var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // At 5 frames a second, a 4.2 s recording gives 21 frames. The test allows 2 frames either
        // way for how the ends are cut.
        int expected = (int)(vw.Duration.TotalSeconds * 5);
        return (decoder.Frames[0].PixelWidth <= 480 && Math.Abs(decoder.Frames.Count - expected) <= 2 && !loops,
            $"{decoder.Frames[0].PixelWidth}px wide, {decoder.Frames.Count} frames (≈{expected}), loops={loops}");
    }

    /// <summary>A template opens in a new editor with at least two editable texts, one of them
    /// the title that was typed in, and the picture fits.</summary>
    internal static async Task<(bool ok, string detail)> Template(LibraryWindow lib, Action<int> selectItems, string template) {
        lib.Refresh();
        selectItems(3);
        _nextChoice = template;
        // This queued answer becomes the title text, which is then searched for among the labels.
        _textAnswers.Enqueue(template + " test");
        int eds = Application.Current.Windows.OfType<EditorWindow>().Count();
        Click(FindButton(lib, "Template")!);
        // A new editor is detected by the window count going up, so an editor that was already
        // open is never mistaken for the template's.
        var editor = await Until(() => Application.Current.Windows.OfType<EditorWindow>().Count() <= eds
            ? null
            : Application.Current.Windows.OfType<EditorWindow>().Last(), 5000);
        if (editor is null) return (false, "no editor");
        await Settle();

        var labels = editor.Document.Page.Objects.Where(o => o.Kind == ShapeKind.Label).ToList();
        bool titled = labels.Any(l => l.Text == template + " test");
        bool fits = Fits(editor).Item1;
        string size = $"{editor.Document.Original.PixelWidth}x{editor.Document.Original.PixelHeight}";
        Close(editor);
        return (titled && labels.Count >= 2 && fits, $"{size}, {labels.Count} editable texts, title set={titled}");
    }

    /// <summary>A handler that, once the window has a handle, lets a sideways wheel scroll
    /// <paramref name="sv"/> horizontally.</summary>
    internal static EventHandler SidewaysWheel(Window win, ScrollViewer sv) {
        // HwndSource.FromHwnd needs a real window handle, so the hook can only be added from an
        // event that fires after the window has one.
        HwndSourceHook? hook = null;
        // The hook is created once and reused, so if the window raises this event again, the same
        // delegate is added rather than a new one each time.
        return (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(win).Handle).AddHook(hook ??= Wheel);

        IntPtr Wheel(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == WM_MOUSEHWHEEL) {
                // The high word of wParam is the signed wheel delta, so the cast to short keeps a
                // leftward turn negative. One notch is 120, so a delta of -240 moves the view 120
                // px left.
                int delta = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset + delta / 120.0 * 60);
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
