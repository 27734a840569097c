/*
 * Declares the Win32, GDI, DWM and shell functions the self-test calls directly, with the structs
 * and the COM interface they take. SendInput reads an array of INPUT records whose layout must
 * match the native one, and pointer placement, window moves and messages work on raw window
 * handles. A shell item made by SHCreateItemFromParsingName is asked for an image through
 * IShellItemImageFactory.GetImage, which hands back an HBITMAP handle that GDI's DeleteObject
 * releases.
 */
using System.Runtime.InteropServices;

namespace Clip;

/// <summary>The Win32 calls the self-test makes itself: real key and pointer input, window placement,
/// window styles and shell thumbnails.</summary>
public static partial class SelfTestAll
{
    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    /// <summary>
    /// size must be the byte size of one INPUT record, or the call rejects the array.
    /// </summary>
    [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern int GetWindowLong(nint h, int index);
    [DllImport("user32.dll")] static extern bool MoveWindow(nint h, int x, int y, int w, int height, bool repaint);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] static extern bool PostMessageW(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(System.Drawing.Point p);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint h);
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(nint h, ref AppWindow.MARGINS m);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    static extern int SHCreateItemFromParsingName(string path, nint bc, ref Guid iid, out IShellItemImageFactory item);

    /// <summary>
    /// The Escape key code and the flag that makes keybd_event send a key release instead of a
    /// press.
    /// </summary>
    const byte VK_ESCAPE = 0x1B;
    const uint KEYEVENTF_KEYUP = 2;

    /// <summary>INPUT with its MOUSEINPUT (64-bit layout: the union starts at offset 8).</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public MOUSEINPUT mi; }

    /// <summary>
    /// Field order and widths must match the native MOUSEINPUT; extra is pointer-sized, so the
    /// record's size differs between 32-bit and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int dx, dy; public uint mouseData, flags, time; public nint extra; }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeSize { public int cx, cy; }

    /// <summary>
    /// The GUID is the interface's identifier. With PreserveSig, GetImage returns its HRESULT
    /// instead of throwing.
    /// </summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(NativeSize size, int flags, out nint hbmp);
    }
}
