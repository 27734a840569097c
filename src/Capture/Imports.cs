using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Setup;
using Clip.Text;
using Clip.Ui;
using Clip.Video;
using Clip.Vision;

namespace Clip;

/// <summary>Opening captures, and bringing pictures in from PDFs and the virtual printer.</summary>
public sealed partial class CaptureService
{
    public EditorWindow OpenEditor(ClipDocument doc)
    {
        var editor = new EditorWindow(doc, Library, Ai, this);
        editor.Saved += (_, _) => NotifyLibraryChanged();
        editor.Show();
        editor.Activate();
        return editor;
    }

    /// <summary>A new capture from elsewhere (a template, an import): saved, listed, opened.</summary>
    public EditorWindow SaveNewAndOpen(ClipDocument doc)
    {
        SaveNew(doc);
        return OpenEditor(doc);
    }

    /// <summary>Text in Solvivan Text.</summary>
    public TextWindow OpenText(string text, string title, string? path = null)
    {
        var window = new TextWindow(text, title, path);
        window.Show();
        window.Activate();
        return window;
    }


    /// <summary>Thumbnails for the videos and GIFs that have none yet.</summary>
    public async Task EnsureMediaThumbsAsync()
    {
        foreach (var kind in new[] { "video", "gif" })
            foreach (var item in Library.Search("", 5000, kind))
                if (!File.Exists(AppPaths.ThumbPath(item.Id)) && File.Exists(item.Path))
                    try { await VideoWindow.SaveThumb(item.Id, item.Path); } catch { }
        NotifyLibraryChanged();
    }

    /// <summary>Each page of a PDF as a capture of its own, its text searchable; returns the pages added.</summary>
    public async Task<int> ImportPdfAsync(string path, string app)
    {
        var pages = await PrinterCapture.RenderPdfAsync(path, 192, 200, 4000);
        var title = Path.GetFileNameWithoutExtension(path);
        foreach (var page in pages)
        {
            var doc = new ClipDocument { Original = page };
            doc.Meta.App = app;
            doc.Meta.WindowTitle = title;
            if (LocalVision.OcrAvailable)
                try { (doc.Meta.OcrText, doc.Meta.OcrWords) = await LocalVision.OcrAsync(page); }
                catch (InvalidOperationException) { }
            SaveNewAndOpen(doc);
        }
        return pages.Count;
    }

    private FileSystemWatcher? _printer;

    /// <summary>Print jobs taken from the watched folder.</summary>
    public int PrintedJobs { get; private set; }

    /// <summary>Watches the folder the "Solvivan" printer writes its PDF jobs to; each job becomes
    /// captures marked "Printed".</summary>
    public void WatchPrinter(string folder)
    {
        Directory.CreateDirectory(folder);
        _printer?.Dispose();
        _printer = new FileSystemWatcher(folder, "*.pdf") { EnableRaisingEvents = true };
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        async Task Take(string path)
        {
            // The printer may still be writing: wait until the file can be read whole.
            for (var i = 0; i < 50; i++)
            {
                try { using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) break; }
                catch (IOException) { await Task.Delay(200); }
            }
            try
            {
                await ImportPdfAsync(path, "Printed");
                PrintedJobs++;
            }
            catch (Exception ex) { Toast.Show("The printed page could not be read: " + ex.Message, 4000); }
            // The printer writes every job to the same file: gone (read or not), the next job is created anew.
            finally { try { File.Delete(path); } catch (IOException) { } }
        }
        _printer.Created += (_, e) => dispatcher.InvokeAsync(() => Take(e.FullPath));
        // A job printed while Solvivan was closed.
        foreach (var job in Directory.GetFiles(folder, "*.pdf")) dispatcher.InvokeAsync(() => Take(job));
    }

    /// <summary>Moves the captures folder; with <paramref name="moveFiles"/> the captures go along.</summary>
    public void MoveLibrary(string folder, bool moveFiles)
    {
        var left = MoveLibrary(Library, folder, moveFiles);
        NotifyLibraryChanged();
        if (left.Count > 0)
            Toast.Show(left.Count + " file(s) stayed where they were, since the new folder already holds one of the same name: " + left[0], 4000);
    }

    /// <summary>The move itself: each file goes over and its row follows it (same id, so its details,
    /// shares and thumbnail stay). Returns the files left behind because the target already held one.</summary>
    internal static List<string> MoveLibrary(ClipLibrary library, string folder, bool moveFiles)
    {
        var old = AppPaths.CapturesDir;
        var left = new List<string>();
        Directory.CreateDirectory(folder);
        if (moveFiles && Directory.Exists(old)
            && !string.Equals(Path.GetFullPath(old).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            foreach (var file in Directory.EnumerateFiles(old, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(folder, Path.GetRelativePath(old, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                if (File.Exists(to)) { left.Add(file); continue; }
                File.Move(file, to);
                library.MovePath(file, to);
            }
        AppPaths.CapturesDir = folder;
        var s = AiSettings.Load();
        s.CapturesFolder = folder;
        s.Save();
        library.Reindex();
        return left;
    }
}
