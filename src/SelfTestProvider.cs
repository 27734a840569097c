/*
 * Runs an end-to-end check of the OpenAI-compatible AI service against an in-process HTTP mock,
 * logging PASS or FAIL per test to a file in the given directory and returning the log text. The
 * mock runs on an HttpListener at a random localhost port. It checks the bearer key and serves a
 * models list. It rejects max_tokens, temperature and response_format with 400s, so the client
 * must retry in adapted form. It picks a canned answer by matching the system prompt. Chat
 * requests that pass the max_tokens and temperature checks are appended to a shared list, and
 * later tests inspect the slice added since they began. Tests run in sequence, and some rely on
 * earlier ones or on the shared settings object.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Guides;
using Clip.Model;
using Clip.Vision;

namespace Clip;

/// <summary>Integration test for the OpenAI-compatible provider: a scriptable mock server plus the full AI surface
/// (describe/redact/keywords/bug-report/guide/streaming ask), including the adaptive request builder and the model
/// router.</summary>
public static class SelfTestProvider
{
    public static async Task<string> RunAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        // Rewrites the whole file on each call, so it holds every line logged so far even if a
        // later step throws.
        void Log(string s) { log.AppendLine(s); File.WriteAllText(Path.Combine(dir, "provider-selftest.txt"), log.ToString()); }

        // ---- mock server ----
        int port = 18000 + Random.Shared.Next(1000);
        // The port falls in 18000–18999, and the prefix only matches paths under /v1/, which is
        // also the base URL handed to the service.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/v1/");
        listener.Start();
        // Appended by the server task under a lock and read by the tests after their awaited calls
        // return.
        var requests = new List<JsonObject>();
        // 1 means the single 429 is still pending; Interlocked.Exchange sets it to 0 atomically,
        // so exactly one keyword request gets rate-limited.
        int rateLimitOnce = 1; // the first search-keywords call gets a 429, then succeeds (exercises retry)
        // Fire-and-forget accept loop. It ends when GetContextAsync throws after listener.Stop,
        // and any handler exception becomes a 500 carrying its message.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { break; }
                try { await HandleAsync(ctx); }
                catch (Exception ex) { Write(ctx, 500, "{\"error\":{\"message\":\"mock crash: " + ex.Message + "\"}}"); }
            }
        });

        // The order of checks matters. Requests rejected for max_tokens or temperature are never
        // recorded, so only adapted ones reach the list. The response_format rejection comes after
        // recording, so the describe test sees both the JSON-mode attempt and its fallback.
        async Task HandleAsync(HttpListenerContext ctx)
        {
            if (ctx.Request.Headers["Authorization"] != "Bearer test-key-123")
            {
                Write(ctx, 401, "{\"error\":{\"message\":\"Invalid API key\"}}");
                return;
            }
            // Returns three ids. The unknown-model test expects only "mock-mini" and
            // "mock-vision-1", in that order, so dropping the embedding id and sorting are left to
            // the service.
            if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url!.AbsolutePath.EndsWith("/models"))
            {
                Write(ctx, 200, "{\"data\":[{\"id\":\"mock-vision-1\"},{\"id\":\"text-embedding-x\"},{\"id\":\"mock-mini\"}]}");
                return;
            }
            string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var json = JsonNode.Parse(body)!.AsObject();
            // A 404 with code model_not_found, which the service is expected to turn into an
            // InvalidOperationException saying the model "isn't available to this key".
            if ((string?)json["model"] == "no-such-model")
            {
                Write(ctx, 404, "{\"error\":{\"message\":\"The model `no-such-model` does not exist\",\"code\":\"model_not_found\"}}");
                return;
            }
            if (json.ContainsKey("max_tokens")) // newer OpenAI model family: must be rejected so the adaptive fallback runs
            {
                Write(ctx, 400, "{\"error\":{\"message\":\"Unsupported parameter: 'max_tokens' is not supported with this model. Use 'max_completion_tokens' instead.\"}}");
                return;
            }
            if (json.ContainsKey("temperature")) // some models just take their default
            {
                Write(ctx, 400, "{\"error\":{\"message\":\"Unsupported value: 'temperature' does not support 0.2 with this model. Only the default (1) value is supported.\"}}");
                return;
            }
            lock (requests) requests.Add(json);
            if (json.ContainsKey("response_format")) // simulate a model that does not support JSON mode
            {
                Write(ctx, 400, "{\"error\":{\"message\":\"Unsupported parameter: response_format\"}}");
                return;
            }
            var messages = json["messages"]!.AsArray();
            // An empty string when there is no system message, so none of the prompt matches below
            // fire and the default answer is used.
            string system = messages.FirstOrDefault(m => (string?)m!["role"] == "system")?["content"]?.ToString() ?? "";
            var lastContent = messages.Last()!["content"];
            // Vision requests send content as an array of parts; only the text parts are joined
            // here.
            string lastText = lastContent is JsonArray arr
                ? string.Join(" ", arr.Where(p => (string?)p!["type"] == "text").Select(p => (string?)p!["text"]))
                : lastContent!.ToString();
            // The first matching prompt substring wins. The describe answer wraps JSON in prose
            // and a code fence and capitalises "Billing", yet the test expects lowercase
            // "billing". The redact answer includes one value absent from the screenshot, which
            // the test expects the service to drop.
            string answer =
                system.Contains("label screenshots") ? "Sure! ```json\n{\"title\":\"Billing page with declined card\",\"caption\":\"Acme billing settings showing a declined payment.\",\"tags\":[\"Billing\",\"payment\",\"declined\"],\"entities\":[\"INV-20931\"]}\n```" :
                system.Contains("sensitive text") ? "{\"items\":[{\"category\":\"name\",\"text\":\"Dana Whitfield\"},{\"category\":\"email\",\"text\":\"dana.whitfield@mail.example\"},{\"category\":\"password\",\"text\":\"hunter2-not-on-screen\"}]}" :
                system.Contains("how-to guides") ? "{\"title\":\"How to update a card\",\"intro\":\"Three steps.\",\"steps\":[{\"instruction\":\"Open Billing\",\"note\":\"\"},{\"instruction\":\"Choose Payment method\",\"note\":\"\"},{\"instruction\":\"Click Update card\",\"note\":\"Have the card ready\"}]}" :
                system.Contains("search keywords") ? "declined payment billing" :
                system.Contains("bug report") ? "**Summary** Card payment declined (code 51).\n**Observed** \"Payment failed: card declined\"." :
                lastText.Contains("Reply with exactly: OK") ? "OK" :
                "The daily meal allowance is 45 euros.";
            // Checked after recording, so the keyword call leaves two recorded requests: the 429
            // and the retry.
            if (system.Contains("search keywords") && Interlocked.Exchange(ref rateLimitOnce, 0) == 1)
            {
                Write(ctx, 429, "{\"error\":{\"message\":\"Rate limit\"}}");
                return;
            }
            // Streams as server-sent events, one word per chunk with a leading space on all but
            // the first. "The daily meal allowance is 45 euros." becomes 7 chunks that concatenate
            // back to the exact sentence.
            if (json["stream"]?.GetValue<bool>() == true)
            {
                ctx.Response.ContentType = "text/event-stream";
                // Disposing the writer flushes and closes the output stream, which ends the
                // streamed response.
                using var w = new StreamWriter(ctx.Response.OutputStream);
                foreach (string piece in answer.Split(' ').Select((p, i) => i == 0 ? p : " " + p))
                {
                    await w.WriteAsync($"data: {System.Text.Json.JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = piece } } } })}\n\n");
                    await w.FlushAsync();
                }
                // The answer only matches if the client ignores the comment line and stops at the
                // [DONE] sentinel.
                await w.WriteAsync(": keep-alive comment\n\ndata: [DONE]\n\n");
            }
            else
            {
                Write(ctx, 200, System.Text.Json.JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content = answer } } } }));
            }
        }
        // Status and content type must be set before the body is written. Closing the response
        // completes it for the client.
        static void Write(HttpListenerContext ctx, int status, string json)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }

        // ---- the service ----
        var settings = new AiSettings
        {
            CustomName = "Mock provider",
            CustomBaseUrl = $"http://localhost:{port}/v1",
            CustomApiKey = "test-key-123",
            CustomModel = "mock-vision-1",
            CustomVision = true,
        };
        var ai = new OpenAiCompatService(settings);

        int total = 0, pass = 0;
        // An exception counts as FAIL with its message rather than stopping the remaining tests.
        async Task Run(string name, Func<Task<(bool ok, string detail)>> t)
        {
            total++;
            try
            {
                var (ok, detail) = await t();
                if (ok) pass++;
                Log((ok ? "PASS " : "FAIL ") + name + ": " + detail);
            }
            catch (Exception ex) { Log("FAIL " + name + ": " + ex.Message); }
        }

        // A document with a real screenshot + OCR, so describe()/redact() get realistic inputs.
        var screenshot = new FormatConvertedBitmap(Demo.RenderElement(Demo.MockBilling(), 1400, 860), PixelFormats.Bgra32, null, 0);
        // The demo billing view is rendered at 1400×860 and converted to Bgra32. OCR text and
        // words are then filled in, so describe and redact have on-screen text to work with.
        var doc = new ClipDocument { Original = screenshot };
        doc.Meta.App = "Acme Cloud Console";
        doc.Meta.WindowTitle = "Billing settings: Acme Cloud";
        (doc.Meta.OcrText, doc.Meta.OcrWords) = await LocalVision.OcrAsync(screenshot);

        await Run("test connection", async () =>
        {
            // The mock replies "OK" only when the last message contains "Reply with exactly: OK".
            var r = await ai.TestAsync();
            return (r.Contains("OK"), r);
        });

        await Run("newer-model parameters (max_completion_tokens, default temperature) adapt automatically", () =>
        {
            // Rejected requests are never recorded, so any recorded request with
            // max_completion_tokens and no temperature proves the retry adapted. This depends on
            // the connection test having already sent a request.
            int adapted = requests.Count(r => r.ContainsKey("max_completion_tokens") && !r.ContainsKey("temperature"));
            return Task.FromResult((adapted > 0, $"{adapted} request(s) adapted after the provider rejected max_tokens/temperature"));
        });

        await Run("unknown model → plain message + list of usable models", async () =>
        {
            // The GET for models ignores the configured model, so ListModelsAsync still succeeds
            // after the chat call fails.
            var bad = new OpenAiCompatService(new AiSettings { CustomName = "Mock", CustomBaseUrl = settings.CustomBaseUrl, CustomApiKey = "test-key-123", CustomModel = "no-such-model" });
            try { await bad.TestAsync(); return (false, "no error"); }
            catch (InvalidOperationException e)
            {
                var models = await bad.ListModelsAsync();
                bool ok = e.Message.Contains("isn't available to this key") && models.SequenceEqual(new[] { "mock-mini", "mock-vision-1" });
                return (ok, $"\"{e.Message}\" → models [{string.Join(", ", models)}]");
            }
        });

        await Run("wrong key → clear error", async () =>
        {
            try
            {
                // The key "bad" fails the mock's auth check and gets a 401, which the message must
                // mention along with the rejected key.
                await new OpenAiCompatService(new AiSettings { CustomBaseUrl = settings.CustomBaseUrl, CustomApiKey = "bad", CustomModel = "m" }).TestAsync();
                return (false, "no error");
            }
            catch (InvalidOperationException e) { return (e.Message.Contains("API key was rejected") && e.Message.Contains("401"), e.Message); }
        });

        await Run("describe (vision + JSON-mode fallback + JSON in prose)", async () =>
        {
            int before = requests.Count;
            var d = await ai.DescribeAsync(doc);
            var used = requests.Skip(before).ToList();
            bool sentImage = used.Any(r => r["messages"]!.ToJsonString().Contains("data:image/png;base64,"));
            // Within this test's slice, the first request carried response_format and the last did
            // not, showing that the JSON-mode failure led to a plain retry.
            bool fellBack = used.Count >= 2 && used[0]!.ContainsKey("response_format") && !used[^1]!.ContainsKey("response_format");
            return (d.Title == "Billing page with declined card" && d.Tags.Contains("billing") && sentImage && fellBack,
                $"title \"{d.Title}\", tags [{string.Join(",", d.Tags)}], image sent={sentImage}, json-mode fallback={fellBack}");
        });

        await Run("AI redact keeps only on-screen values", async () =>
        {
            // The mock's password value never appears on screen, so only the name and email should
            // survive.
            var items = (await ai.FindSensitiveAsync(doc)).Select(i => i.Text).ToList();
            return (items.Contains("Dana Whitfield") && items.Contains("dana.whitfield@mail.example") && !items.Contains("hunter2-not-on-screen"),
                "kept [" + string.Join(" | ", items) + "], dropped hallucinated password");
        });

        await Run("search keywords (429 → retry)", async () =>
        {
            string kw = await ai.SearchKeywordsAsync("where the card was declined");
            return (kw == "declined payment billing", $"\"{kw}\"");
        });

        await Run("bug report", async () =>
        {
            string r = await ai.BugReportAsync(doc);
            return (r.Contains("declined"), r.Replace("\n", " "));
        });

        await Run("step guide", async () =>
        {
            // Three copies of the same document paired with three step captions; the mock returns
            // three steps and the test checks the third step's note.
            var g = await ai.GuideAsync(new[] { doc, doc, doc }, new[] { "Click Billing", "Click Payment method", "Click Update card" });
            return (g.Steps.Count == 3 && g.Steps[2].Note == "Have the card ready", $"\"{g.Title}\": " + string.Join(" / ", g.Steps.Select(s => s.Instruction)));
        });

        await Run("Ask Solvivan streaming", async () =>
        {
            var pieces = new List<string>();
            // onDelta receives each streamed chunk; the test needs more than 3 chunks and the
            // joined answer to equal the full sentence.
            string answer = await ai.AskAsync("You are Solvivan's assistant.", "What is the meal allowance?", onDelta: p => pieces.Add(p));
            return (answer == "The daily meal allowance is 45 euros." && pieces.Count > 3, $"{pieces.Count} streamed pieces → \"{answer}\"");
        });

        await Run("text-only model: no image sent", async () =>
        {
            int before = requests.Count;
            // Toggles vision on the shared settings for a fresh service, then restores it for any
            // later use. Success means no request in the slice contains image_url.
            settings.CustomVision = false;
            await new OpenAiCompatService(settings).DescribeAsync(doc);
            settings.CustomVision = true;
            bool sentImage = requests.Skip(before).Any(r => r["messages"]!.ToJsonString().Contains("image_url"));
            return (!sentImage, "OCR text used instead of the image");
        });

        await Run("router picks your provider in Auto", () =>
        {
            // Auto mode with only a custom base URL and model, and no key, must yield the
            // OpenAI-compatible service; its Name becomes the detail.
            var svc = AiRouter.Create(new AiSettings { Provider = "auto", CustomBaseUrl = settings.CustomBaseUrl, CustomModel = "m" });
            return Task.FromResult((svc is OpenAiCompatService, svc.Name));
        });

        // Stopping makes the pending GetContextAsync throw, which ends the accept loop.
        listener.Stop();
        Log($"SUMMARY {pass}/{total} passed");
        return log.ToString();
    }
}
