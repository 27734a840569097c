using System.Net;
using System.Text.Json.Nodes;
using Clip.Ai;
using Clip.Video;
using Xunit;

namespace Clip.Tests;

public class OpenAiCompatTests
{
    static AiSettings Settings(LocalServer s) => new() { Provider = "custom", CustomName = "Mock", CustomBaseUrl = s.Url + "/v1", CustomApiKey = "k", CustomModel = "mock" };

    static async Task<JsonObject> Body(HttpListenerContext ctx) => JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync())!.AsObject();

    [Fact]
    public async Task ConnectionTestAdaptsToWhatTheServerAccepts()
    {
        var bodies = new List<JsonObject>();
        using var server = new LocalServer(async ctx =>
        {
            var b = await Body(ctx);
            lock (bodies) bodies.Add(b);
            if (b.ContainsKey("max_tokens"))
                await LocalServer.Reply(ctx, """{"error":{"message":"Unsupported parameter: 'max_tokens'. Use 'max_completion_tokens' instead."}}""", 400);
            else if (b.ContainsKey("temperature"))
                await LocalServer.Reply(ctx, """{"error":{"message":"Unsupported value: 'temperature' does not support 0.2"}}""", 400);
            else
                await LocalServer.Reply(ctx, """{"choices":[{"message":{"content":" OK "}}]}""");
        });
        var ai = new OpenAiCompatService(Settings(server));
        Assert.EndsWith("Model replied “OK”.", await ai.TestAsync());
        Assert.Equal(3, bodies.Count);
        Assert.Equal("Reply with exactly: OK", (string?)bodies[2]["messages"]![0]!["content"]);
        // the next call goes straight out in the accepted shape
        await ai.SearchKeywordsAsync("where was the K2-068 invoice?");
        Assert.Equal(4, bodies.Count);
    }

    [Fact]
    public void TheRouterPicksTheProviderFromTheSettings()
    {
        Assert.IsType<OpenAiCompatService>(AiRouter.Create(new AiSettings { CustomBaseUrl = "http://127.0.0.1:9/v1", CustomModel = "m" }));
        Assert.IsType<ClaudeService>(AiRouter.Create(new AiSettings { CustomBaseUrl = "http://127.0.0.1:9/v1" }));
        Assert.IsType<ClaudeService>(AiRouter.Create(new AiSettings { Provider = "cloud", CustomBaseUrl = "http://127.0.0.1:9/v1", CustomModel = "m" }));
        Assert.IsType<OpenAiCompatService>(AiRouter.Create(new AiSettings { Provider = "custom" }));
    }

    [Fact]
    public async Task StreamsAnswersWithTheImagesTypedByTheirFormat()
    {
        JsonObject? sent = null;
        string? auth = null;
        using var server = new LocalServer(async ctx =>
        {
            sent = await Body(ctx);
            auth = ctx.Request.Headers["Authorization"];
            await LocalServer.Reply(ctx, "data: {\"choices\":[{\"delta\":{\"role\":\"assistant\"}}]}\n\n: keep-alive\n\n" +
                "data: {\"choices\":[{\"delta\":{\"content\":\"45 \"}}]}\n\ndata: {\"choices\":[{\"delta\":{\"content\":\"euros\"}}]}\n\ndata: [DONE]\n\n", type: "text/event-stream");
        });
        var img = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shot.webp");
        File.WriteAllBytes(img, [1, 2, 3]);
        var pieces = new List<string>();
        var answer = await new OpenAiCompatService(Settings(server)).AskAsync("sys", "How much?", [img], pieces.Add);
        Assert.Equal("45 euros", answer);
        Assert.Equal(["45 ", "euros"], pieces);
        Assert.Equal("Bearer k", auth);
        Assert.True((bool)sent!["stream"]!);
        Assert.StartsWith("data:image/webp;base64,", (string?)sent["messages"]![1]!["content"]![1]!["image_url"]!["url"]);
    }

    [Fact]
    public async Task ListsTheNewestChatModels()
    {
        using var server = new LocalServer(ctx => LocalServer.Reply(ctx, """
            {"data":[{"id":"gpt-old","created":1},{"id":"text-embedding-3","created":9},{"id":"gpt-new","created":5},
                     {"id":"gpt-new-2024-05-01","created":8},{"id":"llama","created":7},{"id":"o3","created":4}]}
            """));
        var ai = new OpenAiCompatService(Settings(server));
        Assert.Equal(["gpt-new", "o3"], await ai.LatestModelsAsync(limit: 2));
        Assert.Equal(["gpt-new", "gpt-new-2024-05-01", "gpt-old", "llama", "o3"], await ai.ListModelsAsync());
    }

    [Theory]
    [InlineData(401, """{"error":{"message":"bad key"}}""", "The API key was rejected (401)")]
    [InlineData(404, """{"error":{"message":"nope","code":"model_not_found"}}""", "Model “mock” isn't available")]
    [InlineData(429, """{"error":{"message":"You exceeded your quota","code":"insufficient_quota"}}""", "no budget/quota left")]
    [InlineData(500, "upstream down", "Mock returned 500: upstream down")]
    public async Task ExplainsWhatWentWrong(int status, string body, string expected)
    {
        using var server = new LocalServer(ctx => LocalServer.Reply(ctx, body, status));
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new OpenAiCompatService(Settings(server)).CompleteAsync(null, "hi"));
        Assert.Contains(expected, e.Message);
    }
}

