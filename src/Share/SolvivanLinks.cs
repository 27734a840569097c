using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Clip.Ai;
using Clip.Setup;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Clip.Share;

/// <summary>
/// Sharing a picture or a video as a link that plays in any browser and expires after a month, unless the
/// server is told to keep it. The file goes up to the links server, which answers with the link; the links
/// made on this machine are remembered in the settings so they can be shown, kept or stopped later.
/// </summary>
public static class SolvivanLinks
{
    /// <summary>How long an uploaded file stays when the server doesn't say.</summary>
    public const int Days = 30;
    public const long MaxBytes = 1024L * 1024 * 1024; // the server's own cap, shown here before anyone waits for it

    /// <summary>The expiry given to a link the server keeps.</summary>
    public static readonly DateTime Forever = new(9999, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Test-only: where the server lives and whose token to send. Normally empty.</summary>
    internal static string BaseOverride;
    internal static string TokenOverride;

    /// <summary>Whether there's a links server to share through at all.</summary>
    public static bool Available { get; set; }

    /// <summary>Whether this install may share a file as a link: the links server is available, or a server URL is set.</summary>
    public static bool CanShare => Available || !string.IsNullOrWhiteSpace(AiSettings.Load().ServerUrl);

    /// <summary>The upload target: the test override, else the <c>SOLVIVAN_LINKS_URL</c> environment variable, else the account server (CloudUrl, by default https://solvivan.example).</summary>
    public static string Base => (BaseOverride ?? Environment.GetEnvironmentVariable("SOLVIVAN_LINKS_URL") ?? Setup.Cloud.AccountsUrl).TrimEnd('/');

    /// <summary>The content type a file is shared as — pictures and MP4 videos; null for anything else.</summary>
    public static string TypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        _ => null,
    };

