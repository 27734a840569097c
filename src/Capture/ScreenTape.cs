using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Recording;

namespace Clip.Capture;

/// <summary>
/// Turns the seconds that <see cref="ScreenMemory"/> kept into an MP4: each picture of the area is
/// shown from its time until the next one, as a steady <see cref="Fps"/> frames a second.
/// </summary>
public static class ScreenTape
{
    /// <summary>Frames a second in the videos it writes.</summary>
    public static double Fps { get; private set; } = 10;

    /// <summary>What the last write did, or why it failed.</summary>
    public static string Status { get; private set; } = "nothing written yet";

    /// <summary>Frame numbers of a tape: for each frame (1 / fps apart, from the first picture up to
    /// <paramref name="end"/>), the index of the picture shown then.</summary>
    internal static List<int> Timeline(IReadOnlyList<DateTime> at, DateTime end, double fps)
    {
        var shown = new List<int>();
        if (at.Count == 0) return shown;
        var count = Math.Max(1, (int)Math.Round((end - at[0]).TotalSeconds * fps));
        var picture = 0;
        for (var i = 0; i < count; i++)
        {
            var t = at[0] + TimeSpan.FromSeconds(i / fps);
            while (picture + 1 < at.Count && at[picture + 1] <= t) picture++;
            shown.Add(picture);
        }
        return shown;
    }

    /// <summary>Writes the pictures' part under <paramref name="area"/> (screen pixels) to an MP4,
    /// the last one lasting until <paramref name="end"/>. False when there is nothing to write.</summary>
    public static async Task<bool> WriteAsync(List<(DateTime At, BitmapSource Img, Int32Rect Screen)> frames,
        Int32Rect area, DateTime end, string path)
    {
        // H.264 wants even sides.
        int w = area.Width & ~1, h = area.Height & ~1;
        if (frames.Count == 0 || w < 2 || h < 2)
        {
            Status = "nothing kept of that area";
            return false;
        }
        var fps = Fps;
        var shown = Timeline(frames.Select(f => f.At).ToList(), end, fps);
        // The pixels of each different picture, cut once (most pictures repeat an unchanged screen).
        var cuts = new Dictionary<BitmapSource, byte[]>(ReferenceEqualityComparer.Instance);
        foreach (var (_, img, screen) in frames)
        {
            if (cuts.ContainsKey(img)) continue;
            var px = new byte[w * h * 4];
            var from = new Int32Rect(area.X - screen.X, area.Y - screen.Y, w, h);
            img.CopyPixels(from, px, w * 4, 0);
            cuts[img] = px;
        }
        try
        {
            await Task.Run(() =>
            {
                using var mp4 = new Mp4Writer(path, w, h, (int)fps, false, 48000, 2);
                var step = TimeSpan.FromSeconds(1 / fps);
                for (var i = 0; i < shown.Count; i++)
                    mp4.WriteVideo(cuts[frames[shown[i]].Img], w * 4, 0, 0, step * i, step);
            });
        }
        catch (Exception ex)
        {
            Status = "could not write the video: " + ex.Message;
            return false;
        }
        Status = $"{shown.Count} frames of {cuts.Count} different pictures, {shown.Count / fps:0.0} s at {fps} fps";
        return true;
    }
}
