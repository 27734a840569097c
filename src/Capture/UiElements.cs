using System.Runtime.InteropServices;
using System.Windows;
using static Clip.Capture.Native;

namespace Clip.Capture;

/// <summary>The parts of the windows on the screen, for the overlay's scroll-to-a-bigger-part.</summary>
internal static class UiElements
{
    private delegate bool EnumProc(IntPtr hwnd, IntPtr l);

    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr l);

    /// <summary>The visible child windows of each window (screen pixels).</summary>
    public static IReadOnlyList<(IntPtr Window, Int32Rect Rect)> Gather(List<WindowInfo> windows)
    {
        var parts = new List<(IntPtr, Int32Rect)>();
        foreach (var w in windows)
            EnumChildWindows(w.Handle, (h, _) =>
            {
                if (IsWindowVisible(h) && GetWindowRect(h, out var r) && r.Width > 0 && r.Height > 0)
                    parts.Add((w.Handle, new Int32Rect(r.Left, r.Top, r.Width, r.Height)));
                return true;
            }, IntPtr.Zero);
        return parts;
    }

    /// <summary>The window under the point, then the parts of it that hold the point, largest first
    /// (the overlay's wheel drills down through them).</summary>
    public static IEnumerable<Int32Rect> At(IReadOnlyList<(IntPtr Window, Int32Rect Rect)>? elements,
        List<WindowInfo> windows, Point px)
    {
        var window = windows.FirstOrDefault(w => Holds(w.Bounds, px));
        if (window == null) return [];
        return (elements ?? [])
            .Where(e => e.Window == window.Handle && Holds(e.Rect, px))
            .Select(e => e.Rect)
            .OrderByDescending(r => (long)r.Width * r.Height)
            .Prepend(window.Bounds);
    }

    private static bool Holds(Int32Rect r, Point p) =>
        p.X >= r.X && p.Y >= r.Y && p.X < r.X + r.Width && p.Y < r.Y + r.Height;
}
