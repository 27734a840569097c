using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Share;
using Clip.Ui;

namespace Clip;

/// <summary>Press-and-hold capture, the All-in-One bar with its picture and video cards, Rewind
/// (the last seconds of the screen as a video) and the bug report.</summary>
public sealed partial class CaptureService
{
    /// <summary>The live press-and-hold gesture.</summary>
    public HoldGesture Hold { get; } = new();

    /// <summary>Receives the bug report window instead of it being shown.</summary>
    public Action<BugReportWindow>? BugWindowHook { get; set; }

    public BugReport? LastBugReport { get; private set; }
    public AllInOneChooser? LastChooser { get; private set; }
    public QuickPreview? LastPreview { get; private set; }

    /// <summary>The video card shown when Video is chosen under a picture.</summary>
    public RecordCard? LastRecordCard { get; private set; }

    private bool _holdOn, _holding, _holdStarted;

    /// <summary>The hold and screen memory as the settings say.</summary>
    private void ApplyHold(AiSettings s)
    {
        Hold.HoldMs = Math.Clamp(s.HoldSeconds, 1, 5) * 1000;
        // Quick capture: over empty space half the time is enough.
        Hold.QuickMs = s.HoldQuick ? Hold.HoldMs / 2 : Hold.HoldMs;
        Hold.ExcludedApps = HoldGesture.AppNames(s.HoldExcludedApps);
        _holdOn = s.HoldToCapture;
        Hold.Enabled = _holdOn && !_holding;
    }

    /// <summary>Listens for holds and starts keeping the last seconds of the screen.</summary>
    private void StartHold()
    {
        if (_holdStarted) return;
        _holdStarted = true;
        Hold.Triggered += at => _ = HoldCaptureAsync(at, Hold.LastFrame);
        Hold.Start();
        ScreenMemory.Start(AiSettings.Load().ScreenMemorySeconds);
    }

    private void StopHold()
    {
        Hold.Dispose();
        ScreenMemory.Stop();
    }

    /// <summary>What a completed hold does: the area is dragged out with the button still held, then
    /// the All-in-One bar offers the picture, a video, Rewind and a bug report.</summary>
    /// <param name="at">The press (screen pixels).</param>
    /// <param name="pressedFrame">The screen as it was at the press; null takes it now.</param>
    public async Task HoldCaptureAsync(System.Drawing.Point at, BitmapSource? pressedFrame = null)
    {
        if (_holding || !Gate()) return;
        _holding = true;
        Hold.Enabled = false;
        // Nothing new is kept meanwhile, so Rewind and the bug report have the seconds before the press.
        var pressed = pressedFrame != null && pressedFrame == Hold.LastFrame ? Hold.LastPress : DateTime.UtcNow;
        ScreenMemory.PausedAt = pressed;
        try
        {
            var vs = ScreenCapture.VirtualScreen;
            var frozen = new Frozen(pressedFrame ?? ScreenCapture.CaptureRect(vs), ScreenCapture.EnumerateWindows(), null, default);
            var sel = Select(frozen, vs, "All-in-One: drag an area, or click a window", new SelectOptions { StartDrag = at });
            if (sel == null) return;
            var area = new Int32Rect(sel.Rect.X + vs.X, sel.Rect.Y + vs.Y, sel.Rect.Width, sel.Rect.Height);
            _lastArea = new System.Drawing.Rectangle(area.X, area.Y, area.Width, area.Height);
            await ChooseAsync(frozen, sel, area, SourceOf(sel, frozen.Windows, area), null, System.Windows.Forms.Cursor.Position, pressed);
        }
        catch (Exception ex) { Toast.Show("Capture failed: " + ex.Message, 4000); }   // said, as for the bar's captures
        finally
        {
            _holding = false;
            Hold.Enabled = _holdOn;
            ScreenMemory.Paused = false;
        }
    }

    /// <summary>The All-in-One bar on a chosen area: answered by <see cref="AllInOneHook"/> when set, by its
    /// asking face for the capture bar, else the bar with the picture dropped under it at once. <paramref name="setup"/> is the
    /// capture bar's (null for a hold); <paramref name="until"/> is where Rewind's seconds end.</summary>
    private async Task ChooseAsync(Frozen frozen, Selection sel, Int32Rect area, CaptureSource source,
        CaptureSetup? setup, System.Drawing.Point pointer, DateTime until)
    {
        try { await ChooseWhatAsync(frozen, sel, area, source, setup, pointer, until); }
        // A bar left open takes up what the panel changed, so its next save keeps it.
        finally { foreach (var bar in Application.Current.Windows.OfType<CaptureWindow>()) bar.TakeUpToggles(); }
    }

