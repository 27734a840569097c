/*
 * Tests the sharing side against local HTTP servers and temporary folders. It covers bug reports
 * sent to issue trackers, the links client and its stored list, cloud folder detection, chapters
 * and team-server sharing, the phone upload server and the Office writer. SettingsInTemp gives
 * each test instance its own data folder and restores the previous one on Dispose, and the
 * settings-based classes share the AppPaths collection so they don't swap that folder under each
 * other. Constructors point static API bases and overrides at mock servers, and results are
 * checked through recorded requests, files on disk and settings read back.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Clip.Ai;
using Clip.Share;
using Clip.Video;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Xunit;

namespace Clip.Tests;

/// <summary>Settings live in a temporary data folder; these run one at a time.</summary>
public abstract class SettingsInTemp : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("clip-share-").FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the previous data
    /// folder before it is replaced.
    /// </summary>
    readonly string _data = Library.AppPaths.DataDir;

    protected SettingsInTemp() => Library.AppPaths.DataDir = Dir;

    protected static void Set(Action<AiSettings> change) { var s = AiSettings.Load(); change(s); s.Save(); }

    public virtual void Dispose()
    {
        Library.AppPaths.DataDir = _data;
        // A failed delete is ignored so teardown never fails a test.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

[Collection("AppPaths")]
public class BugTrackerTests : SettingsInTemp
{
    readonly MockTrackers _mock = new();
    readonly List<string> _shell = [];

    BugReport Report()
    {
        // Writes both attachments into the report folder so uploads have real files to send.
        File.WriteAllBytes(Path.Combine(Dir, "replay.gif"), [71, 73, 70, 56, 57, 97]);
        File.WriteAllBytes(Path.Combine(Dir, "screenshot.png"), [137, 80, 78, 71]);
        return new BugReport
        {
            Title = "Problem in Shop: Checkout", WhatHappened = "Pay now does nothing.", App = "Shop", Folder = Dir,
            ReplayPath = Path.Combine(Dir, "replay.gif"), ScreenshotPath = Path.Combine(Dir, "screenshot.png"), ReplaySeconds = 4,
        };
    }

    public BugTrackerTests()
    {
        // ShellHook collects paths that would be opened instead of opening them.
        Ui.Prompt.ShellHook = _shell.Add;
        Set(s =>
        {
            s.JiraUrl = _mock.Url + "/jira"; s.JiraEmail = "dev@example.com"; s.JiraToken = "jira-token"; s.JiraProject = "APP";
            s.LinearKey = "lin_api_test"; s.LinearTeam = "eng";
            s.GitHubToken = "github_pat_test"; s.GitHubRepo = "owner/app";
            s.SlackBotToken = "xoxb-test"; s.SlackChannel = "C0123";
        });
        BugTrackers.LinearApi = _mock.Url + "/linear/graphql";
        BugTrackers.GitHubApi = _mock.Url + "/github";
        BugTrackers.SlackApi = _mock.Url + "/slack";
    }

    public override void Dispose()
    {
        Ui.Prompt.ShellHook = null;
        _mock.Dispose();
        base.Dispose();
    }

    [Fact]
    public async Task JiraCreatesTheIssueThenAttachesEachFile()
    {
        var sent = await BugTrackers.SendAsync(Report(), "Jira");
        var jira = _mock.To("/jira");
        Assert.EndsWith("/jira/browse/APP-42", sent.Link);
        Assert.Equal(3, jira.Count);
        // Basic auth is base64 of email:token.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("dev@example.com:jira-token")), jira[0].Auth);
        Assert.Contains("\"key\":\"APP\"", jira[0].Body);
        Assert.Contains("Pay now does nothing.", jira[0].Body);
        Assert.Contains("\"name\":\"Bug\"", jira[0].Body);
        // Each attachment goes to the new issue's endpoint as multipart, with the no-check token
        // header.
        Assert.All(jira.Skip(1), h =>
        {
            Assert.Equal("/jira/rest/api/3/issue/APP-42/attachments", h.Path);
            Assert.Equal("no-check", h.Headers["x-atlassian-token"]);
            Assert.StartsWith("multipart/form-data", h.ContentType);
            Assert.Contains("name=file", h.Body);
        });
    }

    [Fact]
    public async Task LinearUploadsToStorageWithTheBareKeyAndLinksTheAssets()
    {
        var sent = await BugTrackers.SendAsync(Report(), "Linear");
        var lin = _mock.To("/linear");
        Assert.Equal("Sent to Linear as ENG-7", sent.Message);
        // The key goes into Authorization bare, with no scheme.
        Assert.All(lin.Where(h => h.Path == "/linear/graphql"), h => Assert.Equal("lin_api_test", h.Auth));
        Assert.Contains("\"key\":\"ENG\"", lin[0].Body);                  // the team key, upper-cased
        var puts = lin.Where(h => h.Method == "PUT").ToList();
        // Files go up by PUT to per-file paths in report order, each with the size-range header.
        Assert.Equal(new[] { "/linear-upload/replay.gif", "/linear-upload/screenshot.png" }, puts.Select(p => p.Path));
        Assert.All(puts, p => Assert.Equal("0,100000000", p.Headers["x-goog-content-length-range"]));
        Assert.Contains("https://uploads.linear.app/screenshot.png", lin[^1].Body);
    }

    [Fact]
    public async Task GitHubFilesABugLabelledIssueAndOpensTheFolder()
    {
        var sent = await BugTrackers.SendAsync(Report(), "GitHub");
        // GitHub gets a single request with no uploads; the body names the folder, which is opened
        // locally instead.
        var gh = Assert.Single(_mock.To("/github"));
        Assert.Equal("https://github.com/owner/app/issues/12", sent.Link);
        Assert.Equal("Bearer github_pat_test", gh.Auth);
        Assert.Contains("\"labels\":[\"bug\"]", gh.Body);
        // JSON doubles backslashes, so they are halved before searching for the folder path.
        Assert.Contains(Dir, gh.Body.Replace("\\\\", "\\"));
        Assert.Equal(new[] { Dir }, _shell);
    }

    [Fact]
    public async Task SlackUploadsEachFileThenCompletesInTheChannel()
    {
        await BugTrackers.SendAsync(Report(), "Slack");
        var slack = _mock.To("/slack");
        // Two files mean two upload URLs and two uploads, then one completing call naming the
        // channel.
        Assert.Equal(2, slack.Count(h => h.Path == "/slack/files.getUploadURLExternal"));
        Assert.Equal(2, slack.Count(h => h.Path.StartsWith("/slack-upload/")));
        Assert.Equal("/slack/files.completeUploadExternal", slack[^1].Path);
        Assert.Contains("\"channel_id\":\"C0123\"", slack[^1].Body);
        Assert.Equal("Bearer xoxb-test", slack[0].Auth);
    }

    [Fact]
    public async Task SlackWithOnlyAWebhookSendsTheTextAlone()
    {
        string? body = null;
        using var hook = new LocalServer(async c =>
        {
            body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
            await LocalServer.Reply(c, "ok", type: "text/plain");
        });
        // Without a bot token and channel, only the webhook is used.
        Set(s => { s.SlackBotToken = null; s.SlackChannel = null; s.SlackWebhook = hook.Url + "/hook"; });
        var sent = await BugTrackers.SendAsync(Report(), "Slack");
        Assert.StartsWith("Sent to Slack (text only", sent.Message);
        Assert.StartsWith("{\"text\":\"*Problem in Shop: Checkout*\\n", body);
        Assert.Empty(_mock.To("/slack"));
    }

    [Fact]
    public void ReadyNeedsEachTrackersOwnSettings()
    {
        var s = new AiSettings { JiraUrl = "x", JiraEmail = "e", JiraToken = "t" };
        Assert.False(BugTrackers.Ready("Jira", s));
        s.JiraProject = "APP";
        Assert.True(BugTrackers.Ready("Jira", s));
        // Linear needs more than a key; GitHub needs an owner/name repository.
        Assert.False(BugTrackers.Ready("Linear", new AiSettings { LinearKey = "k" }));
        Assert.False(BugTrackers.Ready("GitHub", new AiSettings { GitHubToken = "t", GitHubRepo = "app" }));
        Assert.True(BugTrackers.Ready("GitHub", new AiSettings { GitHubToken = "t", GitHubRepo = "owner/app" }));
        // A bot token without a channel is not enough, but a webhook alone is; Copy and Folder
        // need no settings.
        Assert.False(BugTrackers.Ready("Slack", new AiSettings { SlackBotToken = "t" }));
        Assert.True(BugTrackers.Ready("Slack", new AiSettings { SlackWebhook = "https://hooks" }));
        Assert.True(BugTrackers.Ready("Copy", new AiSettings()));
        Assert.True(BugTrackers.Ready("Folder", new AiSettings()));
    }

    [Theory]
    [InlineData(401, "GitHub said no (401): the sign-in or token in Settings → Bug reports wasn't accepted.")]
    [InlineData(404, "GitHub said no (404): the project, team or repository in Settings → Bug reports wasn't found.")]
    [InlineData(422, "GitHub said no (422): Validation Failed.")]
    public async Task RefusalsSayWhatToFix(int status, string message)
    {
        // 401 and 404 map to hints about what to change in settings; other statuses repeat the
        // server's own text.
        using var server = new LocalServer(c => LocalServer.Reply(c, "Validation Failed", status, "text/plain"));
        BugTrackers.GitHubApi = server.Url;
        var x = await Assert.ThrowsAsync<InvalidOperationException>(() => BugTrackers.SendAsync(Report(), "GitHub"));
        Assert.Equal(message, x.Message);
    }

    [Fact]
    public async Task RefusalsInsideASuccessAndNoServerAreErrorsToo()
    {
        // Both replies are HTTP 200, so the refusal sits in the body: Slack's ok:false with an
        // error code, Linear's errors array.
        using var server = new LocalServer(c => c.Request.Url!.AbsolutePath.StartsWith("/slack")
            ? LocalServer.Reply(c, "{\"ok\":false,\"error\":\"channel_not_found\"}")
            : LocalServer.Reply(c, "{\"errors\":[{\"message\":\"Authentication required\"}]}"));
        BugTrackers.SlackApi = server.Url + "/slack";
        BugTrackers.LinearApi = server.Url + "/linear";
        Assert.Equal("Slack said no: channel_not_found",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => BugTrackers.SendAsync(Report(), "Slack"))).Message);
        Assert.Equal("Linear said no: Authentication required",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => BugTrackers.SendAsync(Report(), "Linear"))).Message);

        // Nothing answers on this port, so the failure is reported as unreachable.
        BugTrackers.GitHubApi = "http://127.0.0.1:1";
        Assert.StartsWith("GitHub couldn't be reached:",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => BugTrackers.SendAsync(Report(), "GitHub"))).Message);
    }

    [Fact]
    public async Task FolderAndUnknownNamesSaveTheReportBesideItsFiles()
    {
        // An unknown destination falls back to the folder: report.md is written beside the files
        // and the folder is opened.
        var sent = await BugTrackers.SendAsync(Report(), "Somewhere");
        Assert.Equal(("folder", Dir), (sent.Where, sent.Link));
        Assert.StartsWith("# Problem in Shop: Checkout\n\n### What happened\nPay now does nothing.", File.ReadAllText(Path.Combine(Dir, "report.md")));
        Assert.Equal(new[] { Dir }, _shell);
    }

    [Fact]
    public void SectionsHonourTheSwitches()
    {
        var r = Report();
        // The last tuple field true marks a right-click, listed with its time and position.
        r.Clicks.Add((1.5, 10, 20, true));
        Assert.Contains("1. 1.5 s: right-click at 10, 20", r.Markdown());
        r.IncludeClicks = false;
        r.IncludeReplay = false;
        // With both switches off, the steps section and the replay file drop out, leaving only the
        // screenshot.
        Assert.DoesNotContain(r.Sections(), s => s.heading.StartsWith("Steps"));
        Assert.Equal(new[] { r.ScreenshotPath }, r.Files());
        Assert.Equal("Solvivan checked for private details before sending; none were found.", r.Sections()[^1].text);
    }
}

/// <summary>The links client against the stand-in links server. (UploadAsync itself can ask a
/// question through a WPF message box, so it can't be run here; its shares are made directly.)</summary>
[Collection("AppPaths")]
public class LinkTests : SettingsInTemp
{
    readonly MockSupabase _sb = new();
    readonly HttpClient _http = new();

    public LinkTests()
    {
        // The client talks to the mock with a session for the test's own account.
        SolvivanLinks.BaseOverride = _sb.Url;
        SolvivanLinks.TokenOverride = SignIn("me@example.com");
    }

    public override void Dispose()
    {
        SolvivanLinks.BaseOverride = null;
        SolvivanLinks.TokenOverride = null;
        _sb.Dispose();
        _http.Dispose();
        base.Dispose();
    }

    /// <summary>A session from the stand-in's own sign-in by emailed code.</summary>
    string SignIn(string email)
    {
        // Requests a code, verifies with the code the mock recorded as emailed, and returns the
        // access token from the reply.
        using var otp = new HttpRequestMessage(HttpMethod.Post, _sb.Url + "/auth/v1/otp?redirect_to=x") { Content = new StringContent($"{{\"email\":\"{email}\"}}") };
        otp.Headers.Add("apikey", "test");
        _http.Send(otp).EnsureSuccessStatusCode();
        using var verify = new HttpRequestMessage(HttpMethod.Post, _sb.Url + "/auth/v1/verify") { Content = new StringContent($"{{\"email\":\"{email}\",\"token\":\"{_sb.LastEmail!.Value.Code}\"}}") };
        verify.Headers.Add("apikey", "test");
        using var r = _http.Send(verify);
        return JsonDocument.Parse(r.Content.ReadAsStream()).RootElement.GetProperty("access_token").GetString()!;
    }

    /// <summary>A share made the way UploadAsync makes a small one, as the given person.</summary>
    SolvivanLinks.Link Share(string token)
    {
        // Posts three bytes as a PNG share and builds the Link the client would store, tied to
        // a.png with title A.
        using var req = new HttpRequestMessage(HttpMethod.Post, _sb.Url + "/api/share") { Content = new ByteArrayContent([1, 2, 3]) };
        req.Content.Headers.ContentType = new("image/png");
        req.Headers.Authorization = new("Bearer", token);
        using var r = _http.Send(req);
        var j = JsonDocument.Parse(r.Content.ReadAsStream()).RootElement;
        return new(j.GetProperty("id").GetString()!, j.GetProperty("url").GetString()!, j.GetProperty("expires").GetDateTime(), Path.Combine(Dir, "a.png"), "A");
    }

    [Fact]
    public async Task KeepListAndStop()
    {
        var link = Share(SolvivanLinks.TokenOverride!);
        var kept = await SolvivanLinks.KeepAsync(link, true);
        Assert.True(kept.Kept);
        Assert.Contains(link.Id, _sb.Kept);
        Assert.Equal(kept, Assert.Single(SolvivanLinks.Active()));
        // For matches the file path regardless of case.
        Assert.Equal(kept, SolvivanLinks.For(Path.Combine(Dir, "A.PNG")));

        var again = await SolvivanLinks.KeepAsync(kept, false);
        Assert.False(again.Kept);
        // Un-keeping sets an expiry about 30 days out, and the local entry takes it.
        Assert.InRange(again.Expires, DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));
        Assert.DoesNotContain(link.Id, _sb.Kept);
        Assert.Equal(again.Expires, Assert.Single(SolvivanLinks.Active()).Expires);

        await SolvivanLinks.StopAsync(link.Id);
        Assert.False(_sb.Shares.ContainsKey(link.Id));
        Assert.Empty(SolvivanLinks.Active());
    }

    [Fact]
    public async Task ExtrasGoBesideTheLinkAndASettingsRefusalSaysWhy()
    {
        var video = Path.Combine(Dir, "talk.mp4");
        File.WriteAllBytes(video, [0]);
        // SRT writes a comma before the milliseconds; the uploaded WebVTT must use a dot.
        var srt = "1\n00:00:01,500 --> 00:00:03,000\nHello, world\n";
        File.WriteAllText(Path.ChangeExtension(video, ".srt"), srt);
        File.WriteAllText(VideoSummaries.CaptionsPath(video, "de"), srt.Replace("Hello, world", "Hallo, Welt"));
        List<TranscriptSegment> said = [new(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3), "Hello, world.")];
        // The summary and chapter files both take their title from the spoken text without its
        // final full stop.
        await VideoSummaries.MakeAsync(video, said);
        await Collaboration.MakeChaptersAsync(video, said, null);

        await LinkExtras.UploadAsync("abc", video);
        // The mock keeps uploads by share id and asset name.
        string Asset(string name) => Encoding.UTF8.GetString(_sb.Assets[("abc", name)]);
        Assert.Contains("00:00:01.500 --> 00:00:03.000\nHello, world", Asset("captions.vtt"));
        Assert.Contains("Hallo, Welt", Asset("captions-de.vtt"));
        Assert.Equal("Hello, world", JsonDocument.Parse(Asset("summary.json")).RootElement.GetProperty("title").GetString());
        Assert.Equal("Hello, world", JsonDocument.Parse(Asset("chapters.json")).RootElement[0].GetProperty("title").GetString());

        var x = await Assert.ThrowsAsync<InvalidOperationException>(() => LinkExtras.SaveSettingsAsync("abc", new() { ["cta_url"] = "http://shop.example" }));
        Assert.Equal("links must start with https://", x.Message);
    }

    [Fact]
    public async Task RefusalsCarryTheServersOwnWords()
    {
        // A share owned by another account, listed locally.
        var theirs = Share(SignIn("someone@example.com"));
        Set(s => s.SharedLinks = [theirs]);
        var x = await Assert.ThrowsAsync<InvalidOperationException>(() => SolvivanLinks.StopAsync(theirs.Id));
        Assert.Equal("Only the person who shared it can remove it.", x.Message);
        Assert.Single(SolvivanLinks.Active());                     // still listed: the server said no

        // A token the server rejects comes back as a prompt to sign in.
        SolvivanLinks.TokenOverride = "not-a-session";
        x = await Assert.ThrowsAsync<InvalidOperationException>(() => SolvivanLinks.KeepAsync(theirs, true));
        Assert.Equal("Sign in to Solvivan to share links.", x.Message);
    }

    [Fact]
    public async Task TheListDropsExpiredLinksAndKeepsTheNewest500()
    {
        // 500 links expiring 1 to 500 days ahead plus one expired; one more must drop the expired
        // entry and the soonest one (old0) to stay at 500.
        var old = Enumerable.Range(0, 500).Select(i => new SolvivanLinks.Link("old" + i, "u", DateTime.UtcNow.AddDays(1 + i), "f" + i, "t")).ToList();
        Set(s => s.SharedLinks = [.. old, new SolvivanLinks.Link("gone", "u", DateTime.UtcNow.AddDays(-1), "g", "t")]);
        var link = await SolvivanLinks.KeepAsync(Share(SolvivanLinks.TokenOverride!), true);
        var all = AiSettings.Load().SharedLinks;
        Assert.Equal(500, all.Count);
        Assert.DoesNotContain(all, l => l.Id is "gone" or "old0");
        // The new link is stored last, while Active sorts it first because it has the latest
        // expiry.
        Assert.Equal(link, all[^1]);
        Assert.Equal(link, SolvivanLinks.Active()[0]);               // latest expiry first
    }

    [Fact]
    public void EmbedCodePlaysOnTheLinksOwnHostAtTheFilesShape()
    {
        var link = new SolvivanLinks.Link("abc", "https://solvivan.app/s/abc", SolvivanLinks.Forever, "f.mp4", "Tom & Jerry");
        // A 1000 × 1000 file pads height / width = 100%; without a size the default is 16:9, so 9
        // / 16 = 56.25%.
        var code = SolvivanLinks.EmbedCode(link, 1000, 1000);
        Assert.Contains("src=\"https://solvivan.app/e/abc\"", code);
        Assert.Contains("padding-bottom:100%", code);
        // The title is HTML-escaped inside the attribute.
        Assert.Contains("title=\"Tom &amp; Jerry\"", code);
        Assert.Contains("padding-bottom:56.25%", SolvivanLinks.EmbedCode(link));
    }
}

[Collection("AppPaths")]
public class CloudFolderTests : SettingsInTemp
{
    [Fact]
    public void DropboxFoldersComeFromItsInfoFileOnceEachAndOnlyWhenThere()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var box = Directory.CreateDirectory(Path.Combine(Dir, "Dropbox (Personal)")).FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "Dropbox"));
        // The same folder is listed twice, once with a trailing slash, and a team folder that
        // doesn't exist is listed too.
        File.WriteAllText(Path.Combine(Dir, "Dropbox", "info.json"),
            JsonSerializer.Serialize(new { personal = new { path = box }, business = new { path = box + "/" }, team = new { path = Path.Combine(Dir, "gone") } }));
        // The info file is found under XDG_DATA_HOME, which is restored in finally.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        try
        {
            // Detect yields one Dropbox entry: the duplicate collapses and the missing folder is
            // skipped.
            Assert.Equal(new CloudFolders.Folder("Dropbox", box), Assert.Single(CloudFolders.Detect(), f => f.Name == "Dropbox"));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    }
}

[Collection("AppPaths")]
public class CollaborationTests : SettingsInTemp
{
    static TranscriptSegment Seg(double from, double to, string text) => new(TimeSpan.FromSeconds(from), TimeSpan.FromSeconds(to), text);

    [Fact]
    public async Task WithoutAProviderPausesBecomeChaptersAtMostOneAMinute()
    {
        var video = Path.Combine(Dir, "talk.mp4");
        // 9 to 9.5 s is no pause, 30 s is within a minute of the first chapter, 70 s follows 30 s
        // of silence a minute on, 80.2 s has no pause, and 100 s is only 30 s after 70.
        var chapters = await Collaboration.MakeChaptersAsync(video,
        [
            Seg(2, 9, "Welcome to the billing tour, everyone, today we start."), Seg(9.5, 20, "no pause before this"),
            Seg(30, 40, "Too soon after the first"), Seg(70, 80, "Invoices and refunds."), Seg(80.2, 90, "close on"),
            Seg(100, 110, "again too soon"),
        ], null);
        // The first chapter is pinned to 0 though speech starts at 2 s; titles are shortened and
        // lose trailing punctuation.
        Assert.Equal(new Collaboration.Chapter[] { new(0, "Welcome to the billing tour, everyone"), new(70, "Invoices and refunds") }, chapters);
        // Chapters are saved beside the video; another video has none, so LoadChapters gives null.
        Assert.Equal(chapters, Collaboration.LoadChapters(video));
        Assert.Null(Collaboration.LoadChapters(Path.Combine(Dir, "other.mp4")));
    }

    [Fact]
    public async Task TheAisChaptersAreSortedAndUntitledOnesDropped()
    {
        using var server = MeetingNotesTests.Answering("""{"chapters":[{"t":70,"title":"Refunds"},{"t":0,"title":"Intro"},{"t":30,"title":""}]}""", out var ai);
        var chapters = await Collaboration.MakeChaptersAsync(Path.Combine(Dir, "talk.mp4"), [Seg(0, 5, "Hi.")], ai);
        // The answer is sorted by time and the untitled chapter dropped.
        Assert.Equal(new Collaboration.Chapter[] { new(0, "Intro"), new(70, "Refunds") }, chapters);
    }

    [Fact]
    public async Task SharingToTheTeamServerSendsCaptionsChaptersAndCollection()
    {
        var video = Path.Combine(Dir, "talk.mp4");
        File.WriteAllBytes(video, [0, 0, 0, 24]);
        File.WriteAllText(Path.ChangeExtension(video, ".srt"), "1\n00:00:01,000 --> 00:00:02,000\nHi\n");
        File.WriteAllText(Collaboration.ChaptersPath(video), """[{"t":0,"title":"Intro"}]""");
        string? auth = null, body = null;
        var status = 200;
        using var server = new LocalServer(async c =>
        {
            auth = c.Request.Headers["Authorization"];
            body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
            var reply = status == 200 ? """{"url":"https://team.example/s/1"}""" : "disk full";
            await LocalServer.Reply(c, reply, c.Request.Url!.AbsolutePath == "/api/uploads" ? status : 404);
        });
        Set(s => { s.ServerUrl = server.Url + "/"; s.ServerToken = "team-token"; });
        // Pulls a multipart field's value: after its name line and any header lines, the body up
        // to the next boundary.
        string Part(string name) => System.Text.RegularExpressions.Regex.Match(body!, $"name=\"?{name}\"?\r\n(?:[^\r\n]+\r\n)*\r\n(.*?)\r\n--",
            System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;

        Assert.Equal("https://team.example/s/1", await Collaboration.ShareVideoAsync(video, "Talk", "col-1"));
        Assert.Equal("Bearer team-token", auth);
        // Title, collection, chapters JSON and SRT captions travel as form fields.
        Assert.Equal(("Talk", "col-1", """[{"t":0,"title":"Intro"}]"""), (Part("title"), Part("collection"), Part("chapters")));
        Assert.Contains("00:00:01,000 --> 00:00:02,000", Part("captions"));

        status = 500;
        var x = await Assert.ThrowsAsync<InvalidOperationException>(() => Collaboration.ShareVideoAsync(video, "Talk"));
        // Any other status throws with the status code and body text.
        Assert.Equal("Solvivan server: 500 disk full", x.Message);
    }

    [Fact]
    public async Task NewCommentsAreCountedOnce()
    {
        // Comment counts for share a on three successive calls; b never has any.
        var counts = new Queue<int>([3, 3, 5]);
        static string Share(string id, int comments) =>
            $"{{\"id\":\"{id}\",\"title\":\"{id}\",\"url\":\"u\",\"createdAt\":\"2024-01-01T00:00:00Z\",\"size\":1,\"comments\":{comments},\"reactions\":0}}";
        // A request without the team token gets an empty list.
        using var server = new LocalServer(c => LocalServer.Reply(c, c.Request.Headers["Authorization"] != "Bearer team-token" ? "[]"
            : $"[{Share("a", counts.Dequeue())},{Share("b", 0)}]"));
        Set(s => { s.ServerUrl = server.Url + "/"; s.ServerToken = "team-token"; s.SeenComments = new() { ["a"] = 1 }; });

        var first = Assert.Single(await Collaboration.NewFeedbackAsync());
        // a was last seen at 1 comment, so 3 gives 2 fresh ones and the seen count moves to 3.
        Assert.Equal(("a", 2), (first.share.Id, first.fresh));
        Assert.Empty(await Collaboration.NewFeedbackAsync());
        // The same 3 again is nothing new; 5 then gives 2 more.
        Assert.Equal(2, Assert.Single(await Collaboration.NewFeedbackAsync()).fresh);

        Set(s => s.ServerUrl = null);
        Assert.Empty(await Collaboration.NewFeedbackAsync());
    }
}

public class PhoneDropTests
{
    /// <summary>
    /// Raw HTTP over TCP allows malformed requests; {token} becomes the path segment of the drop's
    /// URL, and the reply is read until the server closes.
    /// </summary>
    static async Task<string> Send(PhoneDrop drop, string request, byte[]? body = null)
    {
        var uri = new Uri(drop.Url);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", uri.Port);
        var s = tcp.GetStream();
        await s.WriteAsync(Encoding.ASCII.GetBytes(request.Replace("{token}", uri.AbsolutePath.Trim('/'))));
        if (body is not null) await s.WriteAsync(body);
        return await new StreamReader(s).ReadToEndAsync();
    }

    [Fact]
    public async Task OnlyTheTokenReachesThePageAndTheUpload()
    {
        using var drop = new PhoneDrop();
        var got = new List<(byte[] Bytes, string Name)>();
        drop.FileReceived += (b, n) => got.Add((b, n));

        // Only the exact token path serves the page; wrong paths, uploads included, get 404 and
        // fire no event.
        Assert.StartsWith("HTTP/1.1 200", await Send(drop, "GET /{token} HTTP/1.1\r\nHost: x\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404", await Send(drop, "GET /wrong HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404", await Send(drop, "POST /wrong/upload HTTP/1.1\r\nContent-Length: 3\r\n\r\n", [1, 2, 3]));
        Assert.Empty(got);

        var photo = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        // A 100,000-byte body with a percent-encoded UTF-8 name arrives whole, and the name is
        // decoded.
        var ok = await Send(drop, $"POST /{{token}}/upload HTTP/1.1\r\nX-File-Name: caf%C3%A9.jpg\r\nContent-Length: {photo.Length}\r\n\r\n", photo);
        Assert.StartsWith("HTTP/1.1 200", ok);
        Assert.Equal("café.jpg", Assert.Single(got).Name);
        Assert.Equal(photo, got[0].Bytes);
        Assert.Equal(1, drop.Received);

        // A missing Content-Length, or one above 60,000,000 written in lower case, is refused with
        // 400 and not counted.
        Assert.StartsWith("HTTP/1.1 400", await Send(drop, "POST /{token}/upload HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 400", await Send(drop, "POST /{token}/upload HTTP/1.1\r\ncontent-length: 60000001\r\n\r\n"));
        Assert.Equal(1, drop.Received);
    }
}

public class OfficeWriterTests
{
    // A 1×1 PNG.
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
    /// <summary>
    /// A block with a wide picture, an empty block, and one whose picture is far taller than wide.
    /// </summary>
    static readonly List<OfficeWriter.Block> Blocks =
        [new("Open Settings", "Click the gear.\nThen Billing.", Png, 1600, 900), new(null, null), new("Sign in", null, Png, 200, 3000)];

    static void Valid(OpenXmlPackage package) =>
        Assert.Empty(new OpenXmlValidator().Validate(package).Select(e => e.Description + " " + e.Path?.XPath));

    [Fact]
    public void WordPowerPointAndExcelPackagesAreValid()
    {
        var dir = Directory.CreateTempSubdirectory("clip-office-").FullName;
        try
        {
            var docx = Path.Combine(dir, "guide.docx");
            OfficeWriter.Docx(docx, "How to: pay", "3 capture(s)", Blocks);
            using (var d = WordprocessingDocument.Open(docx, false))
            {
                Valid(d);
                // Title and subtitle, then per block its heading, one paragraph per text line and
                // an empty paragraph holding the picture; the empty block adds nothing.
                Assert.Equal(new[] { "How to: pay", "3 capture(s)", "Open Settings", "Click the gear.", "Then Billing.", "", "Sign in", "" },
                    d.MainDocumentPart!.Document.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
                Assert.Equal(2, d.MainDocumentPart.ImageParts.Count());
                // The wide picture is scaled to the 6.5-inch text width, keeping its shape.
                var extent = d.MainDocumentPart.Document.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().First();
                // 6.5 in × 914400 EMU = 5943600 wide, and 5943600 × 900 / 1600 = 3343275 high.
                Assert.Equal((5943600L, 3343275L), (extent.Cx!.Value, extent.Cy!.Value));
            }

            var pptx = Path.Combine(dir, "deck.pptx");
            OfficeWriter.Pptx(pptx, "Deck", Blocks);
            using (var p = PresentationDocument.Open(pptx, false))
            {
                Valid(p);
                var pres = p.PresentationPart!;
                var slides = pres.Presentation.SlideIdList!.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                    .Select(id => (SlidePart)pres.GetPartById(id.RelationshipId!)).ToList();
                // One slide per block; the empty block's slide shows the deck title and no
                // picture.
                Assert.Equal(new[] { "Open Settings", "Deck", "Sign in" }, slides.Select(s => s.Slide.InnerText));
                Assert.Equal(new[] { 1, 0, 1 }, slides.Select(s => s.ImageParts.Count()));
            }

            var xlsx = Path.Combine(dir, "book.xlsx");
            OfficeWriter.Xlsx(xlsx, "Q1: [draft] results for the whole team", Blocks);
            using (var x = SpreadsheetDocument.Open(xlsx, false))
            {
                Valid(x);
                var sheet = x.WorkbookPart!.Workbook.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Single();
                // The colon and brackets are removed and the name is cut to 31 characters, ending
                // in a space that is trimmed, which leaves 30.
                Assert.Equal("Q1 draft results for the whole", sheet.Name!.Value);
                Assert.Equal(2, x.WorkbookPart.WorksheetParts.Single().DrawingsPart!.ImageParts.Count());
            }
        }
        finally { Directory.Delete(dir, true); }
    }
}
