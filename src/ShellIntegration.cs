using System.Runtime.InteropServices;
using Clip.Setup;
using Microsoft.Win32;

namespace Clip;

/// <summary>
/// Registers the Explorer COM components: the thumbnail provider
/// (Clip.Shell, in-proc in the shell host) and the property handler that
/// makes what's inside a .clip searchable.
/// </summary>
public static class ShellIntegration
{
    public const string ThumbClsid = "{6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C11}";
    public const string PropClsid = "{6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C12}";
    const string ThumbHandlerIid = "{e357fccd-a995-4576-b01f-234630154e96}";
    const string ProgId = "Clip.Capture";

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, nint a, nint b);

    public static string ComHost
        => Path.Combine(AppContext.BaseDirectory, "shell", "Clip.Shell.comhost.dll");

    static string Exe => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "Solvivan.exe");

    public static bool IsRegistered()
    {
        // The open command is matched by substring, so a build moved to another folder reads as
        // unregistered and gets rewritten.
        using var server = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\CLSID\{ThumbClsid}\InprocServer32");
        using var open = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\{ProgId}\shell\open\command");
        // Registered only when the in-proc server points at this build's comhost and the open verb
        // launches this executable; a missing key yields false, not an exception.
        return string.Equals(server?.GetValue("") as string, ComHost, StringComparison.OrdinalIgnoreCase)
            && open?.GetValue("") is string c
            && c.Contains(Exe, StringComparison.OrdinalIgnoreCase);
    }

    public static bool Register()
    {
        // Without the comhost on disk nothing is written and false is returned, so Explorer is
        // never pointed at a missing DLL.
        if (!File.Exists(ComHost)) return false;
        bool changed = false;
        // Each write reports whether it changed anything; the flags are ORed so one change
        // anywhere triggers the association refresh.
        void set(string path, string? name, object value)
            => changed |= RegWrite.Set($@"Software\Classes\{path}", name, value);

        set($@"CLSID\{ThumbClsid}", null, "Solvivan thumbnail provider");
        set($@"CLSID\{ThumbClsid}\InprocServer32", null, ComHost);
        set($@"CLSID\{ThumbClsid}\InprocServer32", "ThreadingModel", "Apartment");
        set($@"CLSID\{ThumbClsid}", "DisableProcessIsolation", 1);

        // Search previews items' property handlers in its own process, where
        // our comhost can't resolve CLSIDs in HKCU. The handler half is
        // machine-wide (HKLM) via RegisterSearchHandler, which needs elevation.
        set($@"CLSID\{PropClsid}", null, "Solvivan property handler");
        set($@"CLSID\{PropClsid}\InprocServer32", null, ComHost);
        set($@"CLSID\{PropClsid}\InprocServer32", "ThreadingModel", "Both");

        set(".clip", null, ProgId);
        set(".clip", "Content Type", "application/x-clip-capture");
        set(".clip", "PerceivedType", "image");
        set($@".clip\ShellEx\{ThumbHandlerIid}", null, ThumbClsid);

        set(ProgId, null, "Solvivan capture");
        set($@"{ProgId}\DefaultIcon", null, "\"" + Exe + "\",0");
        set($@"{ProgId}\shell\open\command", null, "\"" + Exe + "\" \"%1\"");
        // Offer this app in the Open With list for .snagx files.
        set(@".snagx\OpenWithProgids", ProgId, "");
        // Drop the pre-rename Applications key.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\Clip.exe", false); } catch { }
        set(@"Applications\Solvivan.exe\shell\open\command", null, "\"" + Exe + "\" \"%1\"");

        // Explorer is told about association changes only when a value actually differed, so
        // repeat calls with nothing new stay quiet.
        if (changed)
            SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, 0, 0);
        return true;
    }

    public static void Unregister()
    {
        // Only HKCU keys are removed here; the HKLM entries written by RegisterSearchHandler are
        // left in place.
        using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
        if (classes is null) return;
        foreach (var k in new[] { $@"CLSID\{ThumbClsid}", $@"CLSID\{PropClsid}", ProgId,
            @"Applications\Solvivan.exe" })
            try { classes.DeleteSubKeyTree(k, false); } catch { }
        try
        {
            // .clip is deleted only while it still names our ProgId, so another app that took over
            // the extension keeps its association.
            if (classes.OpenSubKey(".clip")?.GetValue("") as string == ProgId)
                classes.DeleteSubKeyTree(".clip", false);
        }
        catch { }
        // Sent unconditionally, unlike Register, since deletions aren't tracked.
        SHChangeNotify(0x08000000, 0, 0, 0);
    }

    /// <summary>
    /// Point the Property System's extension->handler mapping for .clip at
    /// our handler. Machine-wide (HKLM), so the caller must be elevated.
    /// </summary>
    public static bool RegisterSearchHandler()
    {
        try
        {
            using var map = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\PropertySystem\PropertyHandlers\.clip")!;
            // The handler mapping holds the property handler's CLSID string as its default value.
            map.SetValue("", PropClsid);
            // The CLSID itself must also be in HKLM, since the search
            // process doesn't see our HKCU registration.
            using var ch = Registry.LocalMachine.CreateSubKey(
                $@"SOFTWARE\Classes\CLSID\{PropClsid}\InprocServer32")!;
            ch.SetValue("", ComHost);
            ch.SetValue("ThreadingModel", "Both");
            // Only an access denial returns false; other registry errors propagate to the caller.
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>True when the .clip property-handler mapping is in place (HKLM).</summary>
    public static bool SearchHandlerRegistered()
    {
        using var map = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\PropertySystem\PropertyHandlers\.clip");
        return map?.GetValue("") as string == PropClsid;
    }
}
