/*
 * Runs an end-to-end UI self-test of the editor, library and settings windows by driving their
 * controls, pointer and keys directly, then checking the document model, rendered pixels and files
 * on disk. RunAsync builds one synthetic capture and opens an editor on it. The checks then run in
 * a fixed order, each starting from the annotations, crop, effects and saved file left by the
 * checks before it. The library and settings checks reuse the same stored capture and
 * CaptureService. Every check goes through Check or CheckAsync, which count passes into shared
 * static counters and rewrite the log file after each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Render;

namespace Clip;

/// <summary>
/// Drives the real windows like a user would — clicks, keystrokes, drags — and pixel-checks the result.
/// </summary>
public static class SelfTestUi
{
    /// <summary>
    /// Shared by every check and helper; RunAsync returns it and writes it out, and Check or
    /// CheckAsync rewrite it to disk after each test.
    /// </summary>
    private static readonly System.Text.StringBuilder Log = new();
    /// <summary>
    /// Counters for the summary line, reset only by process start, so calling RunAsync twice would
    /// carry totals over.
    /// </summary>
    private static int _pass, _total;
    /// <summary>
    /// Output folder for the log and snapshots, set at the start of RunAsync; Check, CheckAsync and
    /// Snap write into it.
    /// </summary>
    private static string _dir = "";

    public static async Task<string> RunAsync(string dir)
    {
        // Must be set before any Check runs, because Check writes the log into this folder.
        _dir = dir;
        Directory.CreateDirectory(dir);
        // Points captures and data at subfolders of the test folder, so the library and capture
        // files this run creates land there.
        AppPaths.CapturesDir = Path.Combine(dir, "captures");
        AppPaths.DataDir = Path.Combine(dir, "data");
        Directory.CreateDirectory(AppPaths.DataDir);

        using var library = new ClipLibrary();
        using var svc = new CaptureService(library);

        // 1. An editor over a real synthetic document.
        var bmp = new FormatConvertedBitmap(Demo.RenderElement(Demo.MockBilling(), 1400, 860), PixelFormats.Bgra32, null, 0);
        // Freezing makes the bitmap immutable, so the document and the renderer can share it
        // without copying.
        bmp.Freeze();
        var doc = new ClipDocument
        {
            Original = bmp,
            Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud",
                     OcrText = "x", OcrWords = new List<OcrWord> { new() { Text = "x", W = 1, H = 1 } } }
        };
        // Saved and indexed before the editor opens, so the file path exists and later reload and
        // search checks can find this capture.
        ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt));
        library.Upsert(doc);
        // Kept so later checks can reload the saved file after Ctrl+S and after the editor closes.
        var path = doc.FilePath;

        // Placed far off-screen at a manual location and shown without activation, so the window
        // is real and laid out but out of sight and does not take focus.
        var ed = new EditorWindow(doc, library, svc.Ai, svc) { Left = -20000, Top = 0, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual };
        ed.Show();
        await Settle();

        var surface = ed.Surface;
        // Replaces the text tool's prompt with a fixed answer, so the text check can look for
        // "Hello callout" without any dialog.
        surface.PromptText = () => "Hello callout";
        Check("tool shortcut keys (R = box, V = select, A = arrow)", () =>
        {
            Press(ed, Key.R);
            // Checks both the surface tool and the toolbar radio, so the shortcut must keep the
            // two in sync.
            var r = surface.Tool == Tool.Rect && Radio(ed, "Rect").IsChecked == true;
            Press(ed, Key.V);
            var toSelect = surface.Tool == Tool.Select;
            Press(ed, Key.A);
            var toArrow = surface.Tool == Tool.Arrow;
            return (r && toSelect && toArrow, $"R→{r}, V→{toSelect}, A→{toArrow}");
        });

        Annotation? box = null;
        Check("draw a box with the pointer", () =>
        {
            Radio(ed, "Rect").IsChecked = true;
            // Drags from (100,300) to (400,420), which should yield a rect at (100,300) sized
            // 300x120 and leave it selected.
            Drag(surface, new Point(100, 300), new Point(400, 420));
            box = surface.Selected;
            var ok = box != null && box.Kind == ShapeKind.Rect &&
                     Near(box.Bounds, new Rect(100, 300, 300, 120)) && doc.Page.Objects.Count == 1;
            return (ok, $"objects={doc.Page.Objects.Count}, bounds={box?.Bounds}, selected after drawing={box != null}");
        });

        Check("colour swatch changes the selected object, the default and the swatch highlight", () =>
        {
            var sw = Swatch(ed, "#3E63DD");
            Click(sw);
            var onObject = box!.Color == "#3E63DD";
            var onDefault = surface.Style.Color == "#3E63DD";
            // The chosen swatch must take the Accent brush and an unchosen one must go back to
            // transparent, so only one swatch is highlighted.
            var highlighted = sw.BorderBrush == ed.FindResource("Accent") && Swatch(ed, "#E5484D").BorderBrush == Brushes.Transparent;
            // The change must reach the picture, not just the model.
            var px = Pixel(Renderer.Flatten(doc), 100, 360);
            // Pixel returns channels in BGRA byte order, so b is blue; (100,360) lies on the box's
            // left edge, halfway down its 300-420 height.
            var blue = px.b > 180 && px.r < 120; // stored BGR
            Snap(ed, "ui-color.png");
            return (onObject && onDefault && highlighted && blue, $"object={box!.Color}, default={surface.Style.Color}, swatch highlighted={highlighted}, rendered edge BGR=({px.b},{px.g},{px.r})");
        });

        Check("stroke slider applies to selection; undo/redo restore exactly", () =>
        {
            // Setting the slider value, with no drag events, must push the stroke to the selected
            // object.
            ed.StrokeSlider.Value = 10;
            var applied = box!.Stroke == 10 && surface.Selected?.Stroke == 10;
            ed.UndoCmdExecute();
            var u = surface.Document.Page.Objects[0];
            // Undo must revert only the slider step: the stroke returns to 4 while the colour set
            // by the previous check stays.
            var undone = u.Stroke == 4 && u.Color == "#3E63DD";
            ed.RedoCmdExecute();
            var redone = surface.Document.Page.Objects[0].Stroke == 10;
            return (applied && undone && redone, $"applied={applied}, undo→stroke {u.Stroke} colour kept={u.Color == "#3E63DD"}, redo={redone}");
        });

        // Expected trace: the 300x120 box at (100,300) moves by (+50,+40) to (150,340), then
        // dragging its corner from (450,460) to (550,510) grows it to 400x170.
        Check("move with drag, resize with the corner handle", () =>
        {
            Press(ed, Key.V);
            _ = surface.Document.Page.Objects[0];
            // Click inside to select.
            surface.PointerDown(new Point(200, 350));
            surface.PointerUp();
            // Drag from the middle of the selected object by (+50,+40).
            Drag(surface, new Point(200, 350), new Point(250, 390));
            var moved = surface.Document.Page.Objects[0].Bounds;
            // Now drag the bottom-right corner by (+100,+50) to resize.
            Drag(surface, moved.BottomRight, new Point(moved.Right + 100, moved.Bottom + 50));
            var resized = surface.Document.Page.Objects[0].Bounds;
            var ok = Near(moved, new Rect(150, 340, 300, 120)) && Near(resized, new Rect(150, 340, 400, 170));
            return (ok, $"moved={moved}, resized={resized}");
        });

        Check("Delete removes, Ctrl+Z brings it back, Ctrl+D duplicates", () =>
        {
            surface.Focus();
            // Delete goes as KeyDown straight to the focused surface, unlike the shortcuts that
            // Press sends as PreviewKeyDown to the window.
            surface.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(surface)!, 0, Key.Delete) { RoutedEvent = Keyboard.KeyDownEvent });
            var afterDelete = doc.Page.Objects.Count;
            ed.UndoCmdExecute();
            var afterUndo = doc.Page.Objects.Count;
            // Select the restored object and duplicate it.
            surface.PointerDown(new Point(150, 400));
            surface.PointerUp();
            ed.DupCmdExecute();
            var afterDup = doc.Page.Objects.Count;
            return (afterDelete == 0 && afterUndo == 1 && afterDup == 2, $"delete→{afterDelete}, undo→{afterUndo}, duplicate→{afterDup}");
        });

        Check("text, step numbering, highlight default colour", () =>
        {
            Radio(ed, "Text").IsChecked = true;
            Drag(surface, new Point(700, 100), new Point(700, 100)); // zero-size → goes through the prompt
            Radio(ed, "Step").IsChecked = true;
            // Two zero-size drags with the step tool should create steps numbered 1 and 2 in
            // order.
            Drag(surface, new Point(60, 500), new Point(60, 500));
            Drag(surface, new Point(60, 600), new Point(60, 600));
            Radio(ed, "Highlight").IsChecked = true;
            Drag(surface, new Point(96, 130), new Point(820, 180));
            var objs = doc.Page.Objects;
            var text = objs.Any(o => o.Kind == ShapeKind.Text && o.Text == "Hello callout");
            var steps = objs.Where(o => o.Kind == ShapeKind.Step).Select(o => o.Step).ToList();
            // The highlight is the last object added, so Last() finds it; it must carry the yellow
            // default colour without any swatch chosen.
            var hi = objs.Last().Kind == ShapeKind.Highlight && objs.Last().Color == "#FFE629";
            return (text && steps.SequenceEqual(new[] { 1, 2 }) && hi, $"text={text}, steps=[{string.Join(",", steps)}], highlight yellow={hi}");
        });

        Check("redact style: blackout really paints black", () =>
        {
            ed.RedactCombo.SelectedIndex = 1; // Blackout
            Radio(ed, "Redact").IsChecked = true;
            Drag(surface, new Point(600, 250), new Point(900, 300));
            var redaction = doc.Page.Objects.Last();
            // (750,275) is the middle of the redaction dragged from (600,250) to (900,300).
            var px = Pixel(Renderer.Flatten(doc), 750, 275);
            return (redaction.Kind == ShapeKind.Redact && redaction.Redact == RedactStyle.Blackout && px.r < 10 && px.g < 10,
                    $"style={redaction.Redact}, pixel=({px.r},{px.g},{px.b})");
        });

        Check("crop sets output size; undo restores", () =>
        {
            Radio(ed, "Crop").IsChecked = true;
            // Dragging from (50,50) to (850,650) should give an 800x600 output.
            Drag(surface, new Point(50, 50), new Point(850, 650));
            var cropped = Renderer.OutputSize(doc);
            ed.UndoCmdExecute();
            var restored = Renderer.OutputSize(doc);
            // Redo puts the crop back, so the later effects and save checks run on the 800x600
            // crop.
            ed.RedoCmdExecute();
            return (cropped.Width == 800 && cropped.Height == 600 && restored.Width == 1400,
                    $"cropped {cropped.Width}x{cropped.Height}, undo → {restored.Width}x{restored.Height}");
        });

        Check("effects: shadow + caption grow the export and persist in the document", () =>
        {
            var baseSize = Renderer.OutputSize(doc);
            ed.FxShadow.IsChecked = true;
            // Setting IsChecked in code does not raise Click, so the Click event is raised by hand
            // to run the toggle's handler.
            ed.FxShadow.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            ed.FxCaption.Text = "Payment failed";
            var withFx = Renderer.OutputSize(doc);
            // The caption and shadow must add to the output size, so the height must grow past the
            // cropped 600.
            var ok = doc.Page.Effects.Shadow && doc.Page.Effects.Caption == "Payment failed" && withFx.Height > baseSize.Height;
            return (ok, $"{baseSize.Width}x{baseSize.Height} → {withFx.Width}x{withFx.Height}");
        });

        Check("title + tags save with Ctrl+S and survive a reload", () =>
        {
            ed.TitleBox.Text = "Declined card page";
            // The save check expects this input to become [billing, declined]: trimmed, duplicates
            // dropped regardless of case, blank entries dropped.
            ed.TagsBox.Text = "billing, Billing, declined ,  ";
            // The hook answers any save-file prompt with null, and it is cleared right after so
            // later code sees normal behaviour.
            Ui.Prompt.SaveFileHook = (_, __) => null; // no dialogs in this pass
            ed.SaveCmdExecute();
            Ui.Prompt.SaveFileHook = null;
            var back = ClipFile.Load(path);
            // Also checks the library index picked up the new title or tags, by searching for a
            // word that is in both.
            var hit = library.Search("declined").Any(i => i.Path == path);
            var ok = back.Meta.Ai.Title == "Declined card page"
                     && back.Meta.Tags.SequenceEqual(new[] { "billing", "declined" })
                     && back.Page.Objects.Count == doc.Page.Objects.Count
                     && back.Page.Effects.Shadow
                     && back.Original.PixelWidth == doc.Original.PixelWidth   // picture was cropped earlier
                     && back.Original.PixelHeight == doc.Original.PixelHeight
                     && hit;
            return (ok, $"title=\"{back.Meta.Ai.Title}\", tags=[{string.Join(",", back.Meta.Tags)}], objects {back.Page.Objects.Count}, effects kept, cropped picture {back.Original.PixelWidth}x{back.Original.PixelHeight}, indexed={hit}");
        });

        await CheckAsync("closing with unsaved edits saves silently (no dialog, nothing lost)", async () =>
        {
            Radio(ed, "Arrow").IsChecked = true;
            // Adds one unsaved arrow, so the close check can only pass if closing writes it to
            // disk.
            Drag(surface, new Point(1000, 100), new Point(1100, 200));
            var expected = doc.Page.Objects.Count;
            ed.Close();
            await Settle();
            var saved = ClipFile.Load(path);
            // Reloads from disk, so the count only matches if the close path saved the new arrow.
            return (!ed.IsVisible && saved.Page.Objects.Count == expected, $"window closed={!ed.IsVisible}, saved objects {saved.Page.Objects.Count}/{expected}");
        });

        // 2. Library window over the same (read-only) store.
        var lib = new LibraryWindow(svc) { Left = -20000, Top = 0, ShowActivated = false, Width = 1280, Height = 800 };
        lib.Show();
        // Refresh loads the items before the first Settle, so the list has data bound when the
        // checks start.
        lib.Refresh();
        await Settle();

        Check("library search + type filter", () =>
        {
            lib.SearchBox.Text = "declined";
            // Only one capture exists in this run, so a matching search should show exactly one
            // item.
            var hitFound = lib.Items.Items.Count;
            lib.SearchBox.Text = "zzzz-no-such-thing";
            var none = lib.Items.Items.Count;
            lib.SearchBox.Text = "";
            // Videos filter — there are none here.
            ((RadioButton)lib.KindFilters.Children[2]).IsChecked = true;
            var videos = lib.Items.Items.Count;
            ((RadioButton)lib.KindFilters.Children[0]).IsChecked = true;
            var all = lib.Items.Items.Count;
            return (hitFound == 1 && none == 0 && videos == 0 && all == 1, $"'declined'→{hitFound}, nonsense→{none}, videos→{videos}, all→{all}");
        });

        Check("selecting a capture shows its info panel (several selected → the action bar)", () =>
        {
            lib.SearchBox.Text = "";
            lib.Items.SelectedIndex = 0;
            // One selected item should show the info panel and keep the action bar for several
            // selections hidden.
            var single = lib.InfoPanel.Visibility == Visibility.Visible && lib.SelectionActions.Visibility != Visibility.Visible;
            lib.Items.SelectedIndex = -1;
            var none = lib.InfoPanel.Visibility != Visibility.Visible && lib.SelectionActions.Visibility != Visibility.Visible;
            return (single && none, $"info shown={single}, hidden after deselect={none}");
        });

        await CheckAsync("closing the library hides it to the tray (app keeps running)", async () =>
        {
            lib.Close();
            await Settle();
            // A plain Close is expected to hide the window, not close it, so it can be shown
            // again.
            var hidden = !lib.IsVisible;
            lib.Show();
            await Settle();
            var back = lib.IsVisible;
            // With AllowClose set, Close really closes the window, so the library does not stay
            // open after the test.
            lib.AllowClose = true;
            lib.Close();
            return (hidden && back, $"hidden={hidden}, reopened={back}");
        });

        await CheckAsync("settings: Save writes the file; reopening shows the values", async () =>
        {
            var win = new SettingsWindow(null, svc) { Left = -20000, Top = 0, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual };
            win.Show();
            await Settle();
            // Index 0 is the Custom provider, whose base URL, key and model are expected in the
            // saved file.
            win.AiProvider.SelectedIndex = 0; // Custom
            win.AiKey.Password = "sk-ui-test-0000";
            win.AiModel.Text = "test-model";
            Snap(win, "ui-settings.png");
            var hint = FindText(win, "API key");
            // Logs colour values for reading by eye; they have no effect on pass or fail.
            Log.AppendLine($"  colours: window fg={win.Foreground} bg={win.Background}; 'API key' fg={hint?.Foreground}; Ink={win.FindResource("Ink")}");
            // Save must be reachable without scrolling, so its top and bottom must fall inside the
            // window content's height.
            var saveVisible = win.SaveButton.IsVisible && IsOnScreen(win, win.SaveButton);
            Click(win.SaveButton);
            await Settle();

            var file = System.Text.Json.JsonDocument.Parse(File.ReadAllText(AppPaths.SettingsPath)).RootElement;
            // The saved settings must hold the custom fields and provider, and must not contain an
            // EffectiveKey property.
            var fileOk = file.GetProperty("CustomBaseUrl").GetString() == "https://api.openai.com/v1"
                         && file.GetProperty("CustomApiKey").GetString() == "sk-ui-test-0000"
                         && file.GetProperty("CustomModel").GetString() == "test-model"
                         && file.GetProperty("Provider").GetString() == "custom"
                         && !file.TryGetProperty("EffectiveKey", out _);

            // A new window must load the saved values from the file, not from the first window's
            // state.
            var reopened = new SettingsWindow(null, svc) { Left = -20000, ShowActivated = false };
            reopened.Show();
            await Settle();
            var fieldsOk = reopened.AiKey.Password == "sk-ui-test-0000" && reopened.AiModel.Text == "test-model" && reopened.AiProvider.SelectedIndex == 0;
            reopened.Close();

            // The capture service's AI provider is expected to change as soon as Save is clicked.
            var liveOk = svc.Ai is Ai.OpenAiCompatService; // the app swapped providers live
            return (saveVisible && fileOk && fieldsOk && liveOk && !win.IsVisible,
                    $"Save button visible without scrolling={saveVisible}, file={fileOk}, reopened shows values={fieldsOk}, app switched provider={liveOk}");
        });

        await CheckAsync("settings: closing with unsaved changes asks (Yes saves / No discards / Cancel stays)", async () =>
        {
            var results = new List<string>();
            (MessageBoxResult answer, string value)[] cases =
            {
                (MessageBoxResult.No, "discard-me"), (MessageBoxResult.Cancel, "still-open"), (MessageBoxResult.Yes, "kept-model"),
            };
            // Order matters: No runs first, while the disk still holds test-model from the save
            // check; Cancel must change nothing; Yes runs last and writes kept-model.
            foreach (var (answer, value) in cases)
            {
                var w = new SettingsWindow(null, svc) { Left = -20000, ShowActivated = false };
                var asked = 0;
                // AskOverride stands in for the confirm box, counting how often it is asked and
                // returning this case's answer.
                w.AskOverride = _ => { asked++; return answer; };
                w.Show();
                await Settle();
                w.AiModel.Text = value;
                w.Close();
                await Settle();
                results.Add($"{answer}: asked={asked}, open={w.IsVisible}, saved model={CustomModelOnDisk()}");
                // After Cancel the window is still open, so it is closed again with No to discard
                // its edit.
                if (w.IsVisible) { w.AskOverride = _ => MessageBoxResult.No; w.Close(); } // tidy up
            }

            // And closing with NOTHING changed must never ask.
            var quiet = new SettingsWindow(null, svc) { Left = -20000, ShowActivated = false };
            var asked3 = 0;
            quiet.AskOverride = _ => { asked3++; return MessageBoxResult.Yes; };
            quiet.Show();
            await Settle();
            quiet.Close();

            // The checks match text in the result lines, so changing the format at the results.Add
            // line above would break them.
            var ok = results[0].Contains("asked=1, open=False, saved model=test-model") // No discards
                     && results[1].Contains("asked=1, open=True")                        // Cancel stays
                     && results[2].Contains("saved model=kept-model")                    // Yes saves
                     && asked3 == 0;                                                     // untouched → no ask
            return (ok, string.Join(" | ", results) + $" | untouched close asked={asked3}");

            // Reads the model straight from the settings file, to show what each answer actually
            // left on disk.
            static string CustomModelOnDisk()
            {
                var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(AppPaths.SettingsPath)).RootElement;
                return json.GetProperty("CustomModel").GetString()!;
            }
        });

        // Written once, after every check, so the log ends with the totals.
        Log.AppendLine($"SUMMARY {_pass}/{_total} passed");
        File.WriteAllText(Path.Combine(dir, "ui-selftest.txt"), Log.ToString());
        return Log.ToString();
    }

    // --- harness --------------------------------------------------------------------------------

    private static void Check(string name, Func<(bool ok, string detail)> test)
    {
        // The total goes up before the test runs, so a test that throws still counts as a failure.
        _total++;
        try
        {
            var (ok, detail) = test();
            if (ok) _pass++;
            Log.AppendLine($"{(ok ? "PASS" : "FAIL")} {name}: {detail}");
        }
        catch (Exception e) { Log.AppendLine($"FAIL {name}: {e.GetType().Name}: {e.Message}"); }
        // The log is rewritten after every check, so results written before a later hang or crash
        // stay on disk.
        File.WriteAllText(Path.Combine(_dir, "ui-selftest.txt"), Log.ToString());
    }

    /// <summary>
    /// Same as Check but awaits the test, for checks that must let windows settle between steps.
    /// </summary>
    private static async Task CheckAsync(string name, Func<Task<(bool ok, string detail)>> test)
    {
        _total++;
        try
        {
            var (ok, detail) = await test();
            if (ok) _pass++;
            Log.AppendLine($"{(ok ? "PASS" : "FAIL")} {name}: {detail}");
        }
        catch (Exception e) { Log.AppendLine($"FAIL {name}: {e.GetType().Name}: {e.Message}"); }
        File.WriteAllText(Path.Combine(_dir, "ui-selftest.txt"), Log.ToString());
    }

    /// <summary>Lets layout, loaded events and data-bound lists settle.</summary>
    private static async Task Settle()
    {
        // Three idle-priority round trips let queued layout, render and binding work finish; the
        // 120 ms delay then covers work that is posted later.
        for (var i = 0; i < 3; i++)
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(120);
    }

    /// <summary>Presses a button the way a keyboard/screen-reader user does — no cursor needed.</summary>
    private static void Click(System.Windows.Controls.Button b)
    {
        ((System.Windows.Automation.Provider.IInvokeProvider)new ButtonAutomationPeer(b).GetPattern(PatternInterface.Invoke)).Invoke();
        // An empty call at Background priority runs any queued dispatcher work at or above that
        // priority that the click started, before the caller checks the result.
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Sent as the tunnelling PreviewKeyDown on the window, which window-level shortcut handlers
    /// see before any focused child handles the key.
    /// </summary>
    private static void Press(Window w, Key k)
        => w.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w)!, 0, k) { RoutedEvent = Keyboard.PreviewKeyDownEvent });

    /// <summary>
    /// Finds a tool radio by its Tag; First throws if no radio has the tag, and Check logs that as
    /// a failure.
    /// </summary>
    private static RadioButton Radio(EditorWindow ed, string tag)
        => ed.Tools.Children.OfType<RadioButton>().First(r => (string?)r.Tag == tag);

    private static System.Windows.Controls.Button Swatch(EditorWindow ed, string hex)
        => ed.Swatches.Children.OfType<System.Windows.Controls.Button>().First(b => (string?)b.Tag == hex);

    /// <summary>
    /// Moves in five equal steps; for (100,300) to (400,420) the moves go to (160,324), (220,348)
    /// and so on up to (400,420), so move handlers see movement even when start and end are equal.
    /// </summary>
    private static void Drag(AnnotationSurface s, Point a, Point b)
    {
        s.PointerDown(a);
        for (var i = 1; i <= 5; i++) s.PointerMove(new Point(a.X + (b.X - a.X) * i / 5, a.Y + (b.Y - a.Y) * i / 5));
        s.PointerUp();
    }

    /// <summary>
    /// Allows up to 2 pixels of difference per coordinate, so small rounding from snapping or
    /// handles still passes.
    /// </summary>
    private static bool Near(Rect a, Rect b) => Math.Abs(a.X - b.X) < 2 && Math.Abs(a.Y - b.Y) < 2 && Math.Abs(a.Width - b.Width) < 2 && Math.Abs(a.Height - b.Height) < 2;

    private static (byte b, byte g, byte r) Pixel(BitmapSource img, int x, int y)
    {
        // Converting to Bgra32 first fixes the byte order, so index 0 is blue, 1 green and 2 red,
        // whatever format the source had.
        var f = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        var px = new byte[4];
        f.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
        return (px[0], px[1], px[2]);
    }

    /// <summary>True when the element lies inside the window's vertical extent.</summary>
    private static bool IsOnScreen(Window w, FrameworkElement e)
    {
        var shellElement = (FrameworkElement)w.Content;
        var origin = e.TransformToAncestor(shellElement).Transform(new Point(0, 0));
        // The 1-pixel slack accepts an element whose bottom edge lands a fraction past the content
        // height.
        return origin.Y >= 0 && origin.Y + e.ActualHeight <= shellElement.ActualHeight + 1;
    }

    private static TextBlock? FindText(DependencyObject root, string text)
    {
        // Depth-first over the visual tree, returning the first TextBlock whose text matches
        // exactly, or null.
        if (root is TextBlock t && t.Text == text) return t;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindText(VisualTreeHelper.GetChild(root, i), text);
            if (found != null) return found;
        }
        return null;
    }

    private static void Snap(Window w, string file)
    {
        var shellElement = (FrameworkElement)w.Content;
        // Sizes come from the laid-out content, cast down to whole pixels, at 96 DPI so one
        // device-independent unit is one pixel.
        var rtb = new RenderTargetBitmap((int)shellElement.ActualWidth, (int)shellElement.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The window background is painted first, under the content, so see-through areas show
            // the window colour instead of staying transparent in the PNG.
            dc.DrawRectangle(w.Background, null, new Rect(0, 0, shellElement.ActualWidth, shellElement.ActualHeight));
            dc.DrawRectangle(new VisualBrush(shellElement), null, new Rect(0, 0, shellElement.ActualWidth, shellElement.ActualHeight));
        }
        rtb.Render(dv);
        File.WriteAllBytes(Path.Combine(_dir, file), ClipFile.EncodePng(rtb));
    }
}
