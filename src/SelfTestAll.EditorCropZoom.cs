/*
 * Self-tests that drive the live editor window through cropping, zooming, its navigation buttons,
 * tool groups and side tabs, and also exercise chapter making from a transcript. The tests use
 * real pointer moves and clicks, Click calls, or raised routed events, and then await Settle so
 * the UI can update before they read state. Each test returns an (ok, notes) pair, where the notes
 * are "label=True/False" entries joined by commas. The crop test restores the window afterwards,
 * and the zoom test leaves the editor at fit.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Clip.Editor;
using Clip.Model;
using Clip.Ui;
using Application = System.Windows.Application;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Clip;

public static partial class SelfTestAll
{
    private sealed partial class EditorSession
    {
        /// <summary>
        /// The window is maximised and kept topmost so that screen-coordinate mouse input lands on
        /// the editor and not on another window.
        /// </summary>
        internal async Task<(bool ok, string notes)> CropAsync()
        {
            var notes = new List<string>();
            editor.WindowState = WindowState.Maximized;
            editor.Activate();
            editor.Topmost = true;
            await Settle(); await Task.Delay(400);
            var b = editor.GroupButtons["crop"];
            // Aims just left of the middle of the crop group button and clicks there with a real
            // press and release.
            var at = b.PointToScreen(new Point(b.ActualWidth / 2 - 4, b.ActualHeight / 2));
            MouseTo((int)at.X, (int)at.Y);
            await Task.Delay(120);
            LeftButton(true);
            await Task.Delay(60);
            LeftButton(false);
            await Settle();
            Note($"group click → {editor.Surface.Tool}", editor.Surface.Tool == Tool.Crop);
            Note("bar: no colours, no More", editor.Swatches.Visibility != Visibility.Visible && editor.MoreBtn.Visibility != Visibility.Visible);
            Note($"bar says \"{editor.CropHint.Text}\"", editor.CropHint.IsVisible && editor.CropHint.Text.StartsWith("Drag over"));
            Note("no Remove crop yet", !editor.CropReset.IsVisible);
            Snap(editor, "editor-crop-tool.png");
            // Records the arrow's end X before cropping so that its shift can be checked
            // afterwards.
            int arrowX0 = (int)editor.Document.Page.Objects.First(o => o.Kind == ShapeKind.Arrow).X2;
            // Points are in surface (document) coordinates, so this drag asks for a 1200×700
            // region whose left edge is at x=300.
            await DragAsync(ToScreen(300, 200), ToScreen(1500, 900));
            var img = editor.Document.Original;
            // Turns two screen pixels of drag error into document pixels and adds 2. At a shown
            // scale of 0.5, 100 document px span 50 screen px, so tol = 2/50×100+2 = 6. The Max
            // guard keeps a zero-width mapping from dividing by zero.
            double tol = 2.0 / System.Math.Max(0.05, ToScreen(100, 0).X - ToScreen(0, 0).X) * 100 + 2;
            // Crop must be null here: the crop has to replace Original itself rather than leave a
            // crop frame on the page.
            Note($"the picture is now just the kept part: {img.PixelWidth}×{img.PixelHeight} (asked 1200×700, ±{tol:0})",
                System.Math.Abs(img.PixelWidth - 1200) <= tol && System.Math.Abs(img.PixelHeight - 700) <= tol && editor.Document.Page.Crop == null);
            var arrow = editor.Document.Page.Objects.FirstOrDefault(o => o.Kind == ShapeKind.Arrow);
            // The arrow should shift left by the crop's left edge, so an X2 of 1000 is expected
            // near 700.
            Note($"the arrow moved with it ({arrowX0} → {arrow?.X2:0})", arrow != null && System.Math.Abs(arrow.X2 - (arrowX0 - 300)) <= tol);
            Note("size shows " + editor.SizeText.Text, editor.SizeText.Text == $"{img.PixelWidth} × {img.PixelHeight}");
            Note($"then says \"{editor.CropHint.Text}\" + {editor.CropReset.Content}",
                editor.CropHint.Text.StartsWith("Cropped") && editor.CropReset.IsVisible && (string)editor.CropReset.Content == "Undo crop");
            // The flattened output must match the cropped Original, so no hidden margin survives.
            var cropped = Render.Renderer.Flatten(editor.Document);
            Note($"saved picture is the kept part ({cropped.PixelWidth}×{cropped.PixelHeight})", cropped.PixelWidth == img.PixelWidth && cropped.PixelHeight == img.PixelHeight);
            await Task.Delay(300);
            // Surface points are document pixels, so mapping the far corner gives the picture's
            // on-screen size. More than 300 px shows that it was refitted and is not still at the
            // old scale.
            var far = editor.Surface.PointToScreen(new Point(img.PixelWidth, img.PixelHeight));
            var corner = editor.Surface.PointToScreen(new Point(0, 0));
            Note($"shown at fit ({far.X - corner.X:0}×{far.Y - corner.Y:0} px on screen)", far.X - corner.X > 300);
            Snap(editor, "editor-cropped.png");
            Click(editor.CropReset);
            await Settle(); await Task.Delay(200);
            // The test document is 2400×1500, so Undo crop must bring back exactly that size and
            // hide the button.
            Note($"Undo crop → whole {editor.Document.Original.PixelWidth}×{editor.Document.Original.PixelHeight}",
                editor.Document.Original.PixelWidth == 2400 && editor.Document.Original.PixelHeight == 1500 && !editor.CropReset.IsVisible);
            var edge = ToScreen(2400, 1500);
            // The drag ends 60/40 screen px past the bottom-right corner. The crop should clamp to
            // the image, giving 2400−2000 by 1500−1200, that is 400×300.
            await DragAsync(ToScreen(2000, 1200), new Point(edge.X + 60, edge.Y + 40));
            var past = editor.Document.Original;
            Note($"past the edge → {past.PixelWidth}×{past.PixelHeight} (400×300 ±{tol:0})",
                System.Math.Abs(past.PixelWidth - 400) <= tol && System.Math.Abs(past.PixelHeight - 300) <= tol);
            editor.UndoCmdExecute();
            await Settle();
            Note("Ctrl+Z → whole again", editor.Document.Original.PixelWidth == 2400);
            // The frame is written straight into the model between BeginChange and Commit, so it
            // goes through the surface's change path like an older, non-destructive crop frame.
            editor.Surface.BeginChange();
            editor.Document.Page.Crop = new Int32Rect(10, 10, 500, 400);
            editor.Surface.Commit();
            await Settle();
            Note($"older crop frame offers \"{editor.CropReset.Content}\"", editor.CropReset.IsVisible && (string)editor.CropReset.Content == "Remove crop");
            Click(editor.CropReset);
            await Settle();
            Note("Remove crop → no frame", editor.Document.Page.Crop == null && !editor.CropReset.IsVisible);
            // Choosing a non-crop tool should bring back the colour swatches and More, and remove
            // the crop hint.
            Radio(editor, "Arrow").IsChecked = true;
            await Settle();
            Note("Arrow → colours back, hint gone", editor.Swatches.IsVisible && editor.MoreBtn.IsVisible && !editor.CropHint.IsVisible);
            editor.Topmost = false;
            editor.WindowState = WindowState.Normal;
            // The test passes only if every note ended in "=True".
            return (notes.All(n => n.EndsWith("=True")), string.Join(", ", notes));

            void Note(string what, bool pass) => notes.Add($"{what}={pass}");
        }

        /// <summary>
        /// Maps a document point on the surface to screen pixels for real mouse input.
        /// </summary>
        internal Point ToScreen(double x, double y) => editor.Surface.PointToScreen(new Point(x, y));

        /// <summary>
        /// Steps the zoom through fit (0), 100% (1) and 200% (2), reading the scale actually shown
        /// after each step, then returns to fit.
        /// </summary>
        internal async Task<(bool ok, string notes)> ZoomAsync()
        {
            editor.SetZoom(0); await Settle();
            double fit = editor.ShownScale;
            editor.SetZoom(1); await Settle();
            double one = editor.ShownScale;
            // At 100% on the maximised 2400-wide picture, the horizontal scrollbar is expected to
            // be shown.
            bool bars = editor.ZoomScroll.ComputedHorizontalScrollBarVisibility == Visibility.Visible;
            editor.SetZoom(2); await Settle();
            double two = editor.ShownScale;
            string label = (string)((ComboBoxItem)editor.ZoomCombo.SelectedItem).Content;
            // A plain wheel notch down (delta −120, no Ctrl) is raised as a preview event.
            // ZoomLevel must stay at 2, so the wheel scrolls rather than zooms.
            editor.ZoomScroll.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, 0, -120) { RoutedEvent = UIElement.PreviewMouseWheelEvent });
            double afterWheel = editor.ZoomLevel;
            editor.SetZoom(0); await Settle();
            return (fit < 0.9 && System.Math.Abs(one - 1) < .03 && bars && System.Math.Abs(two - 2) < .05 && label == "200%" && afterWheel == 2,
                $"fit {fit:0.00}, 100% → {one:0.00} (scrollbars={bars}), 200% → {two:0.00} [{label}], plain wheel keeps zoom={afterWheel == 2}");
        }

        internal async Task<(bool ok, string notes)> NavAsync()
        {
            Click(editor.LibraryNavBtn);
            await Settle();
            bool lib = Application.Current.Windows.OfType<LibraryWindow>().Any(w => w.IsVisible);
            // Library windows and the capture window are hidden first, so the capture check
            // reflects only what the capture button does.
            foreach (var w in Application.Current.Windows.OfType<LibraryWindow>()) w.Hide();
            cw.Hide();
            Click(editor.CaptureNavBtn);
            await Settle();
            bool cap = cw.IsVisible;
            // The clipboard is emptied first, so ContainsImage can only be true if Copy all put an
            // image there.
            Clipboard.Clear();
            Click(editor.CopyAllBtn);
            await Settle();
            bool copy = Clipboard.ContainsImage();
            // Raising Click does not toggle the button, so IsChecked is set by hand first.
            // Reloading the settings then shows whether the choice was saved.
            editor.RecentToggle.IsChecked = false;
            editor.RecentToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            bool hidden = editor.RecentBar.Visibility != Visibility.Visible && !Ai.AiSettings.Load().EditorShowRecent;
            editor.RecentToggle.IsChecked = true;
            editor.RecentToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            bool back = Ai.AiSettings.Load().EditorShowRecent;
            // Queues the reply "50%" for the text prompt that a click on the size label opens. A
            // 2400-wide picture should become 1200.
            _textAnswers.Enqueue("50%");
            editor.SizeText.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            bool typed = editor.Document.Original.PixelWidth == 1200;
            return (lib && cap && copy && hidden && back && typed, "library=" + lib + ", capture window=" + cap + ", copied=" + copy + ", recent hidden+remembered=" + hidden + ", shown again=" + back + ", resized to " + editor.Document.Original.PixelWidth);
        }

        internal async Task<(bool ok, string notes)> GroupsAsync()
        {
            var notes = new List<string>();
            bool ok = true;
            // Item3 of each group holds that group's tool tags. Together they are compared with
            // the Tag of every tool radio button.
            var actions = EditorWindow.Groups.SelectMany(g => g.Item3).ToList();
            var buttons = editor.Tools.Children.OfType<RadioButton>().Select(r => (string)r.Tag).ToList();
            Check("7 groups, every tool once", EditorWindow.Groups.Length == 7 && actions.Count == buttons.Count && buttons.All(actions.Contains));
            editor.OpenGroupMenu("shapes", editor.GroupButtons["shapes"]);
            await Settle();
            // Only enabled items are counted, so any disabled item in the menu is not included in
            // the expected 4.
            var menu = editor.GroupMenu.Items.OfType<MenuItem>().Where(m => m.IsEnabled).ToList();
            Check("menu lists Box, Ellipse, Callout, Shapes", menu.Count == 4);
            // The Ellipse entry is picked by its Tag, and its Click is raised as a menu selection
            // would.
            menu.First(m => (string)m.Tag == nameof(Tool.Ellipse)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            editor.GroupMenu.IsOpen = false;
            await Settle();
            Check("picked Ellipse", editor.Surface.Tool == Tool.Ellipse && editor.GroupButtons["shapes"].IsChecked == true
                                     && AutomationProperties.GetName(editor.GroupButtons["shapes"]) == "Ellipse");
            Radio(editor, "Arrow").IsChecked = true;
            await Settle();
            // After switching away to Arrow, clicking the group button should select the last tool
            // picked from that group and not its first one.
            editor.GroupButtons["shapes"].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Settle();
            Check("group remembers Ellipse", editor.Surface.Tool == Tool.Ellipse && editor.GroupButtons["draw"].IsChecked != true);
            Check("tool name in the style strip", editor.ToolName.Text == "Ellipse");
            Radio(editor, "Arrow").IsChecked = true;
            await Settle();
            editor.AssistTab.IsChecked = true;
            await Settle();
            Check("Assist tab", editor.SmartRedactBtn.IsVisible && !editor.QuickStyles.IsVisible);
            Snap(editor, "all-editor-assist-" + (Theme.IsDark ? "dark" : "light") + ".png");
            editor.InfoTab.IsChecked = true;
            await Settle();
            Check("Info tab", editor.TitleBox.IsVisible && !editor.SmartRedactBtn.IsVisible);
            editor.StyleTab.IsChecked = true;
            await Settle();
            // The side toggle uses the same pattern as the recent-bar toggle: set IsChecked, raise
            // Click, then reload the settings to confirm that the choice was stored.
            editor.SideToggle.IsChecked = false;
            editor.SideToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Settle();
            bool hidden = !editor.SidePanel.IsVisible && !Ai.AiSettings.Load().EditorSidePanel;
            editor.SideToggle.IsChecked = true;
            editor.SideToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Settle();
            Check("side panel hides and comes back (remembered)", hidden && editor.SidePanel.IsVisible && Ai.AiSettings.Load().EditorSidePanel);
            return (ok, string.Join(", ", notes));

            // Unlike the crop test's Note, Check also folds each result into ok.
            void Check(string what, bool pass)
            {
                notes.Add($"{what}={pass}");
                ok &= pass;
            }
        }

        internal async Task<(bool ok, string notes)> ChaptersAsync()
        {
            string video = Path.Combine(_dir, "chapters.mp4");
            // An empty file provides a real video path for chapter making and saving.
            File.WriteAllBytes(video, Array.Empty<byte>());
            // Thirty 3-second segments start every 5 s. The text's topic number changes every ten
            // segments (i/10 gives 0, 1 and 2), so the offline run has boundaries to find.
            var segments = Enumerable.Range(0, 30)
                .Select(i => new Ai.TranscriptSegment(TimeSpan.FromSeconds(i * 5), TimeSpan.FromSeconds(i * 5 + 3), $"sentence number {i} about topic {i / 10}"))
                .ToList();
            var byAi = await Share.Collaboration.MakeChaptersAsync(video, segments, svc.Ai);
            var offline = await Share.Collaboration.MakeChaptersAsync(video, segments, null);
            // LoadChapters must return as many chapters as the later, offline call produced.
            bool saved = Share.Collaboration.LoadChapters(video)?.Count == offline.Count;
            bool ok = byAi.Count == 2 && byAi[1].Title == "The demo" && offline.Count >= 2 && offline[0].T == 0 && saved;
            return (ok, $"AI: {string.Join(", ", byAi.Select(c => c.Title))}; offline: {offline.Count} chapters every ~minute; saved={saved}");
        }
    }
}
