namespace Clip;

/// <summary>What the start is asked to do, in the order App.Main tries the modes.</summary>
public enum StartMode
{
    /// <summary>--apply-update "target" pid (--no-restart | --restart-args "args"): the update helper, no UI.</summary>
    ApplyUpdate,
    /// <summary>--register-search: the elevated search-handler registration, no UI.</summary>
    RegisterSearch,
    /// <summary>--uninstall [--quiet]</summary>
    Uninstall,
    /// <summary>--selftest dir, --selftest-all [dir], --selftest-film/-ui/-integration/-live/-provider dir, --selftest-scroll dir browser [--real]</summary>
    SelfTest,
    /// <summary>--test-stage: one plain window another self-test process puts in front.</summary>
    TestStage,
    /// <summary>Anything else: the tray program (one per user; later starts hand their arguments on).</summary>
    Tray,
}

/// <summary>The start's reading of its command line; it loads no WPF type.</summary>
public sealed class StartArgs
{
    public StartMode Mode { get; private init; } = StartMode.Tray;
    /// <summary>Which self-test: "" (--selftest), "all", "film", "ui", "integration", "live", "provider", "scroll".</summary>
    public string Test { get; private init; } = "";
    /// <summary>The self-test's output folder (empty when none was given).</summary>
    public string Dir { get; private init; } = "";
    /// <summary>--selftest-scroll: the browser to scroll in, and --real for the real capture flow.</summary>
    public string Browser { get; private init; } = "";
    public bool Real { get; private init; }
    public bool Quiet { get; private init; }
    /// <summary>--background or --verify-update: tray only; the bar only with --show-bar or CaptureAtStartup.</summary>
    public bool Background { get; private init; }
    public bool ShowBar { get; private init; }
    /// <summary>Started by the update helper, which waits for the healthy signal.</summary>
    public bool Updated { get; private init; }
    /// <summary>The solvivan: links of this launch, in order.</summary>
    public string[] Links { get; private init; } = [];
    /// <summary>The files this launch opens (.clip, pictures, .snagx, videos), in order.</summary>
    public string[] Files { get; private init; } = [];

    public static StartArgs Parse(string[] args)
    {
        bool Has(string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);
        string After(string flag, int n = 1)
        {
            var i = Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + n < args.Length && !args[i + n].StartsWith("--") ? args[i + n] : "";
        }

        // The update helper's arguments are written by Updater.ApplyOnExit with the flag first.
        if (args.Length > 0 && args[0].Equals("--apply-update", StringComparison.OrdinalIgnoreCase))
            return new StartArgs { Mode = StartMode.ApplyUpdate };
        if (Has("--register-search")) return new StartArgs { Mode = StartMode.RegisterSearch };
        if (Has("--uninstall")) return new StartArgs { Mode = StartMode.Uninstall, Quiet = Has("--quiet") };
        var test = args.FirstOrDefault(a => a.StartsWith("--selftest", StringComparison.OrdinalIgnoreCase));
        if (test is not null)
            return new StartArgs
            {
                Mode = StartMode.SelfTest,
                Test = test.Length > "--selftest-".Length ? test["--selftest-".Length..].ToLowerInvariant() : "",
                Dir = After(test),
                Browser = After(test, 2),
                Real = Has("--real"),
            };
        if (Has("--test-stage")) return new StartArgs { Mode = StartMode.TestStage };

        var opens = args.Where(a => !a.StartsWith("--")).ToArray();
        return new StartArgs
        {
            Background = Has("--background") || Has("--verify-update"),
            ShowBar = Has("--show-bar"),
            Updated = Has("--updated"),
            Links = opens.Where(Setup.LinkProtocol.IsLink).ToArray(),
            // Whole paths, so a copy this one hands them to finds them from its own folder.
            Files = opens.Where(a => !Setup.LinkProtocol.IsLink(a)).Select(Whole).ToArray(),
        };
    }

    // A name that is no path at all ("") stays as given, for the open to say it can't.
    static string Whole(string file)
    {
        try { return Path.GetFullPath(file); }
        catch (ArgumentException) { return file; }
    }

    /// <summary>The update helper's own arguments, after Updater.FixApplyArgs: target folder, old process id,
    /// the arguments to start the new version with, and whether to start it for the user (false with --no-restart).</summary>
    public static (string Target, int Pid, string RestartArgs, bool Restart) ApplyUpdate(string[] fixedArgs)
    {
        var i = Array.IndexOf(fixedArgs, "--restart-args");
        return (fixedArgs[1], int.Parse(fixedArgs[2]),
                i >= 0 && i + 1 < fixedArgs.Length ? fixedArgs[i + 1] : "",
                !fixedArgs.Contains("--no-restart"));
    }
}
