using System.Windows;
using System.Windows.Media;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Render;
using Clip.Video;
using Clip.Ui;

namespace Clip;

/// <summary>Recording: the recorder bar for an area, the camera alone, presenting slides, and meetings.</summary>
public sealed partial class CaptureService
{
    /// <summary>The recorder bar of the recording that runs now.</summary>
    public RecorderBar? CurrentRecorder { get; private set; }

    /// <summary>Receives the meeting bar instead of it being shown.</summary>
    public Action<MeetingBar>? MeetingBarHook { get; set; }

    public bool MeetingRunning { get; private set; }

    /// <summary>The video of the last meeting kept.</summary>
    public string? LastMeeting { get; private set; }

    /// <summary>Shows the recorder bar on the area and waits until it closes; a kept recording goes
    /// into the library with its thumbnail and opens in the player. The runs that lead
    /// here have asked the gate. <paramref name="folder"/>: a preset's folder for "Save to" Folder.</summary>
    public async Task RecordRegionAsync(RecordFormat format, Int32Rect area, string title, string app, CaptureSetup setup, bool autoStart, Point? anchor = null, string? folder = null)
    {
        if (CurrentRecorder != null) { CurrentRecorder.Activate(); return; }
        area = OneMonitor(area);
        var cameraOnly = setup.VideoSelection == "CameraOnly";
        var at = DateTime.Now;
        var bar = new RecorderBar(area, AppPaths.NewCapturePath(at, format == RecordFormat.Gif ? ".gif" : ".mp4"), format, cameraOnly, setup)
        {
            AutoStart = autoStart,
            Anchor = anchor,
            Reselect = cameraOnly ? null : ReselectAsync,
        };
        var closed = new TaskCompletionSource();
        bar.Closed += (_, _) => closed.TrySetResult();
        CurrentRecorder = bar;
        IsRecording = true;
        CameraBubble? camera = null;
        try
        {
            bar.Show();
            if (cameraOnly)
            {
                // Only the camera is recorded: it fills the area, and stays put.
                var dpi = VisualTreeHelper.GetDpi(bar);
                camera = new CameraBubble(220, "wide") { Locked = true, BlurBackground = AiSettings.Load().RecordCameraBlur };
                camera.SetRect(area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
                camera.Left = area.X / dpi.DpiScaleX - 10;
                camera.Top = area.Y / dpi.DpiScaleY - 10;
                camera.Show();
                bar.Topmost = false; bar.Topmost = true;
            }
            await closed.Task;
        }
        finally
        {
            camera?.Close();
            CurrentRecorder = null;
            IsRecording = false;
        }
        if (bar.Result is not { } result) return;

        var kind = format == RecordFormat.Gif ? "gif" : "video";
        if (format == RecordFormat.Mp4) AutoZoom.SaveClicks(result, bar.Clicks);
        var id = Guid.NewGuid().ToString("N");
        Library.UpsertMedia(new MediaEntry(id, result, at,
            string.IsNullOrWhiteSpace(title) ? AppPaths.FriendlyName(at, false) : title, app, kind, cameraOnly ? "camera" : ""));
        try { await VideoWindow.SaveThumb(id, result); } catch { }
        NotifyLibraryChanged();
        // "Save to" and "Then", as the bar offers them for a video.
        switch (setup.OpenIn)
        {
            case "Library": Toast.Show("Saved to the library.", 2500); break;
            case "Clipboard": Toast.Show(SafeClipboard.SetFiles([result]) ? "Copied as a file: paste it anywhere." : "The clipboard is busy: try again.", 3000); break;
            case "File":
                // A copy in the folder, as a picture's "Folder" does; the library keeps its own.
                try
                {
                    folder ??= AiSettings.Load().LastSaveFolder is { Length: > 0 } last ? last : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                    Directory.CreateDirectory(folder);
                    var name = Path.GetFileNameWithoutExtension(result);
                    var saved = Path.Combine(folder, Path.GetFileName(result));
                    for (var i = 2; File.Exists(saved); i++)
                        saved = Path.Combine(folder, name + $" ({i})" + Path.GetExtension(result));
                    File.Copy(result, saved);
                    Toast.Show("Saved to " + saved, 3000);
                }
                catch (Exception ex) { Toast.Show("Capture failed: " + ex.Message, 4000); }
                break;
            default: OpenMedia(result); break;
        }
        try
        {
            switch (setup.Share)
            {
                case "Link":
                    var url = await Share.Collaboration.ShareVideoAsync(result, Path.GetFileNameWithoutExtension(result));
                    Toast.Show(SafeClipboard.SetText(url) ? "Link copied: " + url : url, 4000);
                    break;
                case "Cloud":
                    var cloud = Share.CloudFolders.Detect().FirstOrDefault();
                    if (cloud == null) { Toast.Show("No cloud folder (OneDrive, Dropbox, Google Drive or iCloud) on this PC.", 4000); break; }
                    var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(cloud.Path, "Solvivan")).FullName, Path.GetFileName(result));
                    File.Copy(result, copy);
                    Toast.Show("Saved to " + copy, 3000);
                    break;
                case "CopyFile":
                    Toast.Show(SafeClipboard.SetFiles([result]) ? "Copied as a file: paste it anywhere." : "The clipboard is busy: try again.", 3000);
                    break;
            }
        }
        catch (Exception ex) { Toast.Show("Sharing failed: " + ex.Message, 4000); }
    }

    /// <summary>The recorder bar's Area and Window: a new area from the overlay, or null to keep the old one.</summary>
    private async Task<Int32Rect?> ReselectAsync(string mode)
    {
        var vs = ScreenCapture.VirtualScreen;
        await Task.Delay(200);
        var frozen = Freeze(vs, false);
        var sel = Select(frozen, vs, mode == "window"
            ? "Click the window to record  ·  Esc = cancel"
            : "Drag the area to record  ·  Click a window  ·  Esc = cancel", new SelectOptions());
        return sel == null ? null : OneMonitor(new Int32Rect(sel.Rect.X + vs.X, sel.Rect.Y + vs.Y, sel.Rect.Width, sel.Rect.Height));
    }

    /// <summary>The recorder takes one monitor: a full-screen area (Enter in the picker, Full screen) becomes the one under the pointer.</summary>
    private static Int32Rect OneMonitor(Int32Rect area)
    {
        if (!area.Equals(ScreenCapture.VirtualScreen)) return area;
        var b = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;
        return new Int32Rect(b.X, b.Y, b.Width, b.Height);
    }

    /// <summary>The pictures as slides in a window of their own, recorded while you talk over them.</summary>
    public async Task PresentAsync(IReadOnlyList<ClipDocument> docs)
    {
        if (!Gate()) return;
        var slides = docs.Select(Renderer.Flatten).ToList();
        var show = new PresentWindow(slides);
        show.Show();
        var setup = AiSettings.Load().Capture.Copy();
        setup.VideoSelection = "Region";   // the slides, whatever the bar last recorded
        try
        {
            await RecordRegionAsync(RecordFormat.Mp4, show.Region(), docs.Count == 1 ? docs[0].DisplayTitle : "Presentation",
                "Solvivan", setup, false);
        }
        finally { show.Close(); }
    }

    /// <summary>Records a meeting until its bar says stop, then writes the transcript (who said what),
    /// the notes, and opens the notes.</summary>
    public async Task RecordMeetingAsync()
    {
        if (MeetingRunning || !Gate()) return;
        var at = DateTime.Now;
        var path = AppPaths.NewCapturePath(at, ".mp4");
        var bar = new MeetingBar();
        MeetingRecorder? rec = null;
        bool keep;
        MeetingRunning = IsRecording = true;
        try
        {
            rec = new MeetingRecorder(path);
            rec.Start();
            if (MeetingBarHook is { } hook) hook(bar); else bar.Show();
            keep = await bar.Done.Task;
        }
        catch (Exception ex)
        {
            Ui.Prompt.Error(null, "Couldn't record the meeting: " + ex.Message);
            keep = false;
        }
        finally
        {
            try { rec?.Stop(); }
            finally
            {
                if (bar.IsVisible) bar.Close();
                MeetingRunning = IsRecording = false;
            }
        }
        if (rec == null) return;
        // A video the encoder couldn't finish is thrown away with the sides.
        if (keep && rec.Error is { } error)
        {
            Ui.Prompt.Error(null, "Couldn't record the meeting: " + error);
            keep = false;
        }
        if (!keep)
        {
            foreach (var f in new[] { path, rec.YouPath, rec.ThemPath })
                try { File.Delete(f); } catch { }
            return;
        }

        // In the library first, so a failed transcript or notes step still leaves the meeting there.
        var id = Guid.NewGuid().ToString("N");
        Library.UpsertMedia(new MediaEntry(id, path, at, AppPaths.FriendlyName(at, true), "Meeting", "video", "meeting"));
        try { await VideoWindow.SaveThumb(id, path); } catch { }
        NotifyLibraryChanged();
        try
        {
            var you = Transcriber.Available ? await Transcriber.TranscribeAsync(rec.YouPath) : [];
            var them = Transcriber.Available ? await Transcriber.TranscribeAsync(rec.ThemPath) : [];
            var merged = MeetingNotesMaker.Merge(you, them);
            // No transcript file without a speech model, so opening the meeting still transcribes it.
            if (Transcriber.Available) File.WriteAllText(Path.ChangeExtension(path, ".srt"), Transcriber.ToSrt(merged));
            var notes = await MeetingNotesMaker.MakeAsync(path, merged, Ai);
            foreach (var f in new[] { rec.YouPath, rec.ThemPath })
                try { File.Delete(f); } catch { }

            Library.UpsertMedia(new MediaEntry(id, path, at, notes.Title, "Meeting", "video", "meeting"));
            Library.SetMediaText(path, Transcriber.ToText(merged));
            NotifyLibraryChanged();
            LastMeeting = path;
            var md = MeetingNotesMaker.MarkdownPath(path);
            OpenText(File.ReadAllText(md), notes.Title, md);
        }
        catch (Exception ex) { Toast.Show("Capture failed: " + ex.Message, 4000); }
    }
}
