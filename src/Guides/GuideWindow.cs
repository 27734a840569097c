/*
 * Builds a window for editing a guide before it is exported: the constructor pairs each clip
 * document with a step and its own instruction box. The `_rows` list is the one ordered record
 * that every view and export reads. Move and remove buttons change `_rows` and then call
 * `Refresh`, which rebuilds the visible list from it. `Current` reads the edited title,
 * introduction and steps back, and the save paths turn that into Markdown through `GuideBuilder`,
 * Word through `OfficeWriter`, PDF pages drawn here, or HTML plus plain text on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;
using Clip.Share;
using Clip.Ui;

namespace Clip.Guides;

/// <summary>Lets the learner shape their guide: title, introduction, every step’s words, reorder or remove a step, then save or copy it.</summary>
public sealed class GuideWindow : Window
{
    /// <summary>
    /// One editable step: the document that gives its picture, the box holding its words, and a
    /// note that travels along unchanged.
    /// </summary>
    private sealed class Row
    {
        required public ClipDocument Doc;
        required public TextBox Instruction;
        /// <summary>
        /// No control edits the note; `Current` and `SaveWord` copy it straight from the step it
        /// was loaded with.
        /// </summary>
        public string? Note;
    }

    /// <summary>
    /// Row order here is the step order everywhere: the list display, `Instructions`, `StepDocs`,
    /// `Current` and every save or copy read it in sequence.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Holds one bordered row per step and is emptied and refilled by `Refresh`.
    /// </summary>
    private readonly StackPanel _list = new();
    private readonly string _folder;
    internal TextBox TitleBox { get; }
    internal TextBox IntroBox { get; }
    internal TextBlock Status { get; }

    /// <summary>The instruction text of each step, in order — for the tests and for saving.</summary>
    internal IReadOnlyList<string> Instructions => _rows.Select(r => r.Instruction.Text).ToList();
    /// <summary>The folder the guide was saved into.</summary>
    internal string Folder => _folder;
    /// <summary>
    /// The documents in their current order, which lines up with `Instructions`.
    /// </summary>
    internal IReadOnlyList<ClipDocument> StepDocs => _rows.Select(r => r.Doc).ToList();

    /// <summary>Give a field a stable name for UI automation; the tests drive it that way.</summary>
    private static TextBox Named(TextBox b, string name) { AutomationProperties.SetName(b, name); return b; }

    /// <summary>
    /// The number of documents sets the number of steps. Guide steps beyond that count are ignored,
    /// and missing ones get a default; with 3 documents and 2 guide steps, the third row reads
    /// "Step 3" and has no note.
    /// </summary>
    public GuideWindow(Guide guide, IReadOnlyList<ClipDocument> docs, string folder)
    {
        _folder = folder;
        Title = "Guide · Solvivan";
        Width = 760;
        // The height is 860 unless the work area minus 40 is smaller.
        Height = Math.Min(860, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Theme.Dress(this);

        TitleBox = new TextBox { Text = guide.Title, FontSize = 22, FontWeight = FontWeights.SemiBold, Padding = new Thickness(6, 4, 6, 4) };
        IntroBox = new TextBox { Text = guide.Intro, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(6, 4, 6, 4) };
        AutomationProperties.SetName(TitleBox, "Guide title");
        AutomationProperties.SetName(IntroBox, "Introduction");

        for (int i = 0; i < docs.Count; i++)
        {
            // Index i pairs docs[i] with guide.Steps[i], so both lists are assumed to be in the
            // same order.
            var step = i < guide.Steps.Count ? guide.Steps[i] : new GuideStep($"Step {i + 1}");
            _rows.Add(new Row
            {
                Doc = docs[i],
                Instruction = Named(new TextBox { Text = step.Instruction, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, FontSize = 15, Padding = new Thickness(6, 4, 6, 4) }, $"Step {i + 1}"),
                Note = step.Note,
            });
        }

        // Status shows hints, save results and the message of any failed button action.
        Status = L.Follow(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        Status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");

        // Every toolbar action goes through this wrapper, so an exception from a save or copy ends
        // up as text in Status instead of leaving the click handler.
        Button B(string text, string tip, Func<Task> act)
        {
            var b = new Button { Content = text, ToolTip = tip, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 5, 12, 5) };
            b.Click += async (_, _) => { try { await act(); } catch (Exception e) { Status.Text = e.Message; } };
            return b;
        }
        // `Task.Yield` returns control to the dispatcher before the work runs, so the click
        // finishes first; the copy itself still runs synchronously on the UI thread afterwards.
        var copy = B("Copy for Notion · Confluence · Docs", "Copies the guide with its pictures. Paste it into a wiki, a document or an email", async () => { await Task.Yield(); CopyRich(); });
        copy.SetResourceReference(Control.BackgroundProperty, "Accent");
        copy.Foreground = Brushes.White;
        var bottom = new DockPanel { Margin = new Thickness(16, 10, 16, 12), LastChildFill = true };
        // Each save button shows the file name its save method returns. The web page button passes
        // `SaveMarkdown`'s path to `Prompt.Shell` before reporting it.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                B("Word", "Save as a Word document", async () => { await Task.Yield(); Saved(SaveWord()); }),
                B("PDF", "Save as a PDF", async () => { await Task.Yield(); Saved(SavePdf()); }),
                B("Markdown", "Save as Markdown with the pictures next to it", async () => { await Task.Yield(); Saved(Path.ChangeExtension(SaveMarkdown(), ".md")); }),   // guide.md beside the web page
                B("Web page", "Save as a web page and open it", async () => { await Task.Yield(); var p = SaveMarkdown(); Prompt.Shell(p); Saved(p); }),
                copy,
            },
        };
        // The actions are docked right before Status is added, so Status, as the last child, fills
        // whatever width is left on the left.
        DockPanel.SetDock(actions, Dock.Right);
        bottom.Children.Add(actions);
        bottom.Children.Add(Status);
        var folderLink = new TextBlock { Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
        var open = new Hyperlink(new Run("Open the guide's folder"));
        open.Click += (_, _) => Prompt.Shell(_folder);
        folderLink.Inlines.Add(open);
        var header = new StackPanel { Margin = new Thickness(16, 14, 16, 6) };
        header.Children.Add(TitleBox);
        header.Children.Add(IntroBox);
        header.Children.Add(folderLink);

        // Only the step list scrolls; the header and the bottom bar stay put.
        var scroll = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 0, 16, 0) };
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // The header and bottom bar are added first so that the scroll viewer, added last, takes
        // the middle space.
        root.Children.Add(header);
        root.Children.Add(bottom);
        root.Children.Add(scroll);
        Content = root;

        // Builds the first version of the step list from `_rows`.
        Refresh();
        Status.Text = "Edit the words, move or remove steps, then save or copy it.";
    }

    private void Saved(string path) => Status.Text = "Saved " + Path.GetFileName(path);

    // ── Rebuild the step list ────────────────────────────────────────────────

    private void Refresh()
    {
        // Let go of the instruction boxes first: WPF will not let one control have two parents, and
        // rebuilding is about to re-parent the very same fields.
        foreach (var r in _rows)
            if (r.Instruction.Parent is Panel p) p.Children.Remove(r.Instruction);
        // The old rows hold only throwaway thumbnails, badges and buttons, so clearing them after
        // detaching the instruction boxes loses no edits.
        _list.Children.Clear();
        for (int i = 0; i < _rows.Count; i++)
        {
            // index is a per-iteration copy, so each button's lambda swaps or removes the row at
            // the position it had when this pass was built.
            var r = _rows[i]; int index = i;

            // The thumbnail is flattened again on every rebuild, so a move or remove re-renders
            // every step's picture.
            var thumb = new System.Windows.Controls.Image
            {
                Source = global::Clip.Render.Renderer.Flatten(r.Doc), Width = 180, MaxHeight = 120,
                Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top,
            };
            var number = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 2, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = (i + 1).ToString(CultureInfo.InvariantCulture), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            number.SetResourceReference(Border.BackgroundProperty, "Accent");

            // Every small button runs its change and then rebuilds the list, which renumbers the
            // badges, resets the enabled states and recaptures indices; a second click before a
            // rebuild would use old positions.
            Button Small(string t, string tip, bool enabled, Action a)
            {
                var b = new Button { Content = t, ToolTip = tip, IsEnabled = enabled, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 4, 0) };
                AutomationProperties.SetName(b, tip);
                b.Click += (_, _) => { a(); Refresh(); };
                return b;
            }
            // Up is off for the first row, down for the last, and Remove whenever only one step is
            // left, so the guide never becomes empty. With 3 rows, up on index 2 swaps rows 1 and
            // 2.
            var moves = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    Small("↑", "Move up", index > 0, () => (_rows[index - 1], _rows[index]) = (_rows[index], _rows[index - 1])),
                    Small("↓", "Move down", index < _rows.Count - 1, () => (_rows[index + 1], _rows[index]) = (_rows[index], _rows[index + 1])),
                    Small("Remove", "Remove this step", _rows.Count > 1, () => _rows.RemoveAt(index)),
                },
            };

            var body = new StackPanel();
            body.Children.Add(r.Instruction);
            body.Children.Add(moves);

            // Columns: badge (auto width), instruction and buttons (the remaining width),
            // thumbnail (auto width).
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // left keeps the default column 0, so only body and thumb need a column set.
            var left = new StackPanel { Orientation = Orientation.Horizontal, Children = { number } };
            Grid.SetColumn(body, 1); Grid.SetColumn(thumb, 2);
            thumb.Margin = new Thickness(12, 0, 0, 0);
            grid.Children.Add(left); grid.Children.Add(body); grid.Children.Add(thumb);

            // Only a bottom border is drawn, which gives a single separating line under each step.
            var row = new Border { Child = grid, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 4) };
            row.SetResourceReference(Border.BorderBrushProperty, "Line");
            _list.Children.Add(row);
        }
    }

    // ── Read the edited guide back ───────────────────────────────────────────

    internal Guide Current() => new(TitleBox.Text.Trim(), IntroBox.Text.Trim(), _rows.Select(r => new GuideStep(r.Instruction.Text.Trim(), r.Note)).ToList());
    /// <summary>
    /// Documents in the same order as the steps in `Current`, so `GuideBuilder` can pair them by
    /// position.
    /// </summary>
    private List<ClipDocument> Docs() => _rows.Select(r => r.Doc).ToList();

    // ── Saving ───────────────────────────────────────────────────────────────

    internal string SaveMarkdown() => GuideBuilder.Write(Current(), Docs(), _folder);

    /// <summary>
    /// Each block heading is prefixed with its current position, such as "Step 2. Click Save". The
    /// picture is flattened fresh, and the note is passed as stored. The fixed name guide.docx is
    /// written into the guide folder, which is created first if needed.
    /// </summary>
    internal string SaveWord()
    {
        var guide = Current();
        var blocks = _rows.Select((r, i) => new DocBlock($"Step {i + 1}. {r.Instruction.Text.Trim()}", r.Note,
            global::Clip.Render.Renderer.Flatten(r.Doc))).ToList();
        var path = Path.Combine(_folder, "guide.docx");
        Directory.CreateDirectory(_folder);
        OfficeWriter.Docx(path, guide.Title, guide.Intro, blocks);
        return path;
    }

    /// <summary>
    /// Draws each page as a 1240×1754 bitmap at 96 dpi with a 90-pixel margin, then hands the
    /// bitmaps to `PdfWriter.Images` to write guide.pdf.
    /// </summary>
    internal string SavePdf()
    {
        var guide = Current();
        var pages = new List<System.Windows.Media.Imaging.BitmapSource>();
        // page, dc and y are shared by the local functions below. y is the next free vertical
        // position on the current page.
        DrawingVisual? page = null; DrawingContext? dc = null;
        double y = 90;

        // Closes and keeps any open page before starting a white one, resetting y to the top
        // margin.
        void NewPage()
        {
            Finish();
            page = new DrawingVisual();
            dc = page.RenderOpen();
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 1240, 1754));
            y = 90;
        }
        // Does nothing while no page is open, so the first `NewPage` has nothing to flush.
        void Finish()
        {
            if (page is null) return;
            dc!.Close();
            var bmp = new RenderTargetBitmap(1240, 1754, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(page);
            bmp.Freeze();
            pages.Add(bmp);
            page = null;
        }
        Typeface Plain() => new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        Typeface Bold() => new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // 1060 is the page width less the two 90-pixel margins, so text wraps inside them.
        FormattedText Text(string s, double size, Typeface t, Brush b) => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, t, size, b, 1.0) { MaxTextWidth = 1060 };

        NewPage();
        var title = Text(guide.Title, 44, Bold(), Brushes.Black);
        dc!.DrawText(title, new System.Windows.Point(90, y)); y += title.Height + 16;
        // `Current` trims the introduction, so one made only of whitespace is left out along with
        // its 36-pixel gap.
        if (guide.Intro.Length > 0)
        {
            var intro = Text(guide.Intro, 22, Plain(), Brushes.DimGray);
            dc.DrawText(intro, new System.Windows.Point(90, y)); y += intro.Height + 36;
        }

        var accent = new SolidColorBrush(Color.FromRgb(0, 113, 227));
        for (int i = 0; i < _rows.Count; i++)
        {
            var img = global::Clip.Render.Renderer.Flatten(_rows[i].Doc);
            // The picture is scaled down to fit 1060 wide, keeping its shape. A 2000×1500 picture
            // becomes 1060×795; narrower pictures keep their own width.
            double w = Math.Min(1060, img.PixelWidth), h = img.PixelHeight * w / img.PixelWidth;
            // If it is still taller than 1454, it is fitted to that height instead. For 800×2000:
            // w=800, h=2000, so h becomes 1454 and w becomes 800×1454/2000≈582.
            if (h > 1454) { h = 1454; w = img.PixelWidth * h / img.PixelHeight; }
            var step = Text(_rows[i].Instruction.Text.Trim(), 26, Bold(), Brushes.Black);
            // The step text starts at x=150, so 1000 wide ends at 1150, the right margin.
            step.MaxTextWidth = 1000;
            // The heading, the 20-pixel gap and the picture are placed together: if they would
            // pass 1664 (the page height less the bottom margin), a new page starts first.
            if (y + step.Height + 20 + h > 1664) NewPage();
            // The badge is a circle of radius 20 centred at (110, y+18), and the number is centred
            // on that point.
            dc!.DrawEllipse(accent, null, new System.Windows.Point(110, y + 18), 20, 20);
            var num = Text((i + 1).ToString(CultureInfo.InvariantCulture), 22, Bold(), Brushes.White);
            dc.DrawText(num, new System.Windows.Point(110 - num.Width / 2, y + 18 - num.Height / 2));
            dc.DrawText(step, new System.Windows.Point(150, y));
            // Moves down at least 40, the circle's diameter, so a one-line heading still clears
            // the badge.
            y += Math.Max(40, step.Height) + 14;
            // The frame sits one pixel outside the picture on every side.
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(225, 227, 232)), 2), new Rect(89, y - 1, w + 2, h + 2));
            dc.DrawImage(img, new Rect(90, y, w, h));
            y += h + 48;
        }
        // Adds the last page, which no later `NewPage` would close.
        Finish();

        var path = Path.Combine(_folder, "guide.pdf");
        Directory.CreateDirectory(_folder);
        File.WriteAllBytes(path, PdfWriter.Images(pages));
        return path;
    }

    // ── Copying for the wiki ─────────────────────────────────────────────────

    internal string CopyRich()
    {
        // Builds HTML with embedded pictures and a plain numbered list side by side; the plain
        // text has no pictures.
        var guide = Current();
        var html = new System.Text.StringBuilder();
        var plain = new System.Text.StringBuilder();
        html.Append($"<h1>{System.Net.WebUtility.HtmlEncode(guide.Title)}</h1>");
        if (guide.Intro.Length > 0) html.Append($"<p>{System.Net.WebUtility.HtmlEncode(guide.Intro)}</p>");
        plain.Append(guide.Title + "\n\n" + (guide.Intro.Length > 0 ? guide.Intro + "\n\n" : ""));

        html.Append("<ol>");
        for (int i = 0; i < _rows.Count; i++)
        {
            var img = global::Clip.Render.Renderer.Flatten(_rows[i].Doc);
            // Pictures wider than 1000 are scaled evenly to that width, so 2000×1200 becomes
            // 1000×600. The width attribute then reads the scaled size.
            if (img.PixelWidth > 1000)
                img = new TransformedBitmap(img, new ScaleTransform(1000.0 / img.PixelWidth, 1000.0 / img.PixelWidth));
            // Pictures on a clipboard are passed as a picture (PNG), not as a link that only works on this machine.
            var b64 = Convert.ToBase64String(Model.ClipFile.EncodePng(img));
            var step = System.Net.WebUtility.HtmlEncode(_rows[i].Instruction.Text.Trim());
            html.Append($"<li><p><b>{step}</b></p><p><img src=\"data:image/png;base64,{b64}\" alt=\"Step {i + 1}\" width=\"{img.PixelWidth}\"></p></li>");
            plain.Append($"{i + 1}. {_rows[i].Instruction.Text.Trim()}\n");
        }
        html.Append("</ol>");

        // The clipboard item carries both forms, so a paste target that does not read HTML still
        // gets the numbered text.
        var data = new DataObject();
        data.SetData(DataFormats.Html, ClipboardHtml(html.ToString()));
        data.SetText(plain.ToString());
        // Tries up to ten times, 60 ms apart, because `SetDataObject` throws `COMException` when
        // the clipboard cannot be opened. Passing true keeps the data on the clipboard after this
        // application exits.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try { System.Windows.Clipboard.SetDataObject(data, true); break; }
            catch (System.Runtime.InteropServices.COMException) { System.Threading.Thread.Sleep(60); }
        }
        Status.Text = "Copied: paste it into Notion, Confluence, Google Docs, Word or an email.";
        // The HTML fragment is returned without the clipboard header.
        return html.ToString();
    }

    /// <summary>The HTML clipboard format, which has to say where the HTML starts and ends.</summary>
    internal static string ClipboardHtml(string fragment)
    {
        // D10 pads each offset to ten digits, so the header has the same length whether it holds
        // zeros or the real offsets; that lets `start` be measured with zeros.
        const string head = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // The offsets count UTF-8 bytes, not characters, so "é" counts as 2. The header is 105
        // bytes, so start is 105.
        int start = System.Text.Encoding.UTF8.GetByteCount(string.Format(CultureInfo.InvariantCulture, head, 0, 0, 0, 0));
        // The opening tags are 32 bytes, so the fragment begins at 137.
        int frag = start + System.Text.Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        // A fragment of "<p>é</p>" is 9 bytes, which puts the fragment end at 146.
        int fragEnd = frag + System.Text.Encoding.UTF8.GetByteCount(fragment);
        // Adding the 32 bytes of closing tags gives an end of 178 in that example.
        int end = fragEnd + System.Text.Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");
        return string.Format(CultureInfo.InvariantCulture, head, start, end, frag, fragEnd)
            + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
    }
}
