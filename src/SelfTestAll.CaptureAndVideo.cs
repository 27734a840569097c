/*
 * Runs self-tests on the capture bar, speech detection, scrolling and text capture, and the video
 * window, and each test returns a pass flag with a note. HoldBarKinds opens the chooser through a
 * probe without waiting for it, polls until the window appears, and then clicks through it while
 * the probe collects checks. RunState holds the windows and services that the tests share. Its
 * PickSelection hands back whatever `next` holds, so a test sets `next` before calling svc.Run.
 * FilmTake and AnnotationTour record a screen region and place annotations at image coordinates.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Guides;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Ui;
using Clip.Vision;
using Microsoft.Win32;
using NAudio.Wave;

namespace Clip;

public static partial class SelfTestAll
{
	private static async Task<(bool, string)> HoldBarKinds()
	{
		var probe = new HoldBarProbe();
		probe.answer = "not yet";
		// This is queued without awaiting, so Ask can keep the chooser open while the test goes on
		// and finds the window by polling.
		System.Windows.Application.Current.Dispatcher.InvokeAsync(new Func<string>(probe.Ask));
		// Until polls for up to 3000 ms and gives null on timeout, which is reported as "no bar".
		var bar = await Until<AllInOneChooser>(() => System.Windows.Application.Current.Windows.OfType<AllInOneChooser>().FirstOrDefault(w => w.IsVisible), 3000);
		if (bar == null)
		{
			return (false, "no bar");
		}

		await Settle();
		probe.notes = new List<string>();
		probe.ok = true;
		probe.Check("Screenshot first, with Rewind · Bug · Timer and Capture", !bar.IsVideo && bar.CaptureButton.IsVisible && !bar.RecordButton.IsVisible && bar.Way("Last").IsVisible && bar.Way("Bug").IsVisible && bar.Way("Timer").IsVisible);
		var width = bar.ActualWidth;
		Click(bar.Way("Timer"));
		await Settle();
		// If there is no timer menu, the list is empty, so the check below fails and its note
		// shows no tags.
		var timers = bar.TimerMenu?.Items.OfType<MenuItem>().Select(m => m.Tag as string).ToList() ?? new List<string>();
		probe.Check("timer menu " + string.Join("/", timers), string.Join("|", timers) == "3|5|10");
		if (bar.TimerMenu is { } timerMenu)
		{
			timerMenu.IsOpen = false;
		}

		await Settle();
		Snap(bar, "hold-bar-screenshot-" + (Theme.IsDark ? "dark" : "light") + ".png");
		Click(bar.VideoKind);
		await Settle();
		probe.Check("Video: Camera · Mic · Notes and red Record", bar.IsVideo && bar.RecordButton.IsVisible && !bar.CaptureButton.IsVisible && bar.Way("Notes").IsVisible && !bar.Way("Timer").IsVisible);
		// The bar must keep its width within 1 unit when it switches from screenshot to video.
		probe.Check($"same width ({width:0} / {bar.ActualWidth:0})", Math.Abs(bar.ActualWidth - width) < 1d);
		var microphone = AiSettings.Load().Capture.Microphone;
		if (bar.Way("Mic").IsVisible)
		{
			Click(bar.Way("Mic"));
			await Settle();
			// One click must change the saved microphone setting, and the second click puts it
			// back for later tests.
			probe.Check("Mic remembered", AiSettings.Load().Capture.Microphone != microphone);
			Click(bar.Way("Mic"));
			await Settle();
		}

		Click(bar.OptionsButton);
		await Settle();
		// First throws if no item carries this tag, which stops the test.
		var gif = bar.OptionsMenu.Items.OfType<MenuItem>().First(m => m.Tag as string == "Record as GIF");
		// IsChecked is set directly because raising ClickEvent only runs the handlers and does not
		// toggle the item.
		gif.IsChecked = true;
		gif.RaiseEvent(new System.Windows.RoutedEventArgs(MenuItem.ClickEvent));
		bar.OptionsMenu.IsOpen = false;
		await Settle();
		probe.Check("sliders → Record as GIF", BarKit.MainLabel(bar.RecordButton).Text == "Record GIF");
		Snap(bar, "hold-bar-video-" + (Theme.IsDark ? "dark" : "light") + ".png");
		Click(bar.RecordButton);
		// This waits up to 3 s for the probe's answer to come back non-null after Record is
		// pressed.
		await Until<string>(probe.Answered, 3000);
		probe.Check("Record → GIF chosen", probe.answer == "Gif");
		return (probe.ok, string.Join(", ", probe.notes));
	}

	private static async Task<(bool, string)> NoSpeechIsSilent()
	{
		if (!Transcriber.Available)
		{
			return (true, "speech model not installed, skipped");
		}

		// The file holds 192000 samples at 16 kHz, which is 12 s of audio. The fixed seed 7 makes
		// the file the same on every run.
		var path = Path.Combine(_dir, "no-speech.wav");
		var random = new Random(7);
		using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(16000, 1)))
		{
			for (var i = 0; i < 192000; i++)
			{
				var seconds = i / 16000d;
				// The base noise stays within ±0.01.
				var sample = (float)(random.NextDouble() - 0.5) * 0.02f;
				// Between 2 s and 6 s, the first 60 of every 2400 samples get louder noise, a
				// burst of 3.75 ms every 150 ms.
				if (seconds > 2d && seconds < 6d && i % 2400 < 60)
				{
					sample += (float)(random.NextDouble() - 0.5) * 0.6f;
				}

				// Between 7 s and 11 s, two tones at 440 Hz and 660 Hz are added. The file holds
				// sound but no speech.
				if (seconds > 7d && seconds < 11d)
				{
					sample += (float)(0.15 * Math.Sin(2 * Math.PI * 440 * seconds) + 0.08 * Math.Sin(2 * Math.PI * 660 * seconds));
				}

				writer.WriteSample(sample);
			}
		}

		var segments = await Transcriber.TranscribeAsync(path, null, default, false, null, null);
		// The test passes only when no segments come back. The note shows what the detector
		// measured so a failure can be read.
		return (segments.Count == 0, $"detector={Transcriber.LastDetector}, speech found={Transcriber.LastSpeech.TotalSeconds:0.0}s, transcript=\"{Transcriber.ToText(segments)}\"");
	}

	private sealed class FilmTake
	{
		public ScreenRecorder rec;
		public System.Windows.Int32Rect region;
		public string path;
		public string outDir;

		/// <summary>
		/// With "start" this begins an MP4 recording of the region. Any other value saves a JPEG
		/// snapshot named after the poster.
		/// </summary>
		internal async Task Shoot(string poster)
		{
			if (poster == "start")
			{
				rec = new ScreenRecorder(region, path, new RecordOptions(RecordFormat.Mp4, false, false, true, 30) { Bitrate = _filmBitrate });
				rec.Start();
				await Task.Delay(300);
			}
			else
			{
				Poster(region, Path.Combine(outDir, poster + ".jpg"));
			}
		}
	}

	private sealed class AnnotationTour
	{
		public AnnotationSurface surface;
		public BitmapSource shot;

		internal async Task Place(Annotation annotation, double px, double py)
		{
			// Image pixel coordinates are scaled to the surface size and then mapped to the
			// screen. With a 1920-pixel-wide shot shown 960 wide, px 480 lands 240 units from the
			// left.
			var point = surface.PointToScreen(new System.Windows.Point(surface.ActualWidth * px / shot.PixelWidth, surface.ActualHeight * py / shot.PixelHeight));
			await Glide((int)point.X, (int)point.Y, 520);
			await Task.Delay(120);
			// The annotation is added only after the pointer glide and a short pause.
			surface.AddAnnotations([annotation], false);
			await Task.Delay(650);
		}
	}

	private sealed partial class RunState
	{
		public LibraryWindow libWin;
		public CaptureService svc;
		public CaptureWindow capWin;
		/// <summary>
		/// These are the hints PickSelection received, in call order.
		/// </summary>
		public List<string> hints;
		/// <summary>
		/// When this is set, it runs during selection and its result is kept in selectOk.
		/// </summary>
		public Func<bool> duringSelect;
		public bool selectOk;
		/// <summary>
		/// This is the selection PickSelection returns next. Null is used in CancelledCapture,
		/// where nothing may be saved.
		/// </summary>
		public Selection next;
		public ClipLibrary library;
		public string videoPath;
		public Clip.Video.VideoWindow video;
		public GuideWindow guideWin;
		public EditorWindow editor;
		public ClipDocument doc;
		public AnnotationSurface surface;
		public LibraryWindow lib;
		public FormatConvertedBitmap shot;
		public SelfTestIntegration.MockAi mockAi;
		public RegistryKey runKey;
		public string dir;

		internal LibraryWindow ShowLibrary()
		{
			// The window is created only once and is shown again on later calls.
			libWin ??= new LibraryWindow(svc);
			libWin.Show();
			libWin.Activate();
			return libWin;
		}

		internal CaptureWindow ShowCapture()
		{
			capWin ??= new CaptureWindow(svc) { AllowClose = true };
			capWin.Show();
			capWin.Activate();
			return capWin;
		}

		internal Selection PickSelection(BitmapSource shot, System.Windows.Int32Rect screen, string hint)
		{
			hints.Add(hint);
			if (duringSelect != null)
			{
				selectOk = duringSelect();
			}

			return next;
		}

		internal async Task<(bool, string)> CancelledCapture()
		{
			// Up to 500 newest items are counted before and after, and the counts must match.
			var before = library.Search("", 500, null, null, null, null, null, "newest").Count;
			var lib = svc.ShowLibrary();
			await Settle();
			next = null;
			await svc.Run(CaptureMode.Image, false);
			await Settle();
			var visible = lib.IsVisible;
			// Passing also needs the library window visible again and no visible editor.
			return (library.Search("", 500, null, null, null, null, null, "newest").Count == before && visible && !System.Windows.Application.Current.Windows.OfType<EditorWindow>().Any(w => w.IsVisible), $"library visible again={visible}");
		}

		internal bool CountdownGone()
		{
			// A null library window counts as hidden.
			return !System.Windows.Application.Current.Windows.OfType<CountdownOverlay>().Any(t => t.IsVisible) && !(libWin?.IsVisible ?? false);
		}

		internal async Task<(bool, string)> ScrollingShot()
		{
			using var stage = await SelfTestIntegration.Stage.ShowScrollingAsync(520, 420, 60);
			var screen = ScreenCapture.VirtualScreen;
			var diag = new List<string>();
			ScrollingCapture.Diagnostics = d => diag.Add(d);
			// Stage coordinates are made relative to the virtual screen's origin. With that origin
			// at X -1920, a stage at X 100 becomes 2020.
			next = new Selection(new System.Windows.Int32Rect(stage.Region.X - screen.X, stage.Region.Y - screen.Y, stage.Region.Width, stage.Region.Height), null, null);
			await svc.Run(CaptureMode.Scrolling, false);
			var ed = await NewestEditor(8000);
			var img = ed?.Document.Original;
			var text = img == null ? null : (await LocalVision.OcrAsync(img, null)).Item1;
			Close(ed);
			// The result must be more than three times the stage height, and OCR must read both
			// the first and the last row.
			var tall = img != null && img.PixelHeight > stage.Region.Height * 3;
			var readable = text != null && text.Contains("Row 001") && text.Contains("Row 060");
			// The diagnostics hook is cleared so later captures do not add to this list. The list
			// is printed only on failure.
			ScrollingCapture.Diagnostics = null;
			return (tall && readable, $"{img?.PixelWidth}x{img?.PixelHeight} from {stage.Region.Width}x{stage.Region.Height}; first+last rows readable={readable}" + (tall && readable ? "" : " | " + string.Join(" | ", diag)));
		}

		internal async Task<(bool, string)> TextShot()
		{
			using var stage = await SelfTestIntegration.Stage.ShowAsync(560, 200);
			var screen = ScreenCapture.VirtualScreen;
			// The clipboard is cleared first so that old text cannot pass the check.
			System.Windows.Clipboard.Clear();
			next = new Selection(new System.Windows.Int32Rect(stage.Region.X - screen.X, stage.Region.Y - screen.Y, stage.Region.Width, stage.Region.Height), null, null);
			await svc.Run(CaptureMode.Text, false);
			await Task.Delay(200);
			var text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";
			return (text.Contains("Solvivan", StringComparison.OrdinalIgnoreCase) && text.Contains("test", StringComparison.OrdinalIgnoreCase), "clipboard: \"" + Short(text, 120) + "\"");
		}

		internal object VideoHasDuration()
		{
			if (!(video.Duration > TimeSpan.Zero))
			{
				// It returns null rather than false, because polling with Until in this file
				// treats null as "keep waiting".
				return null;
			}

			return true;
		}

		internal async Task<(bool, string)> TranscriptStatus()
		{
			if (!Transcriber.Available || !AiSettings.Load().AutoTranscribe)
			{
				return (true, "speech model not installed or auto-transcribe off, skipped");
			}

			// This waits up to 60 s for a status that starts with either final prefix. On timeout,
			// the current status goes into the note.
			var status = await Until<string>(() =>
			{
				if (!video.StatusText.StartsWith("No speech found") && !video.StatusText.StartsWith("Transcribed"))
				{
					return null;
				}

				return video.StatusText;
			}, 60000);
			return (status != null, status ?? video.StatusText);
		}

		internal async Task<(bool, string)> PlayToggles()
		{
			// The button is found by either label, since it may already be playing.
			var play = FindButton(video, "▶ Play") ?? FindButton(video, "❚❚ Pause");
			var before = (string)play.Content;
			Click(play);
			await Settle();
			var after = (string)play.Content;
			// The second click restores the play state for later tests.
			Click(play);
			await Settle();
			return (before != after, before + " → " + after);
		}

		internal async Task<(bool, string)> FrameOpensEditor()
		{
			var before = System.Windows.Application.Current.Windows.OfType<EditorWindow>().Count();
			Click(video.FrameButton);
			var ed = await Until<EditorWindow>(() =>
			{
				// A new editor is detected by the window count going up, and the last window is
				// taken as the new one.
				if (System.Windows.Application.Current.Windows.OfType<EditorWindow>().Count() <= before)
				{
					return null;
				}

				return System.Windows.Application.Current.Windows.OfType<EditorWindow>().Last();
			}, 6000);
			if (ed == null)
			{
				return (false, "no editor opened");
			}

			await Settle();
			var (fit, fitNote) = Fits(ed);
			var left = ed.Left;
			ed.Left = left + 40d;
			await Settle();
			// The move counts only if Left changed by 40 within 1 unit.
			var moved = Math.Abs(ed.Left - left - 40d) < 1d;
			// Closable here means a caption, a window that can be resized, and input enabled.
			var closable = ed.WindowStyle != System.Windows.WindowStyle.None && ed.ResizeMode != System.Windows.ResizeMode.NoResize && IsEnabledForInput(ed);
			ed.Close();
			await Settle();
			return (fit && moved && closable && !ed.IsVisible, $"{fitNote}; moved={moved}; has caption + close={closable}; closed={!ed.IsVisible}; frame {ed.Document.Original.PixelWidth}x{ed.Document.Original.PixelHeight}");
		}
	}
}
