using System.Runtime.InteropServices;

namespace Clip.Capture;

/// <summary>Keeps the app's own overlays out of captures.</summary>
public static class Exclusion
{
    /// <summary>While true, windows stay capturable (to photograph the app itself).</summary>
    public static bool Filming { get; set; }

    public static void Apply(nint hwnd)
    {
        if (!Filming) SetWindowDisplayAffinity(hwnd, 0x11 /* WDA_EXCLUDEFROMCAPTURE */);
    }

    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
}