    private async Task ChooseWhatAsync(Frozen frozen, Selection sel, Int32Rect area, CaptureSource source,
        CaptureSetup? setup, System.Drawing.Point pointer, DateTime until)
    {
        var options = setup ?? AiSettings.Load().Capture.Copy();
        var image = Cut(frozen.Shot, sel);
        if (AllInOneHook is not null || setup != null)
        {
            // From the capture bar the answer goes where its "Save to" and "Then" say.
            var answer = AllInOneHook is { } hook ? hook() : AllInOneChooser.Ask(area, ScreenMemory.Running ? ScreenMemory.Seconds : 0, pointer, true);
            var delay = AllInOneHook is null ? AllInOneChooser.AskedDelay : 0;
            PanelToggles(options);
            switch (answer)
            {
                case "Image":
                    // The timer: the same area again, live, once the seconds have passed.
                    if (delay > 0)
                    {
                        var hidden = HideOwnWindows();
                        try
                        {
                            await Toast.CountdownAsync(delay);
                            await Task.Delay(200);
                            image = ScreenCapture.CaptureRect(area);
                        }
                        finally { foreach (var w in hidden) w.Show(); }
                    }
                    var doc = Document(image, options, source, frozen, area);
                    if (setup != null) { await DeliverAsync(doc, setup); break; }
                    Keep(doc, options);
                    if (AiSettings.Load().HoldPreview) LastPreview = QuickPreview.Show(this, doc, doc.FilePath!);
                    else if (OpenEditor(doc) is var editor && AiSettings.Load().AutoDescribe) _ = editor.AutoDescribeAsync();
                    break;
                case "Video":
                    await RecordChoiceAsync(false, area, source, options, false);
                    break;
                case "Gif":
                    await RecordChoiceAsync(true, area, source, options, false);
                    break;
                case "Last":
                    await RewindAsync(area, source, until, null);
                    break;
                case "Bug":
                    await BugAsync(area, image, source, null);
                    break;
            }
            return;
        }

        var vs = ScreenCapture.VirtualScreen;
        QuickPreview? preview = null;
        RecordCard? card = null;
        AllInOneChooser chooser = null!;
        // The picture card under the bar: saved at once, thrown away again if nothing is done with it.
        void ShowPicture(BitmapSource picture)
        {
            PanelToggles(options);
            var doc = Document(picture, options, source, frozen, area);
            Keep(doc, options);
            preview = LastPreview = QuickPreview.Show(this, doc, doc.FilePath!, chooser);
        }
        void DropPicture()
        {
            preview?.Discard();
            preview = null;
        }
        // Video turns the picture card into the video card, in its place and size; Screenshot turns it back.
        void Sync()
        {
            if (chooser.IsVideo && card == null && preview != null && !chooser.IsWorking)
            {
                DropPicture();
                var shown = card = LastRecordCard = new RecordCard(this, chooser, area, options, source.WindowTitle, source.App);
                // Record hands the area to the recorder bar: the bar says so until the recording ends.
                shown.RecordButton.Click += (_, _) =>
                {
                    chooser.Working("Recording…");
                    if (CurrentRecorder is { } recorder) recorder.Closed += (_, _) => _ = chooser.FinishAsync();
                    else _ = chooser.FinishAsync();
                };
                // The card's own ✕: nothing is recorded, and the bar goes with it.
                shown.Closed += (_, _) => { if (card == shown && !chooser.IsWorking) _ = chooser.FinishAsync(); };
                shown.Show();
                chooser.Attached = true;
                chooser.SetVideoWay("Area");
            }
            else if (!chooser.IsVideo && card != null)
            {
                var shown = card;
                card = null;
                shown.Close();
                ShowPicture(image);
            }
        }
        void PutAway()
        {
            _ = chooser.FlyAwayAsync();
            _ = preview?.FlyAwayAsync();
            card?.Close();
        }

        chooser = AllInOneChooser.Begin(area, ScreenMemory.Running ? ScreenMemory.Seconds : 0, pointer, true, p =>
        {
            chooser = LastChooser = p;
            p.Loaded += (_, _) => ShowPicture(image);
            p.Changed += () => p.Dispatcher.BeginInvoke(new Action(Sync));
            p.ClearRequested += PutAway;
            // A right-click anywhere puts it all away, and reaches nothing underneath.
            Hold.RightClick = () =>
            {
                if (!p.IsVisible || p.IsWorking) return false;
                p.Dispatcher.BeginInvoke(new Action(p.Clear));
                return true;
            };
        });
        try
        {
            for (var choice = chooser.Choice; choice != null; choice = await chooser.NextChoiceAsync())
                switch (choice)
                {
                    case "Area" or "Window" or "Screen" when card != null:
                        var r = VideoArea(choice, Rectangle(area), (sel.Window ?? SourceWindow(frozen.Windows, area)) is { } w ? Rectangle(w.Bounds) : null,
                            System.Windows.Forms.Screen.FromRectangle(Rectangle(area)).Bounds);
                        card.SetArea(new Int32Rect(r.X, r.Y, r.Width, r.Height));
                        chooser.SetVideoWay(choice);
                        break;
                    case "Retake":
                        // The timer: the same area again, live, once the seconds have passed.
                        DropPicture();
                        await Toast.CountdownAsync(chooser.DelaySeconds);
                        chooser.Hide();
                        await Task.Delay(150);
                        var shot = ScreenCapture.CaptureRect(area);
                        chooser.Show();
                        chooser.TimerDone();
                        ShowPicture(shot);
                        break;
                    case "Video" or "Gif":
                        PanelToggles(options);
                        await RecordChoiceAsync(choice == "Gif", area, source, options, true);
                        await chooser.FinishAsync();
                        return;
                    case "Last":
                        DropPicture();
                        await RewindAsync(area, source, until, chooser);
                        return;
                    case "Bug":
                        DropPicture();
                        await BugAsync(area, image, source, chooser);
                        return;
                }
        }
        finally
        {
            Hold.RightClick = null;
            card?.Close();
        }
    }

