using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Clip.Ai;

namespace Clip.Share;

// Team features: collections that several people add to, comment and
// reaction counts on shares, and a transcript chapter map shipped with uploads.
public static class Collaboration
{
    public sealed record CollectionInfo(string Id, string Name, string Owner, int Items, string Url);
    public sealed record ShareInfo(string Id, string Title, string Url,
        DateTime CreatedAt, long Size, int Comments, int Reactions);
    public sealed record Chapter(double T, string Title);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    // Every server call carries the configured server token as a bearer token.
    private static (string url, string token) Server()
    {
        var s = AiSettings.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl))
            throw new InvalidOperationException("Set your Solvivan server URL and token in Settings first.");
        // The trailing slash is trimmed because every request path starts with "/".
        return (s.ServerUrl.TrimEnd('/'), s.ServerToken);
    }

    private static HttpRequestMessage Req(HttpMethod m, string path, HttpContent? body = null)
    {
        var (url, token) = Server();
        var req = new HttpRequestMessage(m, url + path) { Content = body };
        // A blank token sends the request without an Authorization header.
        if (!string.IsNullOrWhiteSpace(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    private static async Task<T> Send<T>(HttpRequestMessage req)
    {
        using var resp = await Http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Solvivan server: {(int)resp.StatusCode} {body}");
        // A body of "null" deserializes to null despite the non-null return type.
        return JsonSerializer.Deserialize<T>(body, JsonOpts)!;
    }

    // Upload a clip to the server: captions (.srt) and chapters lying next to
    // the video go with it, and it lands in the chosen collection if one is
    // given. With no server configured and no collection, the share falls
    // back to a public link upload.
    public static async Task<string> ShareVideoAsync(string path, string title, string? collectionId = null, IProgress<string>? progress = null)
    {
        // Only this check routes to a public link; with a collection given but no server, Server
        // throws instead.
        if (collectionId == null && string.IsNullOrWhiteSpace(AiSettings.Load().ServerUrl))
            return (await SolvivanLinks.UploadAsync(path, title, default, progress)).Url;       // no server → public link
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(File.OpenRead(path));
        file.Headers.ContentType = new MediaTypeHeaderValue(path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ? "image/gif" : "video/mp4");
        form.Add(file, "file", Path.GetFileName(path));
        form.Add(new StringContent(title), "title");
        var srt = Path.ChangeExtension(path, ".srt");
        if (File.Exists(srt)) form.Add(new StringContent(await File.ReadAllTextAsync(srt)), "captions");
        var chapters = LoadChapters(path);
        if (chapters is { Count: > 0 }) form.Add(new StringContent(JsonSerializer.Serialize(chapters, JsonOpts)), "chapters");
        if (collectionId != null) form.Add(new StringContent(collectionId), "collection");
        // The multipart form is disposed when this method returns, which also disposes the file
        // stream opened above.
        var res = await Send<JsonElement>(Req(HttpMethod.Post, "/api/uploads", form));
        return res.GetProperty("url").GetString()!;
    }

    public static Task<List<CollectionInfo>> CollectionsAsync()
        => Send<List<CollectionInfo>>(Req(HttpMethod.Get, "/api/collections"));
    public static Task<CollectionInfo> CreateCollectionAsync(string name)
        => Send<CollectionInfo>(Req(HttpMethod.Post, "/api/collections",
            new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json")));
    public static async Task AddToCollectionAsync(string collectionId, string shareUrl)
    {
        // share url → id (its last path segment)
        var id = shareUrl.TrimEnd('/').Split('/').Last();
        using var resp = await Http.SendAsync(Req(HttpMethod.Post, $"/api/collections/{collectionId}/items",
            new StringContent(JsonSerializer.Serialize(new { shareId = id }), Encoding.UTF8, "application/json")));
        // The response body is not read here, so the error carries only the status code.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"Solvivan server: {(int)resp.StatusCode}");
    }

    // This person's own shares with their comment counts — the basis for
    // "new comments on your clips".
    public static Task<List<ShareInfo>> MySharesAsync()
        => Send<List<ShareInfo>>(Req(HttpMethod.Get, "/api/uploads"));

    // Shares with comments they haven't seen yet, with how many are new.
    public static async Task<List<(ShareInfo share, int fresh)>> NewFeedbackAsync()
    {
        var s = AiSettings.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl)) return [];
        var shares = await MySharesAsync();
        var fresh = shares
            .Where(x => x.Comments > s.SeenComments.GetValueOrDefault(x.Id))
            .Select(x => (x, x.Comments - s.SeenComments.GetValueOrDefault(x.Id))).ToList();
        // Mark everything as seen so each new comment is reported once.
        foreach (var x in shares) s.SeenComments[x.Id] = x.Comments;
        s.Save();
        return fresh;
    }

    // ── Chapters ──────────────────────────────────────────────────────
    public static string ChaptersPath(string video) => Path.ChangeExtension(video, ".chapters.json");

    public static List<Chapter>? LoadChapters(string video)
    {
        var p = ChaptersPath(video);
        // A missing, unreadable or malformed file all give null, so callers cannot tell them
        // apart.
        try { return File.Exists(p) ? JsonSerializer.Deserialize<List<Chapter>>(File.ReadAllText(p), JsonOpts) : null; }
        catch { return null; }
    }

    // Chapters from the transcript: the AI groups it into topics with a short
    // title each; without a provider or a usable answer, pauses become
    // chapters. Saved next to the video and shipped with uploads.
    public static async Task<List<Chapter>> MakeChaptersAsync(string video, IReadOnlyList<TranscriptSegment> segs, IAiService? ai)
    {
        var list = new List<Chapter>();
        // With no segments nothing is written and no chapters file is created.
        if (segs.Count == 0) return list;
        if (ai is { Configured: true })
        {
            try
            {
                var transcript = string.Join("\n", segs.Select(s => $"[{(int)s.Start.TotalSeconds}] {s.Text}"));
                var doc = AiJson.Extract(await ai.AskAsync(
                    "You split video transcripts into chapters.",
                    "Transcript with start seconds in brackets:\n" + transcript
                    + "\n\nReturn 3–8 chapters as JSON: {\"chapters\":[{\"t\":seconds,\"title\":\"short title\"}]}. " +
                      "The first starts at 0. Titles ≤ 6 words, in the transcript's language. Only JSON."))
                    ?? throw new FormatException("no JSON");
                using (doc)
                foreach (var c in doc.RootElement.GetProperty("chapters").EnumerateArray())
                    list.Add(new Chapter(c.GetProperty("t").GetDouble(), c.GetProperty("title").GetString() ?? ""));
                // Untitled entries are dropped and the rest sorted by time; if nothing remains,
                // the pause fallback below runs instead.
                list = list.Where(c => c.Title.Length > 0).OrderBy(c => c.T).ToList();
            }
            catch { list = []; }
        }
        if (list.Count == 0)
        {
            // Fallback: a chapter at the start and after each pause longer
            // than 0.8 s, at most one per minute.
            double last = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                // A segment opens a new group when it is the first or starts more than 0.8 s after
                // the previous one ends; overlapping segments give a negative gap and never
                // qualify.
                var afterPause = i == 0 || (segs[i].Start - segs[i - 1].End).TotalSeconds > 0.8;
                if (segs[i].Start.TotalSeconds >= last && afterPause)
                {
                    var words = segs[i].Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6);
                    // The first chapter is pinned to 0 even if speech starts later, and its title
                    // is the first six words with trailing dots and commas removed.
                    list.Add(new Chapter(i == 0 ? 0 : segs[i].Start.TotalSeconds, string.Join(" ", words).TrimEnd('.', ',')));
                    // The next chapter may not start before this one plus 60 s, so pauses at 10 s
                    // and 50 s after a chapter at 0 are skipped and the next one at or after 60 s
                    // is taken.
                    last = segs[i].Start.TotalSeconds + 60;
                }
            }
        }
        // The file is written even when the list is empty, so a video with no transcript still
        // gets an empty chapters file.
        File.WriteAllText(ChaptersPath(video), JsonSerializer.Serialize(list, JsonOpts));
        return list;
    }
}
