using System.Runtime.InteropServices;

namespace Clip;

/// <summary>Window frame calls: glass over the whole client area.</summary>
public static class AppWindow
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS
    {
        public int Left, Right, Top, Bottom;
        public MARGINS(int left, int right, int top, int bottom) => (Left, Right, Top, Bottom) = (left, right, top, bottom);
    }

    [DllImport("dwmapi.dll")] public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);
}
