using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>One captured frame: tightly packed, opaque BGRA pixels and its time from the first frame.</summary>
public sealed class FrameData
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Pixels { get; init; } = [];
    public TimeSpan Time { get; init; }
}

public static class FrameDataImages
{
    /// <summary>The frame as a frozen 96-dpi Bgra32 picture.</summary>
    public static BitmapSource ToBitmap(this FrameData f)
    {
        var bmp = BitmapSource.Create(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null, f.Pixels, f.Width * 4);
        bmp.Freeze();
        return bmp;
    }
}

/// <summary>HDR (scRGB, FP16) pixels to 8-bit.</summary>
internal static class Hdr
{
    /// <summary>One row of linear scRGB RGBA halves to sRGB BGRA bytes; <paramref name="white"/>
    /// (scRGB units) becomes full white.</summary>
    public static void ToneMapRow(ReadOnlySpan<Half> rgba, Span<byte> bgra, float white)
    {
        for (int i = 0; i + 3 < rgba.Length && i + 3 < bgra.Length; i += 4)
        {
            bgra[i] = Encode((float)rgba[i + 2] / white);
            bgra[i + 1] = Encode((float)rgba[i + 1] / white);
            bgra[i + 2] = Encode((float)rgba[i] / white);
            bgra[i + 3] = 255;
        }
    }

    private static byte Encode(float linear)
    {
        var c = Math.Clamp(float.IsNaN(linear) ? 0 : linear, 0f, 1f);
        var s = c <= 0.0031308f ? 12.92f * c : 1.055f * MathF.Pow(c, 1 / 2.4f) - 0.055f;
        return (byte)Math.Round(s * 255);
    }
}
