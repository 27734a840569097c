using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Clip.Ui;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Clip.Share;
using Clip.Library;
using Clip.Render;
using Clip.Vision;
using Clip.Model;
using Clip.Capture;
using Clip.Ai;

namespace Clip.Capture {

/// <summary>The little thumbnail that appears after every capture: Copy / Save / Share / Edit. It fades away in a few seconds, stays while the mouse is on it, and any capture while it's up replaces it. Save isn't just a button: the thumbnail is a drag handle, dragging it into an email or a folder hands over the picture as a file.</summary>
public sealed class QuickPreview : Window {
    private static QuickPreview _current;

    private readonly ClipDocument _doc;
    private readonly string _picture;
    private readonly CaptureService _svc;
    // After a region capture this is the All-in-One bar; the preview takes it over.
    private readonly AllInOneChooser _bar;
    private readonly DispatcherTimer _hide = new() { Interval = TimeSpan.FromSeconds(7) };
    private Point? _dragFrom;
    private bool _keepBar;
    // While a Save/Share dialog is up, the preview must not hide or be replaced (and no re-capture).
    private bool _asking;
    // What the person did with THIS picture; empty while nothing was decided.
    internal string LastAction { get; private set; } = "";

    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint h, uint a);

    internal static QuickPreview Current => _current;
    internal Button EditButton { get; }
    internal Button CopyButton { get; }
    internal Button SaveButton { get; }
    internal Button ShareButton { get; }
    internal Button LinkButton { get; }
    // The newest link made for this picture.
    internal string LastLink { get; private set; }
    internal Image Thumb { get; }

    private QuickPreview(CaptureService svc, ClipDocument doc, string projectPath, AllInOneChooser under) {
        _svc = svc;
        _doc = doc;
        if (under != null && under.IsVisible) {
            _bar = under;
            under.Attached = true;  // the picture is the thing now; the bar's own timeout backs off
            // The bar hands over when X or Esc is pressed on it.
            EventHandler barClosed = (_, _) => Dismiss();
            Action back = () => Discard(); // "Back": the capture never happened
            under.Closed += barClosed;
            under.BackRequested += back;
            // Back sets _keepBar, so the bar is only detached and stays usable; every other close
            // finishes the bar together with the preview.
            Closed += (_, _) => { under.Closed -= barClosed; under.BackRequested -= back; if (_keepBar) under.Attached = false; else under.FinishAsync(); };
        }
        Opacity = 0; // faded in once the window is loaded
        _picture = AppPaths.PictureOf(projectPath);
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "Solvivan capture";

        var flat = Renderer.Flatten(doc);
        Thumb = new Image {
            Source = flat, MaxWidth = 240, MaxHeight = 150, Stretch = Stretch.Uniform,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Click to edit · drag into another app",
        };
        RenderOptions.SetBitmapScalingMode(Thumb, BitmapScalingMode.HighQuality);
        var picBorder = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = Thumb, HorizontalAlignment = HorizontalAlignment.Center, BorderThickness = new Thickness(1) };
        picBorder.SetResourceReference(Border.BorderBrushProperty, "Line");

