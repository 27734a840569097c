using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Recording;

namespace Clip;

/// <summary>Videos from the bar, the hotkeys and the All-in-One bar.</summary>
public sealed partial class CaptureService
{
    /// <summary>Answers the All-in-One bar instead of a person: "Image", "Video", "Gif", "Last"
    /// (Rewind), "Bug"; null = cancel.</summary>
    public Func<string?>? AllInOneHook { get; set; }

    /// <summary>A video of what the setup says: an area, a window, the screen, the last area or
    /// only the camera.</summary>
    private async Task RecordAsync(CaptureSetup setup, string? folder)
    {
        // The bar steps aside while recording and comes back after.
        var bars = Application.Current.Windows.OfType<CaptureWindow>().Where(w => w.IsVisible).ToList();
        foreach (var b in bars) b.Hide();
        try { await RecordWhatAsync(setup, folder); }
        finally { foreach (var b in bars) b.Show(); }
    }

    private async Task RecordWhatAsync(CaptureSetup setup, string? folder)
    {
        var vs = ScreenCapture.VirtualScreen;
        Int32Rect area;
        CaptureSource source;
        switch (setup.VideoSelection)
        {
            case "CameraOnly":
                // Nothing of the screen is recorded: the area is only where the camera shows.
                var work = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
                area = new Int32Rect(work.X, work.Y, work.Width, work.Height);
                source = new CaptureSource("Camera", "", area);
                break;
            case "FullScreen":
                area = OneMonitor(vs);
                source = new CaptureSource("", "", area);
                break;
            case "LastArea" when _lastArea is { } last:
                area = new Int32Rect(last.X, last.Y, last.Width, last.Height);
                source = new CaptureSource("", "", area);
                break;
            default:
                var hidden = HideOwnWindows();
                Selection? sel;
                Frozen frozen;
                try
                {
                    await Task.Delay(hidden.Count > 0 ? 200 : 0);
                    frozen = Freeze(vs, false);
                    sel = Select(frozen, vs, setup.VideoSelection == "Window"
                        ? "Click the window to record  ·  Esc = cancel"
                        : "Drag the area to record  ·  Click a window  ·  Enter = full screen  ·  Esc = cancel", new SelectOptions());
                }
                finally
                {
                    foreach (var w in hidden) w.Show();
                }
                if (sel == null) return;
                area = new Int32Rect(sel.Rect.X + vs.X, sel.Rect.Y + vs.Y, sel.Rect.Width, sel.Rect.Height);
                _lastArea = new System.Drawing.Rectangle(area.X, area.Y, area.Width, area.Height);
                source = SourceOf(sel, frozen.Windows, area);
                break;
        }
        await RecordRegionAsync(setup.Gif ? RecordFormat.Gif : RecordFormat.Mp4, area,
            source.WindowTitle, source.App, setup, setup.StartAtOnce, folder: folder);
    }
}
