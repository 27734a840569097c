using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip;

// ClipText and Pixel as SelfTestAll.3.cs writes them (that file is out of the build; the pieces .15, .16, .25 and
// .29 call them). When SelfTestAll.3.cs comes in, its two copies go.
public static partial class SelfTestAll
{
    /// <summary>The clipboard's text; empty when there is none or the clipboard stays busy.</summary>
    private static string ClipText()
    {
        // The clipboard can be held by another process; 20 tries 50 ms apart give it about a
        // second. An empty string is returned when there is no text or every try failed.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : "";
            }
            catch (COMException)
            {
                Thread.Sleep(50);
            }
        }
        return "";
    }

    private static (byte r, byte g, byte b) Pixel(BitmapSource img, int x, int y)
    {
        // Converting to Bgra32 fixes the byte order; the result is returned as (R, G, B).
        var converted = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        var px = new byte[4];
        // Coordinates outside the image are clamped to the nearest edge pixel.
        converted.CopyPixels(new Int32Rect(Math.Clamp(x, 0, img.PixelWidth - 1), Math.Clamp(y, 0, img.PixelHeight - 1), 1, 1), px, 4, 0);
        return (px[2], px[1], px[0]);
    }
}
