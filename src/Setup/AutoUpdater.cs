using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Clip.Ai;
using Clip.Capture;

namespace Clip.Setup;

/// <summary>Checks in the background, downloads quietly, and applies the update
/// when the PC is idle or Solvivan is closed: so an update never interrupts you.</summary>
public sealed class AutoUpdater : IDisposable
{
    private readonly CaptureService _svc;
    /// <summary>
    /// Ticks run on the UI thread, so _busy needs no lock.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _check =
        new() { Interval = TimeSpan.FromHours(6) };
    private readonly System.Windows.Threading.DispatcherTimer _idle =
        new() { Interval = TimeSpan.FromMinutes(1) };

    /// <summary>Replaces applying a staged update (staged dir, restart args).</summary>
    internal static Action<string, string?>? ApplyHook;
    /// <summary>Replaces retiring this copy on a remove notice.</summary>
    internal static Action<Updater.UpdateInfo>? RemoveHook;
    /// <summary>Replaces the measured idle time.</summary>
    internal static TimeSpan? IdleOverride;

    /// <summary>How long the PC must be unused before a staged update is applied.</summary>
    public static TimeSpan IdleNeeded { get; set; } = TimeSpan.FromMinutes(10);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// Field layout matches the native struct; cbSize must be set before the call.
    /// </summary>
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    public string? Staged { get; private set; }
    public Updater.UpdateInfo? Found { get; private set; }
    /// <summary>
    /// Stops a timer tick and a manual check from downloading at once. A second caller gets "busy"
    /// instead of waiting.
    /// </summary>
    private bool _busy;

    public AutoUpdater(CaptureService svc)
    {
        _svc = svc;
        _check.Tick += async (_, _) => await CheckAsync();
        _idle.Tick += (_, _) => ApplyIfIdle();
    }

    /// <summary>First check shortly after launch, then every few hours while running</summary>
    public void Start(TimeSpan firstCheck)
    {
        var first = new System.Windows.Threading.DispatcherTimer { Interval = firstCheck };
        first.Tick += async (_, _) => { first.Stop(); await CheckAsync(); };
        first.Start();
        _check.Start();
        _idle.Start();
    }

    /// <summary>One check now; may download. Updates Staged and Found if there's
    /// a new version, leaving the app untouched until it is applied.</summary>
    public async Task<string> CheckAsync(string? server = null)
    {
        if (_busy) return "busy";
        _busy = true;
        try
        {
            var info = await Updater.CheckAsync(server);
            if (info is null) return Updater.LastProblem;   // "up to date" / server error, nothing to stage

            // Kept to tell whether this build is already staged, since Found is replaced next.
            var previous = Found;
            Found = info;

            // the publisher retired Solvivan: there's no build to install any more.
            // Remove this copy instead of telling people a version exists that can't be reached.
            if (info.IsRemove) { Staged = null; Remove(info); return "removed"; }

            var s = AiSettings.Load();
            if (!s.AutoUpdate)
            {
                // asking about the same build twice in a week is the kind of reminder
                // people stop reading, so after a dismissal the next one waits
                if (s.UpdateRemindedVersion == info.Version
                    && s.UpdateRemindedAt is { } when && DateTime.Now - when < TimeSpan.FromDays(7))
                    return "reminded recently";
                // Remembered per version: a newer build reminds at once, while the same one waits
                // seven days.
                s.UpdateRemindedVersion = info.Version;
                s.UpdateRemindedAt = DateTime.Now;
                s.Save();
                _svc.Balloon(
                    "Solvivan " + info.Version + " is available",
                    "Click here to see what's new and update.",
                    () => _svc.CheckUpdatesAsync(true));
                return "reminded";
            }
            if (Staged is not null && previous?.Version == info.Version) return "already downloaded";

            // A failed download or checksum lands in the catch and leaves Staged as it was.
            Staged = await Updater.DownloadAsync(info);
            return "downloaded";
        }
        catch (Exception ex) { return "failed: " + ex.Message; } // offline, 404 etc: just try later
        finally { _busy = false; }
    }

