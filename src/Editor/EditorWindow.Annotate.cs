using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Share;
using Clip.Ui;
using Clip.Vision;

namespace Clip.Editor;

public partial class EditorWindow
{

    void Fx_Changed(object sender, RoutedEventArgs e)
    {
        // _loading skips changes that come from filling the controls, so loading a capture adds no
        // undo step.
        if (_loading || Surface is null) return;
        // BeginChange and Commit bracket every effect write, so one toggle or edit is a single
        // undo step.
        Surface.BeginChange();
        var fx = _doc.Page.Effects;
        fx.Border = FxBorder.IsChecked == true;
        fx.Shadow = FxShadow.IsChecked == true;
        fx.Rounded = FxRounded.IsChecked == true;
        fx.TornEdge = FxTorn.IsChecked == true;
        fx.Grayscale = FxGray.IsChecked == true;
        fx.WaveEdge = FxWave.IsChecked == true;
        fx.FadeEdge = FxFade.IsChecked == true;
        fx.Perspective = FxPerspective.IsChecked == true;
        fx.PageCurl = FxCurl.IsChecked == true;
        // Blank or whitespace-only text clears the caption and watermark instead of storing
        // spaces.
        fx.Caption = string.IsNullOrWhiteSpace(FxCaption.Text) ? null : FxCaption.Text;
        fx.Watermark = string.IsNullOrWhiteSpace(FxWatermark.Text) ? null : FxWatermark.Text;
        Surface.Commit();               // effects are part of undo history
    }

    void UpdateFxPreview()
    {
        try { FxPreview.Source = Renderer.Thumbnail(_doc, 600); }
        catch { /* no capture to preview */ }
    }

    // ---------------------------------------------------------------- Info panel

    void LoadMeta()
    {
        _loading = true;
        var m = _doc.Meta;
        TitleBox.Text = m.Ai.Title ?? "";
        CaptionBox.Text = m.Ai.Caption ?? "";
        TagsBox.Text = string.Join(", ", m.Tags);
        EntitiesText.Text = m.Ai.Entities.Count > 0 ? string.Join(" · ", m.Ai.Entities) : "";
        // Where this came from: the app, the window title, and when it was taken.
        SourceText.Text = $"{(m.App is { Length: > 0 } app ? app : "Unknown app")}\n{m.WindowTitle}\n{m.CapturedAt:f}";
        UrlText.Text = m.Url ?? "";
        OcrBox.Text = m.OcrText;
        _loading = false;
        Title = _doc.DisplayTitle + " · Solvivan";
        DocTitle.Text = _doc.DisplayTitle;

        // Subtitle under the title: the app (unless the title already names it) and when it was taken.
        string when = m.CapturedAt.Date == DateTime.Today ? $"{L.T("Today")} {m.CapturedAt:HH:mm}" :
                      m.CapturedAt.Date == DateTime.Today.AddDays(-1) ? $"{L.T("Yesterday")} {m.CapturedAt:HH:mm}" :
                      m.CapturedAt.Year != DateTime.Today.Year ? $"{m.CapturedAt:MMM d, yyyy}" : $"{m.CapturedAt:MMM d, HH:mm}";
        // The app name is left out when the title already contains it, compared
        // case-insensitively.
        bool showApp = m.App is { Length: > 0 } a && !DocTitle.Text.Contains(a, StringComparison.OrdinalIgnoreCase);
        DocSub.Text = showApp ? m.App + "  ·  " + when : when;
    }

    void Url_Click(object sender, MouseButtonEventArgs e)
    {
        // Only absolute http and https addresses are opened. Any other scheme or a malformed URL
        // does nothing.
        if (_doc.Meta.Url is { Length: > 0 } u && Uri.TryCreate(u, UriKind.Absolute, out var uri)
            && (uri.Scheme == "http" || uri.Scheme == "https"))
            Prompt.Shell(uri.ToString());
    }

