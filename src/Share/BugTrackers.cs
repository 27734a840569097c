/*
 * Sends a finished bug report to a chosen destination and returns where it went. SendAsync loads
 * the settings once, picks a sender by destination name and rewraps network failures as
 * InvalidOperationException. Every HTTP sender shares one client and passes its responses through
 * Check, which returns the body or throws a readable message. Jira gets the issue first and the
 * files attached after it; Linear and Slack upload the files before the message that refers to
 * them; GitHub only gets a note naming the folder. The senders read settings without checking
 * them; Ready holds the conditions each one needs.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Clip.Ai;
using Clip.Ui;

namespace Clip.Share;

/// <summary>
/// Where a bug report can go: an issue tracker (Jira, Linear, GitHub), a Slack channel, the
/// clipboard, or a folder on this machine.
/// </summary>
public static class BugTrackers
{
    /// <summary>
    /// Ready, Label and SendAsync match these names exactly; a name none of them handles counts as
    /// ready, is shown as written and is saved to the folder.
    /// </summary>
    public static readonly string[] Destinations = ["Jira", "Linear", "GitHub", "Slack", "Copy", "Folder"];

    /// <summary>
    /// One client serves every request, so the three-minute timeout covers file uploads too; a
    /// timeout throws a cancellation rather than HttpRequestException, so SendAsync passes it
    /// through unwrapped.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>Whether a destination has the settings it needs. Copy and Folder always do.</summary>
    public static bool Ready(string d, AiSettings s) => d switch
    {
        "Jira" => !string.IsNullOrWhiteSpace(s.JiraUrl) && !string.IsNullOrWhiteSpace(s.JiraEmail)
                  && !string.IsNullOrWhiteSpace(s.JiraToken.Read()) && !string.IsNullOrWhiteSpace(s.JiraProject),
        "Linear" => !string.IsNullOrWhiteSpace(s.LinearKey.Read()) && !string.IsNullOrWhiteSpace(s.LinearTeam),
        "GitHub" => !string.IsNullOrWhiteSpace(s.GitHubToken.Read()) && s.GitHubRepo?.Contains('/') == true,
        "Slack" => !string.IsNullOrWhiteSpace(s.SlackBotToken.Read()) && !string.IsNullOrWhiteSpace(s.SlackChannel)
                   || !string.IsNullOrWhiteSpace(s.SlackWebhook),
        _ => true,
    };

    /// <summary>
    /// Only Copy and Folder get a longer caption; the service names are shown as they are.
    /// </summary>
    public static string Label(string d) => d switch
    {
        "Copy" => "Copy as text (paste anywhere)",
        "Folder" => "Save to a folder",
        _ => d,
    };

    /// <summary>
    /// Link is null for the clipboard and for Slack, the folder path for Folder, and the created
    /// issue's web address for the trackers.
    /// </summary>
    public sealed record Sent(string Where, string? Link, string Message);

    /// <summary>
    /// Only HttpRequestException is rewrapped here; the InvalidOperationException thrown by Check
    /// or a sender already carries a readable message and propagates unchanged.
    /// </summary>
    public static async Task<Sent> SendAsync(BugReport r, string destination)
    {
        var s = AiSettings.Load();
        try
        {
            // Any destination not listed, including an empty or misspelled one, falls to
            // SaveFolder.
            return destination switch
            {
                "Jira" => await JiraAsync(r, s),
                "Linear" => await LinearAsync(r, s),
                "GitHub" => await GitHubAsync(r, s),
                "Slack" => await SlackAsync(r, s),
                "Copy" => Copy(r),
                _ => SaveFolder(r),
            };
        }
        catch (HttpRequestException e)
        {
            throw new InvalidOperationException($"{destination} couldn't be reached: {e.Message}");
        }
    }

    static Sent Copy(BugReport r)
    {
        // The clipboard text is only the title and the Markdown without asset links, so the
        // message points the user to the folder for the files.
        SafeClipboard.SetText($"# {r.Title}\n\n{r.Markdown(null)}");
        return new("clipboard", null, "Copied: paste it anywhere. The replay and screenshot are in " + r.Folder);
    }

    static Sent SaveFolder(BugReport r)
    {
        // WriteAllText replaces an earlier report.md in the same folder, and the folder must
        // already exist.
        File.WriteAllText(Path.Combine(r.Folder, "report.md"), $"# {r.Title}\n\n{r.Markdown(null)}");
        Prompt.Shell(r.Folder);
        return new("folder", r.Folder, "Saved to " + r.Folder);
    }

    static async Task<string> Check(HttpResponseMessage resp, string service)
    {
        // The body is read before the status is checked, so a failure message can quote the
        // service's own error text.
        var body = await resp.Content.ReadAsStringAsync();
        if (resp.IsSuccessStatusCode) return body;
        var how = resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                => "the sign-in or token in Settings → Bug reports wasn't accepted",
            HttpStatusCode.NotFound
                => "the project, team or repository in Settings → Bug reports wasn't found",
            _ => body.Length > 200 ? body[..200] : body,
        };
        // For example, a 500 with a 350-character body gives "Jira said no (500): " plus its first
        // 200 characters.
        throw new InvalidOperationException($"{service} said no ({(int)resp.StatusCode}): {how}.");
    }

    // ── Jira (REST v3) ──────────────────────────────────────────────────────────

    /// <summary>A text node of Atlassian document format.</summary>
    internal static JsonObject AdfText(string t) => new() { ["type"] = "text", ["text"] = t };

    static async Task<Sent> JiraAsync(BugReport r, AiSettings s)
    {
        var site = s.JiraUrl.TrimEnd('/');
        if (!site.StartsWith("http")) site = "https://" + site;
        // Jira Cloud takes Basic auth built from the account email and an API token, so both must
        // be set.
        var auth = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{s.JiraEmail}:{s.JiraToken.Read()}")));

        // The description is a Jira document-format tree: for each section, a level-3 heading
        // followed by one paragraph per line of its text.
        var paras = new JsonArray();
        foreach (var (heading, text) in r.Sections())
        {
            paras.Add(new JsonObject
            {
                ["type"] = "heading",
                ["attrs"] = new JsonObject { ["level"] = 3 },
                ["content"] = new JsonArray(AdfText(heading)),
            });
            // A text node may not be empty, so a blank line becomes a paragraph without content.
            foreach (var line in text.Split('\n'))
                paras.Add(new JsonObject
                {
                    ["type"] = "paragraph",
                    ["content"] = line.Length == 0 ? new JsonArray() : new JsonArray(AdfText(line)),
                });
        }

        // The summary is cut to 250 characters, and a blank issue type falls back to "Bug".
        var b = new JsonObject
        {
            ["fields"] = new JsonObject
            {
                ["project"] = new JsonObject { ["key"] = s.JiraProject.Trim() },
                ["summary"] = r.Title.Length > 250 ? r.Title[..250] : r.Title,
                ["issuetype"] = new JsonObject { ["name"] = string.IsNullOrWhiteSpace(s.JiraIssueType) ? "Bug" : s.JiraIssueType },
                ["description"] = new JsonObject
                {
                    ["type"] = "doc", ["version"] = 1,
                    ["content"] = paras,
                },
            },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, site + "/rest/api/3/issue")
        {
            Content = new StringContent(b.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = auth;
        using var resp = await Http.SendAsync(req);
        var json = await Check(resp, "Jira");
        // The issue key returned by the create call names the attachment endpoint and the link
        // built below.
        var key = JsonNode.Parse(json)!["key"]!.GetValue<string>();

        // Files are attached only after the issue exists; if one upload fails, the issue stays
        // created with the earlier files and the error reaches the caller.
        foreach (var f in r.Files())
        {
            using var form = new MultipartFormDataContent();
            var bytes = new ByteArrayContent(await File.ReadAllBytesAsync(f));
            // Any file not ending in ".gif" is labelled PNG.
            bytes.Headers.ContentType = new MediaTypeHeaderValue(f.EndsWith(".gif") ? "image/gif" : "image/png");
            form.Add(bytes, "file", Path.GetFileName(f));
            using var up = new HttpRequestMessage(HttpMethod.Post, site + "/rest/api/3/issue/" + key + "/attachments");
            up.Content = form;
            up.Headers.Authorization = auth;
            // Jira's attachment endpoint rejects multipart uploads that lack this header.
            up.Headers.Add("X-Atlassian-Token", "no-check");
            using var ur = await Http.SendAsync(up);
            await Check(ur, "Jira");
        }
        return new("Jira", site + "/browse/" + key, "Sent to Jira as " + key);
    }

    // ── Linear (GraphQL) ────────────────────────────────────────────────────────

    internal static string LinearApi = "https://api.linear.app/graphql";

    /// <summary>
    /// A GraphQL error can arrive with HTTP 200, so after Check passes, the errors array is also
    /// inspected and the first message is thrown; only then is the data object returned.
    /// </summary>
    static async Task<JsonNode> LinearQuery(string key, string query, object variables)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, LinearApi)
        { Content = JsonContent.Create(new { query, variables }) };
        // Linear's header is the raw key, no "Bearer" prefix.
        req.Headers.TryAddWithoutValidation("Authorization", key);
        using var resp = await Http.SendAsync(req);
        var node = JsonNode.Parse(await Check(resp, "Linear"))!;
        if (node["errors"] is JsonArray errs && errs.Count > 0)
            throw new InvalidOperationException("Linear said no: " + errs[0]?["message"]);
        return node["data"]!;
    }

    static async Task<Sent> LinearAsync(BugReport r, AiSettings s)
    {
        var key = s.LinearKey.Read();

        // Team keys are matched upper-cased, so "eng" in settings finds team ENG.
        var team = await LinearQuery(key,
            "query($key:String!){teams(filter:{key:{eq:$key}}){nodes{id name}}}",
            new { key = s.LinearTeam.Trim().ToUpperInvariant() });
        // The first matching team is used; no match throws with the key as the user typed it.
        var teamId = team["teams"]?["nodes"]?.AsArray().FirstOrDefault()?["id"]?.GetValue<string>()
                     ?? throw new InvalidOperationException(
                         $"Linear has no team with the key \"{s.LinearTeam}\" (Settings → Bug reports).");

        // Each file is uploaded to Linear's storage and its asset URL goes into the description.
        var assetUrls = new Dictionary<string, string>();
        foreach (var f in r.Files())
        {
            var bytes = await File.ReadAllBytesAsync(f);
            var mime = f.EndsWith(".gif") ? "image/gif" : "image/png";
            // Each file gets an upload slot sized to its exact byte count, made up of a signed
            // upload URL, headers that must go with the PUT, and the final asset URL.
            var slot = await LinearQuery(key,
                "mutation($t:String!,$n:String!,$s:Int!){fileUpload(contentType:$t,filename:$n,size:$s){success uploadFile{uploadUrl assetUrl headers{key value}}}}",
                new { t = mime, n = Path.GetFileName(f), s = bytes.Length });
            var up = slot["fileUpload"]!["uploadFile"]!;

            using var put = new HttpRequestMessage(HttpMethod.Put, up["uploadUrl"]!.GetValue<string>())
            { Content = new ByteArrayContent(bytes) };
            put.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);
            put.Headers.TryAddWithoutValidation("Cache-Control", "public, max-age=31536000");
            // The headers Linear returns are added to the PUT; a slot without them still uploads.
            foreach (var h in up["headers"]?.AsArray() ?? new JsonArray())
                put.Headers.TryAddWithoutValidation(h!["key"]!.GetValue<string>(), h["value"]!.GetValue<string>());
            using var resp = await Http.SendAsync(put);
            await Check(resp, "Linear");

            // Asset URLs are keyed by file name without extension, so "shot.png" and "shot.gif"
            // would share one key and the later file wins.
            assetUrls[Path.GetFileNameWithoutExtension(f)] = up["assetUrl"]!.GetValue<string>();
        }

        // The issue is created last so its description can use the uploaded asset URLs.
        var issue = await LinearQuery(key,
            "mutation($i:IssueCreateInput!){issueCreate(input:$i){success issue{identifier url}}}",
            new { i = new { teamId, title = r.Title, description = r.Markdown(assetUrls) } });
        var made = issue["issueCreate"]!["issue"]!;
        return new("Linear", made["url"]?.GetValue<string>(), $"Sent to Linear as {made["identifier"]}");
    }

    // ── GitHub Issues ───────────────────────────────────────────────────────────

    internal static string GitHubApi = "https://api.github.com";

    static async Task<Sent> GitHubAsync(BugReport r, AiSettings s)
    {
        // The Markdown is built without asset links, because nothing is uploaded to GitHub.
        var body = r.Markdown(null);
        // GitHub's API takes no files, so the report names the folder they are in, which is
        // opened after sending.
        if (r.Files().Any()) body += "\n\n> The replay and screenshot are on the reporter's PC (GitHub doesn't accept files through its API). Drag them in from `" + r.Folder + "`.";

        // GitHubRepo is "owner/name", as Ready requires a slash, and forms the issues path
        // directly.
        using var req = new HttpRequestMessage(HttpMethod.Post, GitHubApi + "/repos/" + s.GitHubRepo.Trim() + "/issues")
        { Content = JsonContent.Create(new { title = r.Title, body, labels = new[] { "bug" } }) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.GitHubToken.Read());
        // GitHub's API rejects requests without a User-Agent header.
        req.Headers.UserAgent.ParseAdd("Solvivan");
        req.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var resp = await Http.SendAsync(req);
        var json = JsonNode.Parse(await Check(resp, "GitHub"))!;
        var url = json["html_url"]?.GetValue<string>();
        // The folder is opened only when there are files to drag into the issue.
        if (r.Files().Any()) Prompt.Shell(r.Folder);
        return new("GitHub", url, $"Sent to GitHub as #{json["number"]}"
                                  + (r.Files().Any() ? "; drag the replay in from the folder that opened" : ""));
    }

    // ── Slack ───────────────────────────────────────────────────────────────────

    internal static string SlackApi = "https://slack.com/api";

    /// <summary>With a bot token and a channel, the replay and screenshot are uploaded with the
    /// message; otherwise the text alone goes to the webhook.</summary>
    static async Task<Sent> SlackAsync(BugReport r, AiSettings s)
    {
        // Slack's mrkdwn uses single asterisks for bold, so the title and each section heading are
        // wrapped in them.
        var text = "*" + r.Title + "*\n" + string.Join("\n",
            r.Sections().Select(x => $"*{x.heading}*\n{x.text}"));

        var token = s.SlackBotToken.Read();
        // Without both a bot token and a channel, the webhook gets the text alone, with no files.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(s.SlackChannel))
        {
            using var hook = await Http.PostAsJsonAsync(s.SlackWebhook, new { text });
            await Check(hook, "Slack");
            return new("Slack", null, "Sent to Slack (text only. Add a bot token in Settings to include the replay)");
        }

        // Each file is uploaded in three steps: ask for an upload URL and file id, post the bytes,
        // then share the collected ids in one completion call below.
        var ids = new List<object>();
        foreach (var f in r.Files())
        {
            var bytes = await File.ReadAllBytesAsync(f);
            var got = await SlackMethod("files.getUploadURLExternal", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["filename"] = Path.GetFileName(f), ["length"] = bytes.Length.ToString(),
            }));
            using var put = await Http.PostAsync(got["upload_url"]!.GetValue<string>(), new ByteArrayContent(bytes));
            await Check(put, "Slack");
            ids.Add(new { id = got["file_id"]!.GetValue<string>(), title = Path.GetFileName(f) });
        }
        // With no files there is nothing to complete, so the text goes out as an ordinary message.
        if (ids.Count == 0)
            await SlackMethod("chat.postMessage", JsonContent.Create(new { channel = s.SlackChannel, text }));
        else await SlackMethod("files.completeUploadExternal",
            JsonContent.Create(new { files = ids, channel_id = s.SlackChannel, initial_comment = text }));
        return new("Slack", null, "Sent to Slack");

        // The bot token is taken from the enclosing method; every Web API call is a POST.
        async Task<JsonNode> SlackMethod(string method, HttpContent content)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, SlackApi + "/" + method) { Content = content };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req);
            var node = JsonNode.Parse(await Check(resp, "Slack"))!;
            // Slack reports most failures with HTTP 200 and "ok": false, so Check alone would miss
            // them.
            if (node["ok"]?.GetValue<bool>() != true)
                throw new InvalidOperationException("Slack said no: " + node["error"]?.ToString());
            return node;
        }
    }
}
