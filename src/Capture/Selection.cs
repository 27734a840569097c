using System.Windows;

namespace Clip.Capture;

/// <summary>What the overlay hands back: a rectangle relative to the virtual-screen origin, the
/// window when the rectangle is that window, and the parts of a multiple-area pick.</summary>
public sealed record Selection(Int32Rect Rect, WindowInfo? Window, List<Int32Rect>? Parts = null);

/// <summary>How the overlay starts.</summary>
public sealed class SelectOptions
{
    /// <summary>A frame of this size to place instead of dragging.</summary>
    public Size? FixedSize { get; set; }
    /// <summary>Several areas, finished with Enter.</summary>
    public bool Multiple { get; set; }
    /// <summary>A press (screen pixels) still held down that continues as the drag.</summary>
    public System.Drawing.Point? StartDrag { get; set; }
    /// <summary>UI parts of the windows (screen pixels), gathered before the overlay covers the screen.</summary>
    public IReadOnlyList<(IntPtr Window, Int32Rect Rect)>? Elements { get; set; }
}