    /// <summary>The bar's toggles as the All-in-One panel saved them while it was open.</summary>
    internal static void PanelToggles(CaptureSetup options)
    {
        var now = AiSettings.Load().Capture;
        (options.Camera, options.Microphone, options.CopyToClipboard, options.SystemAudio, options.VideoCursor)
            = (now.Camera, now.Microphone, now.CopyToClipboard, now.SystemAudio, now.VideoCursor);
    }

    /// <summary>A held capture's picture: saved into the library, and onto the clipboard too when
    /// the bar's options say so.</summary>
    private void Keep(ClipDocument doc, CaptureSetup options)
    {
        SaveNew(doc);
        LastQuickCapture = doc;
        Tour.Delivered();
        if (options.CopyToClipboard) SafeClipboard.SetImage(Render.Renderer.Flatten(doc));
    }

    /// <summary>The area a video way of the bar records: the whole screen, the window, or the area.</summary>
    internal static System.Drawing.Rectangle VideoArea(string way, System.Drawing.Rectangle area,
        System.Drawing.Rectangle? window, System.Drawing.Rectangle screen) => way switch
    {
        "Screen" => screen,
        "Window" => window ?? area,
        _ => area
    };

    private static System.Drawing.Rectangle Rectangle(Int32Rect r) => new(r.X, r.Y, r.Width, r.Height);

    private static WindowInfo? SourceWindow(List<WindowInfo> windows, Int32Rect area) =>
        windows.FirstOrDefault(w => area.X + area.Width / 2 >= w.Bounds.X && area.X + area.Width / 2 < w.Bounds.X + w.Bounds.Width
            && area.Y + area.Height / 2 >= w.Bounds.Y && area.Y + area.Height / 2 < w.Bounds.Y + w.Bounds.Height);

    /// <summary>All-in-One's video or GIF: the chosen area, whatever video mode the bar last recorded in.</summary>
    internal Task RecordChoiceAsync(bool gif, Int32Rect area, CaptureSource source, CaptureSetup options, bool autoStart)
    {
        var video = options.Copy();
        (video.Gif, video.VideoSelection) = (gif, "Region");
        return RecordRegionAsync(gif ? RecordFormat.Gif : RecordFormat.Mp4, area, source.WindowTitle, source.App, video, autoStart);
    }