        // The side buttons are a row of themed tiles, the same family as the selection overlay's Share and Record.
        Button Act(string icon, string text, string tip) {
            var b = BarKit.Tile(icon, text, tip); b.Focusable = false;
            return b;
        }
        EditButton = Act("editor", "Edit", "Open in the editor");
        CopyButton = Act("copy", "Copy", "Copy the picture");
        LinkButton = Act("link", "Link", "Copy a link anyone can open. Works for 30 days");
        // Hidden rather than disabled when links aren't available, so the row closes up.
        if (!SolvivanLinks.CanShare) LinkButton.Visibility = Visibility.Collapsed;
        SaveButton = Act("download", "Save", "Save as a file");
        // The one worth learning: accent-colored and bold.
        SaveButton.SetResourceReference(Control.ForegroundProperty, "Accent");
        BarKit.TileLabel(SaveButton).FontWeight = FontWeights.SemiBold;
        ShareButton = Act("share", "Share", "More ways to share");
        var close = BarKit.Icon("close", "Close", "Close: the picture stays in your library (right-click anywhere to put it all away)", 28);
        close.Focusable = false;
        EditButton.Click += (_, _) => { LastAction = "edit"; Dismiss(); _svc.OpenEditor(_doc); };
        CopyButton.Click += (_, _) => { LastAction = "copy"; Toast.Show(SafeClipboard.SetImage(flat) ? "Copied: paste with Ctrl+V." : SafeClipboard.Busy, 3000); Dismiss(); };
        SaveButton.Click += (_, _) => { LastAction = "save"; _hide.Stop(); SaveAs(flat); Dismiss(); };
        ShareButton.Click += (_, _) => { LastAction = "share"; Dismiss(); _svc.OpenEditor(_doc).ShowShareMenu(); };
        LinkButton.Click += async (_, _) => { LastAction = "link"; await MakeLinkAsync(flat); };
        close.Click += (_, _) => { LastAction = "close"; Dismiss(); };
        // Right-click anywhere on it puts it all away now, so nothing's left between the overlay and your editor.
        MouseRightButtonUp += (_, e) => { e.Handled = true; if (_bar is { } pb) pb.Clear(); else _ = FlyAwayAsync(); };
        Thumb.MouseLeftButtonDown += (_, e) => { _dragFrom = e.GetPosition(this); };
        Thumb.MouseMove += (_, e) => {
            if (e.LeftButton != MouseButtonState.Pressed || _dragFrom is not { } from) return;
            var p = e.GetPosition(this);
            // A move under 6 px on both axes stays a click; past that it becomes a drag, and
            // clearing _dragFrom stops the mouse-up from also opening the editor.
            if (Math.Abs(p.X - from.X) < 6 && Math.Abs(p.Y - from.Y) < 6) return;
            _dragFrom = null;
            // The file is there already (it was saved when the capture was taken); hand it over as the
            // thing you'd get from Explorer, with the picture itself along for apps that want that.
            var data = new DataObject();
            // The file list is added only when the saved picture exists, so a drop target that
            // needs a file gets nothing instead of a dead path; the bitmap is always offered.
            if (File.Exists(_picture)) data.SetFileDropList(new System.Collections.Specialized.StringCollection { _picture });
            data.SetImage(flat);
            _hide.Stop();   // the mouse is about to leave; don't let it disappear mid-flight
            // DoDragDrop blocks until the drop ends, so the action is recorded and the preview
            // closed only afterwards, whatever the outcome.
            DragDrop.DoDragDrop(Thumb, data, DragDropEffects.Copy);
            LastAction = "drag"; Dismiss();
        };
        Thumb.MouseLeftButtonUp += (_, _) => { if (_dragFrom is not null) { _dragFrom = null; LastAction = "edit"; Dismiss(); _svc.OpenEditor(_doc); } };