    /// <summary>
    /// Upload and get the link. Progress is reported as a percentage so the caller never wonders whether a
    /// 900 MB upload is doing anything. An unsupported file type, a file over the cap or a missing sign-in throws.
    /// </summary>
    public static async Task<Link> UploadAsync(string path, string title, CancellationToken ct = default, IProgress<string> progress = null, bool? keep = null)
    {
        // When the caller gives no choice, the saved setting decides whether the link is kept.
        keep ??= AiSettings.Load().KeepLinks;
        string type = TypeOf(path) ?? throw new InvalidOperationException("Solvivan links take pictures (PNG, JPG, GIF, WebP) and MP4 videos.");
        // The caller's path is saved before a covered copy can replace it, so the record and the
        // extras still see the original file.
        string original = path;   // the sharer's own file, kept apart from any covered copy made below
        // This is reset on every call, so a value left over from an earlier share never describes
        // this one.
        LastHidden = null;
        if (type == "video/mp4")
        {
            // Only the default title (the file's own name) gives way to one already written for this video.
            if (title == Path.GetFileNameWithoutExtension(path))
            {
                string made = Video.VideoSummaries.Load(path)?.Title;
                if (made?.Length > 0) title = made;
            }
            if (AiSettings.Load().PrivateMode is "Hide" ||
                (AiSettings.Load().PrivateMode is "Ask" && Ui.Prompt.Ask(null,
                    "Check this video for private details (emails, card numbers, keys, passwords) and cover them before sharing?\n\nIt's done on this PC.",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes))
            {
                progress?.Report("Checking the video for private details…");
                Video.VideoPrivacy.Result cover = await Video.VideoPrivacy.CoverAsync(path, new Progress<double>(p => progress?.Report($"Checking the video for private details… {p:P0}")), ct);
                // From here on path may be the covered copy, so the size check and the upload both
                // measure what actually goes up.
                path = cover.Path;       // the covered copy is what gets uploaded
                // When something was covered but no finds are listed, a generic phrase still tells
                // the sharer something changed.
                if (cover.Changed) LastHidden = cover.Finds.Count > 0 ? Video.VideoPrivacy.Describe(cover.Finds) : "private details";
                progress?.Report("Uploading…");
            }
        }
        // The size is read after covering because the covered copy can differ in size from the
        // original.
        long size = new FileInfo(path).Length;
        // The size is shown in whole MB, rounded down: 1,100,000,000 bytes reads as 1049 MB.
        if (size > MaxBytes) throw new InvalidOperationException($"That's {size / (1024 * 1024)} MB: Solvivan links take up to 1 GB. Trim the video, or share the file another way.");

        string bearer = TokenOverride ?? await Account.AccessTokenAsync() ?? throw new InvalidOperationException("Sign in to Solvivan to share links.");
        // Titles are cut to 200 characters before sending; the header or JSON then carries the
        // short form.
        if (title.Length > 200) title = title[..200];
        string json = size > OneGoBytes
            ? await UploadInPartsAsync(path, type, size, title, keep.Value, bearer, progress, ct)
            : await UploadInOneGoAsync(path, type, size, title, keep.Value, bearer, ct);
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement r = doc.RootElement;
        // kept:true is the server's promise that THIS file will not expire — so the record carries the
        // "never" it would otherwise have to remember separately and be able to lose.
        bool kept = r.TryGetProperty("kept", out JsonElement k) && k.ValueKind == JsonValueKind.True;
        // Expiry order: kept means Forever, else the server's "expires" if it parses as a date,
        // else thirty days from now.
        var link = new Link(r.GetProperty("id").GetString(), r.GetProperty("url").GetString(),
            kept ? Forever : r.TryGetProperty("expires", out JsonElement e) && e.TryGetDateTime(out DateTime d) ? d : DateTime.UtcNow.AddDays(Days),
            original, title);   // the record points at the original file, not the covered copy
        Remember(link);
        if (type == "video/mp4")
            // The extras run in the background, after the link is already handed back.
            LastExtras = Task.Run(() => LinkExtras.UploadAsync(link.Id, original, path));
        return link;
    }

    /// <summary>What <see cref="UploadAsync"/> covered on its way out, null when it covered nothing.</summary>
    public static string LastHidden { get; private set; }
    internal static Task LastExtras { get; private set; } = Task.CompletedTask;

    /// <summary>Small files go in one POST.</summary>
    private static async Task<string> UploadInOneGoAsync(string path, string type, long size, string title, bool keep, string token, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        using HttpRequestMessage req = new(HttpMethod.Post, Base + "/api/share") { Content = new StreamContent(file) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(type);
        req.Content.Headers.ContentLength = size;
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The title is escaped because header values can't carry every character a title might
        // hold.
        req.Headers.Add("X-Title", Uri.EscapeDataString(title));
        if (keep) req.Headers.Add("X-Keep", "1");
        using HttpResponseMessage resp = await Http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        // The server's own message is used when there is one; otherwise the status code is shown.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Error(body) ?? $"Couldn't create the link ({(int)resp.StatusCode}).");
        return body;
    }

    /// <summary>Bigger files go up as parts of the size the server asks for, with progress reported between them.</summary>
    private static async Task<string> UploadInPartsAsync(string path, string type, long size, string title, bool keep, string token, IProgress<string> status, CancellationToken ct)
    {
        async Task<JsonElement> Send(HttpMethod m, string url, HttpContent content)
        {
            using var req = new HttpRequestMessage(m, Base + url) { Content = content };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage resp = await Http.SendAsync(req, ct);
            string body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Error(body) ?? $"Couldn't upload ({(int)resp.StatusCode}).");
            using JsonDocument doc = JsonDocument.Parse(body);
            // The clone is needed because the document is disposed on return and the element would
            // otherwise point into freed memory.
            return doc.RootElement.Clone();
        }

        JsonElement start = await Send(HttpMethod.Post, "/api/share/start", Json(new { type, size, title, keep }));
        string id = start.GetProperty("id").GetString(), uploadId = start.GetProperty("uploadId").GetString();
        long partBytes = start.GetProperty("partBytes").GetInt64();
        // Ceiling division: a 250 MB file with 100 MB parts gives (250 + 99) / 100 = 3 parts, the
        // last one 50 MB. A partBytes of zero or less from the server would fail here.
        int count = (int)((size + partBytes - 1) / partBytes);

        var parts = new List<object>();
        // One buffer is reused for every part, so a part must be sent (or given up on) before the
        // next read overwrites it.
        var buffer = new byte[partBytes];
        await using (var file = File.OpenRead(path))
        {
            for (int n = 1; n <= count; n++)
            {
                // Every part is partBytes long except the last, which takes what is left: with 250
                // MB and 100 MB parts, part 3 gets 250 - 2 × 100 = 50 MB.
                int len = (int)Math.Min(partBytes, size - (n - 1) * partBytes);
                await file.ReadExactlyAsync(buffer.AsMemory(0, len), ct);
                // The percentage is of parts started, so it reads 0% while the first part goes up
                // and reaches 100% only after the loop.
                status?.Report($"Uploading… {(n - 1) * 100 / count}%");
                // Three tries per part: a part that doesn't arrive should cost seconds, not the whole video.
                for (int attempt = 1; ; attempt++)
                    try
                    {
                        JsonElement part = await Send(HttpMethod.Put, $"/api/share/{id}/part/{n}?uploadId={Uri.EscapeDataString(uploadId)}", new ByteArrayContent(buffer, 0, len));
                        parts.Add(new { partNumber = part.GetProperty("partNumber").GetInt32(), etag = part.GetProperty("etag").GetString() });
                        break;
                    }
                    catch (Exception) when (attempt < 3 && !ct.IsCancellationRequested) { await Task.Delay(2000 * attempt, ct); }
            }
        }
        status?.Report("Uploading… 100%");
        JsonElement made = await Send(HttpMethod.Post, $"/api/share/{id}/finish", Json(new { uploadId, parts }));
        return made.GetRawText();
    }

    /// <summary>An iframe that plays the link, held at the given shape.</summary>
    public static string EmbedCode(Link link, int width = 16, int height = 9)
    {
        // Padding-bottom as a percentage of width holds the shape: 1920×1080 gives 56.25%.
        // Math.Max keeps a zero width or height from dividing by zero.
        double ratio = Math.Round(100.0 * Math.Max(1, height) / Math.Max(1, width), 3);
        // The title is HTML-encoded because it goes inside an attribute.
        string title = WebUtility.HtmlEncode(link.Title);
        // Invariant culture keeps a decimal point in the CSS, whatever the PC's number format.
        return $"<div style=\"position:relative;padding-bottom:{ratio.ToString(CultureInfo.InvariantCulture)}%;height:0;overflow:hidden;border-radius:12px\">" +
               $"<iframe src=\"{new Uri(link.Url).GetLeftPart(UriPartial.Authority)}/e/{link.Id}\" title=\"{title}\" allow=\"fullscreen; picture-in-picture\" allowfullscreen " +
               "style=\"position:absolute;inset:0;width:100%;height:100%;border:0\"></iframe></div>";
    }

    /// <summary>Embed code sized from the file's own width and height, so the frame sits at its shape; 16:9 when the file
    /// is gone or its size can't be read.</summary>
    public static async Task<string> EmbedCodeAsync(Link link)
    {
        int width = 16, height = 9;
        try
        {
            // A missing file leaves the 16:9 default in place instead of throwing.
            if (File.Exists(link.File))
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(link.File);
                if (TypeOf(link.File) == "video/mp4")
                {
                    VideoProperties v = await file.Properties.GetVideoPropertiesAsync();
                    // A width of zero means the size couldn't be read, so the default is kept.
                    if (v.Width > 0) { width = (int)v.Width; height = (int)v.Height; }
                }
                else
                {
                    ImageProperties i = await file.Properties.GetImagePropertiesAsync();
                    if (i.Width > 0) { width = (int)i.Width; height = (int)i.Height; }
                }
            }
        }
        catch { /* stays at 16:9 */ }
        return EmbedCode(link, width, height);
    }

