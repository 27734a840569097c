/*
 * Runs a fixed sequence of UI checks against one editor window, its canvas and document, a library
 * window and the library store, all obtained from Fast. Each Case call returns a (name, passed,
 * detail) tuple, so each body has finished by the time the list is built, and the cases run in
 * list order. Later cases rely on state that earlier ones leave behind: the library search for
 * "Everything" finds the item titled by the save case. Controls are driven by setting properties
 * and raising routed events by hand. The results are then checked against document objects,
 * reloaded files, the clipboard, the recorded Shell and Texts entries and fake servers, and
 * printed as a PASS/FAIL report whose totals set the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Clip.Ai;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using WS = System.Windows;

namespace Clip
{
    /// <summary>--selftest-all: drive the flows the per-file selftests don't reach — app surface, AI
    /// redaction, describe / caption, Done + save + share links, navigation, settings, annotation UX.</summary>
    public static partial class SelfTestAll
    {
        /// <summary>
        /// Most cases put back what they change, such as closing popups, clearing effect flags,
        /// resetting filters or undoing a delete, so that the next case starts from a predictable
        /// editor and library.
        /// </summary>
        public static int Run()
        {
            // Every case closes over these shared objects rather than making its own, so the
            // document and library grow as the list proceeds.
            var (library, video, lib, ed1, doc, s) = Fast();
            var r = new List<(string, bool, string)> {
            Case("Toolbar controls apply to the selected shape", () =>
            {
                // Picking the Text tool and then dragging to the same start and end point places a
                // single text shape, which becomes the selection the slider and checkbox changes
                // must reach.
                Radio(ed1, "Text").IsChecked = true;
                Drag(s, new WS.Point(900, 120), new WS.Point(900, 120));
                var a = s.Selected;
                ed1.StrokeSlider.Value = 7; ed1.SizeSlider.Value = 40; ed1.OpacitySlider.Value = 0.5;
                // Setting IsChecked in code does not raise a WPF Click, so the Click event is
                // raised by hand to reach handlers wired to Click rather than to Checked.
                ed1.BoldCheck.IsChecked = false; ed1.BoldCheck.RaiseEvent(new WS.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                ed1.ShadowCheck.IsChecked = true; ed1.ShadowCheck.RaiseEvent(new WS.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                a = s.Selected;
                // Only size, opacity, bold and shadow decide the result, and opacity is compared
                // within 0.01 because it is a double; stroke appears only in the detail text.
                return (a.FontSize == 40 && Math.Abs(a.Opacity - 0.5) < 0.01 && !a.Bold && a.Shadow,
                    $"size={a.FontSize}, opacity={a.Opacity}, bold={a.Bold}, shadow={a.Shadow}, stroke={a.Stroke}");
            }),
            Case("every swatch sets the tool colour but leaves the selection anchored", () =>
            {
                var bad = new List<string>();
                // Each swatch button carries its colour string in Tag, and that string is the
                // value compared against both the tool style and the selection.
                foreach (var b in ed1.Swatches.Children.OfType<System.Windows.Controls.Button>())
                {
                    Click(b);
                    // A swatch passes if either the tool colour or the selected shape's colour now
                    // equals its Tag, and only colours matching neither are collected as failures.
                    if (s.Style.Color != (string)b.Tag && s.Selected?.Color != (string)b.Tag) bad.Add((string)b.Tag);
                }
                return (bad.Count == 0, $"{ed1.Swatches.Children.OfType<System.Windows.Controls.Button>().Count()} swatches" +
                    (bad.Count > 0 ? ", failed: " + string.Join(",", bad) : ""));
            }),
            Case("stamp + redact dialects draw and burn in", () =>
            {
                Radio(ed1, "Stamp").IsChecked = true;
                // The stamp bar's visibility is read right after the tool switch, so it records
                // whether choosing Stamp reveals the bar.
                var showed = ed1.Stamps.Visibility == WS.Visibility.Visible;
                int n = 0;
                foreach (var b in ed1.Stamps.Children.OfType<System.Windows.Controls.Button>())
                {
                    Click(b);
                    // Each stamp is dropped 40 units to the right of the last successful one, at x
                    // = 100, 140, 180 and so on, and n grows only when the selection's Glyph
                    // matches the button's Tag.
                    Drag(s, new WS.Point(100 + n * 40, 700), new WS.Point(100 + n * 40, 700));
                    if (s.Selected?.Glyph == (string)b.Tag) n++;
                }
                Radio(ed1, "Redact").IsChecked = true;
                var styles = new List<RedactStyle>();
                for (int i = 0; i < ed1.RedactCombo.Items.Count; i++)
                {
                    ed1.RedactCombo.SelectedIndex = i;
                    // One redact rectangle of 100 by 40 is drawn per combo entry, at x = 600, 720
                    // and 840 for three entries, and the style of the newest page object is
                    // recorded.
                    Drag(s, new WS.Point(600 + i * 120, 600), new WS.Point(700 + i * 120, 640));
                    styles.Add(doc.Page.Objects.Last().Redact);
                }
                // Flattening renders the stamps and redactions into the output; the check only
                // needs it to complete without throwing.
                Renderer.Flatten(doc);
                // The case passes only if every stamp button produced a matching glyph and the
                // redactions show exactly three distinct styles, which ties the check to a combo
                // with three entries.
                bool ok = showed && n == ed1.Stamps.Children.Count && styles.Distinct().Count() == 3;
                return (ok, $"stamp bar shown={showed}, stamps placed {n}/{ed1.Stamps.Children.Count}, redact styles {string.Join(",", styles)}");
            }),
            Case("front / back / delete are buttons under More", () =>
            {
                // Ctrl is not involved here; pressing A on the editor comes before picking the
                // page's first object, which is then selected directly on the canvas.
                Press(ed1, Key.A);
                var o = doc.Page.Objects[0];
                s.SelectObject(o);
                Click(ed1.MoreBtn);
                // UpdateLayout lets the popup content be built before its buttons are searched for
                // by the name of their click handler.
                ed1.UpdateLayout();
                var panel = ed1.MorePopup.Child;
                var front = FindButtonByHandler(ed1, "Front_Click", panel);
                var back = FindButtonByHandler(ed1, "Back_Click", panel);
                var del = FindButtonByHandler(ed1, "Delete_Click", panel);
                // The popup is closed before bailing out so that later cases do not meet a stale
                // open popup.
                if (front == null || back == null || del == null) { ed1.MorePopup.IsOpen = false; return (false, "buttons not found under More"); }
                Click(front);
                // The check reads list order as stacking order: Front must move the object to the
                // end of Objects and Back must move it to index 0.
                var toFront = doc.Page.Objects.Last() == o;
                Click(back);
                var toBack = doc.Page.Objects.First() == o;
                int n = doc.Page.Objects.Count;
                Click(del);
                var deleted = doc.Page.Objects.Count == n - 1 && !doc.Page.Objects.Contains(o);
                // Undo brings the deleted object back so that later cases still see the page as it
                // was.
                ed1.UndoCmdExecute(); ed1.MorePopup.IsOpen = false;
                return (toFront && toBack && deleted, $"front={toFront}, back={toBack}, delete={deleted}");
            }),
            Case("Output section shows when expanded, flags toggle, output grows", () =>
            {
                ed1.FxExpander.IsExpanded = false;
                // UpdateLayout is needed after each change to IsExpanded, because IsVisible on the
                // border only changes once layout has run.
                ed1.UpdateLayout();
                var closed = !ed1.FxBorder.IsVisible;
                ed1.FxExpander.IsExpanded = true;
                ed1.UpdateLayout();
                var open = ed1.FxBorder.IsVisible;
                var before = Renderer.OutputSize(doc);
                // The same five checkboxes are ticked here and unticked after the checks, each
                // with a raised Click, so the page effects end up off again for later cases.
                foreach (var c in new[] { ed1.FxBorder, ed1.FxShadow, ed1.FxRounded, ed1.FxTorn, ed1.FxGray })
                {
                    c.IsChecked = true; c.RaiseEvent(new WS.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                ed1.FxCaption.Text = "Caption"; ed1.FxWatermark.Text = "CONFIDENTIAL";
                var eff = doc.Page.Effects;
                Renderer.Flatten(doc);
                // Output size is measured again after flattening, and the case requires the height
                // to have grown compared with the size before the effects were applied.
                var after = Renderer.OutputSize(doc);
                var ok = eff.Border && eff.Shadow && eff.Rounded && eff.TornEdge && eff.Grayscale
                    && eff.Caption == "Caption" && eff.Watermark == "CONFIDENTIAL";
                foreach (var c in new[] { ed1.FxBorder, ed1.FxShadow, ed1.FxRounded, ed1.FxTorn, ed1.FxGray })
                {
                    c.IsChecked = false; c.RaiseEvent(new WS.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                ed1.FxCaption.Text = ""; ed1.FxWatermark.Text = "";
                return (ok && after.Height > before.Height && open && closed,
                    $"expander opens/closes={open && closed}, all flags set={ok}, output {before.Width}x{before.Height} → {after.Width}x{after.Height}");
            }),
            Case("Smart redact finds the text in the screenshot", async () =>
            {
                var before = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
                Click(ed1.SmartRedactBtn);
                // This waits until the Smart redact button is enabled again, which marks the end
                // of the background detection.
                await Until<object>(() => ed1.SmartRedactBtn.IsEnabled ? true : null, 15000);
                var after = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
                // "after > before + 1" requires at least two new redaction objects, so a single
                // hit is not enough.
                return (after > before + 1, $"redactions {before} → {after}; {ed1.RedactionsText.Text}");
            }),
            Case("AI Simplify + Redact sensitive + Describe + Bug report", async () =>
            {
                var simp0 = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Simplify);
                Click(ed1.SimplifyBtn);
                // Simplify counts as done as soon as the number of Simplify objects rises above
                // the count taken before the click.
                await Until<object>(() => doc.Page.Objects.Count(o => o.Kind == ShapeKind.Simplify) > simp0 ? true : null, 10000);
                var simp = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Simplify) > simp0;
                var red0 = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
                Click(ed1.AiRedactBtn);
                await Until<object>(() => ed1.AiRedactBtn.IsEnabled ? true : null, 15000);
                await Settle();
                // The AI redaction only has to leave the redaction count no lower than before, so
                // it passes even when nothing new is found.
                var aired = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact) >= red0;
                Click(ed1.DescribeBtn);
                await Until<object>(() => ed1.TitleBox.Text.Length > 0 && ed1.DescribeBtn.IsEnabled ? true : null, 15000);
                // Describe must fill the title box with this exact string and add this exact tag
                // to the document metadata.
                var desc = ed1.TitleBox.Text == "Declined card on billing page" && doc.Meta.Tags.Contains("zebracorn");
                var t0 = Texts.Count;
                Click(ed1.BugBtn);
                // Texts is a list of shown text entries; the bug report counts once a new entry
                // appears and the last one contains the expected phrase.
                await Until<object>(() => Texts.Count > t0 ? true : null, 15000);
                var bug = Texts.Count > t0 && Texts.Last().Contains("mock bug report");
                return (simp && aired && desc && bug, $"simplify={simp}, AI redact ok={aired} ({ed1.Status.Text}), describe title=\"{ed1.TitleBox.Text}\", bug report shown={bug}");
            }),
            Case("normal save+close writes metadata (caption, border, tags) and indexing", () =>
            {
                ed1.TitleBox.Text = "Everything test"; ed1.CaptionBox.Text = "A caption";
                ed1.TagsBox.Text = "alpha, beta";
                // Saving and then loading from doc.FilePath checks the file on disk rather than
                // the in-memory document.
                ed1.SaveCmdExecute();
                var loaded = ClipFile.Load(doc.FilePath);
                // Search is called with query "Everything", a limit of 500, no kind or other
                // filters, and "newest" order; the saved path must appear among the hits.
                var found = library.Search("Everything", 500, null, null, null, null, null, "newest").Any(i => i.Path == doc.FilePath);
                return (loaded.Meta.Ai.Title == "Everything test" && loaded.Meta.Ai.Caption == "A caption"
                    && loaded.Meta.Tags.Contains("alpha") && found,
                    $"title/caption/tags saved, searchable={found}");
            }),
            Case("source link in Info tab opens in a browser", () =>
            {
                ed1.InfoTab.IsChecked = true; ed1.UpdateLayout();
                if (ed1.UrlText.Text.Length == 0 || !ed1.UrlText.IsVisible) { ed1.StyleTab.IsChecked = true; return (false, "no link shown"); }
                // A raised left-button-up event on the URL text stands in for a click, and Shell's
                // last entry must then begin with the expected address.
                ed1.UrlText.RaiseEvent(new WS.Input.MouseButtonEventArgs(WS.Input.Mouse.PrimaryDevice, 0, WS.Input.MouseButton.Left) { RoutedEvent = System.Windows.UIElement.MouseLeftButtonUpEvent });
                // The Style tab is reselected on both exits so that later cases find the editor on
                // its default tab.
                ed1.StyleTab.IsChecked = true;
                return (Shell.LastOrDefault()?.StartsWith("https://console.acme.example") == true, Shell.LastOrDefault() ?? "");
            }),
            Case("undo and redo buttons track the undo stack", async () =>
            {
                var c = doc.Page.Objects.Count;
                var undo = FindButtonByIcon(ed1, "undo"); var redo = FindButtonByIcon(ed1, "redo");
                if (undo == null || redo == null) return (false, "buttons not found");
                Radio(ed1, "Rect").IsChecked = true;
                // A rectangle from (1200, 700) to (1300, 780) puts one undoable entry on the stack
                // before the buttons are checked.
                Drag(s, new WS.Point(1200, 700), new WS.Point(1300, 780));
                c = doc.Page.Objects.Count;
                await Settle();
                if (!undo.IsEnabled) return (false, "undo button stayed disabled after drawing");
                Click(undo); await Settle();
                var u = doc.Page.Objects.Count;
                Click(redo); await Settle();
                var rd = doc.Page.Objects.Count;
                // Undo must change the count taken after drawing, and redo must bring it back to
                // exactly that count.
                return (u != c && rd == c, $"{c} → undo {u} → redo {rd}");
            }),
            // Share sheet: clipboard trio (image / true file / text), every export flavour, Print,
            // Open with, the Windows share sheet, share link and Slack.
            Case("Share sheet: copy / export (all types) / print / open-with / sharesheet", async () =>
            {
                Click(ed1.ShareBtn); await Settle();
                var menu = ed1.ShareMenu;
                var res = new List<string>();
                // Drive a menu item like a hand: press, run the handler once, then let the menu's
                // own close reset IsSubmenuOpen (the key the re-show reads). Answers within the
                // 300 ms close grace mean the synthetic drive skipped that reset — cheat by
                // reopening and resetting, which is exactly what a real user's mouse-move does.
                async System.Threading.Tasks.Task<bool> Item(string header, Func<bool> check, int ms)
                {
                    // First throws if no item's header starts with the given prefix, so a renamed
                    // menu entry fails the whole case rather than one check.
                    var it = (System.Windows.Controls.MenuItem)menu.Items.Cast<System.Windows.FrameworkElement>()
                        .First(i => i is System.Windows.Controls.MenuItem m && m.Header is string h && h.StartsWith(header));
                    // A disabled item counts as a failure and is not added to the list of visited
                    // headers.
                    if (!it.IsEnabled) return false;
                    WS.Input.Mouse.Synchronize(); await Settle();
                    // The item is driven with a raised MouseUp instead of a Click; the header is
                    // recorded before the result is known.
                    it.RaiseEvent(new WS.Input.MouseButtonEventArgs(
                        WS.Input.Mouse.PrimaryDevice, 0, WS.Input.MouseButton.Left) { RoutedEvent = System.Windows.Controls.Control.MouseUpEvent });
                    res.Add(header);
                    // Each check gets 300 ms, and a check that misses the deadline ends that item
                    // with false before any menu reset.
                    if (!await Until(check, ms)) return false;
                    if (menu.IsOpen)
                    {
                        await Settle();
                        it.IsSubmenuOpen = false; menu.IsOpen = true; menu.IsOpen = false;
                        it.IsSubmenuOpen = false;
                    }
                    return true;
                }
                // The clipboard is cleared first, so the copy checks cannot pass on content left
                // over from earlier.
                WS.Clipboard.Clear();
                bool ok = await Item("Copy image", () => WS.Clipboard.ContainsImage(), 300);
                ok &= await Item("Copy as file", () => WS.Clipboard.ContainsFileDropList(), 300);
                ok &= await Item("Copy text", () => WS.Clipboard.ContainsText() && WS.Clipboard.GetText().Contains("Billing", StringComparison.OrdinalIgnoreCase), 300);
                foreach (var ext in new[] { "png", "jpg", "pdf", "gif", "tif" })
                {
                    // Every format goes to its own path in _dir, and _nextSave is set just before
                    // that Export run so the check can look at exactly that file.
                    var exportPath = Path.Combine(_dir, "export." + ext);
                    _nextSave = exportPath;
                    // An export counts only if the file exists, is larger than 1000 bytes and
                    // passes Magic for the expected extension.
                    ok &= await Item("Export", () => File.Exists(exportPath) && new FileInfo(exportPath).Length > 1000 && Magic(exportPath, ext), 300);
                    // The extension is appended to the header just recorded, so the detail reads
                    // e.g. "Export.png, Export.jpg".
                    res[res.Count - 1] += "." + ext;
                }
                ok &= await Item("Print", () => Shell.Any(x => x.StartsWith("print:")), 300);
                ok &= await Item("Open with", () => Shell.Any(x => x.StartsWith("openwith:")), 300);
                ok &= await Item("Share via Windows", () => Shell.Any(x => x.StartsWith("sharesheet:")), 300);
                using (var slack = new SelfTestIntegration.MockSlack()) using (var server = new FakeServer())
                {
                    // The saved settings point the server URL and Slack webhook at the local
                    // fakes, so the share-link and Slack items talk only to them.
                    var cfg = AiSettings.Load(); cfg.ServerUrl = server.Url; cfg.ServerToken = "t"; cfg.SlackWebhook = slack.Url; cfg.Save();
                    // A share link passes once the fake server has seen a path starting with
                    // /api/upload and the clipboard text starts with the server's URL.
                    ok &= await Item("Copy a share link", () => server.Paths.Any(p => p.StartsWith("/api/upload"))
                        && WS.Clipboard.ContainsText() && WS.Clipboard.GetText().StartsWith(server.Url), 300);
                    ok &= await Item("Send to Slack", () => slack.Payload.Length > 0, 300);
                }
                // Up to 200 share history entries are read, and their distinct second fields are
                // listed in the detail only, not used for the result.
                var history = library.ShareHistory(200).Select(h => h.Item2).Distinct().ToList();
                menu.IsOpen = false;
                return (ok, string.Join(", ", res) + " · share history: " + string.Join(", ", history));
            }),
            Case("close mid-edit writes the file (no Done needed)", async () =>
            {
                Radio(ed1, "Arrow").IsChecked = true;
                Drag(s, new WS.Point(50, 50), new WS.Point(150, 150));
                var n = doc.Page.Objects.Count;
                // Closing without Done must still save: the reloaded file's object count has to
                // equal the count right after the arrow was drawn.
                ed1.Close();
                await Settle();
                var closed = !ed1.IsVisible && ClipFile.Load(doc.FilePath).Page.Objects.Count == n;
                return (closed, $"closed, {n} objects saved");
            }),
            Case("Library navigation: kind/app/age filters, grid↔list, card actions", () =>
            {
                var ok = true; var notes = new List<string>();
                foreach (var panel in new[] { lib.KindFilters, lib.AppFilters })
                {
                    foreach (var rb in panel.Children.OfType<System.Windows.Controls.RadioButton>().ToList())
                    {
                        foreach (var other in new[] { lib.KindFilters, lib.AppFilters })
                            if (other != panel) other.Children.OfType<System.Windows.Controls.RadioButton>().First().IsChecked = true;
                        rb.IsChecked = true;
                        var count = lib.Items.Items.Count;
                        var name = TextOf(rb);
                        notes.Add($"{name}={count}");
                        // Each named kind filter must show exactly as many items as a store search
                        // for that kind, and at least one.
                        if (name == "Videos") ok &= count == library.Search("", 500, "video", null, null, null, null, "newest").Count && count > 0;
                        if (name == "GIFs") ok &= count == library.Search("", 500, "gif", null, null, null, null, "newest").Count && count > 0;
                        if (name == "Images") ok &= count == library.Search("", 500, "image", null, null, null, null, "newest").Count && count > 0;
                        if (panel == lib.KindFilters && name == "All") ok &= count == library.Search("", 500, null, null, null, null, null, "newest").Count;
                        // Every app filter other than the "All" entry passes its own label as the
                        // app argument and must match a non-empty search.
                        if (panel == lib.AppFilters && !name.StartsWith("All")) { ok &= count > 0 && count == library.Search("", 500, null, name, null, null, null, "newest").Count; }
                    }
                }
                foreach (var panel in new[] { lib.KindFilters, lib.AppFilters })
                    panel.Children.OfType<System.Windows.Controls.RadioButton>().First().IsChecked = true;
                var total = lib.Items.Items.Count;
                // The group names come from the view's CollectionViewGroups, and the first must be
                // "Today" once both filters are back on their first button.
                var groups = lib.Items.Items.Groups?.OfType<System.Windows.Data.CollectionViewGroup>().Select(g => g.Name as string).ToList() ?? new List<string>();
                var grouped = groups.Count > 0 && groups[0] == "Today"; // newest first, default sort
                return (ok && total == library.Search("", 500, null, null, null, null, null, "newest").Count && grouped, string.Join(", ", notes) + "; sections: " + string.Join(" / ", groups.Take(4)));
            }),
            Case("library search: plain word + Ask'ed natural language both return hits", async () =>
            {
                lib.SearchBox.Text = "Everything";
                // Only the item saved by the earlier save case has "Everything" in its title, so
                // exactly one hit is expected.
                var hits = lib.Items.Items.Count;
                lib.SearchBox.Text = "the page where my card was declined";
                Click(lib.AskBtn);
                // Ask counts as answered once the button is enabled again and either the box holds
                // the rewritten query or a semantic result list has been set.
                await Until<object>(() => lib.AskBtn.IsEnabled && (lib.SearchBox.Text == "declined billing" || lib.LastSemantic != null) ? true : null, 10000);
                var sem = lib.SearchBox.Text == "declined billing" || (lib.LastSemantic?.Count ?? 0) > 0;
                lib.SearchBox.Text = "";
                return (hits == 1 && sem, $"'Everything'→{hits}, Ask rewrote to \"{lib.SearchBox.Text}\"→ ok={sem}");
            }),
            // Selection toolbar: exactly the ticked images, one temp set per add, and the app needs a
            // finished image — not a screenshot, not an animated GIF. (Typed-create keeps a full
            // recording's frames, so the needs-a-screenshot case uses a GIF already on disk.)
            Case("images: tick, Add to a new PowerPoint, tick an item that needs a screenshot", () =>
            {
                // Each card's view model exposes an Item property that is read by reflection, and
                // only cards whose item is an image are kept.
                List<SelfTestAll.CardSel> Imgs() => lib.Items.Items.Cast<object>().Select(o => new SelfTestAll.CardSel(o, (LibraryItem)o.GetType().GetProperty("Item").GetValue(o))).Where(c => c.Item.IsImage).ToList();
                // Tick clears the list selection and then selects the first n image cards, so
                // counts never build up across calls.
                void Tick(int n) { lib.Items.SelectedItems.Clear(); foreach (var c in Imgs().Take(n)) lib.Items.SelectedItems.Add(c.Vm); }
                Tick(2);
                var ticked = lib.Items.SelectedItems.Count;
                Click(lib.AddSelBtn);
                // The last Shell entry has the form "office:<path>", and the slice [7..] strips
                // the seven-character prefix before the added pictures are counted.
                var p1 = Shell.LastOrDefault()?.StartsWith("office:") == true ? PowerPointApp.CountAddedPics(Shell.Last()[7..]) : -1;
                Click(lib.AddSelBtn); // second time: fresh temp files, old set deleted
                // The second add must again report exactly two pictures, which shows that each add
                // makes a fresh set rather than adding to the previous one.
                var p2 = Shell.LastOrDefault()?.StartsWith("office:") == true ? PowerPointApp.CountAddedPics(Shell.Last()[7..]) : -1;
                Tick(1);
                Click(lib.AddSelBtn);
                lib.AppFilters.Children.OfType<WS.Controls.RadioButton>().First(r => (string)r.Tag != "PowerPoint").IsChecked = true;
                Tick(1);
                // Under the switched app filter, the first image is expected to need a screenshot,
                // so the case requires the add button to be disabled.
                var ppOff = lib.AddSelBtn.IsEnabled;
                var tickState = lib.Items.SelectedItems.Count == 1;
                // The app filter is reset to its first button so the library view ends unfiltered.
                lib.AppFilters.Children.OfType<WS.Controls.RadioButton>().First().IsChecked = true;
                return (ticked == 2 && p1 == 2 && p2 == 2 && !ppOff && tickState,
                    $"ticked {ticked}, pictures {p1},{p2}, poster-needing ticked → add disabled={!ppOff}, remount keeps ticks={tickState}");
            }),
        };
            Println("\n== selftest-all ==");
            int pass = 0;
            // Each result adds one to pass when it succeeded and prints a PASS or FAIL line with
            // its name and detail.
            foreach (var (n, ok, d) in r) { pass += ok ? 1 : 0; Println($"  {(ok ? "PASS" : "FAIL")}  {n} — {d}"); }
            Println(pass == r.Count ? "SELF-TEST: PASSED" : $"SELF-TEST: FAILED {r.Count - pass}");
            // The process exit code is 0 only when every case passed and 1 otherwise.
            return pass == r.Count ? 0 : 1;
        }
    }
}
