/*
 * Drives the live app through scripted end-to-end checks of the text window, screen and camera
 * recording with live drawing, the editor's move, replace, stamp, step, favourite, pin and export
 * tools. Each check returns a pass flag and a detail string. The checks share Ctx state: the text
 * and editor windows, the drawing surface, the billing document and its screenshot, the library,
 * the capture service and a scratch folder. Dialogs are answered ahead of time by queuing values
 * in _textAnswers, _answer, _nextOpen, _nextSave and _font before the key press or menu click that
 * opens them. Several checks leave settings back as they found them so later checks start from
 * known values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Model;
using Clip.Recording;
using Clip.Render;
using Clip.Ui;
using Clip.Video;
using Clip.Vision;
using CaptureMode = Clip.Capture.CaptureMode;

namespace Clip;

/// <summary>Integration pass for text windows (grab / new / open / save / print / zoom),
/// video recording with the camera bubble burned in and the draw-and-undo tools, replace-in-place,
/// the stamp set, step formats, favourite tools, pin/zoom, and cloud copies with Word/PowerPoint
/// written for real.</summary>
public static partial class SelfTestAll
{
    sealed partial class Ctx
    {
        /// <summary>
        /// Text-window keyboard and menu check that passes only if every sub-check holds.
        /// Go-to-line is answered with "3" and the caret's zero-based line index plus one must
        /// equal 3. F5 must lengthen the text and insert today's short date. Two Ctrl+Plus presses
        /// must give a zoom of 1.2 and show "120%". Word wrap and the status bar are each toggled
        /// twice, so the second toggle restores them, and the final condition requires the status
        /// bar to be visible again.
        /// </summary>
        internal (bool, string) Texts()
        {
            _textAnswers.Enqueue("3");
            Press(text, Key.G, ModifierKeys.Control);
            int line = text.Editor.GetLineIndexFromCharacterIndex(text.Editor.CaretIndex) + 1;
            int length = text.Editor.Text.Length;
            Press(text, Key.F5);
            bool date = text.Editor.Text.Length > length && text.Editor.Text.Contains(DateTime.Now.ToString("d"));
            Press(text, Key.OemPlus, ModifierKeys.Control);
            Press(text, Key.OemPlus, ModifierKeys.Control);
            bool zoom = Math.Abs(text.Zoom - 1.2) < 0.01 && text.InfoText.Contains("120%");
            Press(text, Key.D0, ModifierKeys.Control);
            // The wrap check reads both the editor and the saved settings, so the toggle must be
            // persisted and not only applied.
            OpenAndClick(text, "Format", "Word wrap");
            bool wrapOff = text.Editor.TextWrapping == TextWrapping.NoWrap && !AiSettings.Load().TextWrap;
            OpenAndClick(text, "Format", "Word wrap");
            // The Consolas 18 bold choice must reach the editor and all three saved font settings.
            // The second font step afterwards sets the editor back to Segoe UI 15.
            _font = new Dialogs.FontChoice("Consolas", 18, true, false);
            OpenAndClick(text, "Format", "Font");
            var settings = AiSettings.Load();
            bool font = text.Editor.FontFamily.Source == "Consolas" && settings.TextFont == "Consolas"
                && settings.TextSize == 18 && settings.TextBold && text.Editor.FontWeight == FontWeights.Bold;
            OpenAndClick(text, "View", "Status bar");
            bool statusHidden = !text.StatusBarVisible;
            OpenAndClick(text, "View", "Status bar");
            _font = new Dialogs.FontChoice("Segoe UI", 15, false, false);
            OpenAndClick(text, "Format", "Font");
            return (line == 3 & date & zoom & wrapOff & font & statusHidden && text.StatusBarVisible,
                $"line {line}, date inserted={date}, zoom 120%={zoom}, wrap off saved={wrapOff}, font saved={font}, status bar toggles={statusHidden}");
        }

        /// <summary>
        /// OCR check. The shared screenshot is written as a PNG and queued as the file to open, and
        /// the caret moves to the end before the menu command runs. The status line is polled for
        /// up to 15 seconds until it starts with "Read " or "No text". Either ending stops the
        /// wait, but the check passes only if "Billing settings" appears in the editor.
        /// </summary>
        internal async Task<(bool, string)> GrabText()
        {
            string source = Path.Combine(_dir, "ocr-source.png");
            File.WriteAllBytes(source, ClipFile.EncodePng(shot));
            _nextOpen = new[] { source };
            text.Editor.Select(text.Editor.Text.Length, 0);
            OpenAndClick(text, "File", "Grab text from an image");
            await Until<object>(() => text.Status.Text.StartsWith("Read ") || text.Status.Text.StartsWith("No text")
                ? true : null, 15000);
            return (text.Editor.Text.Contains("Billing settings"), text.Status.Text);
        }

        /// <summary>
        /// File round trip in a fixed order. Ctrl+S writes note.txt, which must match the editor,
        /// clear the dirty flag and set the title. An edit is then added so Ctrl+N prompts. With
        /// Cancel the edit must survive, and with No the editor must be emptied and unlinked from
        /// the file. Reopening must load the saved file. Copy-all must match the clipboard, and
        /// Ctrl+P must record a "print:text" shell call.
        /// </summary>
        internal (bool, string) NewSaveOpen()
        {
            string note = Path.Combine(_dir, "note.txt");
            _nextSave = note;
            Press(text, Key.S, ModifierKeys.Control);
            bool saved = File.Exists(note) && File.ReadAllText(note) == text.Editor.Text && !text.IsDirty
                && text.Title.StartsWith("note.txt");
            text.Editor.AppendText(" more");
            _answer = MessageBoxResult.Cancel;
            Press(text, Key.N, ModifierKeys.Control);
            bool kept = text.Editor.Text.EndsWith(" more");
            _answer = MessageBoxResult.No;
            Press(text, Key.N, ModifierKeys.Control);
            bool discarded = text.Editor.Text.Length == 0 && text.FilePath == null;
            _nextOpen = new[] { note };
            Press(text, Key.O, ModifierKeys.Control);
            bool opened = text.FilePath == note && text.Editor.Text == File.ReadAllText(note);
            Click(text.CopyAllButton);
            bool copied = ClipText() == text.Editor.Text;
            Press(text, Key.P, ModifierKeys.Control);
            bool printed = Shell.Last().StartsWith("print:text");
            // Sets the prepared answer to OK for whatever runs after this check.
            _answer = MessageBoxResult.OK;
            return (saved & kept & discarded & opened & copied & printed,
                $"saved={saved}, Cancel kept edits={kept}, No discarded={discarded}, opened={opened}, copy all={copied}, print={printed}");
        }

        /// <summary>
        /// Screen recording with the camera bubble and live drawing, verified in the saved video. A
        /// 640×400 stage is shown and its region is converted to virtual-screen-relative
        /// coordinates as the next selection. The video count is taken first so the check can
        /// require exactly one new video at the end.
        /// </summary>
        internal async Task<(bool, string)> RecordAndDraw()
        {
            using var stage = await SelfTestIntegration.Stage.ShowAsync(640, 400);
            next = new Selection(new Int32Rect(stage.Region.X - vs.X, stage.Region.Y - vs.Y,
                stage.Region.Width, stage.Region.Height), null, null);
            int videos = library.Search("", 500, "video", null, null, null, null, "newest").Count;
            Task run = svc.Run(CaptureMode.Video, false);
            var bar = await Until<RecorderBar>(() =>
            {
                var recorder = svc.CurrentRecorder;
                return recorder != null && recorder.IsVisible ? recorder : null;
            }, 4000);
            if (bar == null)
                return (false, "no recorder bar");

            bool camOffered = await Until<object>(() => bar.CameraCheck.Visibility == Visibility.Visible
                ? true : null, 3000) != null;
            bar.ToggleCamera(true);
            // Waits for the bubble to report more than three frames so the camera is running
            // before recording starts.
            await Until<object>(() => bar.Bubble?.Frames > 3 ? true : null, 3000);
            Click(FindButton(bar, "● Record"));
            // The Stop button appearing is the sign that recording has begun.
            await Until<Button>(() => FindButton(bar, "■ Stop"), 5000);

            bool drawOn = bar.ToggleDraw();
            var draw = bar.Draw;
            // The extended style is read while drawing is on and again after it is turned off. The
            // check requires bit 32 to be clear while drawing and set afterwards, which the report
            // calls click-through.
            int styleWhileDrawing = GetWindowLong(new WindowInteropHelper(draw).Handle, -20);
            // A green box from (40,40) to (200,140) is drawn first, and its mark count is the
            // baseline for the undo check.
            draw.Tool = DrawTool.Box;
            draw.Color = Color.FromRgb(48, 164, 108);
            draw.Begin(new Point(40, 40));
            draw.Move(new Point(120, 90));
            draw.Move(new Point(200, 140));
            draw.End();
            int marks = draw.MarkCount;
            // Four more tools each add one mark, so the total must be baseline plus 4. Four undos
            // must then return exactly to the baseline, leaving the box in place.
            foreach (var tool in new[] { DrawTool.Arrow, DrawTool.Pen, DrawTool.Highlight, DrawTool.Step })
            {
                draw.Tool = tool;
                draw.Begin(new Point(300, 200));
                draw.Move(new Point(330, 230));
                draw.Move(new Point(380, 260));
                draw.End();
            }
            int allTools = draw.MarkCount;
            draw.Undo();
            draw.Undo();
            draw.Undo();
            draw.Undo();
            bool undo = draw.MarkCount == marks;
            bar.ToggleDraw();
            int styleAfterDrawing = GetWindowLong(new WindowInteropHelper(draw).Handle, -20);
            bool clickThrough = (styleAfterDrawing & 32) != 0 && (styleWhileDrawing & 32) == 0;

            // Keeps recording for 1.5 seconds after the drawing so the frame read at 1.2 seconds
            // falls inside the recording.
            await Task.Delay(1500);
            var bubbleBounds = Native.FrameBounds(new WindowInteropHelper(bar.Bubble).Handle);
            int bubbleFrames = bar.Bubble.Frames;
            Click(FindButton(bar, "■ Stop"));
            await run;
            foreach (var window in Application.Current.Windows.OfType<VideoWindow>().ToList())
                window.Close();

            // Only entries whose file exists are considered, and the newest by capture time is
            // taken as this recording.
            var latest = library.Search("", 500, "video", null, null, null, null, "newest")
                .Where(i => File.Exists(i.Path))
                .OrderByDescending(i => i.CapturedAt)
                .First();
            var frame = await VideoFrame(latest.Path, TimeSpan.FromSeconds(1.2));
            File.WriteAllBytes(Path.Combine(_dir, "draw-camera-frame.png"), ClipFile.EncodePng(frame));
            // Drawing points are in device-independent units while video pixels are physical, so
            // they are scaled by the DPI factor. For example, at 150% the point (40,90) on the
            // box's left edge becomes pixel (60,135).
            double dpi = VisualTreeHelper.GetDpi(bar).DpiScaleX;
            var drawPixel = Pixel(frame, (int)(40 * dpi), (int)(90 * dpi));
            // The bubble's screen bounds are shifted into stage-region coordinates and sampled at
            // its vertical centre, at 35% and 65% of its width.
            int bubbleX = bubbleBounds.Left - stage.Region.X;
            int bubbleY = bubbleBounds.Top - stage.Region.Y + bubbleBounds.Height / 2;
            var rightPixel = Pixel(frame, bubbleX + bubbleBounds.Width * 65 / 100, bubbleY);
            var leftPixel = Pixel(frame, bubbleX + bubbleBounds.Width * 35 / 100, bubbleY);
            // The box colour is (48,164,108), so a drawn pixel needs green above 130 and red below
            // 110.
            bool drawingInVideo = drawPixel.Item2 > 130 && drawPixel.Item1 < 110;
            // The camera test requires the right sample to have high red and blue with low green,
            // and the left sample to have high green with low red.
            bool cameraInVideo = rightPixel.Item1 > 190 && rightPixel.Item3 > 190 && rightPixel.Item2 < 90
                && leftPixel.Item2 > 160 && leftPixel.Item1 < 100;
            // The report counts the box plus the four extra marks, giving allTools - marks + 1
            // draw tools.
            return ((camOffered & drawOn && allTools == marks + 4) & undo & clickThrough & drawingInVideo & cameraInVideo
                    && library.Search("", 500, "video", null, null, null, null, "newest").Count == videos + 1,
                $"camera offered={camOffered}, 5 draw tools={allTools - marks + 1}, undo={undo}, click-through when off={clickThrough}, drawing in video={drawingInVideo} (RGB {drawPixel.Item1},{drawPixel.Item2},{drawPixel.Item3}), camera in video={cameraInVideo} (RGB {rightPixel.Item1},{rightPixel.Item2},{rightPixel.Item3}), bubble frames={bubbleFrames}, bubble {bubbleBounds.Left},{bubbleBounds.Top} {bubbleBounds.Width}x{bubbleBounds.Height} vs region {stage.Region}");
        }

        /// <summary>
        /// Camera-only recording. In this mode the camera toggle must be hidden. About 1.2 seconds
        /// is recorded, and the newest video must be titled "Camera recording" and add exactly one
        /// library entry. A frame at 0.6 seconds is sampled at the quarter and three-quarter width
        /// points on the middle row with the same colour thresholds as the bubble check. No camera
        /// bubble window may remain visible afterwards.
        /// </summary>
        internal async Task<(bool, string)> Camera()
        {
            int before = library.Search("", 500, "video", null, null, null, null, "newest").Count;
            Task run = svc.Run(CaptureMode.Camera, false);
            var bar = await Until<RecorderBar>(() =>
            {
                var recorder = svc.CurrentRecorder;
                return recorder != null && recorder.IsVisible ? recorder : null;
            }, 5000);
            if (bar == null)
                return (false, "no recorder");

            bool noCamToggle = bar.CameraCheck.Visibility != Visibility.Visible;
            Click(FindButton(bar, "● Record"));
            await Until<Button>(() => FindButton(bar, "■ Stop"), 5000);
            await Task.Delay(1200);
            Click(FindButton(bar, "■ Stop"));
            await run;
            foreach (var window in Application.Current.Windows.OfType<VideoWindow>().ToList())
                window.Close();

            var item = library.Search("", 500, "video", null, null, null, null, "newest")
                .OrderByDescending(i => i.CapturedAt)
                .First();
            var frame = await VideoFrame(item.Path, TimeSpan.FromSeconds(0.6));
            var rightPixel = Pixel(frame, frame.PixelWidth * 3 / 4, frame.PixelHeight / 2);
            var leftPixel = Pixel(frame, frame.PixelWidth / 4, frame.PixelHeight / 2);
            bool cameraInVideo = rightPixel.Item1 > 190 && rightPixel.Item3 > 190 && rightPixel.Item2 < 90
                && leftPixel.Item2 > 160;
            bool bubbleClosed = !Application.Current.Windows.OfType<CameraBubble>().Any(w => w.IsVisible);
            return ((library.Search("", 500, "video", null, null, null, null, "newest").Count == before + 1
                        && item.Title == "Camera recording") & cameraInVideo & bubbleClosed & noCamToggle,
                $"\"{item.Title}\" {frame.PixelWidth}x{frame.PixelHeight}, camera picture in video={cameraInVideo}, camera closed after={bubbleClosed}");
        }

        /// <summary>
        /// Move tool check. The start point is 6 units left of the word "Payment", at half its
        /// height, and the colour there in the original shot is the background reference. A
        /// zero-length drag with Move must add two objects, the last being an image more than three
        /// times the word's width. That image is then dragged 420 down, and its top must move by
        /// 420 within 2.
        /// </summary>
        internal (bool, string) MoveFlow()
        {
            var word = billing.Meta.OcrWords.First(w => w.Text.StartsWith("Payment"));
            var at = new Point(word.X - 6, word.Y + word.H / 2);
            var background = Pixel(shot, (int)at.X, (int)at.Y);
            Radio(ed, "Move").IsChecked = true;
            int count = billing.Page.Objects.Count;
            Drag(surface, at, at);
            var lifted = billing.Page.Objects.LastOrDefault();
            bool liftedOk = billing.Page.Objects.Count == count + 2 && lifted?.Kind == ShapeKind.Image
                && lifted.Bounds.Width > word.W * 3;
            Rect from = lifted.Bounds;
            var centre = new Point(from.X + from.Width / 2, from.Y + from.Height / 2);
            Drag(surface, centre, new Point(centre.X, centre.Y + 420));
            bool dragged = Math.Abs(lifted.Bounds.Y - from.Y - 420) < 2;
            var flat = Renderer.Flatten(billing);
            var oldSpot = Pixel(flat, (int)(from.X + 4), (int)(from.Y + from.Height / 2));
            var newSpot = Pixel(flat, (int)(from.X + 4), (int)(from.Y + from.Height / 2 + 420));
            // In the flattened render, the old spot must differ from the background by a summed
            // RGB difference above 20, while the same offset 420 lower must be within 12 of it.
            bool oldFilled = Math.Abs(oldSpot.Item1 - background.Item1) + Math.Abs(oldSpot.Item2 - background.Item2)
                + Math.Abs(oldSpot.Item3 - background.Item3) > 20;
            bool shownAtNew = Math.Abs(newSpot.Item1 - background.Item1) + Math.Abs(newSpot.Item2 - background.Item2)
                + Math.Abs(newSpot.Item3 - background.Item3) < 12;
            return (liftedOk & dragged & oldFilled & shownAtNew,
                $"lifted {from.Width:0}x{from.Height:0}={liftedOk}, dragged={dragged}, old spot filled={oldFilled}, shows at new spot={shownAtNew}");
        }

        /// <summary>
        /// Replace tool check. A click at the centre of "Maria" with "Jane Doe" queued starts a
        /// replacement that returns the new label asynchronously. OCR of the flattened page must
        /// read the new name and no longer contain "Maria Kovacs". The label colour must be dark,
        /// meaning its R+G+B is below 200. Editing 5 units inside the label's left edge at its
        /// vertical middle with a second queued answer must return true and update the label text.
        /// </summary>
        internal async Task<(bool, string)> ReplaceEditFlow()
        {
            var word = billing.Meta.OcrWords.First(w => w.Text == "Maria");
            Radio(ed, "Replace").IsChecked = true;
            _textAnswers.Enqueue("Jane Doe");
            surface.PointerDown(new Point(word.X + word.W / 2, word.Y + word.H / 2));
            surface.PointerUp();
            Annotation? label = surface.LastReplace == null ? null : await surface.LastReplace;
            if (label == null)
                return (false, "nothing replaced");

            string read = (await LocalVision.OcrAsync(Renderer.Flatten(billing), null)).Item1;
            var colour = (Color)ColorConverter.ConvertFromString(label.Color);
            bool dark = colour.R + colour.G + colour.B < 200;
            bool readsNew = read.Contains("Jane Doe");
            bool oldGone = !read.Contains("Maria Kovacs");
            _textAnswers.Enqueue("Jane Q. Doe");
            bool edited = surface.EditAt(new Point(label.X1 + 5, label.Y1 + (label.Y2 - label.Y1) / 2))
                && label.Text == "Jane Q. Doe";
            return (readsNew & oldGone & dark & edited,
                $"OCR reads new text={readsNew}, old text gone={oldGone}, colour {label.Color} matches dark text={dark}, size {label.FontSize}, double-click edit={edited}");
        }

        internal (bool, string) StampsFlow()
        {
            Radio(ed, "Stamp").IsChecked = true;
            int placed = 0;
            // Only stamp buttons whose tag contains ':' are used. Each is placed with a
            // zero-length drag at y 780, and it counts only if the selected object's glyph equals
            // the button tag. The x position advances by 90 per successful placement, and the
            // check expects 8.
            foreach (var stamp in ed.Stamps.Children.OfType<Button>().Where(b => ((string)b.Tag).Contains(':')))
            {
                Click(stamp);
                Drag(surface, new Point(120 + placed * 90, 780), new Point(120 + placed * 90, 780));
                if (surface.Selected?.Glyph == (string)stamp.Tag)
                    placed++;
            }
            Renderer.Flatten(billing);
            // Two step markers are placed. Switching the step style combo to index 1 must relabel
            // them "A","B", and undo must put every step back to format "1".
            Radio(ed, "Step").IsChecked = true;
            bool menuShown = ed.StepCombo.Visibility == Visibility.Visible;
            Drag(surface, new Point(1300, 100), new Point(1300, 100));
            Drag(surface, new Point(1300, 160), new Point(1300, 160));
            ed.StepCombo.SelectedIndex = 1;
            var labels = billing.Page.Objects.Where(o => o.Kind == ShapeKind.Step)
                .Select(o => Annotation.StepLabel(o.Step, o.StepFormat))
                .ToList();
            bool lettered = labels.SequenceEqual(new[] { "A", "B" });
            // Label rules exercised directly: 27 in letters is "AA", 4 in Roman numerals is "IV",
            // 3 in lowercase is "c", and decimal is unchanged.
            bool formats = Annotation.StepLabel(27, "A") == "AA" && Annotation.StepLabel(4, "I") == "IV"
                && Annotation.StepLabel(3, "a") == "c" && Annotation.StepLabel(12, "1") == "12";
            ed.UndoCmdExecute();
            bool undone = billing.Page.Objects.Where(o => o.Kind == ShapeKind.Step).All(o => o.StepFormat == "1");
            // Restores the decimal step style for later checks.
            ed.StepCombo.SelectedIndex = 0;
            return (placed == 8 & menuShown & lettered & formats & undone,
                $"stickers placed {placed}/8, step style menu shown={menuShown}, steps now {string.Join(",", labels)}, AA/IV/c ok={formats}, undo={undone}");
        }

        /// <summary>
        /// Favourites check. Highlight in #30A46C with stroke 9 is saved as a favourite, which must
        /// persist as the only favourite, add one button and collapse the hint. The tool, colour
        /// and stroke are then changed to something else. Clicking the favourite must restore all
        /// three at once. The favourite's first context-menu item must remove it from both settings
        /// and the bar.
        /// </summary>
        internal (bool, string) FavouritesFlow()
        {
            Radio(ed, "Highlight").IsChecked = true;
            Click(ed.Swatches.Children.OfType<Button>().First(b => (string)b.Tag == "#30A46C"));
            ed.StrokeSlider.Value = 9;
            Click(ed.AddFavBtn);
            bool saved = AiSettings.Load().Favorites.Count == 1 && ed.FavBar.Children.Count == 1
                && ed.FavHint.Visibility == Visibility.Collapsed;
            Radio(ed, "Arrow").IsChecked = true;
            Click(ed.Swatches.Children.OfType<Button>().First(b => (string)b.Tag == "#E5484D"));
            ed.StrokeSlider.Value = 2;
            Click((Button)ed.FavBar.Children[0]);
            bool restored = surface.Tool == Tool.Highlight && surface.Style.Color == "#30A46C" && surface.Style.Stroke == 9;
            ((Button)ed.FavBar.Children[0]).ContextMenu.Items.OfType<MenuItem>().First()
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            bool removed = AiSettings.Load().Favorites.Count == 0 && ed.FavBar.Children.Count == 0;
            return (saved & restored & removed,
                $"saved={saved}, one click restores tool+colour+stroke={restored}, removed={removed}");
        }

        /// <summary>
        /// Share-menu check. Each menu action reopens the share button and waits for the UI to
        /// settle first. The newest pin window must be visible, topmost and on screen, and zooming
        /// by 1.5 must multiply its starting scale by 1.5 within 0.01.
        /// </summary>
        internal async Task<(bool, string)> PinAndExportFlow()
        {
            Click(ed.ShareBtn);
            await Settle();
            MenuClick(ed.ShareMenu, "Pin to screen");
            PinWindow? pin = Application.Current.Windows.OfType<PinWindow>().LastOrDefault();
            bool pinned = pin != null && pin.IsVisible && pin.Topmost && OnScreen(pin);
            double scale = pin?.Scale ?? 0;
            pin?.Zoom(1.5);
            bool zoom = pin != null && Math.Abs(pin.Scale - scale * 1.5) < 0.01;
            pin?.Close();

            Click(ed.ShareBtn);
            await Settle();
            MenuClick(ed.ShareMenu, "Save to TestCloud");
            // The cloud save must produce exactly one PNG in the expected subfolder of cloudRoot.
            bool cloud = Directory.Exists(Path.Combine(cloudRoot, "Solvivan"))
                && Directory.GetFiles(Path.Combine(cloudRoot, "Solvivan"), "*.png").Length == 1;

            var results = new List<string>();
            // Each export waits up to 5 seconds for its file and is then checked as an Office Open
            // XML package. The result is folded into the cloud flag, so that flag passes only when
            // the cloud copy and both files are valid.
            foreach (string ext in new[] { "docx", "pptx" })
            {
                string target = Path.Combine(_dir, "export." + ext);
                _nextSave = target;
                Click(ed.ShareBtn);
                await Settle();
                MenuClick(ed.ShareMenu, "Export");
                await Until<object>(() => File.Exists(target) ? true : null, 5000);
                var (valid, detail) = ValidateOoxml(target);
                results.Add(ext + ": " + detail);
                cloud &= valid;
            }
            return (pinned & zoom & cloud,
                $"pinned on top={pinned}, zoom={zoom}, cloud copy + Office files ok={cloud}; {string.Join("; ", results)}");
        }
    }
}