        // The name and the time, beside the tiles.
        var name = new TextBlock { Text = doc.DisplayTitle, FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var when = BarKit.Muted($"{L.T("Saved")} · {L.T("Today")} {DateTime.Now:HH:mm}", 11);
        when.TextWrapping = TextWrapping.NoWrap;

        // The caption row: tiles on the right, with the close X at their end; the name and time fill the rest.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { EditButton, CopyButton, LinkButton, SaveButton, ShareButton, BarKit.Divider(22), close } };
        DockPanel.SetDock(buttons, Dock.Right);
        var caption = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Children = { buttons, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0), Children = { name, when } } } };
        var col = new StackPanel { Children = { picBorder, caption } };
        // One surface, as an All-in-One card with its margin so it doesn't touch the screen edge.
        var appCard = BarKit.Card(col, 12, new Thickness(8));
        appCard.Margin = new Thickness(18);

        // After a region capture the All-in-One bar takes this over: same width as the saved card, so it
        // reads as one sheet; the picture pane is as tall as the overlay's preview, which it replaces.
        if (_bar is { CardWidth: > 0 } pb) {
            appCard.Width = pb.CardWidth;
            // 18 px leaves room for the card's 8 px padding on each side plus its 1 px border;
            // never narrower than 200.
            picBorder.Width = Math.Max(200, pb.CardWidth - 18);
            picBorder.Height = pb.PictureHeight;
            picBorder.SetResourceReference(Border.BackgroundProperty, "Canvas"); // the bar's window backdrop behind the picture
            Thumb.MaxWidth = picBorder.Width;
            Thumb.MaxHeight = picBorder.Height;
            Thumb.HorizontalAlignment = HorizontalAlignment.Center;
            Thumb.VerticalAlignment = VerticalAlignment.Center;
        }
        Content = appCard;
        // The fade is skipped while a dialog is up or the pointer is on either the preview or the
        // bar it took over; the timer keeps ticking and retries every 7 s.
        _hide.Tick += (_, _) => { if (!_asking && !IsMouseOver && _bar?.IsMouseOver != true) Dismiss(); };
        MouseEnter += (_, _) => _hide.Stop();
        // Restarting on leave gives a full 7 s from the moment the mouse goes, not from when the
        // preview opened.
        MouseLeave += (_, _) => { _hide.Stop(); if (!_asking) _hide.Start(); };
        // Applied at SourceInitialized, the first point where the window handle exists.
        SourceInitialized += (_, _) => Exclusion.Apply(new WindowInteropHelper(this).Handle);
        Loaded += (_, _) => {
            var wa = Theme.WorkArea();
            if (_bar != null) {
                // Drop the picture under the bar: centered, with just the card's drop shadow (6 px) as the gap.
                DroppedDown = DropUnder(this, _bar.Bounds, wa);
                _hide.Start();
                return;
            }
            // Standalone capture: drop in from the right and fade up, bottom-right on the work area.
            Left = wa.Right - ActualWidth;
            Top = wa.Bottom - ActualHeight;
            var slide = new System.Windows.Media.TranslateTransform(60, 0);
            ((FrameworkElement)Content).RenderTransform = slide;
            slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new DoubleAnimation(60, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            _hide.Start();
        };
    }

    // Which way the preview opened under the bar (null: there is no bar). Tests can ask the built window.
    internal bool? DroppedDown { get; private set; }

    // Centered under the bar, the card's inset edge glued to the bar; placed above the bar instead
    // when there is no room below it on the work area.
    internal static bool DropUnder(Window w, Rect bar, Rect wa) {
        var card = (FrameworkElement)w.Content;
        double cardInset = card.Margin.Top;
        // Centers the window on the bar, then clamps it to the work area. The upper bound never
        // drops below wa.Left, so a window wider than the work area pins to the left edge instead
        // of handing Clamp a min above its max. Example: bar 400..800, window 300 wide, work area
        // 0..1920 gives left 450.
        double left = Math.Clamp(bar.Left + bar.Width / 2 - w.ActualWidth / 2, wa.Left, Math.Max(wa.Left, wa.Right - w.ActualWidth));
        // The card sits inside its own margin, so the window goes up by that inset to put the
        // card's edge, not the window's, 6 px under the bar. With the 18 px margin and a bar
        // bottom of 500, top is 488.
        double top = bar.Bottom + 6 - cardInset;   // the shadow's own 6 px gap
        bool down = top + w.ActualHeight <= wa.Bottom;
        // No room below: the card goes above the bar, mirrored, but never above the work area's
        // top.
        if (!down) top = Math.Max(wa.Top, bar.Top - 6 - w.ActualHeight + cardInset);
        w.Left = left; w.Top = top;
        // The scale grows from whichever edge touches the bar.
        card.RenderTransformOrigin = new Point(0.5, down ? 0 : 1);
        // Grows from the bar rather than sliding in
        var scale = new System.Windows.Media.ScaleTransform(1, 0.6);
        card.RenderTransform = scale;
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        w.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        return down;
    }

    // Uploads according to the privacy setting: "Ask" goes to the share panel, "Hide" covers what Privacy finds first.
    private async System.Threading.Tasks.Task MakeLinkAsync(System.Windows.Media.Imaging.BitmapSource flat) {
        // Dismiss stops the timer too, so on success nothing restarts it; only the failure path
        // starts it again.
        _hide.Stop();   // the upload can outlast the idle fade; the preview stays up while it works
        LinkButton.IsEnabled = false; LinkButton.Content = L.T("Making link…");
        try {
            var mode = AiSettings.Load().PrivateMode;
            // "Ask" hands over to the editor's share menu; nothing is uploaded from here.
            if (mode == "Ask") {   // the share panel asks per link
                Dismiss();
                _svc.OpenEditor(_doc).ShowShareMenu();
                return;
            }
            var img = flat;
            string hidden = null;
            if (mode == "Hide") {
                var (masked, hits) = await Privacy.HideAsync(flat);
                // With no hits the untouched picture is uploaded and the toast mentions nothing
                // hidden.
                if (hits.Count > 0) { img = masked; hidden = Privacy.Describe(hits); }
            }
            // Exported the same way Save does.
            var tmp = Path.Combine(Path.GetTempPath(), "Solvivan links", $"{Guid.NewGuid():N}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
            ShareService.Export(img, tmp, _doc.DisplayTitle);
            var link = await SolvivanLinks.UploadAsync(tmp, _doc.DisplayTitle);
            LastLink = link.Url;
            bool copied = SafeClipboard.SetText(link.Url);
            Dismiss();
            // When the clipboard is busy the URL itself is shown, so the link is still reachable.
            Toast.Show((copied ? L.T("Link copied") : link.Url) + (hidden is null ? "" : " · 🔒 " + L.T("hid") + " " + hidden), 3000);
        } catch (Exception ex) {
            // Restores the button so the person can retry, and restarts the fade that was stopped
            // above.
            LinkButton.Content = L.T("Link"); LinkButton.IsEnabled = true;
            _hide.Start();
            Toast.Show(ex.Message, 3000);
        }
    }

    private void SaveAs(BitmapSource flat) {
        var ai = AiSettings.Load();
        _asking = true;
        string dest;
        try { dest = Prompt.SaveFile(this, "PNG picture|*.png|JPEG picture|*.jpg|PDF|*.pdf", AppPaths.FriendlyName(_doc.Meta.CapturedAt, false) + ".png", ai.LastSaveFolder); }
        finally { _asking = false; _hide.Stop(); }
        if (dest is null) return; // picked Cancel in the dialog
        // The picture the person is looking at, as it is.
        global::Clip.Share.ShareService.Export(flat, dest, _doc.DisplayTitle);
        // Only a confirmed save updates the folder; Cancel leaves the remembered one as it was.
        ai.LastSaveFolder = Path.GetDirectoryName(dest); ai.Save(); // remembered for the next Save
        Toast.Show("Saved " + Path.GetFileName(dest), 3000);
    }

    /// <summary>True while a Save/Share dialog is up: a second capture shouldn't replace what's being acted on.</summary>
    internal bool Asking => _asking;

    internal System.Threading.Tasks.Task FlyAwayAsync() {
        // Guards against a second right-click starting another flight while one is running, and
        // against flying a closed window.
        if (_flying || !IsVisible) return System.Threading.Tasks.Task.CompletedTask;
        _flying = true; _hide.Stop();
        // "Put it away" is a decision about THIS picture.
        if (LastAction == "") LastAction = "put away";
        return global::Clip.Ui.ToTray.Fly(this, Dismiss, 260);
    }
    private bool _flying;

    /// <summary>"Back": the capture didn't happen. Closes the preview and, when nothing was done with the picture yet, sends its files to the recycle bin and removes it from the library, saying nothing. Returns whether it was removed.</summary>
    internal bool Discard() {
        _keepBar = true;
        var clean = LastAction == "";
        // Runs before the clean check, so Back closes the preview even when the picture is kept;
        // _keepBar set above makes the Closed handler release the bar instead of finishing it.
        Dismiss();            // a Save/Share dialog up keeps it open
        // Only a picture nobody acted on is thrown away.
        if (!clean) return false;
        var path = _doc.FilePath;
        if (path is null) return false;
        // The project, its picture and the library's copy of it all go to the recycle bin.
        foreach (var f in new[] { path, _picture, AppPaths.PictureCopyDir is { } d && _picture is not null ? Path.Combine(d, Path.GetFileName(_picture)) : null })
            if (f is not null && File.Exists(f))
                try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); } catch { }
        _svc.Library.RemovePath(path);
        _svc.NotifyLibraryChanged();
        return true;
    }

    internal void Dismiss() {
        _hide.Stop();
        // The timer is stopped before the early return, so a preview held open by a dialog does
        // not hide the moment the dialog closes; it stays up until something else dismisses it.
        if (_asking) return;
        // Only the window still registered clears the slot; an older preview closing late must not
        // null out the newer one that Show just installed.
        if (ReferenceEquals(_current, this)) _current = null;
        if (IsVisible) Close();
    }

    public static QuickPreview Show(CaptureService svc, ClipDocument doc, string projectPath, AllInOneChooser under = null) {
        // Any capture replaces the previous preview, but Dismiss returns early while that one is
        // asking, so it then stays open beside the new one.
        _current?.Dismiss();
        _current = new QuickPreview(svc, doc, projectPath, under);
        _current.Show();
        return _current;
    }
}

}
