using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>Where the shot came from. Carried into the library as provenance.</summary>
public sealed record CaptureSource(string App, string WindowTitle, Int32Rect Bounds);

/// <summary>A live top-level window, used to drive the region-picker's window-snap highlight.</summary>
public sealed record WindowInfo(IntPtr Handle, string Title, string App, Int32Rect Bounds);

/// <summary>
/// Screen grab via GDI <c>BitBlt</c> (with <c>CAPTUREBLT</c> so translucent
/// layers are included). Coordinates are physical virtual-screen pixels
/// (assumes per-monitor DPI awareness).
/// </summary>
public static class ScreenCapture
{
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

    /// <summary>
    /// The origin can be negative when a monitor sits left of or above the primary one.
    /// </summary>
    public static Int32Rect VirtualScreen =>
        new(Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN), Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN),
            Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN), Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN));

    public static BitmapSource CaptureRect(Int32Rect r)
    {
        var srcDc = Native.GetDC(IntPtr.Zero);
        var memDc = Native.CreateCompatibleDC(srcDc);
        var bmp = Native.CreateCompatibleBitmap(srcDc, r.Width, r.Height);
        var old = Native.SelectObject(memDc, bmp);
        try
        {
            Native.BitBlt(memDc, 0, 0, r.Width, r.Height, srcDc, r.X, r.Y, Native.SRCCOPY | Native.CAPTUREBLT);

            Native.SelectObject(memDc, old); // detach before wrapping
            // Wrap GDI's buffer as a WPF source, convert to Bgra (GDI hands us Bgr
            // with a don't-care alpha byte — that reads as transparent everywhere),
            // and force opaque.
            var wrapped = Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            var conv = new FormatConvertedBitmap(wrapped, PixelFormats.Bgra32, null, 0);
            int stride = conv.PixelWidth * 4;
            // Pixels are copied into a managed array, so the returned image does not depend on the
            // GDI bitmap deleted in the finally block.
            var pixels = new byte[stride * conv.PixelHeight];
            conv.CopyPixels(pixels, stride, 0);
            // Every fourth byte from index 3 is alpha in Bgra32, so this makes each pixel fully
            // opaque and leaves the colour bytes untouched.
            for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            // Tagging the image as 96 DPI makes its WPF size in device-independent units equal its
            // pixel count.
            var outBmp = BitmapSource.Create(conv.PixelWidth, conv.PixelHeight, 96, 96,
                PixelFormats.Bgra32, null, pixels, stride);
            outBmp.Freeze();
            return outBmp;
        }
        finally
        {
            Native.DeleteObject(bmp);
            Native.DeleteDC(memDc);
            Native.ReleaseDC(IntPtr.Zero, srcDc);
        }
    }

    public static BitmapSource CaptureVirtualScreen() => CaptureRect(VirtualScreen);

    /// <summary>Visible top-level windows in Z-order, minus the excluded ones —
    /// the candidates for window-snap.</summary>
    public static List<WindowInfo> EnumerateWindows(IEnumerable<IntPtr>? exclude = null)
    {
        var skip = new HashSet<IntPtr>(exclude ?? []);
        var result = new List<WindowInfo>();
        // The walk starts at the topmost window and goes down the Z-order, so earlier entries lie
        // in front of later ones.
        for (var h = Native.GetTopWindow(IntPtr.Zero); h != IntPtr.Zero; h = Native.GetWindow(h, Native.GW_HWNDNEXT))
        {
            if (skip.Contains(h) || !Native.IsWindowVisible(h) || Native.IsIconic(h) || Native.IsCloaked(h)) continue;
            var b = Native.FrameBounds(h);
            // Windows under 40 pixels in either dimension are skipped.
            if (b.Width < 40 || b.Height < 40) continue;
            var title = Native.WindowTitle(h);
            if (string.IsNullOrWhiteSpace(title))
            {
                // Popups/menus have no caption, but they ARE capturable — and skipping
                // them meant "capture the menu" immediately found the desktop behind it.
                var sb = new System.Text.StringBuilder(64);
                GetClassName(h, sb, sb.Capacity);
                if (sb.ToString() != "#32768") continue; // not a menu/popup
                title = "Menu";
            }
            result.Add(new WindowInfo(h, title, AppName(h), new Int32Rect(b.Left, b.Top, b.Width, b.Height)));
        }
        return result;
    }

    public static CaptureSource ForegroundSource()
    {
        var h = Native.GetForegroundWindow();
        var b = Native.FrameBounds(h);
        return new CaptureSource(AppName(h), Native.WindowTitle(h), new Int32Rect(b.Left, b.Top, b.Width, b.Height));
    }

    /// <summary>
    /// Returns the process name when module info can't be read, and "" when the process can't be
    /// opened at all.
    /// </summary>
    public static string AppName(IntPtr hwnd)
    {
        try
        {
            Native.GetWindowThreadProcessId(hwnd, out uint pid);
            using var p = Process.GetProcessById((int)pid);
            try
            {
                var fd = p.MainModule?.FileVersionInfo.FileDescription;
                return string.IsNullOrEmpty(fd) ? p.ProcessName : fd;
            }
            catch { return p.ProcessName; }
        }
        catch { return ""; }
    }

    /// <summary>
    /// The rectangle is in the source image's own pixels, not screen coordinates. With a virtual
    /// screen at (-1920, 0), a window at (100, 50) is cropped at (2020, 50).
    /// </summary>
    public static BitmapSource Crop(BitmapSource src, Int32Rect r)
    {
        var c = new CroppedBitmap(src, r);
        c.Freeze();
        return c;
    }
}
