using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Clip.Recording;
using Clip.Setup;
using Clip.Video;
using Windows.Media.Editing;
using Windows.Storage;

namespace Clip.Share;

/// <summary>
/// Captions, summary, chapters, poster and preview for a shared link, and the
/// owner's view of its stats, viewers, comments and settings.
/// </summary>
public static class LinkExtras
{
    /// <summary>Replaced in tests so the server isn't called.</summary>
    internal static Func<string, object?, Task<JsonElement?>>? CallHook;

    /// <summary>
    /// Send everything for a link. A part that fails is skipped, and none of
    /// them blocks sharing.
    /// </summary>
    public static async Task UploadAsync(string linkId, string video,
        string? media = null, CancellationToken ct = default)
    {
        // With no token and no override, nothing is sent at all. That matches the rule that extras
        // never block sharing.
        string? token = SolvivanLinks.TokenOverride
            ?? await Account.AccessTokenAsync();
        if (token is null) return;

        // A failed or cancelled request is dropped, so one asset doesn't stop the others from
        // being sent. The response status isn't checked, so a rejected upload is also silent.
        async Task Put(string name, byte[] bytes, string type)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Put,
                    $"{SolvivanLinks.Base}/api/share/{linkId}/asset/{name}");
                req.Content = new ByteArrayContent(bytes);
                req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
                req.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct);
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }

        string? vtt = Vtt(video);
        if (vtt is not null)
            await Put("captions.vtt", Encoding.UTF8.GetBytes(vtt), "text/vtt");

        // One captions file per translated language.
        foreach (var lang in VideoSummaries.CaptionLanguages(video))
        {
            string? translated = Vtt(video, lang);
            if (translated is not null)
                await Put($"captions-{lang}.vtt",
                    Encoding.UTF8.GetBytes(translated), "text/vtt");
        }

        var sum = VideoSummaries.Load(video);
        if (sum is not null)
            await Put("summary.json", JsonSerializer.SerializeToUtf8Bytes(
                new { title = sum.Title, summary = sum.Summary, points = sum.Points }),
                "application/json");

        var chapters = Collaboration.LoadChapters(video);
        // A null or empty chapter list sends no chapters file.
        if (chapters is { Count: > 0 })
            await Put("chapters.json", JsonSerializer.SerializeToUtf8Bytes(
                chapters.Select(c => new { t = c.T, title = c.Title })),
                "application/json");

        try
        {
            // The preview is rendered from the separate media file when one is given. Any failure
            // here, including a missing or unreadable file, only drops the poster and the GIF.
            var (jpg, gif) = await PreviewAsync(media ?? video);
            if (jpg is not null) await Put("poster.jpg", jpg, "image/jpeg");
            if (gif is not null) await Put("preview.gif", gif, "image/gif");
        }
        catch { }
    }

    /// <summary>
    /// The captions as WebVTT, which is the one subtitle format a browser's
    /// track element takes. The SRT file writes milliseconds after a comma,
    /// which is close but not the same.
    /// </summary>
    public static string? Vtt(string video, string? lang = null)
    {
        string srt = lang is null
            ? Path.ChangeExtension(video, ".srt")
            : VideoSummaries.CaptionsPath(video, lang);
        if (!File.Exists(srt)) return null;
        var sb = new StringBuilder("WEBVTT\n\n");
        // Only timing lines contain "-->". There the comma before the milliseconds becomes a dot,
        // so a line like 00:00:01,500 --> 00:00:03,000 becomes 00:00:01.500 --> 00:00:03.000.
        // Caption text keeps its commas.
        foreach (string line in File.ReadAllLines(srt))
            sb.Append(line.Contains("-->")
                ? line.Replace(',', '.') : line).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// A poster frame and a teaser of up to four seconds, both rendered from
    /// the video's composition. The GIF is encoded in this process.
    /// </summary>
    public static async Task<(byte[]? Jpg, byte[]? Gif)> PreviewAsync(string video)
    {
        var file = await StorageFile.GetFileFromPathAsync(video);
        var props = await file.Properties.GetVideoPropertiesAsync();
        // A file with no reported size can't give an aspect ratio, and it would divide by zero
        // below.
        if (props.Width == 0 || props.Height == 0) return (null, null);

        var comp = new MediaComposition();
        comp.Clips.Add(await MediaClip.CreateFromFileAsync(file));

        const int w = 480;
        // Width is fixed at 480 and height follows the aspect ratio, rounded to an even number of
        // at least 2. For example, a 1920x1080 source gives 480*1080/1920 = 270, which is already
        // even, and a 1000x333 source gives 159.84, rounded to 160.
        int h = Math.Max(2, (int)Math.Round(w * (double)props.Height / props.Width) & ~1);

        // The poster frame is taken at half a second, or at the midpoint when the clip is shorter
        // than a second. Its size is scaled in proportion to fit within 1280x720.
        double fit = Math.Min(1, Math.Min(1280.0 / props.Width, 720.0 / props.Height));
        var poster = await VideoWindow.Frame(comp,
            TimeSpan.FromMilliseconds(Math.Min(500,
                comp.Duration.TotalMilliseconds / 2)),
            (int)(props.Width * fit), (int)(props.Height * fit));
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(poster));
        using var ms = new MemoryStream();
        enc.Save(ms);

        // A unique name per call keeps concurrent previews from writing to the same temp file. The
        // finally block removes the file whether encoding succeeds or throws.
        string gifPath = Path.Combine(Path.GetTempPath(),
            $"solvivan-preview-{Guid.NewGuid():N}.gif");
        try
        {
            double span = Math.Min(4, comp.Duration.TotalSeconds);
            // This gives six frames a second over at most four seconds, so at most 24 frames. A
            // clip too short to yield two frames still gets two, both taken from the first part of
            // the span.
            int frames = Math.Max(2, (int)(span * 6));
            using (var gif = new GifWriter(gifPath, w, h, true))
                for (int i = 0; i < frames; i++)
                {
                    var frame = await VideoWindow.Frame(comp,
                        TimeSpan.FromSeconds(span * i / frames), w, h);
                    var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                    // Each row is w*4 bytes of BGRA. The copy rect is clamped to the bitmap's real
                    // size, so a smaller rendered frame leaves the rest of the buffer zero rather
                    // than overrunning it.
                    var buf = new byte[w * h * 4];
                    bgra.CopyPixels(new System.Windows.Int32Rect(0, 0,
                        Math.Min(w, bgra.PixelWidth), Math.Min(h, bgra.PixelHeight)),
                        buf, w * 4, 0);
                    gif.AddFrame(buf, w * 4, 0, 0, 160);
                }
            byte[] gif2 = await File.ReadAllBytesAsync(gifPath);
            // A preview over 8 MB is left out.
            return (ms.ToArray(), gif2.Length <= 8 * 1024 * 1024 ? gif2 : null);
        }
        finally
        {
            try { File.Delete(gifPath); } catch { }
        }
    }

    /// <summary>
    /// Calls a server function, or the test hook when one is set.
    /// </summary>
    static Task<JsonElement?> Call(string fn, object? args = null) =>
        CallHook?.Invoke(fn, args) ?? Account.CallAsync(fn, args);

    public sealed record Stats(string Id, string Title, string Kind,
        int Views, int People, int AvgPercent, DateTime? LastView,
        int Comments, int Reactions, Settings Settings);

    public sealed record Settings(string? CtaLabel, string? CtaUrl,
        bool Comments, bool Reactions, bool Insights,
        bool AskEmail, bool Password);

    public sealed record Viewer(string Email, int Percent,
        double Seconds, int Plays, DateTime LastAt);

    public sealed record Comment(long Id, string Name, string Body,
        double? T, DateTime At, bool Hidden);

    // The response keys are snake case, so a naming policy maps them instead
    // of attributes.
    static readonly JsonSerializerOptions J = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static async Task<List<Stats>?> StatsAsync()
    {
        var r = await Call("my_share_stats");
        // A missing or non-array result gives null here. The viewer and comment lists below give
        // an empty list instead.
        return r is { ValueKind: JsonValueKind.Array } j
            ? JsonSerializer.Deserialize<List<Stats>>(j, J) : null;
    }

    public static async Task<List<Viewer>> ViewersAsync(string id)
    {
        var r = await Call("share_viewers", new { id });
        return r is { ValueKind: JsonValueKind.Array } j
            ? JsonSerializer.Deserialize<List<Viewer>>(j, J) ?? new()
            : new();
    }

    /// <summary>
    /// Owners get the hidden ones too.
    /// </summary>
    public static async Task<List<Comment>> CommentsAsync(string id)
    {
        var r = await Call("share_comments_for_owner", new { id });
        return r is { ValueKind: JsonValueKind.Array } j
            ? JsonSerializer.Deserialize<List<Comment>>(j, J) ?? new()
            : new();
    }

    public static Task HideCommentAsync(long commentId) =>
        Call("hide_comment", new { id = commentId });

    /// <summary>
    /// Posts the link's settings. The server's error message, when it sends
    /// one, becomes the exception's message.
    /// </summary>
    public static async Task SaveSettingsAsync(string id,
        Dictionary<string, object?> settings)
    {
        // Unlike the upload, saving settings needs a signed-in user, so a missing token throws
        // here instead of returning quietly.
        string token = SolvivanLinks.TokenOverride
            ?? await Account.AccessTokenAsync()
            ?? throw new InvalidOperationException("Sign in to Solvivan first.");

        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"{SolvivanLinks.Base}/api/share/{id}/settings")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(settings), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            string body = await resp.Content.ReadAsStringAsync();
            string? msg = null;
            try
            {
                // A body that isn't JSON, or has no "error" string, leaves msg null, and the
                // status code message is used instead.
                using var doc = JsonDocument.Parse(body);
                msg = doc.RootElement.GetProperty("error").GetString();
            }
            catch { }
            throw new InvalidOperationException(
                msg ?? $"Couldn't save ({(int)resp.StatusCode}).");
        }
    }

    /// <summary>
    /// One client is shared by every call. The two-minute timeout covers the image uploads as well.
    /// </summary>
    static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(2),
        DefaultRequestHeaders =
        {
            { "User-Agent", $"Solvivan/{Installer.CurrentVersion.ToString(3)} (Windows)" },
        },
    };
}