public class ClaudeServiceTests
{
    [Fact]
    public async Task AsksClaudeThroughTheAnthropicClientAtItsBaseUrl()
    {
        JsonObject? sent = null;
        string? key = null;
        using var server = new LocalServer(async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath == "/v1/models")
            {
                await LocalServer.Reply(ctx, ctx.Request.Headers["x-api-key"] == "good"
                    ? """{"data":[{"id":"claude-a"},{"id":"claude-b"},{"id":"claude-c"}]}""" : """{"error":{}}""", ctx.Request.Headers["x-api-key"] == "good" ? 200 : 401);
                return;
            }
            key = ctx.Request.Headers["x-api-key"];
            sent = JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync())!.AsObject();
            await LocalServer.Reply(ctx, """
                {"id":"msg_1","type":"message","role":"assistant","model":"claude-x","content":[{"type":"text","text":"  K2-068 invoice \n"}],
                 "stop_reason":"end_turn","stop_sequence":null,"usage":{"input_tokens":5,"output_tokens":3}}
                """);
        });
        var ai = new ClaudeService(new AiSettings { ApiKey = "sk-ant", BaseUrl = server.Url, Model = "claude-x" });
        Assert.True(ai.Configured);
        Assert.Equal("K2-068 invoice", await ai.SearchKeywordsAsync("where did I see the K2-068 invoice?"));
        Assert.Equal("sk-ant", key);
        Assert.Equal("claude-x", (string?)sent!["model"]);
        Assert.Equal("where did I see the K2-068 invoice?", (string?)sent["messages"]![0]!["content"]);

        Assert.Equal(["claude-a", "claude-b"], await ClaudeService.LatestModelsAsync("good", 2, server.Url));
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => ClaudeService.LatestModelsAsync("bad", baseUrl: server.Url));
        Assert.Equal("The API key was rejected.", e.Message);
    }
}

public class MeetingNotesTests
{
    static TranscriptSegment Seg(double a, double b, string t) => new(TimeSpan.FromSeconds(a), TimeSpan.FromSeconds(b), t);

    /// <summary>An AI on 127.0.0.1 that always gives this answer.</summary>
    internal static LocalServer Answering(string content, out OpenAiCompatService ai)
    {
        var server = new LocalServer(ctx => LocalServer.Reply(ctx,
            System.Text.Json.JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } })));
        ai = new OpenAiCompatService(new AiSettings { CustomBaseUrl = server.Url + "/v1", CustomModel = "m" });
        return server;
    }

    [Fact]
    public async Task TheAisNotesKeepOnlyWholeActionsAndDecisions()
    {
        using var server = Answering("""
            {"title":"Weekly","summary":"s","decisions":["Ship on Monday", 3],
             "actions":[{"who":"You","what":"book the room","when":"tomorrow"},{"who":"Them","when":"later"}]}
            """, out var ai);
        var rec = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Meeting.mp4");
        var notes = await MeetingNotesMaker.MakeAsync(rec, [Seg(1, 3, "You: I'll book the room tomorrow.")], ai);
        Assert.True(notes.ByAi);
        Assert.Equal(["Ship on Monday"], notes.Decisions);
        Assert.Equal([new MeetingAction("You", "book the room", "tomorrow")], notes.Actions);
    }

    [Fact]
    public void MergesBothSidesOnceAndFindsWhoDoesWhat()
    {
        var merged = MeetingNotesMaker.Merge(
            [Seg(1, 3, "I'll send the report by Friday."), Seg(5.2, 8.1, "can you also update the budget sheet"), Seg(9, 10, "Sure.")],
            [Seg(5, 8, "Can you also update the budget sheet?"), Seg(11, 13, "We decided to ship on Monday.")]);
        Assert.Equal(["You: I'll send the report by Friday.", "Them: Can you also update the budget sheet?", "You: Sure.", "Them: We decided to ship on Monday."],
            merged.Select(s => s.Text));
        var notes = MeetingNotesMaker.Offline(merged, new DateTime(2026, 3, 4, 10, 0, 0));
        Assert.False(notes.ByAi);
        Assert.Equal([new MeetingAction("You", "send the report", "by Friday"), new MeetingAction("You", "update the budget sheet", "")], notes.Actions);
        Assert.Equal(["We decided to ship on Monday."], notes.Decisions);
    }

    [Fact]
    public async Task SavesNotesAndTranscriptBesideTheRecording()
    {
        var rec = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Meeting.mp4");
        var merged = MeetingNotesMaker.Merge([Seg(1, 3, "I'll book the room tomorrow.")], []);
        await MeetingNotesMaker.MakeAsync(rec, merged, null);
        Assert.Contains("## Transcript\n[00:01] You: I'll book the room tomorrow.", File.ReadAllText(MeetingNotesMaker.MarkdownPath(rec)));
    }
}

