using System.Diagnostics;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Clip.Setup;

/// <summary>PDF pages as pictures, and the "Solvivan" printer whose print jobs land as PDFs in <see cref="Folder"/>.</summary>
public static class PrinterCapture
{
    /// <summary>Pages beyond maxPages in the last RenderPdfAsync call of this flow (so parallel reads each see their own).</summary>
    public static int PagesSkipped => _skipped.Value?.Value ?? 0;
    static readonly AsyncLocal<System.Runtime.CompilerServices.StrongBox<int>?> _skipped = new();

    /// <summary>Where the printer writes its jobs (watched by CaptureService.WatchPrinter).</summary>
    public static string Folder => Path.Combine(Library.AppPaths.DataDir, "printer");

    /// <summary>The first maxPages pages at dpi, the longer side at most maxSide pixels.</summary>
    public static Task<IReadOnlyList<BitmapSource>> RenderPdfAsync(string path, int dpi, int maxPages, int maxSide)
    {
        // Set here, outside the async part, so the caller's flow holds the box it reads after the await.
        var skipped = _skipped.Value = new();
        return RenderAsync(path, dpi, maxPages, maxSide, skipped);
    }

    static async Task<IReadOnlyList<BitmapSource>> RenderAsync(string path, int dpi, int maxPages, int maxSide, System.Runtime.CompilerServices.StrongBox<int> skipped)
    {
        var pdf = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));
        var count = (int)Math.Min(pdf.PageCount, (uint)Math.Max(0, maxPages));
        skipped.Value = (int)pdf.PageCount - count;
        var pages = new List<BitmapSource>();
        for (uint i = 0; i < count; i++)
        {
            using var page = pdf.GetPage(i);
            // Page sizes are in 96-dpi units.
            var scale = Math.Min(dpi / 96.0, maxSide / Math.Max(page.Size.Width, page.Size.Height));
            using var stream = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, page.Size.Width * scale),
                DestinationHeight = (uint)Math.Max(1, page.Size.Height * scale),
            });
            var frame = BitmapFrame.Create(stream.AsStream(), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            pages.Add(frame);
        }
        return pages;
    }

    /// <summary>Adds the "Solvivan" printer (PDF driver, printing into <see cref="Folder"/>); asks for
    /// administrator approval. True when it was added.</summary>
    public static bool InstallElevated()
    {
        Directory.CreateDirectory(Folder);
        var port = Path.Combine(Folder, "job.pdf").Replace("'", "''");
        var script = $"Add-PrinterPort -Name '{port}' -ErrorAction SilentlyContinue; " +
                     $"Add-Printer -Name 'Solvivan' -DriverName 'Microsoft Print To PDF' -PortName '{port}'";
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