    /// <summary>Rewind: the seconds before <paramref name="until"/> of the area as a video, then the player.</summary>
    private async Task RewindAsync(Int32Rect area, CaptureSource source, DateTime until, AllInOneChooser? chooser)
    {
        chooser?.Working("Making the video…");
        string? path;
        try { path = await SaveSecondsAsync(area, RewindTitle(source.App), source.App, until); }
        finally { if (chooser != null) await chooser.FinishAsync(); }
        if (path == null) Toast.Show("Nothing of the last seconds was kept there.", 3000);
        else OpenMedia(path);
    }

    private static string RewindTitle(string app) => $"Rewind {ScreenMemory.Seconds} s" + (app.Length > 0 ? " · " + app : "");

    /// <summary>The last seconds of an area (screen pixels) as an MP4 in the library; null when
    /// nothing was kept.</summary>
    public Task<string?> SaveLastSecondsAsync(Int32Rect area, string title, string app) =>
        SaveSecondsAsync(area, title, app, DateTime.UtcNow);

    private async Task<string?> SaveSecondsAsync(Int32Rect area, string title, string app, DateTime until)
    {
        // Only what was on the screen is kept.
        var onScreen = System.Drawing.Rectangle.Intersect(Rectangle(area), Rectangle(ScreenCapture.VirtualScreen));
        area = new Int32Rect(onScreen.X, onScreen.Y, onScreen.Width, onScreen.Height);
        var paused = ScreenMemory.Paused;
        ScreenMemory.Paused = true;
        try
        {
            var frames = ScreenMemory.Frames(TimeSpan.FromSeconds(ScreenMemory.Seconds), until, area);
            var at = DateTime.Now;
            var path = AppPaths.NewCapturePath(at, ".mp4");
            if (!await ScreenTape.WriteAsync(frames, area, until, path)) return null;
            var id = Guid.NewGuid().ToString("N");
            Library.UpsertMedia(new MediaEntry(id, path, at, title, app, "video", "rewind"));
            try { await Video.VideoWindow.SaveThumb(id, path); } catch { }
            NotifyLibraryChanged();
            return path;
        }
        finally { ScreenMemory.Paused = paused; }
    }

    /// <summary>The tray's Rewind: pick an area, and the seconds before <paramref name="until"/> of
    /// it become a video.</summary>
    public async Task RewindFromTrayAsync(DateTime until)
    {
        if (!Gate()) return;
        ScreenMemory.Paused = true;
        try
        {
            var vs = ScreenCapture.VirtualScreen;
            var sel = Select(Freeze(vs, false), vs, $"Rewind: drag the area to keep the last {ScreenMemory.Seconds} seconds of", new SelectOptions());
            if (sel == null) return;
            var area = new Int32Rect(sel.Rect.X + vs.X, sel.Rect.Y + vs.Y, sel.Rect.Width, sel.Rect.Height);
            var app = (sel.Window ?? SourceWindow(ScreenCapture.EnumerateWindows(), area))?.App ?? "";
            await RewindAsync(area, new CaptureSource(app, "", area), until, null);
        }
        catch (Exception ex) { Toast.Show("Capture failed: " + ex.Message, 4000); }
        finally { ScreenMemory.Paused = false; }
    }

    /// <summary>A bug report of the area: the picture with private details hidden, a replay of the
    /// last seconds with the clicks, and the window to fill in and send.</summary>
    private async Task BugAsync(Int32Rect area, BitmapSource image, CaptureSource source, AllInOneChooser? chooser)
    {
        chooser?.Working("Making the bug report…");
        BugReport report;
        try { report = await BugReport.CollectAsync(area, image, source.App, source.WindowTitle, null); }
        catch (Exception ex)
        {
            Toast.Show("Couldn't make the bug report: " + ex.Message, 4000);
            return;
        }
        finally { if (chooser != null) await chooser.FinishAsync(); }
        LastBugReport = report;
        var window = new BugReportWindow(report);
        if (BugWindowHook is { } hook) hook(window);
        else window.Show();
    }
}
