using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Clip.Setup;

/// The built-in installer: copies the running build into
/// %LOCALAPPDATA%\Programs\Solvivan, drops a Start-menu shortcut and an
/// Apps-and-features entry, and never asks the user to choose a folder.
/// Doing it this way also means "updates" work: a newer build simply copies
/// over this directory.
public static class Installer
{
    /// <summary>
    /// The uninstall entry lives under HKCU, so writing it needs no elevation; Install writes this
    /// key and Uninstall deletes it, so the two must keep the same path.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Solvivan";

    /// Per-user, no elevation, and outside OneDrive sync (Documents/Desktop get
    /// redirected into it by default and then nothing lives where users look).
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Solvivan");

    public static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Solvivan.lnk");

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version. Every ToString(3) below then reads
    /// "1.0.0".
    /// </summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new(1, 0, 0);

    public static bool IsInstalled => File.Exists(Path.Combine(InstallDir, "Solvivan.exe"));

    /// True when THIS process is the installed copy running from its home — as
    /// opposed to an update zip being inspected from TEMP.
    public static bool RunningInstalled =>
        string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\'),
                      InstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// "Install and Run" on an update zip must not copy TEMP over the installed
    /// copy and must not re-point the registry at TEMP - both would break the app.
    public static bool RunningFromUpdateDownload =>
        Path.GetFullPath(AppContext.BaseDirectory).StartsWith(
            Path.Combine(Path.GetTempPath(), "Solvivan-update"), StringComparison.OrdinalIgnoreCase);

    /// Whether THIS process should (re)register Apps & features + the Start
    /// shortcut: only a copy that IS the install location. A copy outside it
    /// is a temporary extraction, and re-registering from TEMP would strand
    /// users — the source folder then gets deleted and every surface breaks at
    /// once. A brand-new machine (nothing installed yet) may run from wherever
    /// it was unpacked.
    public static bool ShouldRegisterThisCopy =>
        !RunningFromUpdateDownload && (RunningInstalled || !IsInstalled);

    /// <summary>
    /// An update download that finds an existing install targets the install folder. Anything else
    /// targets its own folder, without a trailing backslash.
    /// </summary>
    public static string UpdateTarget => (RunningFromUpdateDownload && IsInstalled
        ? InstallDir : Path.GetFullPath(AppContext.BaseDirectory)).TrimEnd('\\');

    /// Copies the running build into <paramref name="targetDir"/> and registers
    /// it. Returns the path of the installed executable.
    public static string Install(string? targetDir = null, bool shortcuts = true)
    {
        var dir  = targetDir ?? InstallDir;
        var self = Path.GetFullPath(AppContext.BaseDirectory);
        // The copy is skipped when source and target are the same folder, because File.Copy onto
        // the same file fails.
        if (!string.Equals(self.TrimEnd('\\'), Path.GetFullPath(dir).TrimEnd('\\'),
                           StringComparison.OrdinalIgnoreCase))
            CopyTree(self, dir);

        var exe = Path.Combine(dir, "Solvivan.exe");
        if (shortcuts)
        {
            CreateShortcut(StartMenuLink, exe, "Screen capture, recording and annotation");

            // Writing these values again overwrites them, so reinstalling or updating refreshes
            // the entry in place.
            using var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
            k.SetValue("DisplayName", "Solvivan");
            k.SetValue("DisplayVersion", CurrentVersion.ToString(3));
            k.SetValue("Publisher", "Sample Publisher");
            k.SetValue("URLInfoAbout", "https://capture.example");
            k.SetValue("HelpLink", "https://capture.example/help/");
            k.SetValue("URLUpdateInfo", "https://capture.example/download");
            k.SetValue("DisplayIcon", $"\"{exe}\",0");
            k.SetValue("InstallLocation", dir);
            // The path is quoted because the profile path may contain spaces.
            k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            k.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes. For example, 5,242,880 bytes gives 5120.
            k.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
        }
        return exe;
    }

    /// Where the browser opens after uninstalling.
    public static string GoodbyeUrl => "https://capture.example/goodbye?v=" + CurrentVersion.ToString(3);

