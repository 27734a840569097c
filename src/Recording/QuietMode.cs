using System;
using Clip.Ai;

namespace Clip.Recording;

// Holds DND on for one recording. Never stacks on a focus mode the user already turned on,
// and puts back whatever it found when the hold ends.
public static class QuietMode
{
    // WNF_SHEL_QUIETHOURS_PROFILE_CHANGED state name; the data is a
    // little-endian int32, 0 = off, 1 = Priority Only.
    const ulong QuietHoursProfile = 973628810547108981UL;

    /// <summary>
    /// When set, these replace the native reads and writes, so nothing touches the real system
    /// state.
    /// </summary>
    internal static Func<int?> ReadHook;
    internal static Action<int> WriteHook;

    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    static extern int NtQueryWnfStateData(ref ulong name, nint type, nint scope, out uint stamp, byte[] buffer, ref int size);
    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    static extern int NtUpdateWnfStateData(ref ulong name, byte[] buffer, int size, nint type, nint scope, uint matchStamp, uint checkStamp);

    public static int? Current()
    {
        if (ReadHook != null) return ReadHook();
        try
        {
            ulong name = QuietHoursProfile;
            var buf = new byte[16];
            int size = buf.Length;
            // A non-zero status or fewer than four bytes of data is treated as an unknown state
            // (null), and Begin will not act on it.
            if (NtQueryWnfStateData(ref name, nint.Zero, nint.Zero, out _, buf, ref size) != 0 || size < 4) return null;
            return BitConverter.ToInt32(buf, 0);
        }
        catch { return null; }
    }

    internal static bool Write(int profile)
    {
        if (WriteHook != null) { WriteHook(profile); return true; }
        try
        {
            ulong name = QuietHoursProfile;
            return NtUpdateWnfStateData(ref name, BitConverter.GetBytes(profile), 4, nint.Zero, nint.Zero, 0, 0) == 0;
        }
        catch { return false; }
    }

    // The profile found before the hold; set only while a hold we started is active.
    static int? _before;

    public static bool Begin()
    {
        // A hold that is already active is reported as success without writing again.
        if (_before != null) return true;
        var now = Current();
        // Unknown (null) also counts as not off, so Begin only engages from a known off state.
        if (now != 0) return false;               // focus mode already on — don't touch or restore it
        if (!Write(1)) return false;
        _before = 0;
        // Persisting the restore value lets RestoreAfterCrash turn DND off again if the process
        // dies mid-recording.
        var s = AiSettings.Load(); s.QuietRestore = 0; s.Save();   // so a hard exit can't leave it on
        return true;
    }

    public static void End()
    {
        if (_before is not int before) return;
        _before = null;
        // The profile is restored only if it is still Priority Only, so a change the user made
        // during the recording is left alone.
        if (Current() == 1) Write(before);
        var s = AiSettings.Load(); s.QuietRestore = null; s.Save();
    }

    // Startup after a hard exit: the recording that turned DND on is gone, so put it back.
    public static void RestoreAfterCrash()
    {
        var s = AiSettings.Load();
        if (s.QuietRestore is not int back) return;
        if (Current() == 1) Write(back);
        s.QuietRestore = null; s.Save();
    }
}