    void Meta_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _doc.Meta.Ai.Title = TitleBox.Text.Trim();
        _doc.Meta.Ai.Caption = CaptionBox.Text.Trim();
        // Tags are split on commas and trimmed, empty entries are dropped, and case-insensitive
        // duplicates keep the first spelling.
        _doc.Meta.Tags = TagsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _dirty = true;
    }

    void RefreshInfo()
    {
        var size = Renderer.OutputSize(_doc);
        SizeText.Text = $"{size.Width} × {size.Height}";
        var redactions = _doc.Page.Objects.Where(o => o.Kind == ShapeKind.Redact)
            .GroupBy(o => o.Reason ?? "manual").Select(g => $"{g.Key} ×{g.Count()}").ToList();
        RedactionsText.Text = redactions.Count == 0 ? "None" : string.Join("\n", redactions);
    }

    void SetStatus(string s)
    {
        Status.Text = L.T(s);
        if (StatusPill is null) return;           // startup can set a status before the top bar builds
        // The check uses the untranslated text, so any status starting with "Ready" hides the pill
        // in every language.
        var show = !string.IsNullOrWhiteSpace(s) && !s.StartsWith("Ready", StringComparison.Ordinal);
        StatusPill.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Restarting the fade timer gives each new message its full display time.
        _statusFade.Stop();
        if (show) _statusFade.Start();
    }

    void DocTitle_Click(object sender, MouseButtonEventArgs e)
    {
        ShowSidePanel(true);
        InfoTab.IsChecked = true;
        TitleBox.Focus();
        TitleBox.SelectAll();
    }

    /// <summary>
    /// Keep the editable caption pinned under the picture. The picture's bounds are mapped into the caption canvas and
    /// the caption's position and width are fitted to them. Position and width are only re-applied when they actually change.
    /// </summary>
    void PlaceCaption()
    {
        // NaN means the caption has never been placed, since Canvas.GetLeft/GetTop and an unset
        // Width all read NaN. The half-pixel tolerance stops rounding noise from re-applying
        // values, which could set off another layout pass and call this again.
        bool Moved(double was, double now) => double.IsNaN(was) || System.Math.Abs(was - now) > 0.5;

        if (!IsLoaded || Surface.ActualWidth < 1 || CaptionLayer.ActualWidth < 1) return;
        Rect picInLayer;
        try { picInLayer = Surface.TransformToVisual(CaptionLayer).TransformBounds(new Rect(0, 0, Surface.ActualWidth, Surface.ActualHeight)); }
        catch (InvalidOperationException) { return; }   // not arranged yet, try again on the next layout change
        // The caption keeps a 16 px margin from both layer edges. For a picture spanning 10..1010
        // in a 900 px layer, left is 16, right is 884 and width is 868.
        double left = System.Math.Max(picInLayer.Left, 16);
        double right = System.Math.Min(picInLayer.Right, CaptionLayer.ActualWidth - 16);
        // The width never drops below 240, so under a narrow picture the caption can stick out
        // past it.
        double width = System.Math.Max(240, right - left);
        // The caption sits 12 px below the picture, but never closer than 44 px to the layer
        // bottom, so it stays visible under a tall picture.
        double top = System.Math.Min(picInLayer.Bottom + 12, CaptionLayer.ActualHeight - 44);
        if (Moved(Canvas.GetLeft(PicCaption), left) || Moved(Canvas.GetTop(PicCaption), top) || Moved(PicCaption.Width, width))
        {
            Canvas.SetLeft(PicCaption, left);
            Canvas.SetTop(PicCaption, top);
            PicCaption.Width = width;
        }
    }

    // ---------------------------------------------------------------- OCR / redaction

    /// <summary>False when the text couldn't be read.</summary>
    async Task<bool> RunOcrAsync()
    {
        try
        {
            SetStatus("Reading text on-device…");
            var (text, words) = await LocalVision.OcrAsync(_doc.Original);
            _doc.Meta.OcrText = text;
            _doc.Meta.OcrWords = words;
            OcrBox.Text = text;
            _dirty = true;
            // The word count is taken from the words returned by this OCR run.
            SetStatus($"Found {words.Count} words on-device.");
            return true;
        }
        catch (Exception ex) { SetStatus("OCR unavailable: " + ex.Message); return false; }
    }

    async void SmartRedact_Click(object sender, RoutedEventArgs e)
    {
        SmartRedactBtn.IsEnabled = false;
        try
        {
            // OCR runs only when no words are stored yet. Later runs reuse the words kept in the
            // metadata.
            if (_doc.Meta.OcrWords.Count == 0) await RunOcrAsync();
            var adds = SmartRedactAnnotations(SmartRedact.Find(_doc.Meta.OcrWords), RedactChoice);
            foreach (var face in await LocalVision.FindFacesAsync(_doc.Original))
                adds.Add(new Annotation { Kind = ShapeKind.Redact, X1 = face.Left, Y1 = face.Top, X2 = face.Right, Y2 = face.Bottom, Reason = "face", Redact = RedactChoice });
            // Faces go through the same overlap filter as text, so running Smart Redact twice
            // doesn't stack duplicates.
            adds = adds.Where(a => !AlreadyRedacted(a.Bounds)).ToList();
            Surface.AddAnnotations(adds);
            SetStatus(adds.Count > 0
                ? $"Smart Redact hid {adds.Count} item(s): {string.Join(", ", adds.GroupBy(a => a.Reason).Select(g => $"{g.Key} ×{g.Count()}"))}. Ctrl+Z to undo."
                : "Smart Redact: nothing sensitive found.");
        }
        catch (Exception ex) { SetStatus("Smart Redact failed: " + ex.Message); }
        finally { SmartRedactBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Call this BEFORE sending the capture anywhere — to the link server, a team, a chat. Unless private mode is off,
    /// it runs Smart Redact and then either hides what it found or asks what to do (redact / send as it is / back).
    /// </summary>
    internal async Task<bool> CheckBeforeSharingAsync(string where)
    {
        var mode = AiSettings.Load().PrivateMode;
        // Any mode other than "Off" and "Hide" falls through to asking the user.
        if (mode == "Off") return true;

        if (_doc.Meta.OcrWords.Count == 0 && !await RunOcrAsync())
            return Prompt.Ask(this, $"Text couldn't be read on-device, so this capture wasn't checked for sensitive content before sending to {where}.\n\nSend it anyway?",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        var hits = SmartRedact.Find(_doc.Meta.OcrWords);
        // Sharing always uses blackout, whatever redaction style the editor currently has.
        var adds = SmartRedactAnnotations(hits, RedactStyle.Blackout).Where(a => !AlreadyRedacted(a.Bounds)).ToList();
        if (adds.Count == 0) return true;        // nothing sensitive, share as-is

        if (mode == "Hide")
        {
            // Hide automatically: treat it exactly like "Yes, redact". One undo brings it all back if it was wrong.
            var what = Privacy.Describe(hits.Where(h => adds.Any(a => a.Bounds.IntersectsWith(h.Box))));
            Surface.AddAnnotations(adds);
            SetStatus($"Hid {what} before sending to {where} · Ctrl+Z to undo");
            Toast.Show("🔒 Solvivan hid " + what + " before sharing.", 3000);
            return true;
        }

        var counts = string.Join(", ", adds.GroupBy(a => a.Reason).Select(g => $"{g.Count()} {g.Key}"));
        var answer = Prompt.Ask(this, $"Before sending to {where}: this capture shows {counts}.\n\nRedact them first?\n\nYes = black them out and share · No = share as it is · Cancel = don't share",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        // Cancel is the only answer that stops the share. No shares the capture with nothing
        // added.
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.Yes)
        {
            Surface.AddAnnotations(adds);
            SetStatus("Redacted " + counts + " before sharing.");
        }
        return true;
    }

    /// <summary>
    /// One redaction over each matched box, labelled with its category so the Redactions panel can group them.
    /// Pixelated unless another style is given.
    /// </summary>
    public static List<Annotation> SmartRedactAnnotations(IEnumerable<RedactHit> hits, RedactStyle style = RedactStyle.Pixelate) => hits.Select(h => new Annotation
    {
        Kind = ShapeKind.Redact, X1 = h.Box.Left, Y1 = h.Box.Top, X2 = h.Box.Right, Y2 = h.Box.Bottom, Reason = h.Category, Redact = style
    }).ToList();

    /// <summary>
    /// Simplify: collapse each line of text into bars, keeping its height and where it is. Non-destructive — the
    /// real words stay in the capture and come back with Ctrl+Z.
    /// </summary>
    async void SimplifyText_Click(object sender, RoutedEventArgs e)
    {
        if (_doc.Meta.OcrWords.Count == 0) await RunOcrAsync();
        // Bars are built from all stored words, including ones already under a redaction.
        var bars = SimplifyBars(_doc.Meta.OcrWords);
        Surface.AddAnnotations(bars);
        SetStatus($"Simplified {bars.Count} text runs. Ctrl+Z to undo.");
    }

    /// <summary>Redaction bars per line of text: as tall as the text, as long as each run of words, where the text was.</summary>
    public static List<Annotation> SimplifyBars(IEnumerable<OcrWord> words)
    {
        var bars = new List<Annotation>();
        // Words are grouped by their OCR line number and then walked left to right, so the bars
        // follow reading order within each line.
        foreach (var line in words.GroupBy(w => w.Line))
        {
            var run = Rect.Empty;
            // NaN is never read, because the gap check only runs once the run holds a word, and by
            // then the first word has set previousRight.
            double previousRight = double.NaN;
            var typicalHeight = line.Average(w => w.H);
            foreach (var w in line.OrderBy(w => w.X))
            {
                // A wide gap (a different column / cell) starts a new bar rather than stretching one across the page.
                if (!run.IsEmpty && w.X - previousRight > typicalHeight * 1.6) { bars.Add(SimplifyBar(run)); run = Rect.Empty; }
                run.Union(w.Rect);
                previousRight = w.X + w.W;
            }
            // The last run of each line has no gap after it, so it is flushed here.
            if (!run.IsEmpty) bars.Add(SimplifyBar(run));
        }
        return bars;
    }

    /// <summary>True if the new redaction would cover (almost) something we've already hidden.</summary>
    bool AlreadyRedacted(Rect r) => _doc.Page.Objects.Any(o =>
    {
        if (o.Kind != ShapeKind.Redact) return false;
        var i = Rect.Intersect(o.Bounds, r);
        // A match needs more than 60% of the new box's area already covered by one existing
        // redaction. A 100×20 box (2000) overlapped by 1300 is skipped; 1100 is not. A zero-area
        // box never counts as redacted.
        return !i.IsEmpty && i.Width * i.Height > r.Width * r.Height * 0.6;
    });

    async Task<bool> RunAi(Button? button, string busy, Func<Task> action)
    {
        // Without a button (the automatic describe), an unconfigured AI fails silently instead of
        // opening Settings.
        if (!_ai.Configured) { if (button is not null) Dialogs.Settings(this, _service); return false; }
        if (button is not null) button.IsEnabled = false;
        SetStatus(busy);
        try { await action(); return true; }
        catch (Exception ex) { SetStatus(ex.Message); return false; }
        finally { if (button is not null) button.IsEnabled = true; }
    }

    /// <summary>Fill in title, caption, tags and entities with AI, without a button.</summary>
    public Task AutoDescribeAsync() => DescribeAsync();
    async void Describe_Click(object sender, RoutedEventArgs e) => await DescribeAsync(DescribeBtn);

    Task<bool> DescribeAsync(Button? button = null) => RunAi(button, $"{_ai.Name}: describing this capture…", async () =>
    {
        var d = await _ai.DescribeAsync(_doc);
        _doc.Meta.Ai.Title = d.Title;
        _doc.Meta.Ai.Caption = d.Caption;
        _doc.Meta.Ai.Entities = d.Entities;
        _doc.Meta.Ai.Model = _ai.Name;
        _doc.Meta.Ai.GeneratedAt = DateTime.Now;
        // New tags are merged after the existing ones. Duplicates differing only in case keep the
        // first spelling.
        _doc.Meta.Tags = _doc.Meta.Tags.Concat(d.Tags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // LoadMeta raises _loading while it fills the boxes, so Meta_Changed doesn't write the
        // same values back.
        LoadMeta();
        _dirty = true;                           // the search index needs to see the new title/caption/tags
        Save(quiet: true);
        SetStatus("Title, caption, tags and entities added and indexed for search.");
    });

    async void AiRedact_Click(object sender, RoutedEventArgs e) => await RunAi(AiRedactBtn, $"{_ai.Name}: looking for sensitive content…", async () =>
    {
        if (_doc.Meta.OcrWords.Count == 0) await RunOcrAsync();
        var items = await _ai.FindSensitiveAsync(_doc);
        var adds = new List<Annotation>();
        var missed = new List<string>();
        foreach (var item in items)
        {
            var hits = SmartRedact.Locate(_doc.Meta.OcrWords, item.Text);
            if (hits.Count == 0) { missed.Add(item.Text); continue; }            // not found among the OCR words, so it can't be placed
            adds.AddRange(hits.Where(b => !AlreadyRedacted(b)).Select(b => new Annotation
            {
                Kind = ShapeKind.Redact, X1 = b.Left, Y1 = b.Top, X2 = b.Right, Y2 = b.Bottom,
                Reason = "ai:" + item.Category, Redact = RedactChoice
            }));
        }
        Surface.AddAnnotations(adds);
        SetStatus($"AI Redact: {items.Count} sensitive item(s) found, {adds.Count} new area(s) hidden" +
                  (missed.Count > 0 ? $"; {missed.Count} couldn't be located, check manually." : "."));
    });

    async void BugReport_Click(object sender, RoutedEventArgs e) => await RunAi(BugBtn, "Drafting a bug report…", async () =>
    {
        var report = await _ai.BugReportAsync(_doc);
        SetStatus("Bug report ready.");
        Dialogs.ShowText(this, "Bug report", report);
    });

    // ---------------------------------------------------------------- Save / export

    public bool Save(bool quiet = false)
    {
        try
        {
            // A capture with no file path gets a new path derived from its capture time.
            var path = _doc.FilePath ?? AppPaths.NewCapturePath(_doc.Meta.CapturedAt, ".clip");
            ClipFile.Save(_doc, path);
            // The library is updated on every save, including quiet ones, so search sees the
            // change straight away.
            _library.Upsert(_doc);                // keep the library current for Gallery / AI search without restarting
            _dirty = false;
            Title = _doc.DisplayTitle + " · Solvivan";
            if (!quiet) SetStatus("Saved " + Path.GetFileName(path));
            Saved?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            // Quiet saves report failure only through the return value.
            if (!quiet) Prompt.Error(this, "Save failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Where the last Save As landed.</summary>
    internal string? LastSavedFile { get; private set; }

    internal void SaveAs()
    {
        // SaveAs stops here when the library save fails, so no external file is written without
        // the library copy.
        if (!Save()) return;   // the copy in the library has to exist no matter where the extra save goes

        // Default to Pictures (or the folder you last saved to), and suggest the last format you chose.
        var settings = AiSettings.Load();
        var folder = settings.LastSaveFolder is { Length: > 0 } g && Directory.Exists(g) ? g
                     : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var path = Prompt.SaveFile(this, ShareService.ExportFilter, AppPaths.FriendlyName(_doc.Meta.CapturedAt) + settings.LastSaveExt, folder);
        if (path is null) { SetStatus("Saved in the library. (Save as a file was cancelled.)"); return; }
        try
        {
            // .snagx keeps the editable document. Every other format is written from the flattened
            // picture, with redactions and effects burned in.
            if (path.EndsWith(".snagx", StringComparison.OrdinalIgnoreCase)) SnagxFormat.Export(_doc, path);
            else ShareService.Export(Renderer.Flatten(_doc), path, _doc.DisplayTitle);
        }
        catch (Exception ex) { Prompt.Error(this, "Couldn't save: " + ex.Message); return; }
        // The export is logged only after it succeeded, since a failure returns above.
        ShareService.Log(_library, _doc, "File", path);
        LastSavedFile = path;
        // Remember where it went and what format, so the next capture opens a save dialog already pointing there.
        settings = AiSettings.Load();
        settings.LastSaveFolder = Path.GetDirectoryName(path);
        settings.LastSaveExt = Path.GetExtension(path).ToLowerInvariant();
        settings.Save();
        SetStatus("Saved " + path);
        Toast.Show("Saved " + Path.GetFileName(path), 3000);
        // CloseAfterSave is read from the freshly loaded settings.
        if (settings.CloseAfterSave) Close();
    }

    void CopyImage() =>
        SetStatus(global::Clip.Ui.SafeClipboard.SetImage(Renderer.Flatten(_doc))
            ? "Image copied to clipboard (redactions and effects applied)."
            : global::Clip.Ui.SafeClipboard.Busy);

    void Share_Click(object sender, RoutedEventArgs e)
    {
        // Built at click time so the cloud folders and share-link options reflect the current setup.
        var menu = new ContextMenu { PlacementTarget = ShareBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The new menu is kept in ShareMenu, replacing whatever menu was stored there before.
        ShareMenu = menu;
        AddShare("Copy image\tCtrl+Shift+C", ShareCopyImage);
        AddShare("Copy as file (paste into chat / mail / Explorer)", ShareCopyFile);
        AddShare("Copy text", ShareCopyText);
        AddShare("Open text in Solvivan Text (edit, save, translate…)", ShareOpenInSolvivanText);
        menu.Items.Add(new Separator());
        AddShare("Export as PNG / JPG / PDF / GIF / TIFF…", ShareExport);
        AddShare("Print…", SharePrint);
        AddShare("Open with another app…", ShareOpenWith);
        menu.Items.Add(new Separator());
        foreach (var cloud in global::Clip.Share.CloudFolders.Detect())
            AddShare("Save to " + cloud.Name, () => SaveToCloudFolderAsync(cloud));
        AddShare("Email (Outlook / Mail draft with the picture)", ShareEmail);
        AddShare("Send to OneNote (copied. Paste with Ctrl+V)", ShareOneNote);
        AddShare("Pin to screen (float on top)", SharePin);
        AddShare("Share via Windows (Mail, Teams, Outlook, Nearby…)", ShareViaWindows);
        if (SolvivanLinks.CanShare) AddShare("Copy a share link (works for 30 days)", ShareCopyLink);
        // The team option appears only when a server address is set.
        if (!string.IsNullOrWhiteSpace(AiSettings.Load().ServerUrl)) AddShare("Create share link in a team collection…", ShareToTeam);
        AddShare("Send to Slack", ShareSlack);
        menu.IsOpen = true;

        void AddShare(string label, Func<Task> run)
        {
            // The menu closes without waiting for the share to finish; a failure shows in the status.
            menu.Items.Add(global::Clip.Ui.MenuIcons.Item(label, global::Clip.Ui.MenuIcons.For(label), async _ =>
            {
                try { await run(); }
                catch (Exception ex) { SetStatus(ex.Message); }
            }));
        }
    }

    void CopyText_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_doc.Meta.OcrText))
            SetStatus(global::Clip.Ui.SafeClipboard.SetText(_doc.Meta.OcrText)
                ? "Text copied."
                : global::Clip.Ui.SafeClipboard.Busy);
    }
}
