using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Clip.Recording;
using Clip.Text;

namespace Clip;

/// <summary>Helpers of SelfTestAll.LoomFeatures.cs and SelfTestAll.NewFeatures.cs that other pieces use too, kept in the build
/// while those two files wait for their product members.</summary>
public static partial class SelfTestAll
{
    private static void OpenAndClick(TextWindow w, string menu, string item)
    {
        Click(w.Menus[menu]);
        MenuClick(w.LastMenu, item);
        w.LastMenu.IsOpen = false;
    }

    private static void Press(Window w, Key k, ModifierKeys mods)
    {
        // The modifiers are pressed for real through keybd_event, with flag 2 as key-up, so code that
        // reads the live keyboard state sees them while the key event is raised.
        const byte vkControl = 0x11, vkShift = 0x10;
        if (mods.HasFlag(ModifierKeys.Control)) keybd_event(vkControl, 0, 0, UIntPtr.Zero);
        if (mods.HasFlag(ModifierKeys.Shift)) keybd_event(vkShift, 0, 0, UIntPtr.Zero);
        try
        {
            // Input already queued is run before the key event is raised.
            Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Input);
            w.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w), 0, k)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent,
            });
        }
        finally
        {
            // Released in the reverse order of pressing, even if raising the event throws.
            if (mods.HasFlag(ModifierKeys.Shift)) keybd_event(vkShift, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            if (mods.HasFlag(ModifierKeys.Control)) keybd_event(vkControl, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        // Handlers queued at lower priority run before the caller goes on.
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    private static (byte r, byte g, byte b) Pixel(BitmapSource img, int x, int y)
    {
        // Converting to Bgra32 fixes the byte order; the result is returned as (R, G, B).
        var converted = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        var px = new byte[4];
        // Coordinates outside the image are clamped to the nearest edge pixel.
        converted.CopyPixels(new Int32Rect(Math.Clamp(x, 0, img.PixelWidth - 1), Math.Clamp(y, 0, img.PixelHeight - 1), 1, 1), px, 4, 0);
        return (px[2], px[1], px[0]);
    }

    /// <summary>
    /// Three checks on the package: every Override names a part that exists, every part has a
    /// content type from an Override or a Default extension, and every internal relationship points
    /// at a part that exists.
    /// </summary>
    private static (bool, string) ValidateOoxml(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var names = zip.Entries.Select(e => e.FullName).ToHashSet();
            var types = XDocument.Load(zip.GetEntry("[Content_Types].xml")!.Open());
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            var defaults = types.Root!.Elements(ct + "Default").Select(e => (string)e.Attribute("Extension")!).ToHashSet();
            var overrides = types.Root!.Elements(ct + "Override").Select(e => ((string)e.Attribute("PartName")!).TrimStart('/')).ToHashSet();
            foreach (var part in overrides)
                if (!names.Contains(part))
                    return (false, "content type for missing part " + part);
            var links = 0;
            foreach (var entry in zip.Entries)
            {
                if (!overrides.Contains(entry.FullName) && !defaults.Contains(Path.GetExtension(entry.FullName).TrimStart('.')))
                    return (false, "no content type for " + entry.FullName);
                if (entry.FullName.EndsWith(".xml") || entry.FullName.EndsWith(".rels"))
                {
                    var xml = XDocument.Load(entry.Open());
                    if (entry.FullName.EndsWith(".rels"))
                    {
                        // A .rels file sits in a "_rels" folder next to its source part, so two
                        // directory levels up is the folder its targets are relative to.
                        // "word/_rels/document.xml.rels" gives "word".
                        var baseDir = Path.GetDirectoryName(Path.GetDirectoryName(entry.FullName))?.Replace('\\', '/') ?? "";
                        foreach (var rel in xml.Root!.Elements())
                        {
                            if ((string?)rel.Attribute("TargetMode") == "External") continue;
                            var target = (string)rel.Attribute("Target")!;
                            // Combining under a dummy root lets GetFullPath resolve ".." segments;
                            // everything after "/z/" is the part name. "word" +
                            // "../customXml/item1.xml" resolves to "customXml/item1.xml".
                            var full = Path.GetFullPath(Path.Combine("C:\\z", baseDir, target)).Replace('\\', '/');
                            var resolved = full[(full.IndexOf("/z/") + 3)..];
                            if (!names.Contains(resolved))
                                return (false, entry.FullName + " → missing " + resolved);
                            links++;
                        }
                    }
                }
            }
            return (true, $"{zip.Entries.Count} parts, {links} relationships OK");
        }
        catch (Exception e)
        {
            // Any failure to open or parse the package counts as invalid, with the exception
            // message as the reason.
            return (false, e.Message);
        }
    }

    private static string ClipText()
    {
        // The clipboard can be held by another process; 20 tries 50 ms apart give it about a
        // second. An empty string is returned when there is no text or every try failed.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : "";
            }
            catch (COMException)
            {
                Thread.Sleep(50);
            }
        }
        return "";
    }

    private static Dictionary<string, string?> SnapshotShell()
    {
        return ShellKeys.ToDictionary(k => k, k =>
        {
            using var key = Registry.CurrentUser.OpenSubKey(k);
            return key?.GetValue("") as string;
        });
    }

    private static void RestoreShell(Dictionary<string, string?> before)
    {
        // When none of the keys existed beforehand, the shell registration is removed as a whole.
        if (before.Values.All(v => v == null))
        {
            ShellIntegration.Unregister();
            return;
        }
        // Only keys that held a value before are written back.
        foreach (var (path, value) in before)
        {
            if (value != null)
            {
                using var key = Registry.CurrentUser.CreateSubKey(path);
                key.SetValue("", value);
            }
        }
    }

    /// <summary>
    /// Unlike Short, this removes carriage returns instead of turning them into spaces and cuts
    /// without an ellipsis.
    /// </summary>
    private static string Flat(string s, int max)
    {
        s = s.Replace("\r", "").Replace("\n", " ").Trim();
        return s.Length <= max ? s : s[..max];
    }
    private static bool MatchesIgnoreCase(string s, string pattern)
        => System.Text.RegularExpressions.Regex.IsMatch(s, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// The search walks logical parents only, so elements that exist only in the visual tree are
    /// not found.
    /// </summary>
    private static bool IsInside(DependencyObject d, DependencyObject container)
    {
        // An element counts as inside itself.
        for (DependencyObject? cur = d; cur != null; cur = LogicalTreeHelper.GetParent(cur))
            if (ReferenceEquals(cur, container)) return true;
        return false;
    }

    // A real little video (a white frame with some text) - only used where an actual file is needed
    private static void MakeTextVideo(string path, bool withEmail = true, bool withAudio = false)
    {
        static BitmapSource Frame(string text)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 640, 200));
                dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface("Segoe UI"), 28, Brushes.Black, 1.0),
                    new Point(24, 70));
            }
            var bmp = new RenderTargetBitmap(640, 200, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            return bmp;
        }
        byte[] Px(BitmapSource i) { var b = new byte[640 * 200 * 4]; i.CopyPixels(b, 640 * 4, 0); return b; }
        // With the email, the plain frame shows only "Contact:", so the covered box differs from
        // the other frames only while the email shows.
        byte[] plain = Px(Frame(withEmail ? "Contact:" : "Contact: our support team"));
        byte[] email = Px(Frame("Contact: tom.larsen@company.example"));
        // 640×200 at 10 frames per second; the 40 frames written below make a 4-second clip.
        using var mp4 = new Mp4Writer(path, 640, 200, 10, withAudio, AudioMixer.Rate, AudioMixer.Channels);
        for (int i = 0; i < 40; i++)
        {
            double t = i / 10.0;
            // Each frame lasts 0.1 s, so frames 10 to 23 (t = 1.0 to 2.3) carry the email: 14
            // frames, visible from 1 s until 2.4 s.
            mp4.WriteVideo(withEmail && t >= 1.0 && t < 2.4 ? email : plain, 640 * 4, 0, 0, TimeSpan.FromSeconds(t), TimeSpan.FromSeconds(0.1));
            // A silent sound track, 0.1 s of 48 kHz stereo per frame.
            if (withAudio) mp4.WriteAudio(new short[9600], 9600, TimeSpan.FromSeconds(t));
        }
        mp4.Finish();
    }
}
