/*
 * Checks how command-line arguments become a start mode with its options, how the update helper's
 * arguments split into target folder, process id and restart arguments, and how interface text is
 * translated and the language setting resolved. The language tests change the static L.Lang and
 * the current UI culture, so each puts them back in a finally block and later tests see the
 * original language.
 */
using System.Globalization;
using Clip.Ui;
using Xunit;

namespace Clip.Tests;

public class StartTests
{
    /// <summary>
    /// Each row's first value is the expected mode, and Quiet must be true only when the list holds
    /// "--quiet"; the last row shows that tray flags with no mode flag select Tray.
    /// </summary>
    [Theory]
    // The update helper's flag comes first and wins over everything after it.
    [InlineData(StartMode.ApplyUpdate, "--apply-update", @"C:\App", "12", "--restart-args", "--background --show-bar")]
    [InlineData(StartMode.RegisterSearch, "--register-search")]
    [InlineData(StartMode.Uninstall, "--uninstall", "--quiet")]
    [InlineData(StartMode.Uninstall, "--uninstall")]
    [InlineData(StartMode.SelfTest, "--selftest-all")]
    [InlineData(StartMode.TestStage, "--test-stage")]
    [InlineData(StartMode.Tray, "--background", "--verify-update", "--updated")]
    public void EachArgumentListSelectsItsMode(StartMode mode, params string[] args)
    {
        var parsed = StartArgs.Parse(args);
        Assert.Equal((mode, args.Contains("--quiet")), (parsed.Mode, parsed.Quiet));   // uninstall asks unless quiet
    }

    [Fact]
    public void SelfTestModesReadTheirNameFolderAndBrowser()
    {
        // "--selftest" reads the next argument as the output folder and leaves the name empty; in
        // the named forms the name is the part after "--selftest-", and "--selftest-scroll" also
        // reads folder, browser and the "--real" switch.
        var plain = StartArgs.Parse(["--selftest", @"C:\out"]);
        Assert.Equal(("", @"C:\out"), (plain.Test, plain.Dir));
        var all = StartArgs.Parse(["--selftest-all"]);
        Assert.Equal(("all", ""), (all.Test, all.Dir));
        var scroll = StartArgs.Parse(["--selftest-scroll", @"C:\out", "edge", "--real"]);
        Assert.Equal(("scroll", @"C:\out", "edge", true), (scroll.Test, scroll.Dir, scroll.Browser, scroll.Real));
    }

    [Fact]
    public void TrayFlagsAndOpenedItemsAreRead()
    {
        // Non-flag arguments are sorted: the link-style one lands in Links, anything else in
        // Files, made absolute against the current directory with the space in "a b" kept.
        var s = StartArgs.Parse(["--background", "--show-bar", "--updated", "solvivan://capture", "a b/shot.clip"]);
        Assert.True(s.Background && s.ShowBar && s.Updated);
        Assert.Equal(["solvivan://capture"], s.Links);
        // a file named from a console comes whole, for the copy it may be handed to
        Assert.Equal([Path.Combine(Environment.CurrentDirectory, "a b", "shot.clip")], s.Files);
        // An empty argument still yields one file entry, unchanged and not made absolute.
        Assert.Equal([""], StartArgs.Parse([""]).Files);   // no path at all: left for the open to refuse
        // What the update helper starts to check a new build: to the tray, like a Windows start.
        Assert.True(StartArgs.Parse(["--verify-update"]).Background);
        // With no arguments, no tray flag is set.
        Assert.False(StartArgs.Parse([]).Background || StartArgs.Parse([]).ShowBar || StartArgs.Parse([]).Updated);
    }

    [Fact]
    public void UpdateHelperReadsTargetPidAndRestart()
    {
        // The tuple is folder, parsed process id, restart arguments and whether to restart;
        // "--restart-args" takes the following argument whole, while "--no-restart" gives an empty
        // string and false.
        Assert.Equal((@"C:\App", 12, "--background --show-bar", true),
            StartArgs.ApplyUpdate(["--apply-update", @"C:\App", "12", "--restart-args", "--background --show-bar"]));
        Assert.Equal((@"C:\App", 12, "", false), StartArgs.ApplyUpdate(["--apply-update", @"C:\App", "12", "--no-restart"]));
    }

    [Fact]
    public void TextIsTranslatedIntoTheCurrentLanguage()
    {
        try
        {
            // Italian text with no entry comes back as given, and in English each key is its own
            // text.
            L.Lang = "it";
            Assert.Equal("Nuova acquisizione", L.T("New capture"));
            Assert.Equal("Nothing to translate", L.T("Nothing to translate"));
            L.Lang = "en";
            Assert.Equal("Share", L.T("Share"));
        }
        finally { L.Lang = "en"; }
    }

    [Fact]
    public void LanguageSettingResolvesToAnOfferedLanguage()
    {
        // The thread's UI culture is saved so later tests run under the culture they started with.
        var keep = CultureInfo.CurrentUICulture;
        try
        {
            // An offered code is returned as is and an unknown one gives "en"; empty or "System"
            // follows the UI culture's language, "de-DE" giving "de", while null under "ja-JP"
            // gives "en".
            Assert.Equal("it", L.Resolve("it"));
            Assert.Equal("en", L.Resolve("xx"));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("de", L.Resolve(""));
            Assert.Equal("de", L.Resolve("System"));
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            Assert.Equal("en", L.Resolve(null));
        }
        finally { CultureInfo.CurrentUICulture = keep; }
    }
}
