using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip.Ui;

// Window icons (titlebar, alt-tab) come from Assets/Solvivan.ico.
public static class AppIcons
{
    /// <summary>
    /// Resources are read through the WPF pack URI, so Application must exist before any of these
    /// loads run; a missing asset throws rather than returning null.
    /// </summary>
    static System.IO.Stream Open(string name) =>
        System.Windows.Application.GetResourceStream(new System.Uri($"pack://application:,,,/Assets/{name}")).Stream;
    public static ImageSource Mark(bool dark) => Load(dark ? "mark-white-reddot-128.png" : "mark-color-128.png");

    static ImageSource Load(string name)
    {
        using var s = Open(name);
        // Copying into a memory stream lets the resource stream be disposed at once while the
        // decoder keeps a seekable buffer of its own.
        var ms = new System.IO.MemoryStream(); s.CopyTo(ms); ms.Position = 0;
        // An .ico holds several sizes; taking the widest frame keeps the window icon sharp when
        // the system scales it down.
        BitmapFrame frame = name.EndsWith(".ico")
            ? BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames.OrderByDescending(f => f.PixelWidth).First()
            : BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Frozen so the image can be shared across windows and threads without a copy.
        frame.Freeze();
        return frame;
    }

    // What the taskbar behind us is. Bordered glyphs (dark ink) vanish
    // on a dark taskbar and the outline white one vanishes on a light
    // one — so the tray picks don't always fit. The system's own
    // statement beats guessing from pixels.
    public static bool LightTaskbar()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Any missing key, missing value or non-int value counts as a dark taskbar, as does
            // any exception below.
            return key?.GetValue("SystemUsesLightTheme") is int i && i == 1;
        }
        catch { return false; }
    }

    public static System.Drawing.Icon Tray(bool recording, bool? lightTaskbar = null)
    {
        // An explicit argument skips the registry read, so callers that already know the theme
        // avoid a second lookup.
        var variant = (lightTaskbar ?? LightTaskbar()) ? "light" : "dark";
        using var s = Open($"tray-{variant}-taskbar-{(recording ? "recording" : "idle")}.ico");
        // Sized to the system small icon so the tray does not rescale a larger frame.
        return new System.Drawing.Icon(s, System.Windows.Forms.SystemInformation.SmallIconSize);
    }

    public static ImageSource Window { get; } = Load("Solvivan.ico");
}
