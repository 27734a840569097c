/*
 * Turns a file path into an Attachment by choosing a reader from the file's lowercased extension.
 * Text files are read directly, with markup stripped for HTML and XML. Word files are unzipped and
 * their XML flattened to text, PDFs are rendered to page images and run through OCR, and audio or
 * video is transcribed with timestamps. Images and .clip documents become image attachments.
 * Supported checks the same extension lists that ReadAsync dispatches on, so callers can filter
 * first; anything else makes ReadAsync throw NotSupportedException. AiRouter picks the service
 * that requests go to.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Clip.Model;
using Clip.Render;
using Clip.Setup;
using Clip.Vision;

namespace Clip.Ai
{
    /// <summary>
    /// Name is a display summary such as "notes.txt: 1,234 characters"; Path can differ from the
    /// file that was read, because a .clip becomes a temporary PNG.
    /// </summary>
    public sealed record Attachment(string Path, AttachmentKind Kind, string Text, string Name);

    public static class DocReader
    {
        /// <summary>
        /// Entries must be lowercase with a leading dot, because every lookup lowercases the
        /// extension first; video formats sit in AudioExt, so their sound track gets transcribed.
        /// </summary>
        public static readonly string[] TextExt = { ".txt", ".md", ".csv", ".json", ".log", ".xml", ".html", ".htm", ".yaml", ".yml", ".ini", ".cs", ".py", ".js", ".ts" };
        public static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };
        public static readonly string[] AudioExt = { ".wav", ".mp3", ".m4a", ".wma", ".aac", ".flac", ".ogg", ".mp4", ".mov", ".wmv", ".avi", ".mkv" };
        public static readonly string[] DocExt = { ".pdf", ".docx" };

        public static bool Supported(string path)
        {
            // A path with no extension yields "", which matches no list, so it is reported as
            // unsupported.
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            return TextExt.Contains(ext) || ImageExt.Contains(ext) || AudioExt.Contains(ext)
                || DocExt.Contains(ext) || ext == ".clip";
        }

        public static async Task<Attachment> ReadAsync(string path, IProgress<string>? progress = null, CancellationToken ct = default)
        {
            var name = System.IO.Path.GetFileName(path);
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();

            if (TextExt.Contains(ext))
            {
                var text = await File.ReadAllTextAsync(path, ct);
                if (ext is ".html" or ".htm" or ".xml") text = StripTags(text);
                return new Attachment(path, AttachmentKind.Text, text, $"{name}: {text.Length:N0} characters");
            }

            if (ImageExt.Contains(ext) || ext == ".clip")
            {
                var imgPath = path;
                string ocr = "";
                // A .clip is flattened and written as a PNG under a fresh GUID name in the temp
                // folder, so concurrent reads never collide.
                if (ext == ".clip")
                {
                    var doc = ClipFile.Load(path);
                    imgPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Solvivan", "ai",
                        Guid.NewGuid().ToString("N") + ".png");
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(imgPath)!);
                    await File.WriteAllBytesAsync(imgPath, ClipFile.EncodePng(Renderer.Flatten(doc)), ct);
                    // Only .clip carries OCR text from its metadata; a plain image gets empty
                    // Text.
                    ocr = doc.Meta.OcrText;
                }
                return new Attachment(imgPath, AttachmentKind.Image, ocr, $"{name}: image");
            }

            if (ext == ".docx")
            {
                var text = Docx(path);
                return new Attachment(path, AttachmentKind.Text, text, $"{name}: {text.Length:N0} characters");
            }

            if (ext == ".pdf")
            {
                var text = await PdfTextAsync(path, progress, ct);
                return new Attachment(path, AttachmentKind.Text, text, $"{name}: {text.Length:N0} characters (OCR)");
            }

            if (AudioExt.Contains(ext))
            {
                progress?.Report("Transcribing " + name + "…");
                var segs = await Transcriber.TranscribeAsync(path, null, ct, false, null, null);
                var dur = Transcriber.Duration(path);
                // Minutes come from TotalMinutes, so 4,530 seconds shows as "75:30" rather than
                // wrapping at an hour.
                return new Attachment(path, AttachmentKind.Audio, Transcriber.ToTimestamped(segs),
                    $"{name}: {(int)dur.TotalMinutes:00}:{dur.Seconds:00} audio, {segs.Count} segments transcribed");
            }

            throw new NotSupportedException("Can't read " + ext + " files.");
        }

        /// <summary>
        /// Script and style blocks are removed together with their contents, with \1 requiring the
        /// matching close tag; other tags become spaces so neighbouring words don't fuse, and
        /// entities are decoded last.
        /// </summary>
        private static string StripTags(string s) => WebUtility.HtmlDecode(
            Regex.Replace(Regex.Replace(s, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                "<[^>]+>", " "));

        /// <summary>A Word document is a zip whose word/document.xml holds the text.</summary>
        public static string Docx(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            // A zip without this entry is rejected with InvalidDataException rather than returning
            // empty text.
            var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("Not a Word document");
            using var reader = new StreamReader(entry.Open());
            var xml = reader.ReadToEnd();
            // Paragraph ends, tabs and breaks must be converted before the tag strip below, which
            // would otherwise erase them.
            xml = xml.Replace("</w:p>", "\n").Replace("<w:tab/>", "\t").Replace("<w:br/>", "\n");
            xml = Regex.Replace(xml, "<[^>]+>", "");
            // Entities are decoded only after tags are gone, so a decoded "&lt;" cannot be
            // mistaken for a tag.
            return WebUtility.HtmlDecode(xml).Trim();
        }

        public static async Task<string> PdfTextAsync(string path, IProgress<string>? progress,
            CancellationToken ct, int maxPages = 30)
        {
            progress?.Report("Reading PDF…");
            var images = await PrinterCapture.RenderPdfAsync(path, 192, maxPages, 2000);
            var sb = new StringBuilder();
            // Pages are recognized one at a time, so cancellation is checked between pages but not
            // during a page's OCR.
            for (int i = 0; i < images.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Reading PDF page {i + 1}/{images.Count}…");
                // Item1 of the OCR result is the recognized text.
                var page = (await LocalVision.OcrAsync(images[i])).Item1;
                sb.Append($"--- page {i + 1} ---\n{page}\n");
            }
            // PagesSkipped is read from PrinterCapture after rendering; with 30 pages read and 12
            // skipped, the note says "first 30 of 42 pages".
            if (PrinterCapture.PagesSkipped > 0)
                sb.Append($"(only the first {images.Count} of {images.Count + PrinterCapture.PagesSkipped} pages were read)\n");
            return sb.ToString();
        }
    }

    /// <summary>Where a request goes. Your own AI when you've pointed Solvivan at one;
    /// otherwise the cloud, where it works without setting anything up.</summary>
    public static class AiRouter
    {
        /// <summary>
        /// Both services are built on every call; "custom" and "cloud" force a choice, and any
        /// other Provider value, null included, uses the custom service only when it is Configured.
        /// </summary>
        public static IAiService Create(AiSettings s)
        {
            var custom = new OpenAiCompatService(s);
            var cloud = new ClaudeService(s);
            return s.Provider switch
            {
                "custom" => custom,
                "cloud" => cloud,
                _ => custom.Configured ? custom : cloud,
            };
        }
    }
}
