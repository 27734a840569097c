using System.Windows.Shell;
using Clip.Ai;
using Microsoft.Win32;

namespace Clip.Setup;

/// <summary>Where Solvivan shows up outside its own windows: Explorer's "Open with" and "Edit with
/// Solvivan" on pictures, the taskbar jump list, and the Print Screen key.</summary>
public static class Presence
{
    public const string ClassesPath = @"Software\Classes";
    public const string KeyboardPath = @"Control Panel\Keyboard";
    const string ProgId = "Solvivan.Picture";
    const string EditVerb = @"SystemFileAssociations\image\shell\Solvivan.Edit";
    static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];

    static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Solvivan.exe");

    /// <summary>Replaces the check whether the tray icon is shown on the taskbar.</summary>
    public static Func<bool>? TrayHook;

    /// <summary>Whether Solvivan's tray icon is shown on the taskbar rather than in the overflow.</summary>
    public static bool TrayIconShown
    {
        get
        {
            if (TrayHook is not null) return TrayHook();
            using var icons = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings");
            foreach (var id in icons?.GetSubKeyNames() ?? [])
            {
                using var k = icons!.OpenSubKey(id);
                if (k?.GetValue("ExecutablePath") is string p && p.Equals(Exe, StringComparison.OrdinalIgnoreCase))
                    return k.GetValue("IsPromoted") is 1;
            }
            return false;
        }
    }

    /// <summary>Solvivan in "Open with" for pictures and an "Edit with Solvivan" verb; writes only what changed.</summary>
    public static void RegisterPictureVerbs()
    {
        var open = $"\"{Exe}\" \"%1\"";
        RegWrite.Set($@"{ClassesPath}\{ProgId}", null, "Solvivan picture");
        RegWrite.Set($@"{ClassesPath}\{ProgId}\DefaultIcon", null, $"\"{Exe}\",0");
        RegWrite.Set($@"{ClassesPath}\{ProgId}\shell\open\command", null, open);
        foreach (var ext in Pictures) RegWrite.Set($@"{ClassesPath}\{ext}\OpenWithProgids", ProgId, "");
        RegWrite.Set($@"{ClassesPath}\{EditVerb}", null, "Edit with Solvivan");
        RegWrite.Set($@"{ClassesPath}\{EditVerb}", "Icon", $"\"{Exe}\",0");
        RegWrite.Set($@"{ClassesPath}\{EditVerb}\command", null, open);
    }

    public static bool PictureVerbsRegistered()
    {
        using var k = Registry.CurrentUser.OpenSubKey($@"{ClassesPath}\{ProgId}\shell\open\command");
        return k?.GetValue("") is string c && c.Contains(Exe, StringComparison.OrdinalIgnoreCase);
    }

    public static void UnregisterPictureVerbs()
    {
        Registry.CurrentUser.DeleteSubKeyTree($@"{ClassesPath}\{ProgId}", false);
        Registry.CurrentUser.DeleteSubKeyTree($@"{ClassesPath}\{EditVerb}", false);
        foreach (var ext in Pictures)
        {
            using var k = Registry.CurrentUser.OpenSubKey($@"{ClassesPath}\{ext}\OpenWithProgids", true);
            k?.DeleteValue(ProgId, false);
        }
    }

    /// <summary>The taskbar jump list: each task starts Solvivan with a solvivan: link.</summary>
    public static JumpList JumpList()
    {
        var list = new JumpList();
        foreach (var (title, link) in new[] { ("Capture an area", "capture"), ("Record the screen", "record"),
                                              ("Rewind the last seconds", "rewind"), ("Open the library", "library") })
            list.JumpItems.Add(new JumpTask
            {
                Title = title, Arguments = "solvivan://" + link,
                ApplicationPath = Environment.ProcessPath, IconResourcePath = Environment.ProcessPath,
            });
        return list;
    }

    /// <summary>Whether Windows' snipping tool answers the Print Screen key.</summary>
    public static bool SnippingHasPrintScreen
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(KeyboardPath);
            return k?.GetValue("PrintScreenKeyForSnippingEnabled") is 1;
        }
    }

    /// <summary>Takes the Print Screen key from the snipping tool (on) or gives it back (off).</summary>
    public static void PrintScreenForSolvivan(bool on)
    {
        RegWrite.Set(KeyboardPath, "PrintScreenKeyForSnippingEnabled", on ? 0 : 1);
        var s = AiSettings.Load();
        s.PrintScreenTaken = on;
        s.Save();
    }
}
