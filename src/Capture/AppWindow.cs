using System.Runtime.InteropServices;

namespace Clip;

/// <summary>Window frame margins.</summary>
public static class AppWindow
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS
    {
        public int Left, Right, Top, Bottom;
        public MARGINS(int left, int right, int top, int bottom) => (Left, Right, Top, Bottom) = (left, right, top, bottom);
    }
}
