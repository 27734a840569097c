/*
 * The window loads a video's word-level transcript and shows each word as a tagged Run in a
 * read-only rich text box. The user marks words as removed by selecting them, by pressing keys or
 * with the filler filter. The set of removed indices drives both the strike-through styling and
 * the kept time ranges from TextCut.KeepRanges, whose total length feeds the status line. Making
 * the video first re-reads the clip length, then cuts the file to the kept ranges. It then remaps
 * the surviving words onto the new timeline, groups them into sentences and writes an .srt file
 * and saved words next to the output.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Clip.Ai;
using Clip.Ui;

namespace Clip.Video;

/// <summary>Edit a talking-head video by its words.
/// The transcript is shown as text; the words you want to drop
/// are cut out of the finished video, and the rest plays continuously. 
/// Removing a phrase from the script removes those seconds from the video.</summary>
public sealed class TextEditWindow : Window
{
    private readonly string _video;
    private readonly List<TranscriptWord> _words;
    /// <summary>
    /// Indices into _words that are cut; as a set, cutting the same word twice leaves one entry, so
    /// the count in the status line stays right.
    /// </summary>
    private readonly HashSet<int> _removed = new();
    /// <summary>
    /// _runs[i] is the Run for word i, filled in the constructor loop; Style, Select and Selected
    /// all rely on this index match.
    /// </summary>
    private readonly List<Run> _runs = new();
    private readonly MediaElement _player = new()
    {
        LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual,
        Volume = 1, MaxHeight = 260,
    };
    private readonly Func<string, Task>? _done;
    /// <summary>
    /// Zero until the player opens the media or MakeAsync reads the clip; while it is zero,
    /// Duration falls back to the transcript.
    /// </summary>
    private TimeSpan _duration;
    internal RichTextBox Text { get; }
    internal CheckBox ShortenPauses { get; }
    internal TextBlock Status { get; }
    internal Button MakeButton { get; }
    internal IReadOnlyCollection<int> Removed => _removed;
    /// <summary>Where the last successful “Make the video” wrote its result, so
    /// the caller can point at the file when the window is finally closed.</summary>
    internal string? LastOutput { get; private set; }

    public TextEditWindow(string video, Func<string, Task>? done = null)
    {
        _video = video;
        _done = done;
        _words = Transcriber.LoadWords(video);
        Title = "Edit by text: " + Path.GetFileNameWithoutExtension(video);
        Width = 820;
        Height = Math.Min(820, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Dress(this);

        Text = new RichTextBox
        {
            IsReadOnly = true, IsReadOnlyCaretVisible = true, BorderThickness = new Thickness(0),
            FontSize = 18, Padding = new Thickness(18, 12, 18, 12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, AutoWordSelection = true,
        };
        var para = new Paragraph { LineHeight = 30 };
        for (int i = 0; i < _words.Count; i++)
        {
            // Tag carries the word index, so WordAt and Selected can map text back to words; the
            // trailing space keeps words apart on screen.
            var run = new Run(_words[i].Text + " ") { Tag = i };
            _runs.Add(run);
            para.Inlines.Add(run);
            // Keep pauses visible as line breaks.
            if (i + 1 < _words.Count && (_words[i + 1].Start - _words[i].End).TotalSeconds > 1.5)
                para.Inlines.Add(new LineBreak());
        }
        Text.Document = new FlowDocument(para) { PagePadding = new Thickness(0) };
        Text.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Delete or Key.Back) { Cut(Selected()); e.Handled = true; }
            // With no selection, the second argument is true and every cut word comes back; with a
            // selection, only the selected words are restored.
            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) { Restore(Selected(), Selected().Count == 0); e.Handled = true; }
        };
        // Clicking a word previews it in the video.
        Text.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // A non-empty selection means the user dragged over words, so only a plain click seeks
            // to the word's start and plays.
            if (!Text.Selection.IsEmpty) return;
            int? i = WordAt(Text.CaretPosition);
            if (i is { } n) { _player.Position = _words[n].Start; _player.Play(); }
        };

        Button Btn(string s, string tip, Action a)
        {
            var b = new Button { Content = s, ToolTip = tip, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
            b.Click += (_, _) => a();
            return b;
        }
        Button cut = Btn("Cut selected words", "Or press Delete", () => Cut(Selected()));
        Button restore = Btn("Restore", "Bring the selected words back (Ctrl+Z)", () => Restore(Selected(), false));
        // Tests every word with TextCut.IsFiller and cuts all matches in one Cut call, so the
        // summary is refreshed once.
        Button filler = Btn("Remove ums", "Take out um, uh, erm and similar sounds", () =>
            Cut(Enumerable.Range(0, _words.Count).Where(i => TextCut.IsFiller(_words[i].Text)).ToList()));
        ShortenPauses = new CheckBox { Content = "Shorten long pauses", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        // The checkbox state is read inside Ranges, so toggling it changes the kept length shown.
        ShortenPauses.Click += (_, _) => Summary();
        MakeButton = Btn("Make the video", "Writes a new video without the cut words. The original stays as it is", async () => await MakeAsync());
        MakeButton.SetResourceReference(Control.BackgroundProperty, "Accent");
        MakeButton.Foreground = Brushes.White;

        Status = new TextBlock { Margin = new Thickness(18, 0, 18, 10), TextWrapping = TextWrapping.Wrap }.Follow();
        Status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");

        var tools = new WrapPanel { Margin = new Thickness(18, 10, 18, 8) };
        tools.Children.Add(cut); tools.Children.Add(restore); tools.Children.Add(filler); tools.Children.Add(ShortenPauses);

        var head = new DockPanel { Margin = new Thickness(18, 8, 18, 14) };
        DockPanel.SetDock(MakeButton, Dock.Right);
        head.Children.Add(MakeButton);
        head.Children.Add(new TextBlock { Text = "Select words and press Delete to cut them from the video. Click a word to hear it.", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

        var top = new DockPanel();
        var stack = new StackPanel
        {
            Children =
            {
                new Border { Background = Brushes.Black, Child = _player },
                tools, Status,
            },
        };
        DockPanel.SetDock(stack, Dock.Top); DockPanel.SetDock(head, Dock.Bottom);
        // Text is added last so that it takes the space left between the docked top stack and the
        // bottom head.
        top.Children.Add(stack); top.Children.Add(head); top.Children.Add(Text);
        Content = top;

        _player.Source = new Uri(video);
        // If NaturalDuration has no TimeSpan, the earlier value is kept and Duration may still
        // fall back to the transcript.
        _player.MediaOpened += (_, _) => { _duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : _duration; Summary(); };
        // With LoadedBehavior set to Manual the media opens on Play; pausing straight away leaves
        // it stopped at the start.
        Loaded += (_, _) => { _player.Play(); _player.Pause(); };
        Closed += (_, _) => _player.Close();

        if (_words.Count == 0)
            Status.Text = "This video has no transcript yet. Use Enhance → Transcribe first.";
        else Summary();
    }

    /// <summary>Which word a caret falls in or just before.</summary>
    private int? WordAt(TextPointer p)
    {
        // A caret inside a word's Run gives its index directly; at a boundary, the element just
        // after the caret is checked instead.
        if (p.Parent is Run { Tag: int i }) return i;
        if (p.GetAdjacentElement(LogicalDirection.Forward) is Run r && r.Tag is int j) return j;
        return null;
    }

    /// <summary>Selected word indices, in order.</summary>
    internal List<int> Selected()
    {
        TextSelection sel = Text.Selection;
        if (sel.IsEmpty) return new();
        // A run counts as selected if it overlaps the selection at all, so a partly selected word
        // is included; results follow word order because _runs does.
        return _runs.Where(r => r.ContentEnd.CompareTo(sel.Start) > 0 && r.ContentStart.CompareTo(sel.End) < 0)
            .Select(r => (int)r.Tag!).ToList();
    }

    /// <summary>Select a run of words.</summary>
    internal void Select(int from, int to) => Text.Selection.Select(_runs[from].ContentStart, _runs[to].ContentEnd);

    /// <summary>
    /// Each index is added and restyled, then the status is recomputed once; cutting an already cut
    /// word changes nothing.
    /// </summary>
    internal void Cut(IEnumerable<int> which) { foreach (int i in which) { _removed.Add(i); Style(i); } Summary(); }

    internal void Restore(IEnumerable<int> which, bool all)
    {
        // The removed set is copied before the loop, because removing from a HashSet while
        // enumerating it would throw.
        foreach (int i in all ? _removed.ToList() : which.ToList()) { _removed.Remove(i); Style(i); }
        Summary();
    }

    private void Style(int i)
    {
        Run r = _runs[i];
        // The style is derived from set membership, which is why the same method serves both
        // cutting and restoring.
        bool cut = _removed.Contains(i);
        r.TextDecorations = cut ? TextDecorations.Strikethrough : null;
        if (cut) r.SetResourceReference(TextElement.ForegroundProperty, "Muted");
        else r.ClearValue(TextElement.ForegroundProperty);
    }

    /// <summary>Length of the video. The player is the accurate source; fall back
    /// to the transcript when it has not opened yet.</summary>
    private TimeSpan Duration =>
        _duration > TimeSpan.Zero ? _duration : _words.Count > 0 ? _words[^1].End + TimeSpan.FromSeconds(1) : TimeSpan.Zero;

    /// <summary>The segments that stay.</summary>
    internal List<(TimeSpan From, TimeSpan To)> Ranges() =>
        TextCut.KeepRanges(_words, _removed, Duration, ShortenPauses.IsChecked == true, 0.8);

    private void Summary()
    {
        if (_words.Count == 0) return;
        // Adds up the kept ranges; for example, ranges of 0–5 s and 8–20 s give 17 s, shown as
        // 0:17.
        TimeSpan kept = TimeSpan.FromSeconds(Ranges().Sum(r => (r.To - r.From).TotalSeconds));
        Status.Text = $"{_removed.Count} {(_removed.Count == 1 ? "word" : "words")} cut · {Fmt(Duration)} → {Fmt(kept)}";
    }

    /// <summary>
    /// 75 seconds prints as 1:15, and 3725 seconds as 1:02:05.
    /// </summary>
    private static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    /// <summary>Cut the video, write the transcript that goes with it, and let the
    /// caller carry on with the new file.</summary>
    internal async Task<string?> MakeAsync()
    {
        try
        {
            // Reads the real clip length so the last kept range ends at the true end of the video;
            // if this fails, the earlier Duration is used.
            var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(
                await Windows.Storage.StorageFile.GetFileFromPathAsync(_video));
            _duration = clip.OriginalDuration;
        }
        catch { }
        List<(TimeSpan From, TimeSpan To)> keep = Ranges();
        // An empty range list would produce no video, so the method stops here before disabling
        // the window.
        if (keep.Count == 0) { Status.Text = "Everything is cut: restore some words first."; return null; }
        // Blocks edits while the file is written; the finally block re-enables the window on
        // success and on failure.
        IsEnabled = false;
        Status.Text = "Making the video…";
        try
        {
            string edited = await AutoZoom.KeepRangesAsync(_video, keep, "edited");

            // The written transcript follows the same timeline, so captions line up.
            var mapped = Enumerable.Range(0, _words.Count).Where(i => !_removed.Contains(i))
                .Select(i => (w: _words[i], m: TextCut.Map(keep, _words[i].Start))).Where(x => x.m != null)
                .Select(x => new TranscriptWord(x.m!.Value, TextCut.Map(keep, x.w.End) ?? (x.m.Value + (x.w.End - x.w.Start)), x.w.Text))
                .ToList();
            // Words whose start TextCut.Map returns null are dropped above; a word whose end fails
            // to map gets its start plus its original length.
            List<TranscriptSegment> segs = Sentences(mapped);
            // The .srt file takes the output video's name, so it sits beside it.
            File.WriteAllText(Path.ChangeExtension(edited, ".srt"), Transcriber.ToSrt(segs));
            Transcriber.SaveWords(edited, segs);
            LastOutput = edited;
            Status.Text = $"Made {Path.GetFileName(edited)}.";
            // The callback is awaited inside the try, so an exception from it is shown in the
            // status line and the method returns null.
            if (_done != null) await _done(edited);
            return edited;
        }
        catch (Exception ex) { Status.Text = ex.Message; return null; }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Groups the remapped words into caption segments: a word ending in '.', '?' or '!' closes the
    /// segment after itself. A gap over 1 s, or 14 words already held, closes it before the next
    /// word. For example, 20 unpunctuated words with no gaps give segments of 14 and 6.
    /// </summary>
    private static List<TranscriptSegment> Sentences(List<TranscriptWord> words)
    {
        var segs = new List<TranscriptSegment>();
        var cur = new List<TranscriptWord>();
        void Flush()
        {
            if (cur.Count > 0)
                segs.Add(new TranscriptSegment(cur[0].Start, cur[^1].End, string.Join(" ", cur.Select(w => w.Text))) { Words = cur.ToList() });
            cur = new();
        }
        foreach (TranscriptWord w in words)
        {
            // Break where there is a real gap, or when a line gets long.
            if (cur.Count > 0 && ((w.Start - cur[^1].End).TotalSeconds > 1.0 || cur.Count >= 14)) Flush();
            cur.Add(w);
            if (w.Text.EndsWith('.') || w.Text.EndsWith('?') || w.Text.EndsWith('!')) Flush();
        }
        // Emits the trailing words that had no closing punctuation.
        Flush();
        return segs;
    }
}
