namespace Clip.Video;

/// <summary>Writes a recording with the auto-zoom camera applied: AutoZoom.Render without progress.</summary>
public static class VideoExporter
{
    public static void Export(string input, string output, IReadOnlyList<(double t, double x, double y)> clicks) =>
        AutoZoom.Render(input, output, clicks);
}
