using Clip.Library;

namespace Clip.Setup;

/// <summary>Stops a start loop: each start is written down and crossed off again on a normal
/// close; the third start within ten minutes that follows starts which never closed stops.</summary>
public static class StartGuard
{
    /// <summary>The start log; default starts.log in the data folder.</summary>
    public static string? PathOverride;
    static string LogPath => PathOverride ?? Path.Combine(AppPaths.DataDir, "starts.log");
    static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    static DateTime? _thisStart;

    /// <summary>Set by the start that tripped the guard.</summary>
    public static bool Tripped { get; private set; }

    /// <summary>Writes down this start; true when it is the third unfinished one within ten
    /// minutes, and then the log starts over.</summary>
    public static bool Begin(DateTime utcNow)
    {
        try
        {
            var starts = Read().Where(t => utcNow - t < Window).Append(utcNow).ToList();
            _thisStart = utcNow;
            if (starts.Count >= 3)
            {
                Tripped = true;
                _thisStart = null;
                File.Delete(LogPath);
                return true;
            }
            Write(starts);
        }
        catch (IOException) { }
        return false;
    }

    /// <summary>A normal close: this start no longer counts.</summary>
    public static void Finish()
    {
        if (_thisStart is not { } mine) return;
        _thisStart = null;
        try
        {
            var starts = Read();
            starts.Remove(mine);
            Write(starts);
        }
        catch (IOException) { }
    }

    static List<DateTime> Read() => !File.Exists(LogPath) ? []
        : File.ReadAllLines(LogPath).Select(l => long.TryParse(l, out var t) ? new DateTime(t, DateTimeKind.Utc) : (DateTime?)null)
              .OfType<DateTime>().ToList();

    static void Write(IEnumerable<DateTime> starts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        File.WriteAllLines(LogPath, starts.Select(t => t.Ticks.ToString()));
    }
}
