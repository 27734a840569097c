using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using System.Diagnostics;
using System.Web;
using System.Net;
using Clip.Ai;
using Clip.Model;
using Clip.Render;
using Clip.Setup;
using Clip.Ui;

namespace Clip.Share;

/// <summary>
/// All the ways out for a capture: export, mail draft, print, share sheet, upload, Slack and cloud folders.
/// </summary>
public static class ShareService
{
    /// <summary>Save one image where the extension says (png/jpg/webp/heic/gif/tif/bmp/pdf/docx/xlsx/pptx).</summary>
    public static void Export(BitmapSource img, string path, string? title = null)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            case ".pdf":
                File.WriteAllBytes(path, PdfWriter.SingleImage(img));
                return;
            case ".docx":
                OfficeWriter.Docx(path, title ?? Path.GetFileNameWithoutExtension(path), null, [new DocBlock(null, null, img)]);
                return;
            case ".pptx":
                OfficeWriter.Pptx(path, title ?? Path.GetFileNameWithoutExtension(path), [new DocBlock(title, null, img)]);
                return;
            case ".xlsx":
                OfficeWriter.Xlsx(path, title ?? Path.GetFileNameWithoutExtension(path), [new DocBlock(title, null, img)]);
                return;
            case ".webp":
                File.WriteAllBytes(path, Webp(img));
                return;
            case ".heic": case ".heif":
                // No managed encoder, but the Windows Imaging Component ships a HEIF encoder ("HEIF Image Extensions").
                var heifBmp = new FormatConvertedBitmap(Opaque(img), PixelFormats.Bgra32, null, 0);
                int hw = heifBmp.PixelWidth, hh = heifBmp.PixelHeight;
                var hpx = new byte[hw * hh * 4];
                heifBmp.CopyPixels(hpx, hw * 4, 0);
                // Heif is async, so it runs on the thread pool and is waited on there, keeping
                // this synchronous. Blocking directly on the WinRT awaits from the UI thread could
                // deadlock on the dispatcher context.
                Task.Run(() => Heif(hpx, hw, hh, path)).GetAwaiter().GetResult();
                return;
        }
        BitmapEncoder enc = ext switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 92 },
            ".gif" => new GifBitmapEncoder(),
            ".tif" or ".tiff" => new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw },
            ".bmp" => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder(),
        };
        // JPEG/BMP have no alpha - composite onto white instead of black (PNG/GIF/TIFF keep transparency).
        enc.Frames.Add(BitmapFrame.Create(ext is ".jpg" or ".jpeg" or ".bmp" ? Opaque(img) : img));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>Select-an-image picker filter for in-app saving (editable output kinds).</summary>
    public static readonly string ExportFilter =
        "PNG image|*.png|JPEG image|*.jpg|WebP image|*.webp|HEIF image|*.heic|PDF document|*.pdf|" +
        "Word document|*.docx|PowerPoint slide|*.pptx|Excel workbook|*.xlsx|" +
        "Snagit capture (Windows & Mac)|*.snagx|" +
        "GIF image|*.gif|TIFF image|*.tif|Bitmap|*.bmp";

    /// <summary>Lossless WebP (via SkiaSharp's bundled encoder).</summary>
    public static byte[] Webp(BitmapSource img)
    {
        // Bgra32 is four bytes per pixel, so the stride is w * 4. The byte length is w * h * 4,
        // for example 1920×1080 gives 8,294,400 bytes.
        var b = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        int w = b.PixelWidth, h = b.PixelHeight;
        var px = new byte[w * h * 4];
        b.CopyPixels(px, w * 4, 0);
        // Unpremul matches WPF's Bgra32, which is straight alpha. Declaring Premul would darken
        // semi-transparent edges.
        using var sk = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul));
        System.Runtime.InteropServices.Marshal.Copy(px, 0, sk.GetPixels(), px.Length);
        // With the WebP format, SkiaSharp treats quality 100 as its lossless mode, matching this
        // method's summary.
        using var data = sk.Encode(SkiaSharp.SKEncodedImageFormat.Webp, 100);
        return data.ToArray();
    }

    /// <summary>HEIC/HEIF via the OS (Windows Imaging Component exposes a HEIF encoder, shipped through the "HEIF Image Extensions" package).</summary>
    public static async Task Heif(byte[] px, int w, int h, string path)
    {
        // The call overwrites any existing file with zero bytes, so a failed encode leaves an
        // empty file until the catch below deletes it.
        File.WriteAllBytes(path, Array.Empty<byte>()); // ensure the file exists so GetFileFromPathAsync can find it
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        try
        {
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.HeifEncoderId, stream);
            // The alpha mode is Ignore, so the pixel bytes must already be opaque. Export passes
            // the output of Opaque for this reason.
            encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                (uint)w, (uint)h, 96, 96, px);
            await encoder.FlushAsync();
        }
        catch (Exception ex)
        {
            // Remove the empty or partial file so a failed export doesn't leave a broken .heic
            // behind. The delete is best-effort, and the original encoder error is kept in the
            // message.
            try { File.Delete(path); } catch { }
            throw new InvalidOperationException("HEIF needs the free \"HEIF Image Extensions\" from the Microsoft Store (" + ex.Message + ")");
        }
    }

    /// <summary>An .eml message with the caption + image inline, saved to a temp file - opens pre-filled in the mail app.</summary>
    public static string EmailDraft(ClipDocument doc)
    {
        byte[] png = ClipFile.EncodePng(Renderer.Flatten(doc));
        // Invalid path characters become '_', and a title that is empty or all whitespace falls
        // back to "Capture".
        string file = new string(doc.DisplayTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        if (file.Length == 0) file = "Capture";
        string boundary = "clip-" + Guid.NewGuid().ToString("N");
        string html = $"<p>{System.Net.WebUtility.HtmlEncode(doc.Meta.Ai.Caption ?? doc.DisplayTitle)}</p>" +
                      $"<p><img src=\"cid:capture\" alt=\"{System.Net.WebUtility.HtmlEncode(doc.DisplayTitle)}\" style=\"max-width:100%\"></p>";
        var sb = new System.Text.StringBuilder();
        // X-Unsent: 1 makes Outlook-style mail clients open the .eml as an editable draft instead
        // of a received message.
        sb.Append("X-Unsent: 1\r\n");
        // Subject is RFC 2047 base64-encoded, so titles with non-ASCII characters survive the mail
        // headers.
        sb.Append("Subject: =?utf-8?B?" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(doc.DisplayTitle)) + "?=\r\n");
        sb.Append("MIME-Version: 1.0\r\n");
        sb.Append($"Content-Type: multipart/related; boundary=\"{boundary}\"\r\n\r\n");
        // The HTML part references the image by cid:capture. It must match the Content-ID
        // <capture> on the image part, or the image shows as a broken link.
        sb.Append($"--{boundary}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        // InsertLineBreaks wraps the base64 at 76 characters, keeping lines within the MIME
        // line-length limit.
        sb.Append(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
        sb.Append($"--{boundary}\r\nContent-Type: image/png; name=\"{file}.png\"\r\nContent-Transfer-Encoding: base64\r\nContent-ID: <capture>\r\nContent-Disposition: inline; filename=\"{file}.png\"\r\n\r\n");
        sb.Append(Convert.ToBase64String(png, Base64FormattingOptions.InsertLineBreaks)).Append($"\r\n--{boundary}--\r\n");
        // The file name comes from the title, so drafts for captures with the same title overwrite
        // each other in the temp folder.
        string path = Path.Combine(Path.GetTempPath(), "Solvivan", file + ".eml");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>Alpha-composited onto white (used for formats with no alpha channel).</summary>
    public static BitmapSource Opaque(BitmapSource img)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, img.PixelWidth, img.PixelHeight));
            dc.DrawImage(img, new System.Windows.Rect(0, 0, img.PixelWidth, img.PixelHeight));
        }
        // The render target is 96 DPI, so one DIP equals one pixel and the PixelWidth/PixelHeight
        // rectangles map exactly onto the bitmap.
        var rtb = new RenderTargetBitmap(img.PixelWidth, img.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        // Bgr24 drops the alpha channel after compositing onto white, so no consumer can
        // reinterpret it as transparent.
        var opaque = new FormatConvertedBitmap(rtb, PixelFormats.Bgr24, null, 0);
        // The result is frozen so it can be used from other threads, such as the pool thread
        // running Heif.
        opaque.Freeze();
        return opaque;
    }

    /// <summary>Flatten to a PNG in the temp folder (for share handoff, clipboard-as-file etc.).</summary>
    public static string TempPng(ClipDocument doc)
    {
        string dir = Path.Combine(Path.GetTempPath(), "Solvivan");
        Directory.CreateDirectory(dir);
        string safe = new string(doc.DisplayTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        // The name is capped at 60 characters to keep the temp path short. Captures with the same
        // title share and overwrite one file.
        if (safe.Length > 60) safe = safe[..60];
        string path = Path.Combine(dir, (safe.Length > 0 ? safe : "capture") + ".png");
        File.WriteAllBytes(path, ClipFile.EncodePng(Renderer.Flatten(doc)));
        return path;
    }

    /// <summary>Put the flattened capture on the clipboard <b>as a file drop</b> too, so Paste (Ctrl+V)
    /// into a file context - Explorer, Slack, email, Teams - inserts it as an attachment.</summary>
    public static bool CopyAsFile(ClipDocument doc) => SafeClipboard.SetFiles([TempPng(doc)]);

    /// <summary>Ask Windows which app to open it with (the system "Open with" dialog).</summary>
    public static void OpenWith(ClipDocument doc)
    {
        string path = TempPng(doc);
        Process.Start(new ProcessStartInfo("rundll32.exe", $"shell32.dll,OpenAs_RunDLL \"{path}\"") { UseShellExecute = false });
    }

    /// <summary>Send the capture to the system print dialog (scaled to the printable area).</summary>
    public static void Print(BitmapSource img, string title)
    {
        var dlg = new System.Windows.Controls.PrintDialog();
        if (dlg.ShowDialog() != true) return;
        double pw = dlg.PrintableAreaWidth, ph = dlg.PrintableAreaHeight, margin = 36;
        // PrintableArea is in 1/96-inch units, so 36 is a 0.375-inch margin. For example, a 2000
        // px wide capture on an 816-unit page gives a scale of (816−72)/2000 ≈ 0.37.
        double scale = Math.Min((pw - margin * 2) / img.PixelWidth, (ph - margin * 2) / img.PixelHeight);
        // A 200 px capture would otherwise be scaled by about 3.7 on letter paper, so the scale is
        // capped at 1.5.
        scale = Math.Min(scale, 1.5); // don't scale tiny captures into a banner
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawImage(img, new System.Windows.Rect(margin, margin, img.PixelWidth * scale, img.PixelHeight * scale));
        dlg.PrintVisual(dv, title);
    }

    /// <summary>
    /// One shared client is used for all uploads and webhooks, which avoids socket exhaustion. The
    /// 60 s timeout covers large video uploads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public sealed record UploadResult(string Url, string Id, string? Raw = null);

    /// <summary>Share it through the system share sheet - picks up every installed share target
    /// (Mail, Messages, Phone Link, nearby share, any Store app). The image is the main content.</summary>
    public static async Task ShowShareSheet(Window owner, ClipDocument doc)
    {
        // Modern targets ask for a StorageItem, so share an actual StorageFile; the bitmap rides along for everything else.
        string path = TempPng(doc);
        // Load the file before subscribing, so the DataRequested handler can fill the request
        // synchronously.
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        nint hwnd = new WindowInteropHelper(owner).Handle;
        var manager = DataTransferManagerInterop.GetForWindow(hwnd);
        void OnRequested(DataTransferManager s, DataRequestedEventArgs e)
        {
            e.Request.Data.Properties.Title = doc.DisplayTitle;
            e.Request.Data.Properties.Description = doc.Meta.Ai.Caption ?? "Shared from Solvivan";
            e.Request.Data.SetStorageItems([file]);
            e.Request.Data.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(file));
            // The handler unsubscribes itself, so a later share from the same window won't run it
            // again with this document.
            s.DataRequested -= OnRequested;
        }
        manager.DataRequested += OnRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
    }

    /// <summary>Upload the flattened capture to the team server (or the built-in link host) and hand back the URL.
    /// Server URL + token live in local settings.</summary>
    public static async Task<UploadResult> UploadAsync(ClipDocument doc, CancellationToken ct = default)
    {
        return await UploadFileAsync(TempPng(doc), doc.DisplayTitle, doc.Meta.Ai.Caption, ct);
    }

    /// <summary>Publish <b>any file</b> (a video recording, an image…) through the same upload plumbing.</summary>
    public static async Task<UploadResult> UploadFileAsync(string path, string title, string? caption,
        CancellationToken ct = default, string? server = null, string? token = null)
    {
        var settings = AiSettings.Load();
        // An explicit server overrides the saved one for this call only. The loaded settings
        // object is just modified in memory here.
        if (server is not null) { settings.ServerUrl = server; settings.ServerToken = token; }
        if (string.IsNullOrWhiteSpace(settings.ServerUrl))
        {
            // No team server - publish to the built-in Solvivan Links host.
            var link = await SolvivanLinks.UploadAsync(path, title, ct);
            // The link host's raw-file URL is Url + "/file", while the team server's is Url +
            // "/raw".
            return new UploadResult(link.Url, link.Id, link.Url + "/file");
        }

        using var form = new MultipartFormDataContent();
        using var content = new ByteArrayContent(await File.ReadAllBytesAsync(path, ct));
        // PDFs and the types a link takes are labelled as what they are; anything else as image/png.
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
            Path.GetExtension(path).ToLowerInvariant() == ".pdf" ? "application/pdf" : SolvivanLinks.TypeOf(path) ?? "image/png");
        form.Add(content, "file", Path.GetFileName(path));
        form.Add(new StringContent(title), "title");
        if (!string.IsNullOrWhiteSpace(caption)) form.Add(new StringContent(caption!), "caption");
        using var req = new HttpRequestMessage(HttpMethod.Post, settings.ServerUrl.TrimEnd('/') + "/api/uploads") { Content = form };
        if (!string.IsNullOrWhiteSpace(settings.ServerToken))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.ServerToken);
        using var resp = await Http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        // The response body is included so the user sees the server's own error text.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"Upload failed ({(int)resp.StatusCode}): {body}");
        using var doc = System.Text.Json.JsonDocument.Parse(body);
        string url = doc.RootElement.GetProperty("url").GetString()!;
        return new UploadResult(url, doc.RootElement.GetProperty("id").GetString()!, url + "/raw");
    }

    /// <summary>Post to a Slack channel via an incoming-webhook URL configured in settings.</summary>
    public static async Task<string?> SlackAsync(ClipDocument doc, CancellationToken ct = default)
    {
        var settings = AiSettings.Load();
        if (string.IsNullOrWhiteSpace(settings.SlackWebhook))
            throw new InvalidOperationException("Add a Slack incoming-webhook URL in Settings.");
        // Team server if one's configured, otherwise the link host the user signed in to.
        UploadResult? up = null;
        if (!string.IsNullOrWhiteSpace(settings.ServerUrl) || Account.SignedIn)
            try { up = await UploadAsync(doc, ct); } catch (InvalidOperationException) { }
        string? link = up?.Url;

        string text = "*" + doc.DisplayTitle + "*" +
                      (string.IsNullOrEmpty(doc.Meta.Ai.Caption) ? "" : "\n" + doc.Meta.Ai.Caption) +
                      (link is not null ? "\n" + link : "\n_(sign in to Solvivan to attach the picture)_");
        string body = link is null
            ? System.Text.Json.JsonSerializer.Serialize(new { text })
            : System.Text.Json.JsonSerializer.Serialize(new
            {
                text,
                blocks = new object[]
                {
                    new { type = "section", text = new { type = "mrkdwn", text } },
                    new { type = "image", image_url = up!.Raw ?? (link + "/raw"), alt_text = doc.DisplayTitle },
                },
            });
        using var resp = await Http.PostAsync(settings.SlackWebhook, new StringContent(body, Encoding.UTF8, "application/json"), ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"Slack returned {(int)resp.StatusCode}: {await resp.Content.ReadAsStringAsync(ct)}");
        return link ?? "posted";
    }

    /// <summary>Drop a PNG straight into a synced folder - OneDrive, Google Drive, Dropbox or
    /// iCloud. The cloud client picks the file up; no credentials needed on our side.</summary>
    public static string SaveToCloud(BitmapSource img, string title, CloudFolders.Folder folder)
    {
        // Own subfolder so captures don't pile up in the synced root.
        string dir = System.IO.Path.Combine(folder.Path, "Solvivan");
        System.IO.Directory.CreateDirectory(dir);
        string safe = new string(title.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        if (safe.Length == 0) safe = "Capture";
        string path = System.IO.Path.Combine(dir, safe + ".png");
        // Never overwrite an existing file. Names count up as "Title (2).png", "Title (3).png" and
        // so on until a free one is found.
        for (int n = 2; System.IO.File.Exists(path); n++)
            path = System.IO.Path.Combine(dir, $"{safe} ({n}).png");
        Export(img, path);
        return path;
    }

    /// <summary>Records that we shared this capture - powers "already shared" in Search.</summary>
    public static void Log(Library.ClipLibrary lib, ClipDocument doc, string destination, string target)
    {
        // Logging the share is best-effort, so a library error never fails a share that has
        // already happened.
        try { lib.LogShare(doc.Id.ToString("N"), destination, target); }
        catch { }
    }
}
