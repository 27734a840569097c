using System.Text.Json;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Xunit;

namespace Clip.Tests;

[Collection("AppPaths")]
public class ClipLibraryTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("clip-lib-").FullName;
    readonly ClipLibrary _lib;

    public ClipLibraryTests() => _lib = new ClipLibrary(Path.Combine(_dir, "library.db"));
    public void Dispose() { _lib.Dispose(); Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); Directory.Delete(_dir, true); }

    // ClipDocument holds a WPF bitmap, so rows come in as media entries; url and ocr are set in the table.
    string Add(string name, DateTime at, string app, string? url, string tags, string ocr, string kind = "image")
    {
        var path = Path.Combine(_dir, name + ".clip");
        _lib.UpsertMedia(new MediaEntry(name, path, at, name == "a" ? "Everything test" : name, app, kind, tags));
        _lib.SetMediaText(path, ocr);
        using var cmd = _lib.Command("UPDATE captures SET url=$u WHERE id=$id");
        cmd.Parameters.AddWithValue("$u", (object?)url ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", name);
        cmd.ExecuteNonQuery();
        return path;
    }

    static string[] Names(List<LibraryItem> items) => items.Select(i => i.Id).ToArray();

    [Fact]
    public void SearchesWithPrefixTermsFiltersAndSorts()
    {
        var jan = new DateTime(2024, 1, 5);
        Add("a", jan, "Chrome", "https://www.acme.com:8443/billing", "Bug, UAT", "error on signup page");
        Add("b", jan.AddDays(1), "Chrome", "https://acme.com.other.net/x", "a_b", "signup form");
        Add("c", jan.AddDays(2), "Excel", "https://acme.com", "uat", "totals");
        Assert.Equal(["c", "b", "a"], Names(_lib.Search()));
        Assert.Equal(["a"], Names(_lib.Search("err sign")));
        Assert.Equal(["a"], Names(_lib.Search("Everything")));
        Assert.Equal(["a", "b"], Names(_lib.Search("signup", app: "Chrome", sort: "oldest")));
        Assert.Equal(["c", "a"], Names(_lib.Search(site: "acme.com")));
        Assert.Equal(["c", "a"], Names(_lib.Search(tag: "UAT")));
        Assert.Empty(_lib.Search(tag: "ua"));
        Assert.Empty(_lib.Search(tag: "a%"));
        Assert.Equal(["c", "b"], Names(_lib.Search(since: jan.AddDays(1))));
        Assert.Equal(["b", "a", "c"], Names(_lib.Search(sort: "app")));
        Assert.Equal(["b", "c", "a"], Names(_lib.Search(sort: "title")));
        Assert.Empty(_lib.Search(kind: "video"));
        Assert.Equal(["acme.com", "acme.com.other.net"], _lib.Sites());
        Assert.Equal("uat", _lib.Tags()[0]);
        Assert.Equal("Chrome", _lib.Apps()[0]);
    }

    [Fact]
    public void KeepsMediaTextTitlesAndShareHistory()
    {
        var talk = Add("v1", DateTime.Now, "Solvivan recorder", null, "", "we discussed the quarterly roadmap " + new string('x', 200), "video");
        _lib.SetMediaTitle(talk, "Roadmap review");
        var v = Assert.Single(_lib.Search("roadmap", kind: "video"));
        Assert.Equal(("Roadmap review", 161), (v.Title, v.Caption.Length));
        Assert.False(v.IsImage);

        _lib.LogShare("v1", "clipboard", "");
        Assert.Equal("Roadmap review", _lib.ShareHistory()[0].Title);
        _lib.Remove("v1");
        Assert.Equal("(deleted)", _lib.ShareHistory()[0].Title);
    }

    [Fact]
    public void UpkeepIndexesNewRecordingsAndDropsVanishedOnes()
    {
        var captures = AppPaths.CapturesDir;
        AppPaths.CapturesDir = Path.Combine(_dir, "captures");
        try
        {
            var month = Directory.CreateDirectory(Path.Combine(AppPaths.CapturesDir, "2024-03")).FullName;
            Directory.CreateDirectory(Path.Combine(month, "Exports"));
            File.WriteAllText(Path.Combine(month, "talk.mp4"), "");
            File.WriteAllText(Path.Combine(month, "loop.gif"), "");
            File.WriteAllText(Path.Combine(month, "Exports", "out.mp4"), "");
            Add("gone", DateTime.Now, "Chrome", null, "", "");
            Assert.Equal(3, _lib.QuickSync());
            Assert.Equal(["loop", "talk"], _lib.Search().Select(i => i.Title).Order().ToArray());
            Assert.Equal("gif", _lib.Search(kind: "gif")[0].Kind);
            var id = _lib.Search(kind: "video")[0].Id;

            File.Delete(Path.Combine(month, "loop.gif"));
            Assert.Equal(1, _lib.Reindex());
            Assert.Equal(id, Assert.Single(_lib.Search()).Id);
        }
        finally { AppPaths.CapturesDir = captures; }
    }

    [Fact]
    public void MovingTheLibraryKeepsRecordingsAndSaysWhatStayed()
    {
        var (captures, data) = (AppPaths.CapturesDir, AppPaths.DataDir);
        (AppPaths.CapturesDir, AppPaths.DataDir) = (Path.Combine(_dir, "old"), _dir);
        var moved = Directory.CreateDirectory(Path.Combine(_dir, "new")).FullName;
        try
        {
            var month = Directory.CreateDirectory(Path.Combine(AppPaths.CapturesDir, "2024-03")).FullName;
            foreach (var (name, words) in new[] { ("talk.mp4", "quarterly roadmap"), ("loop.gif", "signup error") })
            {
                File.WriteAllText(Path.Combine(month, name), "");
                _lib.SyncFile(Path.Combine(month, name));
                _lib.SetMediaText(Path.Combine(month, name), words);
            }
            File.WriteAllText(Path.Combine(AppPaths.CapturesDir, "notes.txt"), "");
            File.WriteAllText(Path.Combine(moved, "notes.txt"), "");
            // A row left at a target whose file is gone gives way to the moved one.
            var stale = Path.Combine(Directory.CreateDirectory(Path.Combine(moved, "2024-03")).FullName, "talk.mp4");
            File.WriteAllText(stale, ""); _lib.SyncFile(stale); File.Delete(stale);
            string[] Ids() => new[] { "roadmap", "signup" }.Select(w => Assert.Single(_lib.Search(w)).Id).ToArray();
            var ids = Ids();

            Assert.Equal([Path.Combine(_dir, "old", "notes.txt")], CaptureService.MoveLibrary(_lib, moved, true));
            Assert.Equal(ids, Ids());
            Assert.All(_lib.Search(), i => Assert.StartsWith(moved, i.Path));
        }
        finally { (AppPaths.CapturesDir, AppPaths.DataDir) = (captures, data); }
    }

    [Fact]
    public async Task SemanticSearchRanksByMeaningAndCutsOff()
    {
        Add("invoice", DateTime.Now, "Mail", null, "", "invoice total due");
        Add("cat", DateTime.Now, "Photos", null, "", "a cat on the sofa");
        Add("mixed", DateTime.Now, "Mail", null, "", "invoice invoice invoice with a cat");
        string[] words = ["invoice", "cat", "sofa"];
        using var server = new LocalServer(async ctx =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.InputStream);
            var data = body.RootElement.GetProperty("input").EnumerateArray().Select((t, i) => new
            {
                index = i,
                embedding = words.Select(w => t.GetString()!.Split(w).Length - 1 + 0.01f).ToArray(),
            });
            await LocalServer.Reply(ctx, JsonSerializer.Serialize(new { data }));
        });
        var search = new SemanticSearch(_lib, new AiSettings { SemanticSearch = true, CustomBaseUrl = server.Url });
        Assert.True(search.Available);
        var found = await search.SearchAsync("invoice");
        Assert.Equal(["invoice", "mixed"], found.Select(f => f.Item.Id).ToArray());
        Assert.True(found[0].Score > found[1].Score);
    }
}

public class SnagxTests
{
    [Fact]
    public void SnagitRtfBecomesPlainText()
    {
        var rtf = @"{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}{\colortbl;\red255\green0\blue0;}\f0\fs24 Hello\par W\'e9lt \u8364?}";
        Assert.Equal("Hello\nWélt €", SnagxFormat.RtfToText(Convert.ToBase64String(System.Text.Encoding.Latin1.GetBytes(rtf))));
    }
}

public class ClipFileJsonTests
{
    [Fact]
    public void EffectsRoundTripAndCountOnlyWhenSomethingShows()
    {
        var json = JsonSerializer.Serialize(new Effects { Shadow = true, Caption = "Payment failed" }, ClipFile.Json);
        var back = JsonSerializer.Deserialize<Effects>(json, ClipFile.Json)!;
        Assert.True(back.Any && back.Shadow && back.Caption == "Payment failed");
        Assert.False(new Effects { Caption = " " }.Any);
    }
}
