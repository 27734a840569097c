/*
 * Runs live checks of the app's AI features against the provider saved in settings, and returns
 * the log text. Each log line is appended and the whole log is rewritten to live-selftest.txt in
 * the given directory. It first checks that a base URL and key exist, then lists what the
 * endpoint's /models reports for the key, and stops early if no model is chosen. It then renders
 * one mock billing screenshot with OCR text and words, and runs each scenario through Step. Step
 * counts passes and turns exceptions into FAIL lines, so later scenarios still run. A SUMMARY line
 * closes the log.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Media;
using Clip.Ai;
using Clip.Guides;
using Clip.Model;
using Clip.Share;
using Clip.Vision;

namespace Clip;

/// <summary>
/// Live AI checks — this app's actual features, against the real provider with the key the
/// user saved. These tests drive OpenAiCompatService/DocReader directly rather than through a
/// running app. Writes results to a plain log file. Requires a saved provider key.
/// </summary>
public static class SelfTestLive
{
    public static async Task<string> RunAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        int pass = 0, total = 0;
        // The file is rewritten in full on every line, so an interrupted run still leaves every
        // line logged so far on disk.
        void Line(string s) { log.AppendLine(s); File.WriteAllText(Path.Combine(dir, "live-selftest.txt"), log.ToString()); }
        // Total is counted before the test runs, so a scenario that throws counts toward total but
        // not toward pass. Both the PASS and FAIL lines carry the elapsed seconds.
        async Task Step(string name, Func<Task<(bool ok, string note)>> t)
        {
            total++;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var (ok, note) = await t();
                if (ok) pass++;
                Line($"{(ok ? "PASS" : "FAIL")} {name} ({sw.Elapsed.TotalSeconds:0.0} s): {note}");
            }
            catch (Exception ex) { Line($"FAIL {name} ({sw.Elapsed.TotalSeconds:0.0} s): {ex.Message}"); }
        }

        // ---- provider readiness ----
        var s = AiSettings.Load();
        // Both a URL and a key are required. Returning here leaves only this FAIL line, with no
        // SUMMARY.
        if (string.IsNullOrWhiteSpace(s.CustomBaseUrl) || string.IsNullOrWhiteSpace(s.CustomApiKey))
        {
            Line("FAIL no provider saved: Settings → Your AI provider → preset, key, model → Save");
            return log.ToString();
        }
        // Only the last four characters of the key are shown.
        Line($"Provider: {s.CustomName} at {s.CustomBaseUrl}, model \"{s.CustomModel}\", vision={s.CustomVision}, key=…{s.CustomApiKey[^4..]}");

        // ---- the endpoint's /models lists what the key can actually use ----
        try
        {
            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Get, s.CustomBaseUrl.TrimEnd('/') + "/models");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.CustomApiKey);
            using var resp = await http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                using var json = JsonDocument.Parse(body);
                // This expects an OpenAI-style body, {"data":[{"id":...}]}, and sorts the ids
                // alphabetically.
                var ids = json.RootElement.GetProperty("data").EnumerateArray()
                    .Select(m => m.GetProperty("id").GetString()!).OrderBy(x => x).ToList();
                // The count covers every id, but the printed list drops ids naming embedding, tts,
                // whisper, dall-e or moderation, and shows at most 60.
                Line($"Models available to this key ({ids.Count}): " + string.Join(", ", ids.Where(i =>
                    !i.Contains("embedding") && !i.Contains("tts") && !i.Contains("whisper") && !i.Contains("dall-e") && !i.Contains("moderation")).Take(60)));
            }
            else Line($"INFO /models returned {(int)resp.StatusCode}");
        }
        catch (Exception ex) { Line("INFO /models: " + ex.Message); }
        // The model check comes after the listing, so the user sees the available choices before
        // this failure.
        if (string.IsNullOrWhiteSpace(s.CustomModel)) { Line("FAIL no model set: choose one from the list above in Settings"); return log.ToString(); }

        // ---- scenarios ----
        var ai = new OpenAiCompatService(s);
        // A realistic screenshot: a billing page with text AND fine detail (icons, separators) —
        // the kind of screen Clip is used for, and the kind that breaks a too-small downscale.
        var shot = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            Demo.RenderElement(Demo.MockBilling(), 1400, 860), System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // App and window title give the model context beyond the pixels and OCR.
        var doc = new ClipDocument { Original = shot, Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud" } };
        (doc.Meta.OcrText, doc.Meta.OcrWords) = await LocalVision.OcrAsync(shot);

        // This passes if the reply contains "OK" anywhere, ignoring case.
        await Step("test connection", async () => { var r = await ai.TestAsync(); return (r.Contains("OK", StringComparison.OrdinalIgnoreCase), r); });

        await Step("describe & tag screenshot", async () =>
        {
            var d = await ai.DescribeAsync(doc);
            var all = (d.Title + " " + d.Caption + " " + string.Join(" ", d.Tags));
            // This passes if any of the four words appears in the title, caption or tags joined
            // together.
            var mentionsBilling = Any(all, "billing", "payment", "declined", "card");
            return (mentionsBilling, $"title \"{d.Title}\", tags [{string.Join(", ", d.Tags)}], entities [{string.Join(", ", d.Entities)}]");
        });

        // The decisive one: with NO ocrText / ocrWords, the model must read the pixels.
        await Step("vision only (no OCR help)", async () =>
        {
            // 640x400: word and number at full size.
            var picture = new Border { Background = Brushes.White, Width = 640, Height = 400, Child =
                new Border { Background = Brushes.Green, Width = 420, Height = 220, Child =
                    new TextBlock { Text = "ZEBRA 73", FontSize = 72, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brushes.White,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } } };
            // The picture is saved as a PNG in the log directory, and its path is what AskAsync
            // receives.
            var png = Path.Combine(dir, "vision.png");
            File.WriteAllBytes(png, ClipFile.EncodePng(ShareService.Opaque(Demo.RenderElement(picture, 640, 400))));
            var a = await ai.AskAsync("Answer briefly.", "What word and number are written in the image, and what colour is the box?", new[] { png });
            // All three must appear: the word, the number and the colour.
            return (Any(a, "ZEBRA") && Any(a, "73") && Any(a, "green"), $"\"{Short(a)}\"");
        });

        await Step("AI redact", async () =>
        {
            var items = await ai.FindSensitiveAsync(doc);
            // This passes only if some item contains the name and at least three items were found.
            var hasName = items.Any(i => i.Text.Contains("Kovacs", StringComparison.OrdinalIgnoreCase));
            return (hasName && items.Count >= 3, string.Join(" | ", items.Select(i => i.Category + ": " + i.Text)));
        });

        await Step("search keywords", async () =>
        {
            var kw = await ai.SearchKeywordsAsync("the page where the customer's card payment was declined");
            return (Any(kw, "declined", "payment", "card", "billing"), $"\"{kw}\"");
        });

        await Step("bug report", async () =>
        {
            var bug = await ai.BugReportAsync(doc);
            // The report must mention "declined" and be longer than 150 characters.
            return (Any(bug, "declined") && bug.Length > 150, Short(bug));
        });

        await Step("step guide (3 screenshots)", async () =>
        {
            // The same document is given three times with three step texts. This passes only if
            // exactly three steps come back.
            var guide = await ai.GuideAsync(new[] { doc, doc, doc },
                new[] { "Click “Billing” in Acme Cloud.", "Click “Payment method”.", "Click “Update card”." });
            return (guide.Steps.Count == 3, $"\"{guide.Title}\": " + string.Join(" / ", guide.Steps.Select(x => x.Instruction)));
        });

        // Ask Solvivan over attachments the regular way. Three numbers live in three different
        // places — a file, an image, and a transcript — so a model that reads only one of
        // them cannot pass, and every part of the prompt is exercised. Streaming is on.
        await Step("Ask Solvivan: document + picture + audio transcript (streaming)", async () =>
        {
            var notes = Path.Combine(dir, "policy.txt");
            File.WriteAllText(notes, "Northwind travel policy: the daily meal allowance is 45 euros. Hotels must be booked through Wayfare by Friday noon.");
            var img = Path.Combine(dir, "billing.png");
            File.WriteAllBytes(img, ClipFile.EncodePng(shot));

            // These are a text file read through DocReader, the rendered screenshot with no text,
            // and an audio entry given only as a transcript. The audio path is never written to
            // disk.
            var atts = new List<Attachment>
            {
                await DocReader.ReadAsync(notes),
                new(img, AttachmentKind.Image, "", Name: "billing.png"),
                new("meeting.wav", AttachmentKind.Audio, "[00:00] The quarterly budget meeting moves to Thursday at 3pm in room 42.", Name: "meeting.wav"),
            };
            // The attachments and question are assembled into the prompt input and the attached
            // list handed to AskAsync, with 14000 passed as the last argument.
            var (input, attached, _, truncated) = AssistantWindow.BuildPrompt(atts,
                "Three answers: the meal allowance, the overdue invoice number in the screenshot, and the meeting day.", 14000);

            int pieces = 0;
            // The callback runs once per streamed piece, so pieces counts how many chunks arrived.
            var a = await ai.AskAsync("Answer from the attached files.", input, attached, _ => pieces++);
            // Each fact scores one. For example, a reply naming 45 and Thursday but not 20931
            // scores 2/3 and fails.
            int got = (Any(a, "45") ? 1 : 0) + (Any(a, "20931") ? 1 : 0) + (Any(a, "Thursday") ? 1 : 0);
            return (got == 3, $"{got}/3 facts, {pieces} streamed pieces: \"{Short(a, 220)}\"");
        });

        Line($"SUMMARY {pass}/{total} passed");
        return log.ToString();
    }

    /// <summary>
    /// Returns true if t contains any of the given strings, ignoring case. For example, Any("Card
    /// declined", "payment", "card") is true.
    /// </summary>
    static bool Any(string t, params string[] any) => any.Any(a => t.Contains(a, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Newlines become spaces and the text is trimmed. Anything longer than n is cut, so a
    /// 200-character reply becomes its first 160 characters plus "…".
    /// </summary>
    static string Short(string t, int n = 160) { t = t.Replace("\n", " ").Trim(); return t.Length > n ? t[..n] + "…" : t; }
}
