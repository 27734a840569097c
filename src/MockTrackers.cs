/*
 * Runs a local HTTP listener on a random port that answers canned JSON for Jira, Linear, GitHub
 * and Slack paths. It picks the reply by request path and, for Linear, by substrings of the
 * GraphQL query. A background loop takes each request, records it as a Hit, then routes it. Tests
 * read hits through To, which uses the same lock the loop holds when adding. Dispose stops the
 * listener, which ends the loop.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Clip;

/// <summary>Local HTTP/1.1 server emulating the four trackers' protocols (upload flows + issue APIs).
/// Records every request so tests can assert protocol shape (Jira X-Atlassian-Token header, Linear
/// fileUpload+PUT+header-replay order, GitHub is markdown-only, Slack 3-step, multipart field names).</summary>
sealed class MockTrackers : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; }
    public sealed record Hit(string Method, string Path, string Auth, string ContentType, string Body, int Bytes, Dictionary<string, string> Headers);
    public readonly List<Hit> Hits = [];

    public MockTrackers()
    {
        // The port falls in 17900 to 18199. Url, without the trailing slash, is the base for test
        // requests and for the upload URLs this server hands back.
        int port = 17900 + Random.Shared.Next(300);
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Loop runs detached, so the constructor returns as soon as the listener has started.
        _ = Task.Run(Loop);
    }
    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose stops or closes the listener, and the catch
            // turns that into the loop's exit.
            try { ctx = await _listener.GetContextAsync(); } catch { break; }
            // A handler exception, such as a Linear body with no query property, becomes a 500
            // carrying the message, and the loop keeps serving.
            try { Handle(ctx); } catch (Exception ex) { Reply(ctx, 500, new { error = ex.Message }); }
        }
    }
    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        using var ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        var bytes = ms.ToArray();
        // Image and octet-stream uploads are stored with an empty Body, so only Bytes keeps their
        // size.
        string body = req.ContentType?.StartsWith("image") == true || req.ContentType == "application/octet-stream"
            ? "" : Encoding.UTF8.GetString(bytes);
        // Case-insensitive keys let tests look up headers such as X-Atlassian-Token in any casing.
        var hdrs = req.Headers.AllKeys.Where(k => k != null).ToDictionary(k => k!, k => req.Headers[k] ?? "", StringComparer.OrdinalIgnoreCase);
        // The hit is recorded before routing, so 404s and failing requests also appear in Hits.
        lock (Hits) Hits.Add(new(req.HttpMethod, req.Url!.AbsolutePath, req.Headers["Authorization"] ?? "", req.ContentType ?? "", body, bytes.Length, hdrs));
        string path = req.Url.AbsolutePath;

        if (path == "/jira/rest/api/3/issue" )
            Reply(ctx, 201, new { id = "10001", key = "APP-42" });
        else if (path.StartsWith("/jira/rest/api/3/issue/") && path.EndsWith("/attachments"))
            Reply(ctx, 200, new[] { new { id = "1" } });

        else if (path == "/linear/graphql")
        {
            var q = JsonSerializer.Deserialize<JsonElement>(body).GetProperty("query").GetString()!;
            // Substrings are checked in this order, so a query containing both "teams" and
            // "issueCreate" gets the teams reply.
            if (q.Contains("teams")) Reply(ctx, 200, new { data = new { teams = new { nodes = new[] { new { id = "team-1", name = "Engineering" } } } } });
            else if (q.Contains("fileUpload"))
            {
                // The upload URL points back at this server, so the client's follow-up PUT is
                // recorded too, along with any replayed header.
                string n = JsonSerializer.Deserialize<JsonElement>(body).GetProperty("variables").GetProperty("n").GetString()!;
                Reply(ctx, 200, new { data = new { fileUpload = new { success = true,
                    uploadFile = new { uploadUrl = Url + "/linear-upload/" + n, assetUrl = "https://uploads.linear.app/" + n,
                        headers = new[] { new { key = "x-goog-content-length-range", value = "0,100000000" } } } } } });
            }
            else if (q.Contains("issueCreate")) Reply(ctx, 200, new { data = new { issueCreate = new { success = true, issue = new { identifier = "ENG-7", url = "https://linear.app/team/issue/ENG-7" } } } });
            else Reply(ctx, 404, new { error = "not found" });
        }
        else if (path.StartsWith("/linear-upload/")) Reply(ctx, 200, null); // accepts raw PUT, returns empty 200

        else if (path == "/github/repos/owner/app/issues")
            Reply(ctx, 201, new { number = 12, html_url = "https://github.com/owner/app/issues/12" });

        else if (path == "/slack/files.getUploadURLExternal")
        {
            string name = System.Web.HttpUtility.ParseQueryString(body)["filename"]!;
            // string.GetHashCode is randomized per process in .NET, so file_id is stable only
            // within one run.
            Reply(ctx, 200, new { ok = true, upload_url = Url + "/slack-upload/" + name, file_id = "F" + name.GetHashCode().ToString("X") });
        }
        else if (path.StartsWith("/slack-upload/")) Reply(ctx, 200, null);
        else if (path is "/slack/files.completeUploadExternal" or "/slack/chat.postMessage")
            Reply(ctx, 200, new { ok = true });
        else Reply(ctx, 404, new { error = "not found" });
    }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the loop keeps
    /// adding.
    /// </summary>
    public List<Hit> To(string prefix) { lock (Hits) return Hits.Where(h => h.Path.StartsWith(prefix)).ToList(); }
    static void Reply(HttpListenerContext ctx, int status, object? json)
    {
        ctx.Response.StatusCode = status;
        // A null payload gives the empty-body reply that the upload endpoints use.
        if (json != null) { var b = JsonSerializer.SerializeToUtf8Bytes(json); ctx.Response.ContentType = "application/json"; ctx.Response.OutputStream.Write(b); }
        ctx.Response.Close();
    }
    /// <summary>
    /// Errors from stopping an already closed listener are swallowed, so a repeated Dispose does
    /// not throw.
    /// </summary>
    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
}