    public static void Uninstall()
    {
        // Other copies running from the install folder are stopped so their files are no longer
        // locked. This process is excluded by its Id.
        foreach (var p in Process.GetProcessesByName("Solvivan"))
        {
            try
            {
                // MainModule can throw for processes this user can't inspect. The empty catch then
                // skips that process.
                if (p.Id != Environment.ProcessId
                    && (p.MainModule?.FileName ?? "").StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch { }
            finally { p.Dispose(); }
        }

        try { File.Delete(StartMenuLink); } catch { }
        // A missing key is not an error, so uninstalling twice does not throw.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
        try { Dialogs.SetStartup(false); } catch { }
        // The Explorer "Edit with Solvivan" entries made in Solvivan's settings — every
        // registration we own goes, so nothing is left pointing at a deleted file.
        try { ShellIntegration.Unregister(); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\solvivan", false); } catch { }   // LinkProtocol's solvivan: links
        try { Presence.UnregisterPictureVerbs(); } catch { }
        // And the PrintScreen takeover, if the user took it — put the standard
        // functions back before we go, while we can still remember we took them.
        try { if (Ai.AiSettings.Load().PrintScreenTaken) Presence.PrintScreenForSolvivan(false); } catch { }

        // The cmd child waits until this process has exited and released its folder before
        // rmdir runs.
        if (RunningInstalled)
        {
            // Can't delete our own folder while we're the thing running in it.
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c powershell -NoProfile -Command Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue & rmdir /s /q \"{InstallDir}\"")
            { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });   // not in the folder it removes
        }
        else if (Directory.Exists(InstallDir))
        {
            try { Directory.Delete(InstallDir, recursive: true); } catch { }
        }
    }

    static void CopyTree(string from, string to)
    {
        // Subdirectories are created before any file is copied, so every destination path exists.
        foreach (var d in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        // The root is created separately, because a source with no subdirectories creates nothing
        // in the loop above.
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(to, Path.GetRelativePath(from, f));
            // Overwriting lets a newer build replace the files of an older one.
            File.Copy(f, dst, overwrite: true);
        }
    }

    static long DirSize(string d) => !Directory.Exists(d) ? 0
        : Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    public static void CreateShortcut(string lnk, string target, string description)
    {
        var sl = (IShellLinkW)new ShellLink();
        sl.SetPath(target);
        sl.SetWorkingDirectory(Path.GetDirectoryName(target)!);
        sl.SetDescription(description);
        sl.SetIconLocation(target, 0);
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        ((IPersistFile)sl).Save(lnk, true);
        // Releasing the COM object straight after Save keeps it from lingering until finalization.
        Marshal.ReleaseComObject(sl);
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    /// <summary>
    /// COM calls by vtable slot, so these methods must stay in this exact order. Unused ones cannot
    /// be removed or reordered.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath(nint a, int b, nint c, int d);
        void GetIDList(out nint p);
        void SetIDList(nint p);
        void GetDescription(nint a, int b); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetWorkingDirectory(nint a, int b); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetArguments(nint a, int b); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetHotkey(out short h); void SetHotkey(short h);
        void GetShowCmd(out int c); void SetShowCmd(int c);
        void GetIconLocation(nint a, int b, out int i); void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string s, int i);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string s, int r);
        void Resolve(nint h, int f);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string s);
    }

    [ComImport, Guid("0000010b-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPersistFile
    {
        void GetClassID(out Guid g);
        /// <summary>
        /// PreserveSig keeps the HRESULT, since S_FALSE (clean) is a normal answer and not an
        /// error.
        /// </summary>
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string f, int m);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string f, bool remember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string f);
        void GetCurFile(out nint f);
    }
}

/// Registers Solvivan as the handler for the <c>solvivan:</c> URI scheme, so a link
/// from the web becomes a plain desktop callback: the OS starts Solvivan handing
/// it the URL.
public static class LinkProtocol
{
    const string Key = @"Software\Classes\solvivan";

    public static void Register(string? exe = null)
    {
        exe ??= Environment.ProcessPath!;
        RegWrite.Set(Key, null, "URL:Solvivan");
        // An empty "URL Protocol" value is what marks this key as a URL scheme for Windows.
        RegWrite.Set(Key, "URL Protocol", "");
        RegWrite.Set(Key + @"\DefaultIcon", null, $"\"{exe}\",0");
        // %1 is quoted so the whole URL reaches Solvivan as one argument.
        RegWrite.Set(Key + @"\shell\open\command", null,
            $"\"{exe}\" \"%1\"");
    }

    /// What the scheme currently runs (the command of <c>shell\open</c>), or
    /// <c>null</c> when nothing is registered. The smoke test uses this to
    /// prove the callback path is installed AND points at this executable.
    public static string? Command()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            Key + @"\shell\open\command");
        // "" reads the default value, the one Register writes with a null name.
        return k?.GetValue("") as string;
    }

    /// <summary>
    /// The prefix check ignores case, because URI schemes are case-insensitive.
    /// </summary>
    public static bool IsLink(string arg) =>
        arg.StartsWith("solvivan:", StringComparison.OrdinalIgnoreCase);
}
