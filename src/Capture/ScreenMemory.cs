using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Clip.Capture.Native;

namespace Clip.Capture;

/// <summary>
/// Keeps the last seconds of the screen (<see cref="ScreenTape.Fps"/> pictures a second from the
/// tape, or 2.5 where it can't run; an unchanged screen kept once) and the clicks made meanwhile,
/// for a bug report's replay. Nothing is written to disk.
/// </summary>
public static class ScreenMemory
{
    private static readonly object Gate = new();
    private static readonly List<(DateTime At, byte[] Jpeg, Int32Rect Screen)> Kept = new();
    private static readonly List<(DateTime At, int X, int Y, bool Right)> KeptClicks = new();
    private static Timer? _timer;
    private static IntPtr _hook;
    private static HookProc? _proc;
    private static ulong _lastHash;

    /// <summary>How many seconds are kept.</summary>
    public static int Seconds { get; set; } = 5;

    public static bool Running => _timer != null;

    /// <summary>While true nothing new is kept, and the last seconds count back from <see cref="PausedAt"/>.</summary>
    public static bool Paused { get => PausedAt != null; set => PausedAt = value ? PausedAt ?? DateTime.UtcNow : null; }

    /// <summary>When it was paused (UTC; a hold's is its press), null while it keeps.</summary>
    public static DateTime? PausedAt { get; set; }

    /// <summary>The pictures come from <see cref="ScreenTape"/>'s grabbing.</summary>
    public static bool OnTape { get; private set; }

    /// <summary>What the last <see cref="Frames"/> found, for a report.</summary>
    public static string LastFramesInfo { get; private set; } = "";

    /// <summary>Starts keeping the screen (call on the UI thread: the click hook lives on it).</summary>
    public static void Start(int seconds)
    {
        Seconds = seconds;
        if (_timer != null) return;
        _proc = OnMouse;
        _hook = SetWindowsHookEx(14 /* WH_MOUSE_LL */, _proc, GetModuleHandle(null), 0);
        OnTape = ScreenTape.Open();
        _timer = OnTape ? new Timer(_ => ScreenTape.Grab(), null, 0, (int)(1000 / ScreenTape.Fps))
            : new Timer(_ => Keep(), null, 0, 400);
    }

    public static void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        ScreenTape.Close();
        OnTape = false;
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        lock (Gate) { Kept.Clear(); KeptClicks.Clear(); }
    }

    /// <summary>The pictures of the window before <paramref name="until"/> (UTC; default the moment it was paused while it is, else now), oldest
    /// first; an unchanged screen is the same picture. <paramref name="area"/> keeps only the
    /// pictures that cover it.</summary>
    public static List<(DateTime At, BitmapSource Img, Int32Rect Screen)> Frames(TimeSpan window, DateTime? until = null, Int32Rect? area = null)
    {
        List<(DateTime At, byte[] Jpeg, Int32Rect Screen)> kept;
        lock (Gate) kept = Kept.Where(f => InWindow(f.At, window, until, PausedAt)).ToList();
        var pictures = new Dictionary<byte[], BitmapSource>(ReferenceEqualityComparer.Instance);
        var frames = new List<(DateTime, BitmapSource, Int32Rect)>();
        foreach (var (at, jpeg, screen) in kept)
        {
            if (area is { } a && (a.X < screen.X || a.Y < screen.Y || a.X + a.Width > screen.X + screen.Width || a.Y + a.Height > screen.Y + screen.Height))
                continue;
            if (!pictures.TryGetValue(jpeg, out var img))
            {
                var decoder = new JpegBitmapDecoder(new MemoryStream(jpeg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                img = new FormatConvertedBitmap(decoder.Frames[0], System.Windows.Media.PixelFormats.Bgra32, null, 0);   // JPEG decodes to 24-bit; the tape cuts 4 bytes a pixel
                img.Freeze();
                pictures[jpeg] = img;
            }
            frames.Add((at, img, screen));
        }
        LastFramesInfo = $"{frames.Count} pictures ({pictures.Count} different) of {kept.Count} kept in {window.TotalSeconds:0.#} s";
        return frames;
    }

    /// <summary>The clicks of the window before the moment it was paused while it is, else before now (screen pixels).</summary>
    public static List<(DateTime At, int X, int Y, bool Right)> Clicks(TimeSpan window)
    {
        lock (Gate) return KeptClicks.Where(c => InWindow(c.At, window, null, PausedAt)).ToList();
    }

    /// <summary>Whether what was kept at <paramref name="at"/> is in the <paramref name="window"/> before
    /// <paramref name="until"/>; without one, before <paramref name="pausedAt"/> while paused, else before now.</summary>
    internal static bool InWindow(DateTime at, TimeSpan window, DateTime? until, DateTime? pausedAt)
    {
        var end = until ?? pausedAt ?? DateTime.UtcNow;
        return at >= end - window && at <= end;
    }

    private static void Keep()
    {
        if (Paused) return;
        try
        {
            var screen = ScreenCapture.VirtualScreen;
            var shot = ScreenCapture.CaptureRect(screen);
            var px = new byte[shot.PixelWidth * shot.PixelHeight * 4];
            shot.CopyPixels(px, shot.PixelWidth * 4, 0);
            ulong hash = 1469598103934665603;
            for (var i = 0; i < px.Length; i += 64) { hash ^= px[i]; hash *= 1099511628211; }
            Keep(hash == _lastHash && Kept.Count > 0 ? null : shot, screen);
            _lastHash = hash;
        }
        catch (Exception) { /* a locked desktop or a screen change: the next tick tries again */ }
    }

    /// <summary>Keeps a picture of <paramref name="screen"/>; null when the screen is unchanged.</summary>
    internal static void Keep(BitmapSource? shot, Int32Rect screen)
    {
        var now = DateTime.UtcNow;
        byte[]? jpeg = null;
        if (shot != null)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(shot));
            var stream = new MemoryStream();
            encoder.Save(stream);
            jpeg = stream.ToArray();
        }
        lock (Gate)
        {
            jpeg ??= Kept.Count > 0 ? Kept[^1].Jpeg : null;
            if (jpeg == null) return;
            Kept.Add((now, jpeg, screen));
            // Kept longer by the longest hold (5 s), so a rewind after a hold still has its seconds before the press.
            Kept.RemoveAll(f => f.At < now - TimeSpan.FromSeconds(Seconds + 6));
            KeptClicks.RemoveAll(c => c.At < now - TimeSpan.FromSeconds(Seconds + 6));
        }
    }

    private static IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && (wParam == 0x0201 /* WM_LBUTTONDOWN */ || wParam == 0x0204 /* WM_RBUTTONDOWN */) && !Paused && !HoldGesture.IsReplay(lParam))
        {
            var pt = Marshal.PtrToStructure<POINT>(lParam);
            lock (Gate) KeptClicks.Add((DateTime.UtcNow, pt.X, pt.Y, wParam == 0x0204));
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }
}
