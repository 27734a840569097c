/*
 * Exercises setup plumbing against local test servers and temporary folders. It covers signed
 * update manifests with their checking, download and apply steps, the signed news feed and the
 * choice of what to show, account sign-in and sign-out, and the guard against repeated unfinished
 * starts. All classes share the setup collection, so they run one after another, and those that
 * call SetupCollection.Use share one temporary home. Each class makes its own key pair once and
 * installs the public half as the test key, so only text signed in the test verifies. Settings
 * changed by a test are put back in finally blocks through SetupCollection.Edit.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Clip.Ai;
using Clip.Setup;
using Xunit;

namespace Clip.Tests;

/// <summary>Setup tests share the settings file and the test keys, so they run one at a time with
/// the settings (XDG_DATA_HOME) and data folder in a temporary folder.</summary>
[CollectionDefinition("setup", DisableParallelization = true)]
public sealed class SetupCollection
{
    /// <summary>
    /// Static, so it is created once per run and every class in the collection shares the same
    /// settings file.
    /// </summary>
    internal static readonly string Home = Directory.CreateTempSubdirectory("solvivan-setup-").FullName;
    /// <summary>
    /// Called from test class constructors so XDG_DATA_HOME and the app data folder point at Home
    /// before settings are read.
    /// </summary>
    internal static void Use()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Library.AppPaths.DataDir = Directory.CreateDirectory(Path.Combine(Home, "Solvivan")).FullName;
    }
    /// <summary>
    /// Load, change and save in one step, so the next Load by the code under test sees the change.
    /// </summary>
    internal static void Edit(Action<AiSettings> change) { var s = AiSettings.Load(); change(s); s.Save(); }
}

[Collection("setup")]
public class UpdaterTests
{
    static readonly (string Private, string Public) Key = UpdateSigning.NewKey();
    /// <summary>
    /// The class's public key is installed for every test, so Updater trusts what the tests sign
    /// with Key.Private.
    /// </summary>
    public UpdaterTests() { SetupCollection.Use(); UpdateSigning.TestKey = Key.Public; }

    /// <summary>
    /// extra is inserted before the closing brace, so it must start with a comma; the file name has
    /// a space, which shows up as %20 in download URLs.
    /// </summary>
    static string Manifest(string version, string extra = "", string sha = "00") =>
        $"{{\"version\":\"{version}\",\"file\":\"Solvivan {version}.zip\",\"sha256\":\"{sha}\",\"notes\":\"n\"{extra}}}";

    [Fact]
    public void FixApplyArgsSplitsATargetWhoseBackslashAteItsQuote()
    {
        // `"C:\App\" 1234 --no-restart` reaches Main as two items
        var args = Updater.FixApplyArgs(["--apply-update", "C:\\App\" 1234 --no-restart"]);
        Assert.Equal(["--apply-update", "C:\\App", "1234", "--no-restart"], args);
        // A trailing backslash is also removed when the items were separated properly.
        Assert.Equal("C:\\App", Updater.FixApplyArgs(["--apply-update", "C:\\App\\", "1234"])[1]);
    }

    [Fact]
    public void ParseTakesOnlyManifestsSignedWithAnUpdateKey()
    {
        var signed = UpdateSigning.Sign(Manifest("99.0.0"), Key.Private);
        Assert.Equal("99.0.0", Updater.Parse(signed)?.Version);

        Assert.Null(Updater.Parse(Manifest("99.0.0")));
        Assert.Contains("isn't signed", Updater.LastProblem);

        // the signature of the original over a changed manifest
        var tampered = signed.Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes(Manifest("99.0.0"))),
                                      Convert.ToBase64String(Encoding.UTF8.GetBytes(Manifest("99.0.0", sha: "ff"))));
        // Keeping the old signature over a swapped base64 payload must fail verification.
        Assert.Null(Updater.Parse(tampered));
        Assert.Contains("signature", Updater.LastProblem);
    }

    [Fact]
    public async Task CheckAsyncComparesVersionsHonoursTheRolloutAndPassesARemoveNotice()
    {
        var feed = "";
        // feed is captured, so each reassignment below changes what the next request receives;
        // every other path gets 404.
        using var server = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath == "/api/update"
            ? LocalServer.Reply(ctx, feed) : LocalServer.Reply(ctx, "", 404));
        string Sign(string m) => UpdateSigning.Sign(m, Key.Private);

        feed = Sign(Manifest("99.0.0"));
        var found = await Updater.CheckAsync(server.Url);
        // The download URL is the base, /updates/, and the escaped file name from the manifest.
        Assert.Equal(server.Url + "/updates/Solvivan%2099.0.0.zip", found?.Url);

        feed = Sign(Manifest("0.9.0"));
        Assert.Null(await Updater.CheckAsync(server.Url));
        Assert.Equal("up to date", Updater.LastProblem);

        var bucket = Updater.Bucket;
        Assert.Equal(bucket, Updater.Bucket);
        feed = Sign(Manifest("99.0.0", $",\"rollout\":{bucket}"));
        // A rollout equal to this install's bucket excludes it and one above includes it, so the
        // update is offered only when the bucket is below the rollout.
        Assert.Null(await Updater.CheckAsync(server.Url));
        feed = Sign(Manifest("99.0.0", $",\"rollout\":{bucket + 1}"));
        Assert.NotNull(await Updater.CheckAsync(server.Url));

        // a remove notice applies to any version, whatever the rollout
        feed = Sign(Manifest("0.1.0", ",\"action\":\"Remove\",\"message\":\"retired\""));
        var remove = await Updater.CheckAsync(server.Url);
        Assert.True(remove?.IsRemove);
        feed = Sign("{\"version\":\"0.1.0\",\"action\":\"remove\"}");   // a notice names no file
        // The action is matched regardless of case.
        Assert.True((await Updater.CheckAsync(server.Url))?.IsRemove);

        feed = "";
        using var gone = new LocalServer(ctx => LocalServer.Reply(ctx, "", 404));
        Assert.Null(await Updater.CheckAsync(gone.Url));
        Assert.Equal("server said 404", Updater.LastProblem);
    }

    [Fact]
    public async Task CheckAsyncReadsTheFeedFromTheUpdatesSetting()
    {
        var feed = UpdateSigning.Sign(Manifest("99.0.0"), Key.Private);
        using var server = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath == "/updates/update.json"
            ? LocalServer.Reply(ctx, feed) : LocalServer.Reply(ctx, "", 404));
        // Without an argument, CheckAsync reads update.json from the folder named by UpdatesUrl
        // and builds file URLs relative to it.
        SetupCollection.Edit(s => s.UpdatesUrl = server.Url + "/updates/");
        try
        {
            Assert.Equal(server.Url + "/updates/Solvivan%2099.0.0.zip", (await Updater.CheckAsync())?.Url);
            feed = UpdateSigning.Sign(Manifest("99.0.0", ",\"url\":\"https://cdn.example/s.zip\""), Key.Private);
            Assert.Equal("https://cdn.example/s.zip", (await Updater.CheckAsync())?.Url);   // the manifest's own url wins
        }
        finally { SetupCollection.Edit(s => s.UpdatesUrl = null); }
    }

    [Fact]
    public async Task DownloadAsyncExtractsAVerifiedZipAndRefusesABadChecksum()
    {
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(a.CreateEntry("Solvivan.exe").Open())) w.Write("new build");
        var bytes = zip.ToArray();
        using var server = new LocalServer(ctx => { ctx.Response.OutputStream.Write(bytes); return Task.CompletedTask; });
        // The process id in the version keeps staging folders of concurrent runs apart.
        var version = "99.0." + Environment.ProcessId;
        var sha = Convert.ToHexString(SHA256.HashData(bytes));

        var staged = await Updater.DownloadAsync(new Updater.UpdateInfo(version, "u.zip", sha, "", server.Url + "/u.zip"));
        Assert.Equal("new build", File.ReadAllText(Path.Combine(staged, "Solvivan.exe")));

        // The same version reuses the staging folder, so a checksum mismatch must throw and leave
        // that folder empty instead of holding the earlier extraction.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Updater.DownloadAsync(new Updater.UpdateInfo(version, "u.zip", new string('0', 64), "", server.Url + "/u.zip")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(staged));
    }

    [Fact]
    public void ApplyBacksUpKeepsModelsAndRollsBackAnUnhealthyBuild()
    {
        var root = Directory.CreateTempSubdirectory("apply-").FullName;
        string target = Path.Combine(root, "app"), source = Path.Combine(root, "new"), backup = Path.Combine(root, "old");
        void Put(string dir, string name, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name))!); File.WriteAllText(Path.Combine(dir, name), text); }
        // The installed build has a file the new one lacks and a models folder that must survive
        // the swap.
        Put(target, "Solvivan.exe", "old"); Put(target, "gone.dll", "old"); Put(target, Path.Combine("models", "m.bin"), "model");
        Put(source, "Solvivan.exe", "new");
        var marker = Path.Combine(Library.AppPaths.DataDir, "update-rolled-back.txt");
        // The rollback marker lives in the app data folder; deleting it first makes the later
        // Exists check meaningful.
        File.Delete(marker);
        try
        {
            string? launched = null;
            Updater.LaunchHook = (exe, args) => { launched = args; return true; };
            // A healthy restart returns 0 and relaunches with the caller's arguments plus
            // --updated; stale files go, models stay and the old build lands in the backup.
            Assert.Equal(0, Updater.Apply(target, 0, "--background --show-bar", restart: true, backup, source));
            Assert.Equal("--background --show-bar --updated", launched);
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Solvivan.exe")));
            Assert.False(File.Exists(Path.Combine(target, "gone.dll")));
            Assert.True(File.Exists(Path.Combine(target, "models", "m.bin")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "Solvivan.exe")));

            // the next build never says it is healthy: the one before is put back
            Put(source, "Solvivan.exe", "broken");
            Updater.LaunchHook = (exe, args) => { launched = args; return false; };
            // Without restart, the new build is launched only to verify itself; when it does not
            // confirm, Apply returns 4, restores the previous build and writes the marker.
            Assert.Equal(4, Updater.Apply(target, 0, "", restart: false, backup, source));
            Assert.Equal("--background --verify-update --updated", launched);
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Solvivan.exe")));
            Assert.True(File.Exists(marker));
        }
        finally { Updater.LaunchHook = null; Directory.Delete(root, true); }
    }

    [Fact]
    public void ApplyPutsTheOldVersionBackWhenALockedFileStopsTheCopy()
    {
        var root = Directory.CreateTempSubdirectory("apply-").FullName;
        string target = Path.Combine(root, "app"), source = Path.Combine(root, "new"), locked = Path.Combine(target, "shell", "x.dll");
        foreach (var (dir, text) in new[] { (target, "old"), (source, "new") })
        {
            Directory.CreateDirectory(Path.Combine(dir, "shell"));
            File.WriteAllText(Path.Combine(dir, "Solvivan.exe"), text);
            File.WriteAllText(Path.Combine(dir, "shell", "x.dll"), text);
        }
        try
        {
            // read by another program: copied to the backup, but never overwritten
            using (File.Open(locked, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(1, Updater.Apply(target, 0, "", restart: false, Path.Combine(root, "old"), source));
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "Solvivan.exe")));
        }
        finally { Directory.Delete(root, true); }
    }
}

[Collection("setup")]
public class NewsTests
{
    /// <summary>
    /// Only some tests install this key, either as the news key or as the update key, always undone
    /// in finally.
    /// </summary>
    static readonly (string Private, string Public) Key = UpdateSigning.NewKey();
    public NewsTests() => SetupCollection.Use();

    static string Feed(params string[] items) => "{\"items\":[" + string.Join(",", items) + "]}";
    const string Promo = "{\"id\":\"pro\",\"title\":\"Meet Pro\",\"url\":\"https://vendor.example/pro\"}";
    /// <summary>
    /// Renew is important; Promo has no kind and carries a link, so it is an ordinary announcement.
    /// </summary>
    const string Renew = "{\"id\":\"renew\",\"kind\":\"important\",\"title\":\"Renew\"}";

    [Fact]
    public void ParseReadsOnlyNewsSignedWithATrustedKey()
    {
        NewsSigning.TestKey = Key.Public;
        try
        {
            var signed = UpdateSigning.Sign(Feed(Promo), Key.Private);
            Assert.Equal("Meet Pro", Assert.Single(NewsService.Parse(signed)).Title);
            // A key nobody installed, or no signature at all, yields no items rather than an
            // error.
            Assert.Empty(NewsService.Parse(UpdateSigning.Sign(Feed(Promo), UpdateSigning.NewKey().Private)));
            Assert.Empty(NewsService.Parse(Feed(Promo)));
            var changed = signed.Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes(Feed(Promo))),
                                         Convert.ToBase64String(Encoding.UTF8.GetBytes(Feed(Promo.Replace("vendor", "evil")))));
            Assert.Empty(NewsService.Parse(changed));
            Assert.Contains("signature", NewsService.LastProblem);
        }
        finally { NewsSigning.TestKey = null; }
        // news signed with an update key is still read; a news key signs no update
        UpdateSigning.TestKey = Key.Public;
        try { Assert.Single(NewsService.Parse(UpdateSigning.Sign(Feed(Promo), Key.Private))); }
        finally { UpdateSigning.TestKey = null; }
        NewsSigning.TestKey = Key.Public;
        // A news key does not verify update manifests.
        try { Assert.Null(Updater.Parse(UpdateSigning.Sign("{\"version\":\"99.0.0\",\"file\":\"a.zip\",\"sha256\":\"00\"}", Key.Private))); }
        finally { NewsSigning.TestKey = null; }
    }

    [Fact]
    public void ChooseShowsImportantFirstThenOneAnnouncementAWeek()
    {
        var now = DateTime.UtcNow;
        NewsSigning.TestKey = Key.Public;
        List<NewsItem> items;
        try { items = NewsService.Parse(UpdateSigning.Sign(Feed(Promo, Renew), Key.Private)); }
        finally { NewsSigning.TestKey = null; }
        var s = new AiSettings { FirstRunAt = now.AddDays(-40) };
        // An important item comes first even for a long-time user.
        Assert.Equal("renew", NewsService.Choose(items, s, now)?.Id);
        s.NewsSeen = ["renew"];
        Assert.Equal("pro", NewsService.Choose(items, s, now)?.Id);
        s.NewsLastShownAt = now.AddDays(-2);
        // An announcement shown two days ago blocks another within the week.
        Assert.Null(NewsService.Choose(items, s, now));
        s.NewsLastShownAt = now.AddDays(-8);
        s.NewsTips = false;
        // Eight days later it is still blocked, because tips are switched off.
        Assert.Null(NewsService.Choose(items, s, now));
        s.NewsSeen = [];
        // Important items ignore both the weekly limit and the tips switch.
        Assert.Equal("renew", NewsService.Choose(items, s, now)?.Id);

        // Each item fails one condition: ended, not yet started, a newer version required, meant
        // only for recent users, a non-https link, or zero rollout.
        NewsItem[] never =
        [
            new() { Id = "old", Title = "Old", Until = now.AddDays(-1) },
            new() { Id = "soon", Title = "Soon", From = now.AddDays(1) },
            new() { Id = "v99", Title = "For 99", MinVersion = "99.0.0" },
            new() { Id = "welcome", Title = "Welcome", NewWithinDays = 7 },
            new() { Id = "http", Title = "Plain", Url = "http://vendor.example" },
            new() { Id = "none", Title = "Nobody", Rollout = 0 },
        ];
        var veteran = new AiSettings { FirstRunAt = now.AddDays(-40) };
        Assert.Null(NewsService.Choose(never, veteran, now));
        // A user two days in falls within NewWithinDays, so only the welcome item qualifies.
        Assert.Equal("welcome", NewsService.Choose(never, new AiSettings { FirstRunAt = now.AddDays(-2) }, now)?.Id);
    }
}

[Collection("setup")]
public class AccountTests
{
    public AccountTests() => SetupCollection.Use();

    /// <summary>An unsigned ID token with these claims (the stand-in reads claims only).</summary>
    static string IdToken(object claims)
    {
        // base64url without padding, as token segments use.
        static string B(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Header, claims and an empty signature, joined by dots.
        return B("{\"alg\":\"none\"}"u8.ToArray()) + "." + B(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";
    }

    [Fact]
    public async Task SignInSendsTheIdTokenTheAccountServerReads()
    {
        using var sb = new MockSupabase();
        SetupCollection.Edit(s => s.CloudUrl = sb.Url);
        try
        {
            // no e-mail claim: the server refuses, and the person is told
            var refused = await Account.SignInWithIdTokenAsync(IdToken(new { name = "Nobody" }));
            Assert.Contains("couldn't sign you in", refused);
            // A refused sign-in returns a message instead of throwing and leaves nobody signed in.
            Assert.False(Account.SignedIn);
            // the server takes the token (the session is then kept with
            // Windows' data protection, which this test run doesn't have)
            try { await Account.SignInWithIdTokenAsync(IdToken(new { email = "lena@example.com", name = "Lena Berg" })); } catch (PlatformNotSupportedException) { }
            // The mock saw exactly one accepted sign-in, carrying the app version in three parts.
            Assert.Equal(1, sb.IdTokenSignIns);
            Assert.Equal(Installer.CurrentVersion.ToString(3), sb.LastVersion);

            // A local port where connecting fails turns into a "couldn't reach" message.
            SetupCollection.Edit(s => s.CloudUrl = "http://127.0.0.1:9");
            Assert.Contains("couldn't reach", await Account.SignInWithIdTokenAsync(IdToken(new { email = "a@example.com" })));
        }
        finally { SetupCollection.Edit(s => s.CloudUrl = null); }
    }

    [Fact]
    public async Task SignOutForgetsTheAccountAndTheGateStaysShut()
    {
        // A stored token with a future expiry counts as signed in without any server call.
        SetupCollection.Edit(s => { s.AccountToken = "stored"; s.AccountEmail = "lena@example.com"; s.AccountExpires = DateTime.UtcNow.AddDays(30); });
        Assert.True(Account.SignedIn);
        await Account.SignOutAsync();
        var after = AiSettings.Load();
        Assert.Null(after.AccountToken);
        Assert.Null(after.AccountEmail);
        Assert.False(Account.SignedIn);
        Assert.False(Account.Allowed);
        // an expired session is no session
        SetupCollection.Edit(s => { s.AccountToken = "stored"; s.AccountExpires = DateTime.UtcNow.AddDays(-1); });
        Assert.False(Account.SignedIn);
    }
}

[Collection("setup")]
public class StartGuardTests
{
    [Fact]
    public void TheThirdUnfinishedStartWithinTenMinutesStops()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("starts-").FullName, "starts.log");
        // PathOverride sends the start log to a temporary file.
        StartGuard.PathOverride = file;
        try
        {
            var now = DateTime.UtcNow;
            Assert.False(StartGuard.Begin(now));
            Assert.False(StartGuard.Begin(now.AddMinutes(1)));
            // Three starts within ten minutes with no Finish between them: the third returns true.
            Assert.True(StartGuard.Begin(now.AddMinutes(2)));
            Assert.False(StartGuard.Begin(now.AddMinutes(3)));   // counted from zero again
            StartGuard.Finish();
            // Starts that each Finish never add up.
            for (int m = 4; m <= 6; m++) { Assert.False(StartGuard.Begin(now.AddMinutes(m))); StartGuard.Finish(); }

            // With a fresh log, starts eleven minutes apart never share a window.
            File.Delete(file);
            Assert.False(StartGuard.Begin(now));
            Assert.False(StartGuard.Begin(now.AddMinutes(11)));
            Assert.False(StartGuard.Begin(now.AddMinutes(22)));
        }
        finally { StartGuard.Finish(); StartGuard.PathOverride = null; }
    }
}