public class VideoSummariesTests
{
    [Fact]
    public async Task SummarisesAndTranslatesThroughTheAiOrFromTheFirstWords()
    {
        using var server = new LocalServer(async ctx =>
        {
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var n = System.Text.RegularExpressions.Regex.Match(body, @"exactly (\d+) strings");
            var content = n.Success
                ? System.Text.Json.JsonSerializer.Serialize(new { translations = Enumerable.Range(0, int.Parse(n.Groups[1].Value)).Select(i => $"[de] {i}") })
                : """{"title":"Updating a card","summary":"Shows the billing page.","points":["Open billing","Replace the card"],"message":"Here's how."}""";
            await LocalServer.Reply(ctx, System.Text.Json.JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } }));
        });
        var ai = new OpenAiCompatService(new AiSettings { CustomBaseUrl = server.Url + "/v1", CustomModel = "m" });
        var video = Path.Combine(Directory.CreateTempSubdirectory().FullName, "talk.mp4");
        var segs = Enumerable.Range(0, 45).Select(i => new TranscriptSegment(TimeSpan.FromSeconds(2 * i), TimeSpan.FromSeconds(2 * i + 1.5),
            i == 0 ? "Today I'm showing how to replace a declined card. It's quick." : $"Step {i}.")).ToList();

        var byAi = await VideoSummaries.MakeAsync(video, segs, ai);
        Assert.Equal(("Updating a card", 2, true), (byAi.Title, byAi.Points.Count, byAi.ByAi));
        Assert.Equal("Here's how.\nhttps://s/x", VideoSummaries.MessageWithLink(byAi, "https://s/x", "talk"));
        var offline = await VideoSummaries.MakeAsync(video, segs, null);
        Assert.Equal("Today I'm showing how to replace a declined card", offline.Title);
        Assert.Equal(offline.Summary, VideoSummaries.Load(video)!.Summary);

        var srt = Transcriber.ParseSrt(File.ReadAllText(await VideoSummaries.TranslateAsync(video, segs, "de", ai, null)));
        Assert.Equal(segs.Select(s => (s.Start, s.End)), srt.Select(s => (s.Start, s.End)));
        Assert.Equal(["[de] 0", "[de] 19", "[de] 0"], new[] { srt[0].Text, srt[19].Text, srt[20].Text });
        Assert.Equal(["de"], VideoSummaries.CaptionLanguages(video));
        await Assert.ThrowsAsync<InvalidOperationException>(() => VideoSummaries.TranslateAsync(video, segs, "fr", new OpenAiCompatService(new AiSettings()), null));
    }

    [Fact]
    public async Task ATranslationShortOfLinesIsRefusedAndNotSaved()
    {
        using var server = MeetingNotesTests.Answering("""{"translations":["Hallo"]}""", out var ai);
        var video = Path.Combine(Directory.CreateTempSubdirectory().FullName, "talk.mp4");
        TranscriptSegment[] segs = [new(TimeSpan.Zero, TimeSpan.FromSeconds(1), "Hello"), new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), "world")];
        var x = await Assert.ThrowsAsync<InvalidOperationException>(() => VideoSummaries.TranslateAsync(video, segs, "de", ai, null));
        Assert.Equal("The AI returned 1 lines for 2. Try again.", x.Message);
        Assert.Empty(VideoSummaries.CaptionLanguages(video));
    }
}
