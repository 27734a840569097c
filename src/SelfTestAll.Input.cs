using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Model;
using Clip.Recording;

namespace Clip;

/// <summary>Real pointer input, window pictures and stand-in devices the self-test pieces share.</summary>
public static partial class SelfTestAll
{
    private static void MouseTo(int x, int y)
    {
        // The absolute coordinates cover the whole virtual desktop and run from 0 to 65535. On a
        // screen 1920 px wide starting at X = 0, x = 1919 maps to 65535.
        const uint moveAbsoluteVirtualDesk = 0xC001;
        var vs = ScreenCapture.VirtualScreen;
        var input = new INPUT
        {
            type = 0,
            mi = new MOUSEINPUT
            {
                dx = (int)((x - vs.X) * 65535.0 / (vs.Width - 1)),
                dy = (int)((y - vs.Y) * 65535.0 / (vs.Height - 1)),
                flags = moveAbsoluteVirtualDesk,
            },
        };
        SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
    }

    private static void RightClick()
    {
        const uint rightDown = 0x08, rightUp = 0x10;
        // Press and release are sent as two separate inputs at the current pointer position.
        SendInput(1, new[] { new INPUT { type = 0, mi = new MOUSEINPUT { flags = rightDown } } }, Marshal.SizeOf<INPUT>());
        SendInput(1, new[] { new INPUT { type = 0, mi = new MOUSEINPUT { flags = rightUp } } }, Marshal.SizeOf<INPUT>());
    }

    private static void LeftButton(bool down)
    {
        const uint leftDown = 0x02, leftUp = 0x04;
        var input = new INPUT { type = 0, mi = new MOUSEINPUT { flags = down ? leftDown : leftUp } };
        SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
    }

    private static void Poster(Int32Rect region, string file)
    {
        var frame = ScreenCapture.CaptureRect(region);
        var jpeg = new JpegBitmapEncoder { QualityLevel = 86 };
        jpeg.Frames.Add(BitmapFrame.Create(frame));
        using var fs = File.Create(file);
        jpeg.Save(fs);
    }

    private static async Task Glide(int x, int y, int ms = 600)
    {
        var from = System.Windows.Forms.Cursor.Position;
        // One step per 16 ms, at least one: 600 ms gives 37 steps, so a very short glide still
        // lands on the target.
        for (int steps = Math.Max(1, ms / 16), i = 1; i <= steps; i++)
        {
            var t = (double)i / steps;
            // Cubic ease-in-out: slow at both ends and halfway along at t = 0.5.
            var eased = t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
            MouseTo((int)(from.X + (x - from.X) * eased), (int)(from.Y + (y - from.Y) * eased));
            await Task.Delay(16);
        }
    }

    private static async Task ClickAt(FrameworkElement el, int glideMs = 550)
    {
        var at = Centre(el);
        await Glide(at.X, at.Y, glideMs);
        // The pauses before and between press and release give the target time to see the pointer
        // arrive and the button go down.
        await Task.Delay(180);
        LeftButton(true);
        await Task.Delay(90);
        LeftButton(false);
    }

    private static System.Drawing.Point Centre(FrameworkElement el)
    {
        // The centre is converted to screen coordinates, truncated to whole pixels, and used
        // directly by MouseTo.
        var p = el.PointToScreen(new System.Windows.Point(el.ActualWidth / 2, el.ActualHeight / 2));
        return new System.Drawing.Point((int)p.X, (int)p.Y);
    }
    /// <summary>
    /// Line breaks become spaces so the report stays on one line; longer text is cut to n
    /// characters and an ellipsis is added.
    /// </summary>
    private static string Short(string s, int n = 120)
    {
        s = s.Replace("\r", " ").Replace("\n", " ");
        return s.Length <= n ? s : s[..n] + "…";
    }

    /// <summary>
    /// The window background is drawn first, then the content on top, so see-through areas don't
    /// come out blank. Any failure is swallowed, since the picture is only a side result.
    /// </summary>
    private static void Snap(Window w, string file)
    {
        try
        {
            var fe = (FrameworkElement)w.Content;
            // The size comes from ActualWidth and ActualHeight, so the window must be laid out
            // first; a size of zero would make the constructor throw, and the catch would swallow
            // it.
            var bmp = new RenderTargetBitmap((int)fe.ActualWidth, (int)fe.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(w.Background, null, new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                dc.DrawRectangle(new VisualBrush(fe), null, new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
            }
            bmp.Render(dv);
            File.WriteAllBytes(Path.Combine(_dir!, file), ClipFile.EncodePng(bmp));
        }
        catch { }
    }

    // A mixer over one silent fake input device.
    internal static AudioMixer Mixer() => new(new[] { ((NAudio.Wave.IWaveIn)new SelfTestIntegration.FakeDevice(
            NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 1), 0, _ => 0f), true) },
        false);

    private static void Check(string what, bool pass, ref CheckTally a) { a.notes.Add($"{what}={pass}"); a.ok &= pass; }
}
