/*
 * Sends chat-completion requests to any server that speaks the OpenAI protocol and builds the
 * app's AI features on them. Request, Body and UserMessage assemble each POST. CompleteAsync sends
 * it and adapts to the server: when an error names an unsupported parameter it flips one of three
 * per-instance flags and retries, then parses the whole reply or reads it as a server-sent event
 * stream. The feature methods render clips to temporary PNGs when vision is on, ask for JSON
 * through JsonAsync and read fields with Str and Strings, using defaults for anything left out.
 * Friendly turns failed responses into readable messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;
using Clip.Render;
using Clip.Share;
using Clip.Vision;

namespace Clip.Ai;

/// <summary>
/// Any provider that speaks the OpenAI chat-completions protocol: OpenAI, OpenRouter, Groq,
/// Together, Mistral, DeepSeek, Perplexity, LM Studio, Ollama and most self-hosted gateways.
/// </summary>
public sealed class OpenAiCompatService : IAiService
{
    /// <summary>
    /// One client shared by every instance; the five-minute timeout leaves room for slow local
    /// models and long replies.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Settings are read on every call rather than copied, so URL, key and model changes made on
    /// this object show up in the next request.
    /// </summary>
    readonly AiSettings _s;

    public OpenAiCompatService(AiSettings s) { _s = s; }

    /// <summary>
    /// Display name, e.g. a blank CustomName and model "m1" give "Custom AI (m1)".
    /// </summary>
    public string Name => (string.IsNullOrWhiteSpace(_s.CustomName) ? "Custom AI" : _s.CustomName) + " (" + _s.CustomModel + ")";
    /// <summary>
    /// The API key is not required, because local servers such as Ollama or LM Studio accept
    /// requests without one.
    /// </summary>
    public bool Configured => !string.IsNullOrWhiteSpace(_s.CustomBaseUrl) && !string.IsNullOrWhiteSpace(_s.CustomModel);
    bool Vision => _s.CustomVision;
    /// <summary>
    /// Set after the server rejects response_format, so later JSON requests on this instance leave
    /// it out instead of failing again.
    /// </summary>
    bool _jsonModeUnsupported;
    /// <summary>Negotiated per server: reasoning models want max_completion_tokens and reject temperature.</summary>
    bool _useMaxCompletionTokens, _noTemperature;

    // ---- request

    HttpRequestMessage Request(JsonObject body)
    {
        // The trailing slash is trimmed so a base ending in "/v1/" does not produce a double slash
        // before chat/completions.
        var url = _s.CustomBaseUrl.TrimEnd('/') + "/chat/completions";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // The Authorization header is only sent when a key is set, which keeps keyless local
        // servers working.
        if (!string.IsNullOrWhiteSpace(_s.CustomApiKey))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _s.CustomApiKey);
        // OpenRouter attribution headers (harmless elsewhere).
        req.Headers.TryAddWithoutValidation("HTTP-Referer", "https://app.example");
        req.Headers.TryAddWithoutValidation("X-Title", "Solvivan");
        return req;
    }

    /// <summary>
    /// Builds the user turn: plain string content when there are no images, otherwise an array with
    /// the text part first and one data-URL image part per file.
    /// </summary>
    static JsonObject UserMessage(string text, IReadOnlyList<string>? images)
    {
        if (images == null || images.Count == 0) return new JsonObject { ["role"] = "user", ["content"] = text };
        var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } };
        foreach (var p in images)
        {
            // The MIME type comes only from the file extension; anything unrecognised, including
            // files with no extension, is labelled PNG.
            var mime = Path.GetExtension(p).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif",
                ".bmp" => "image/bmp", ".tif" or ".tiff" => "image/tiff", _ => "image/png"
            };
            // The whole file is read and base64-encoded into the request, so request size grows
            // with every image attached.
            parts.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject { ["url"] = $"data:{mime};base64," + Convert.ToBase64String(File.ReadAllBytes(p)) }
            });
        }
        return new JsonObject { ["role"] = "user", ["content"] = parts };
    }

    /// <summary>
    /// Builds the request JSON from the negotiated flags, so a retry in CompleteAsync that changed
    /// a flag produces a different body.
    /// </summary>
    JsonObject Body(string? system, string user, IReadOnlyList<string>? images, int maxTokens, bool json, bool stream)
    {
        var msgs = new JsonArray();
        // A null, empty or whitespace system prompt adds no system message; TestAsync relies on
        // this when it passes "".
        if (!string.IsNullOrWhiteSpace(system))
            msgs.Add(new JsonObject { ["role"] = "system", ["content"] = system });
        // Images are dropped here when the vision setting is off, so callers can always pass
        // paths.
        msgs.Add(UserMessage(user, Vision ? images : null));
        var body = new JsonObject
        {
            ["model"] = _s.CustomModel,
            ["messages"] = msgs,
            ["stream"] = stream
        };
        // Only one of the two token-limit keys is ever sent, chosen by the flag CompleteAsync sets
        // after a 400 error that mentions both names.
        body[_useMaxCompletionTokens ? "max_completion_tokens" : "max_tokens"] = maxTokens;
        // A low temperature keeps labels and JSON replies steady; the key is omitted entirely once
        // a server has rejected it.
        if (!_noTemperature) body["temperature"] = 0.2;
        if (json && !_jsonModeUnsupported)
            body["response_format"] = new JsonObject { ["type"] = "json_object" };
        return body;
    }

    // ---- completion with streaming

    public async Task<string> CompleteAsync(string? system, string user, IReadOnlyList<string>? images = null,
        int maxTokens = 800, bool json = false, Action<string>? onToken = null, System.Threading.CancellationToken ct = default)
    {
        // Fails before any network call when the base URL or model is missing.
        if (!Configured) throw new InvalidOperationException("Set the base URL and model for your AI provider in Settings.");

        // The loop ends either by returning or throwing; each flag-setting continue can fire at
        // most once because the flag is then set, and rate-limit retries stop after attempt 1.
        for (int attempt = 0; ; attempt++)
        {
            // The request is rebuilt on every pass because a message cannot be sent twice and the
            // flags may have changed the body.
            using var req = Request(Body(system, user, images, maxTokens, json, stream: onToken != null));
            // Reading only the headers first lets the streamed body be consumed line by line below
            // instead of being buffered whole.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                // A 400 or 422 mentioning response_format switches JSON mode off and retries; the
                // caller still gets text, which JsonAsync then parses itself.
                if (json && !_jsonModeUnsupported && (int)resp.StatusCode is 400 or 422 && err.Contains("response_format", StringComparison.OrdinalIgnoreCase))
                { _jsonModeUnsupported = true; continue; }
                // Reasoning/newer models: ask for max_completion_tokens, or drop temperature.
                if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest && attempt < 4)
                {
                    // Both parameter names must appear in the error text (case-sensitive) before
                    // the token key is switched.
                    if (!_useMaxCompletionTokens && err.Contains("max_tokens") && err.Contains("max_completion_tokens"))
                    { _useMaxCompletionTokens = true; continue; }
                    // Checked after the token-key case, so an error mentioning both gets only one
                    // fix per retry; the next pass fixes the other.
                    if (!_noTemperature && err.Contains("temperature", StringComparison.OrdinalIgnoreCase))
                    { _noTemperature = true; continue; }
                }
                // A 429 is retried twice with a delay growing by three seconds (3 s, then 6 s),
                // but not when the body says the quota is used up, since waiting cannot help.
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests && !err.Contains("insufficient_quota") && attempt < 2)
                { await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), ct); continue; }
                // Any other failure, or a 400 whose fixes are used up or whose attempt count has
                // reached 4, ends here with a message from Friendly.
                throw new InvalidOperationException(Friendly((int)resp.StatusCode, err));
            }

            // Without a token callback the request was sent with stream false, so the body is one
            // JSON document.
            if (onToken == null)
            {
                // Only the first choice is used; a body without choices or message throws from
                // GetProperty.
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                return ContentOf(doc.RootElement.GetProperty("choices")[0].GetProperty("message"));
            }

            // Streaming path: the reply is built from delta fragments while each fragment is also
            // handed to onToken as it arrives.
            var sb = new StringBuilder();
            await using var net = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(net);
            // Reads until the server closes the stream or sends the end marker.
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // Server-sent event lines other than data lines, such as comments or blank
                // separators, are skipped.
                if (!line.StartsWith("data:")) continue;
                // The five-character "data:" prefix is cut and surrounding spaces trimmed, so
                // "data: {...}" and "data:{...}" parse the same.
                var data = line[5..].Trim();
                // The end marker stops reading even if the connection stays open.
                if (data == "[DONE]") break;
                try
                {
                    using var chunk = JsonDocument.Parse(data);
                    // Chunks without choices, or with an empty choices array, are passed over.
                    if (!chunk.RootElement.TryGetProperty("choices", out var ch) || ch.GetArrayLength() == 0) continue;
                    var delta = ch[0];
                    if (delta.TryGetProperty("delta", out var d) && d.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                    { var t = c.GetString()!; sb.Append(t); onToken(t); }
                }
                catch (JsonException) { /* ignore keep-alives */ }
            }
            // The assembled text is returned even when the stream ended without an end marker.
            return sb.ToString();
        }
    }

    /// <summary>
    /// Checks run in order, so a 401 or 403 reports the key even if the body also mentions a
    /// missing model or billing; the provider's own message is cut to 220 characters.
    /// </summary>
    string Friendly(int status, string body)
    {
        var msg = Trim(ErrorText(body), 220);
        var who = string.IsNullOrWhiteSpace(_s.CustomName) ? "The AI provider" : _s.CustomName;
        // Rejected keys come first because a bad key can also produce model or quota wording.
        if (status is 401 or 403) return $"The API key was rejected ({status}). Check it was pasted completely and is active. {msg}";
        if (status == 404 || body.Contains("model_not_found") || body.Contains("does not exist"))
            return $"Model “{_s.CustomModel}” isn't available to this key. Pick one from the list below. ({msg})";
        if (body.Contains("insufficient_quota") || body.Contains("billing")) return "The key has no budget/quota left. Add credit or raise the limit in your provider's dashboard. (" + msg + ")";
        if (status == 429) return "Rate limited by " + who + ". Try again in a moment. (" + msg + ")";
        return $"{who} returned {status}: {msg}";
    }

    /// <summary>
    /// Picks a few recent chat model ids to suggest, so non-chat models and dated snapshot ids are
    /// filtered out before sorting.
    /// </summary>
    public async Task<List<string>> LatestModelsAsync(int limit = 4, System.Threading.CancellationToken cancellationToken = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _s.CustomBaseUrl.TrimEnd('/') + "/models");
        if (!string.IsNullOrWhiteSpace(_s.CustomApiKey)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _s.CustomApiKey);
        using var resp = await Http.SendAsync(req, cancellationToken);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Friendly((int)resp.StatusCode, body));
        using var doc = JsonDocument.Parse(body);
        // Any id containing one of these substrings, in any case, is dropped; this list also drops
        // "instruct" and "codex", unlike ListModelsAsync.
        string[] skip = { "embed", "tts", "whisper", "dall-e", "image", "moderation", "transcribe", "realtime", "audio", "search", "davinci", "babbage", "instruct", "codex" };
        // Models without a numeric created field get 0, so they sort after every dated one; the
        // regex drops ids ending in a full date or a four-digit suffix such as "abc-0125".
        var all = doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(m => (Id: m.GetProperty("id").GetString()!, Created: m.TryGetProperty("created", out var c) && c.TryGetInt64(out var l) ? l : 0L))
            .Where(m => !skip.Any(k => m.Id.Contains(k, StringComparison.OrdinalIgnoreCase)))
            .Where(m => !Regex.IsMatch(m.Id, @"-\d{4}-\d{2}-\d{2}$|-\d{4}$"))     // skip dated snapshots
            .ToList();
        // Prefers ids shaped like OpenAI chat models, such as ones starting "gpt-" or "o" plus a
        // digit; if none match, every filtered model stays a candidate so other providers still
        // get suggestions.
        var candidates = all.Where(m => m.Id.StartsWith("gpt-") || m.Id.StartsWith("chatgpt-") || Regex.IsMatch(m.Id, @"^o\d")).ToList();
        // Newest first; ties on the created time are broken by reverse ordinal id so the result is
        // stable.
        return (candidates.Count > 0 ? candidates : all)
            .OrderByDescending(m => m.Created).ThenByDescending(m => m.Id, StringComparer.Ordinal)
            .Take(limit).Select(m => m.Id).ToList();
    }

    /// <summary>Every model id the configured key can use (provider must implement GET /models).</summary>
    public async Task<List<string>> ListModelsAsync(System.Threading.CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _s.CustomBaseUrl.TrimEnd('/') + "/models");
        if (!string.IsNullOrWhiteSpace(_s.CustomApiKey))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _s.CustomApiKey);
        using var resp = await Http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Friendly((int)resp.StatusCode, body));
        using var doc = JsonDocument.Parse(body);
        // Same unsupported-model filter as LatestModelsAsync but shorter, so instruct and codex
        // models still appear here.
        string[] skip = { "embed", "tts", "whisper", "dall-e", "image", "moderation", "transcribe", "realtime", "audio", "search", "davinci", "babbage" };
        // Sorted with the default comparer so the Settings list reads alphabetically.
        return doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(m => m.GetProperty("id").GetString()!)
            .Where(id => !skip.Any(k => id.Contains(k, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// Pulls the reply text from a message; a missing or null content gives "" rather than
    /// throwing.
    /// </summary>
    static string ContentOf(JsonElement message)
    {
        if (!message.TryGetProperty("content", out var c)) return "";
        if (c.ValueKind == JsonValueKind.String) return c.GetString()!;
        // When content is an array, only parts carrying a text property are joined, with no
        // separator.
        if (c.ValueKind == JsonValueKind.Array)  // reasoning models return parts
            return string.Concat(c.EnumerateArray().Where(p => p.TryGetProperty("text", out _)).Select(p => p.GetProperty("text").GetString()));
        return "";
    }

    /// <summary>
    /// Prefers error.message from a JSON error body, then the error value as text, and otherwise
    /// returns the raw body.
    /// </summary>
    static string ErrorText(string body)
    {
        // Parse failures and non-object roots both land in the empty catch and fall back to the
        // raw body.
        try { using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e))
                return e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m) ? m.GetString()! : e.ToString(); }
        catch { }
        return body;
    }

    /// <summary>
    /// Example: Trim("abcdef", 4) returns "abcd…"; strings at or under the limit come back
    /// unchanged.
    /// </summary>
    static string Trim(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    // ---- connection

    public async Task<string> TestAsync(System.Threading.CancellationToken ct = default)
    {
        // Timing starts before the request, so the reported time includes connection setup and any
        // retries in CompleteAsync.
        var sw = Stopwatch.StartNew();
        // A 10-token, non-streaming, non-JSON request with an empty system prompt is the cheapest
        // round trip that proves URL, key and model all work.
        var r = await CompleteAsync("", "Reply with exactly: OK", null, 10, false, null, ct);
        return $"Connected in {sw.Elapsed.TotalSeconds:0.0} s. Model replied “{Trim(r.Trim(), 40)}”.";
    }

    // ---- vision features

    /// <summary>Scales the flattened shot down (vision models gain nothing from full 4K) and writes a temp PNG.</summary>
    static string TempImage(BitmapSource img, int maxSide = 1568)
    {
        // Only shrinks, never enlarges. Example: a 3840×2160 shot gives scale 1568/3840 ≈ 0.408,
        // about 1568×882, while an 800×600 shot keeps scale 1.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(img.PixelWidth, img.PixelHeight));
        // The transform is only applied when scale < 1, so smaller images go through untouched.
        var bmp = scale < 1 ? new TransformedBitmap(img, new ScaleTransform(scale, scale)) : img;
        var dir = Path.Combine(Path.GetTempPath(), "Solvivan", "ai");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
        // The image goes through ShareService.Opaque before PNG encoding; a new GUID name keeps
        // concurrent calls from overwriting each other's file.
        File.WriteAllBytes(path, ClipFile.EncodePng(ShareService.Opaque(bmp)));
        return path;
    }

    /// <summary>
    /// URL text is only added when the clip has a URL.
    /// </summary>
    static string Context(ClipDocument d)
        => $"App: {d.Meta.App}. Window: \"{d.Meta.WindowTitle}\"." + (string.IsNullOrEmpty(d.Meta.Url) ? "" : " URL: " + d.Meta.Url + ".");

    /// <summary>
    /// Cuts OCR text to max characters to bound prompt size; FindSensitiveAsync passes 6000 because
    /// it sends no image.
    /// </summary>
    static string Ocr(ClipDocument d, int max = 3000) => d.Meta.OcrText.Length <= max ? d.Meta.OcrText : d.Meta.OcrText[..max];

    /// <summary>
    /// Asks for JSON and parses it with AiJson.Extract, trying twice in total because models
    /// sometimes wrap or break the object.
    /// </summary>
    async Task<JsonDocument> JsonAsync(string system, string user, IReadOnlyList<string>? images, int maxTokens, System.Threading.CancellationToken ct)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The instruction is appended to the system prompt as well as json: true, so servers
            // that dropped JSON mode still get told to reply in JSON.
            var raw = await CompleteAsync(system + " Answer with one JSON object and nothing else.", user, images, maxTokens, json: true, ct: ct);
            var doc = AiJson.Extract(raw);
            if (doc != null) return doc;
        }
        throw new InvalidOperationException("The AI provider didn't return valid JSON. Try another model.");
    }

    /// <summary>
    /// Returns the named array's non-blank strings, trimmed; a missing or non-array property gives
    /// an empty list, and non-string items are skipped.
    /// </summary>
    static List<string> Strings(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!.Trim()).Where(s => s.Length > 0).ToList()
            : new();

    /// <summary>
    /// Returns the named string trimmed, or "" when it is missing or not a string.
    /// </summary>
    static string Str(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

    /// <summary>Runs a vision prompt with the flattened shot attached when the provider supports images.</summary>
    async Task<T> WithImage<T>(ClipDocument doc, Func<IReadOnlyList<string>?, Task<T>> run)
    {
        // Without vision the feature runs on text and OCR alone and no file is written.
        if (!Vision) return await run(null);
        // The temporary PNG is deleted in finally whatever the run does; a failed delete is
        // ignored so it cannot hide the real result or error.
        var path = TempImage(Renderer.Flatten(doc));
        try { return await run(new[] { path }); }
        finally { try { File.Delete(path); } catch { } }
    }

    public Task<Description> DescribeAsync(ClipDocument doc, System.Threading.CancellationToken ct = default)
        => WithImage(doc, async imgs =>
        {
            // The prompt carries app, window and OCR context so text-only models can still label
            // the shot.
            using var j = await JsonAsync(
                "You label screenshots for a personal search index. Never invent details.",
                Context(doc) + "\nText in the screenshot (OCR):\n" + Ocr(doc) +
                "\n\nReturn {\"title\": short specific title (max 8 words), \"caption\": 1-2 sentences on what the screen shows and its state, " +
                "\"tags\": 3-8 lowercase search keywords, \"entities\": visible product, page, error-code or file names}.", imgs, 400, ct);
            var r = j.RootElement;
            // Tags are lowercased before Distinct, so "Error" and "error" count once, and capped
            // at 8; entities keep their case, are de-duplicated exactly and capped at 12.
            return new Description(Str(r, "title"), Str(r, "caption"),
                Strings(r, "tags").Select(t => t.ToLowerInvariant()).Distinct().Take(8).ToList(), Strings(r, "entities").Distinct().Take(12).ToList());
        });

    public async Task<List<SensitiveItem>> FindSensitiveAsync(ClipDocument doc, System.Threading.CancellationToken ct = default)
    {
        // Runs local OCR first when no words are stored, and writes both results back onto the
        // document so later calls reuse them.
        if (doc.Meta.OcrWords.Count == 0) (doc.Meta.OcrText, doc.Meta.OcrWords) = await LocalVision.OcrAsync(doc.Original);
        using var j = await JsonAsync(
            "You find private or sensitive text in screenshots before they are shared.",
            "Lines of text from a screenshot:\n" + Ocr(doc, 6000) +
            "\n\nList every sensitive value: people's names, emails, phone numbers, postal addresses, account/customer/order IDs, API keys, tokens, " +
            "passwords, internal hostnames, IP addresses, bank or card numbers, private message content. Copy each value exactly. " +
            "Ignore UI labels and public company/product names.\nReturn {\"items\": [{\"category\": \"...\", \"text\": \"...\", \"reason\": \"...\"}]}", null, 800, ct);
        // A reply without an items array counts as nothing found rather than an error.
        if (!j.RootElement.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array) return new();
        // Matching ignores case, spacing and punctuation. Example: "AB-12 34" becomes "ab1234",
        // which is found in OCR text "ab 12-34".
        var hay = LettersAndDigits(doc.Meta.OcrText);
        // Items shorter than three characters or not found in the OCR text are dropped; duplicates
        // with identical text keep their first category and reason.
        return arr.EnumerateArray()
            .Select(e => new SensitiveItem(Str(e, "category"), Str(e, "text"), Str(e, "reason")))
            .Where(i => i.Text.Length >= 3 && hay.Contains(LettersAndDigits(i.Text)))   // ignore anything the screenshot doesn't literally contain
            .GroupBy(i => i.Text).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so both sides of the comparison above are
    /// normalised the same way.
    /// </summary>
    internal static string LettersAndDigits(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Returns the model's Markdown as it comes, with the shot attached when vision is on.
    /// </summary>
    public Task<string> BugReportAsync(ClipDocument doc, System.Threading.CancellationToken ct = default)
        => WithImage(doc, imgs => CompleteAsync(
            "You turn a screenshot into a concise GitHub-flavored Markdown bug report. Quote visible error text exactly. Never invent IDs or stack traces.",
            $"{Context(doc)} OS: {doc.Meta.Os}.\nVisible text (OCR):\n{Ocr(doc)}\n\n" +
            "Sections: **Summary**, **Observed**, **Expected** (mark as assumption), **Steps to reproduce** (best guess), **Environment**. Under 250 words.",
            imgs, 700, false, null, ct));

    /// <summary>
    /// Returns exactly one step per recorded clip whatever the model sends; hints must hold an
    /// entry for each step the reply leaves short.
    /// </summary>
    public async Task<Guides.Guide> GuideAsync(IReadOnlyList<ClipDocument> steps, IReadOnlyList<string> hints, System.Threading.CancellationToken ct = default)
    {
        var temp = new List<string>();
        IReadOnlyList<string>? imgs = null;
        // Images are only sent for at most 12 steps, each shrunk to 1024 px on the longest side,
        // to keep the request small.
        if (Vision && steps.Count <= 12)
        {
            foreach (var d in steps) temp.Add(TempImage(Renderer.Flatten(d), 1024));
            imgs = temp;
        }
        try
        {
            var system = "You write short step-by-step how-to guides from recorded clicks (click marked with a red box and number).";
            // The token budget grows with the step count, e.g. 5 steps allow 300 + 80 × 5 = 700
            // tokens.
            using var j = await JsonAsync(system,
                "Steps (machine hints, may be noisy):\n" + string.Join("\n", hints.Select((h, i) => $"{i + 1}. {h}")) + "\n\n" +
                $"Return {{\"title\": \"How to …\", \"intro\": one sentence, \"steps\": [exactly {steps.Count} objects " +
                "{\"instruction\": short imperative, \"note\": optional or \"\"}]}", imgs, maxTokens: 300 + 80 * steps.Count, ct: ct);
            var r = j.RootElement;
            var arr = r.TryGetProperty("steps", out var sv) && sv.ValueKind == JsonValueKind.Array ? sv.EnumerateArray().ToList() : new List<JsonElement>();
            // Missing steps fall back to the matching hint; steps past the clip count are ignored.
            var guideSteps = Enumerable.Range(0, steps.Count).Select(i =>
            {
                if (i >= arr.Count) return new Guides.GuideStep(hints[i], null);
                var e = arr[i];
                // Accepts a step given as a bare string or as an object; an empty instruction
                // falls back to the hint and an empty note becomes null.
                var instr = e.ValueKind == JsonValueKind.String ? e.GetString()! : Str(e, "instruction");
                var note = e.ValueKind == JsonValueKind.Object ? Str(e, "note") : "";
                return new Guides.GuideStep(instr.Length > 0 ? instr : hints[i], note.Length > 0 ? note : null);
            }).ToList();
            var title = Str(r, "title");
            return new Guides.Guide(title.Length > 0 ? title : "How-to guide", Str(r, "intro"), guideSteps);
        }
        finally { foreach (var p in temp) try { File.Delete(p); } catch { } }
    }

    public async Task<string> SearchKeywordsAsync(string question, System.Threading.CancellationToken ct = default)
    {
        // A 30-token limit keeps the reply to a short keyword line.
        var r = await CompleteAsync("Convert a request for finding a screenshot into 1-4 search keywords likely to appear as text in it, its title, tags or app name. Reply with only the keywords separated by spaces.", question, null, 30, false, null, ct);
        // Example: the reply "\"login\", error page." yields "login error page"; one-character
        // words are dropped and at most four kept.
        return string.Join(" ", r.Replace("\n", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim(',', '.', '"', '*')).Where(w => w.Length > 1).Take(4));
    }

    /// <summary>
    /// Streams deltas to onDelta when one is given, with a larger 1500-token limit for free-form
    /// answers.
    /// </summary>
    public Task<string> AskAsync(string system, string user, IReadOnlyList<string>? imagePaths = null, Action<string>? onDelta = null, System.Threading.CancellationToken ct = default)
        => CompleteAsync(system, user, imagePaths, 1500, false, onDelta, ct);

    /// <summary>
    /// Default base URL, also used by the first preset.
    /// </summary>
    public const string OpenAiUrl = "https://api.openai.com/v1";

    // ---- presets for the Settings dropdown

    public static readonly ProviderPreset[] Presets =
    {
        new("OpenAI", OpenAiUrl,
            "e.g. a current GPT model with vision", NeedsKey: true),
        new("OpenRouter (hundreds of models)", "https://openrouter.ai/api/v1",
            "e.g. vendor/model-name", NeedsKey: true),
        new("Groq", "https://api.groq.com/openai/v1",
            "a Groq-hosted model", NeedsKey: true),
        new("Together AI", "https://api.together.xyz/v1",
            "a Together-hosted model", NeedsKey: true),
        new("Mistral", "https://api.mistral.ai/v1",
            "a Mistral model", NeedsKey: true),
        new("DeepSeek", "https://api.deepseek.com/v1",
            "a DeepSeek model (text only)", NeedsKey: true),
        new("Google Gemini (OpenAI endpoint)", "https://generativelanguage.googleapis.com/v1beta/openai",
            "a Gemini model", NeedsKey: true),
        new("Ollama (local)", "http://localhost:11434/v1",
            "a pulled model, e.g. a vision model", NeedsKey: false),
        new("LM Studio (local)", "http://localhost:1234/v1",
            "the loaded model's id", NeedsKey: false),
        new("Custom", "", "", NeedsKey: true),
    };
}