    /// <summary>How long since the last keyboard or mouse input.</summary>
    private static TimeSpan IdleFor()
    {
        if (IdleOverride is { } forced) return forced;
        var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // If the call fails, idle time is zero and the update waits.
        if (!GetLastInputInfo(ref lii)) return TimeSpan.Zero;
        // Subtracting as int and reading the result as uint survives TickCount wrapping:
        // -2147483000 minus 2147483000 gives 1296 ms.
        return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)lii.dwTime));
    }

    /// <summary>True when nothing is recording, no window other than the capture bar,
    /// hold ring or library is open, and the PC has been idle long enough.</summary>
    internal bool QuietMoment(out string why)
    {
        why = "";
        if (_svc.IsRecording) { why = "recording"; return false; }
        // Any other visible window, such as a dialog, postpones the update. The library window is
        // matched by type name.
        var open = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
            .FirstOrDefault(w => w.IsVisible && w is not CaptureWindow && w is not HoldRing
                                 && w.GetType().Name != "LibraryWindow");
        if (open is not null) { why = open.GetType().Name + " is open"; return false; }
        if (IdleFor() < IdleNeeded) { why = "the PC is in use"; return false; }
        return true;
    }

    /// <summary>Retire this copy, then say so. The work happens before the
    /// balloon on purpose: telling someone "removed" while their scheduled
    /// task still exists is worse than telling them nothing.</summary>
    private void Remove(Updater.UpdateInfo u)
    {
        if (RemoveHook is not null) { RemoveHook(u); return; }

        // A failed startup change is ignored so the uninstall still runs.
        try { Dialogs.SetStartup(false); } catch { }       // no relaunch on next sign-in
        // If this throws, no balloon or shutdown follows and CheckAsync reports the failure.
        Installer.Uninstall();
        _svc.Balloon("Solvivan has been removed",
            u.Message ?? "This version of Solvivan was retired by its publisher. Your captures are still in Documents\\Solvivan.",
            null);
        // leave on its own a few seconds later: there's no window left to quit
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Six seconds leave the balloon time to show before the app ends.
        t.Tick += (_, _) => { t.Stop(); System.Windows.Application.Current.Shutdown(); };
        t.Start();
    }

    /// <summary>Applies the staged update and quits, unless it's busy. Cheap to
    /// call every few minutes.</summary>
    internal bool ApplyIfIdle()
    {
        if (Staged is null || !QuietMoment(out _)) return false;

        // while the capture window is visible, keep it across the update: relaunching
        // without it would look like a crash, since nothing tells you it happened
        bool bar = System.Windows.Application.Current.Windows.OfType<CaptureWindow>().Any(w => w.IsVisible);
        Apply(bar ? "--background --show-bar" : "--background");
        return true;
    }

    /// <summary>Applies the staged update, relaunching with
    /// <paramref name="restartArgs"/>, and quits.</summary>
    private void Apply(string restartArgs)
    {
        // Cleared before applying so a later tick or the exit path can't start a second helper for
        // the same folder.
        var dir = Staged!; Staged = null;
        if (ApplyHook is not null) { ApplyHook(dir, restartArgs); return; }
        Updater.ApplyOnExit(dir, restartArgs);
        // The helper waits up to 30 seconds for this process id, so the copy starts once shutdown
        // finishes.
        System.Windows.Application.Current.Shutdown();   // now, not only when the user next opens it
    }

    /// <summary>
    /// Leaves shutdown to the caller.
    /// </summary>
    public void ApplyOnExit()
    {
        if (Staged is null) return;
        if (ApplyHook is not null) { ApplyHook(Staged, null); Staged = null; return; }
        Updater.ApplyOnExit(Staged, null);       // helper waits until this process exits, no relaunch
        Staged = null;
    }
    public void Dispose() { _check.Stop(); _idle.Stop(); }
}
