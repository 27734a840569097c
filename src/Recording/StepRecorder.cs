using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Model;

namespace Clip.Recording;

/// <summary>One step of a step capture: the frame and where it sits on the screen, the click, and
/// the window that was clicked.</summary>
public sealed record StepShot(int Number, FrameData Frame, int OffsetX, int OffsetY, Point Click, string App, string WindowTitle, Int32Rect Bounds,
    string Label = "", string Role = "");

public static class StepRecorder
{
    /// <summary>The clicked window as a capture, with the click marked and numbered; <paramref name="tag"/>
    /// groups the steps of one run.</summary>
    public static ClipDocument ToDocument(StepShot shot, string tag)
    {
        var f = shot.Frame;
        // The window's bounds inside the frame, kept within it.
        int x = Math.Clamp(shot.Bounds.X - shot.OffsetX, 0, f.Width - 1), y = Math.Clamp(shot.Bounds.Y - shot.OffsetY, 0, f.Height - 1);
        int w = Math.Min(shot.Bounds.Width, f.Width - x), h = Math.Min(shot.Bounds.Height, f.Height - y);
        var full = BitmapSource.Create(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null, f.Pixels, f.Width * 4);
        var crop = new CroppedBitmap(full, new Int32Rect(x, y, w, h));
        crop.Freeze();
        var doc = new ClipDocument { Original = crop };
        doc.Meta.App = shot.App;
        doc.Meta.WindowTitle = shot.WindowTitle;
        doc.Meta.ClickLabel = shot.Label;
        doc.Meta.ClickRole = shot.Role;
        doc.Meta.CapturedAt = DateTime.Now;
        doc.Meta.Tags = [tag];
        // The click in the picture's own pixels, marked as the video guide marks its clicks.
        Guides.VideoGuide.MarkClick(doc, shot.Click.X - shot.OffsetX - x, shot.Click.Y - shot.OffsetY - y, shot.Number);
        return doc;
    }
}