    /// <summary>Takes it down before the month's out.</summary>
    public static async Task StopAsync(string id, CancellationToken ct = default)
    {
        string token = TokenOverride ?? await Account.AccessTokenAsync() ?? throw new InvalidOperationException("Sign in to Solvivan first.");
        using var req = new HttpRequestMessage(HttpMethod.Delete, Base + "/api/share/" + Uri.EscapeDataString(id));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage resp = await Http.SendAsync(req, ct);
        // A 404 counts as success because a link the server no longer has is already stopped, and
        // it is still removed locally.
        if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotFound)
            throw new InvalidOperationException(Error(await resp.Content.ReadAsStringAsync(ct)) ?? $"Couldn't stop sharing ({(int)resp.StatusCode}).");
        // The local record is removed only after the server agreed, or already had nothing.
        Forget(id);
    }

    /// <summary>Links that haven't expired yet, latest expiry first. Nothing here phones home.</summary>
    public static List<Link> Active() => AiSettings.Load().SharedLinks
        .Where(l => l.Expires > DateTime.UtcNow)
        .OrderByDescending(l => l.Expires).ToList();

    /// <summary>The link for a file — sharing it again shows THIS one instead of making another.</summary>
    public static Link For(string path) => Active().FirstOrDefault(l => string.Equals(l.File, path, StringComparison.OrdinalIgnoreCase));

    private static void Remember(Link link)
    {
        AiSettings s = AiSettings.Load();
        // Each save also drops expired links and any older record with the same id, so keeping a
        // link replaces it rather than duplicating it. Only the newest 500 are held.
        s.SharedLinks = s.SharedLinks.Where(l => l.Expires > DateTime.UtcNow && l.Id != link.Id).Append(link).TakeLast(500).ToList();
        s.Save();
    }

    /// <summary>Asks the server to keep a link for good, or to let it expire again, and records the expiry it answers with.</summary>
    public static async Task<Link> KeepAsync(Link link, bool keep, CancellationToken ct = default)
    {
        string token = TokenOverride ?? await Account.AccessTokenAsync() ?? throw new InvalidOperationException("Sign in to Solvivan first.");
        using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/api/share/" + Uri.EscapeDataString(link.Id) + "/keep") { Content = new StringContent(JsonSerializer.Serialize(new { keep }), Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage resp = await Http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Error(body) ?? $"Couldn't change the link ({(int)resp.StatusCode}).");
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement r = doc.RootElement;
        bool kept = r.TryGetProperty("kept", out JsonElement k) && k.ValueKind == JsonValueKind.True;
        // This uses the same expiry order as UploadAsync, so letting a link expire again gives it
        // a real date instead of Forever.
        var updated = link with { Expires = kept ? Forever : r.TryGetProperty("expires", out JsonElement e) && e.TryGetDateTime(out DateTime d) ? d : DateTime.UtcNow.AddDays(Days) };
        Remember(updated);
        return updated;
    }

    private static void Forget(string id)
    {
        AiSettings s = AiSettings.Load();
        s.SharedLinks = s.SharedLinks.Where(l => l.Id != id).ToList();
        s.Save();
    }

    /// <summary>The server explains refusals in its own sentence — keep it, that's friendlier than a status code.</summary>
    private static string Error(string body)
    {
        // Any body that isn't JSON, or has no "error", gives null so the caller falls back to the
        // status code.
        try { using JsonDocument doc = JsonDocument.Parse(body); return doc.RootElement.TryGetProperty("error", out JsonElement e) ? e.GetString() : null; }
        catch { return null; }
    }

    /// <summary>
    /// A ten-minute timeout covers one request, so it must be long enough for the largest
    /// single-POST upload or one part.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10), DefaultRequestHeaders = { { "User-Agent", $"Solvivan/{Installer.CurrentVersion.ToString(3)} (Windows)" } } };

    public sealed record Link(string Id, string Url, DateTime Expires, string File, string Title)
    {
        /// <summary>Kept until someone stops it, and the badge says as much.</summary>
        public bool Kept => Expires >= Forever.AddYears(-1);
    }

    internal static StringContent Json(object o) => new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

    /// <summary>
    /// Files at or below 95 MB go in one POST. This is not read-only, so tests can lower it to
    /// force the parts path.
    /// </summary>
    internal static long OneGoBytes = 95L * 1024 * 1024;   // above this, the file goes up in parts
}
