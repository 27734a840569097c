using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Recording;
using Clip.Video;

namespace Clip
{
	// Drives the interactive-capture end of the capture work inside the running app: the
	// selection stage, countdown timed-shot, recorder controls and pause.
	public static partial class SelfTestAll
	{
		private sealed partial class RunState
		{
		/// <summary>
		/// Shifts a screen rectangle so it is relative to the virtual screen's top-left corner,
		/// keeping its size; with vs at (-1920, 0), a rect at (100, 50) becomes (2020, 50).
		/// </summary>
		static Int32Rect At(Int32Rect r, Int32Rect vs) => new(r.X - vs.X, r.Y - vs.Y, r.Width, r.Height);

		/// <summary>
		/// Records a short clip through the on-screen recorder bar, pausing once mid-way, then
		/// checks the saved file, its thumbnail, the library count and the video window.
		/// </summary>
		internal async Task<(bool, string)> RecordPauseResume()
		{
			int before = library.Search("", 500, "video", null, null, null, null, "newest").Count;   // the run's earlier recordings
			// The 480x300 stage gives the recording a known region; the finally block disposes it
			// on every exit path.
			var stage = await SelfTestIntegration.Stage.ShowAsync(480, 300);
			try
			{
				var vs = ScreenCapture.VirtualScreen;
				next = new Selection(new Int32Rect(stage.Region.X - vs.X, stage.Region.Y - vs.Y,
					stage.Region.Width, stage.Region.Height), null);
				// The task is held rather than awaited so the recorder bar can be driven while the
				// capture is still running; it is awaited only after Stop.
				var done = svc.Run(CaptureMode.Video);
				var bar = await Until(() => Application.Current.Windows.OfType<RecorderBar>().FirstOrDefault(b => b.IsVisible), 4000);
				if (bar == null) return (false, "recorder bar never appeared");
				var onScreen = OnScreen(bar);
				Click(FindButton(bar, "● Record"));
				// The Stop button appearing is taken as the sign that recording has begun, waiting
				// up to 5 seconds.
				var stop = await Until(() => FindButton(bar, "■ Stop"), 5000);
				if (stop == null) return (false, "recording never started");

				await Task.Delay(1200);
				Click(FindButton(bar, "❚❚ Pause"));
				// Pausing shows Resume on the bar and the recorder reports Paused.
				var pausedShown = FindButton(bar, "▶ Resume") != null && bar.Recorder?.Paused == true;
				await Task.Delay(600);
				Click(FindButton(bar, "▶ Resume"));
				await Task.Delay(1200);
				Click(FindButton(bar, "■ Stop"));
				await done;
				var w = await Until(() => Application.Current.Windows.OfType<VideoWindow>().LastOrDefault(x => x.IsVisible), 4000);
				// Sorted newest first, so the first item is expected to be the recording just
				// made.
				var items = library.Search("", 500, "video", null, null, null, null, "newest");
				videoPath = items.FirstOrDefault()?.Path;
				var (fits, fact) = Fits(w);
				// This requires exactly one new video entry.
				bool thumb = items.Count == before + 1 && File.Exists(AppPaths.ThumbPath(items[0].Id));
				// Besides the other checks, the file must exceed 10,000 bytes; the message shows
				// its size by integer division, so 51,200 bytes reads as 50 KB.
				return ((w != null && videoPath != null && File.Exists(videoPath) && new FileInfo(videoPath).Length > 10_000
					&& pausedShown && thumb && fits && onScreen),
					$"file {(videoPath == null ? "missing" : ((new FileInfo(videoPath).Length) / 1024) + " KB")}, "
					+ $"paused state shown={pausedShown}, thumbnail={thumb}, recorder bar on screen={onScreen}, video window {fact}");
			}
			finally { stage?.Dispose(); }
		}

		internal async Task<(bool, string)> OtherAppWindow(Int32Rect vs)
		{
			// The using declaration disposes the other app when the method returns.
			using var app = await OtherApp.StartAsync();
			var info = ScreenCapture.EnumerateWindows().FirstOrDefault(w => w.Handle == app.Handle);
			if (info == null) return (false, "other app's window not enumerated");
			// Passing the enumerated window info along with its bounds makes this a window capture
			// rather than a plain region.
			next = new Selection(At(info.Bounds, vs), info);
			await svc.Run(CaptureMode.Image);
			var win = await NewestEditor(5000);
			var shot = win?.Document.Original;
			Close(win);
			// A 2-pixel tolerance applies to each side, so an 800x600 window with an 801x599 image
			// still passes.
			return (shot != null && Math.Abs(shot.PixelWidth - info.Bounds.Width) <= 2
				&& Math.Abs(shot.PixelHeight - info.Bounds.Height) <= 2,
				$"window {info.Bounds.Width}x{info.Bounds.Height} → image {shot?.PixelWidth}x{shot?.PixelHeight}");
		}

		internal async Task<(bool, string)> SelectionMode(SelfTestIntegration.Stage stage, Int32Rect vs)
		{
			int before = library.Search("", 500, null, null, null, null, null, "newest").Count;   // the run's earlier items
			// The selection starts 20 pixels in from the stage's corner and is exactly 300x180,
			// which the size check below expects.
			next = new Selection(new Int32Rect(At(stage.Region, vs).X + 20, At(stage.Region, vs).Y + 20, 300, 180), null);
			await svc.Run(CaptureMode.Image);
			var win = await NewestEditor(5000);
			var (fits, fact) = Fits(win);
			// The size is read before Close runs; with no editor it stays (0, 0) and fails the
			// check.
			var size = win != null
				? (win.Document.Original.PixelWidth, win.Document.Original.PixelHeight)
				: default((int, int));
			// This requires exactly one new library item.
			bool saved = library.Search("", 500, null, null, null, null, null, "newest").Count == before + 1;
			Close(win);
			bool sizeOk = win != null && size.Item1 == 300 && size.Item2 == 180;
			return (sizeOk && fits && saved, $"image {size}, in library={saved}, window {fact}");
		}

		internal async Task<(bool, string)> FullScreen(Int32Rect vs)
		{
			// Since selections are relative to the virtual screen, (0, 0) with its full size
			// covers every monitor.
			next = new Selection(new Int32Rect(0, 0, vs.Width, vs.Height), null);
			await svc.Run(CaptureMode.Image);
			var win = await NewestEditor(5000);
			var shot = win?.Document.Original;
			Close(win);
			// A null shot makes the first comparison false, so the height is never read.
			bool ok = shot?.PixelWidth == vs.Width && shot.PixelHeight == vs.Height;
			return (ok, $"{shot?.PixelWidth}x{shot?.PixelHeight} (screen {vs.Width}x{vs.Height})");
		}

		internal async Task<(bool, string)> Timed(SelfTestIntegration.Stage stage, Int32Rect vs)
		{
			// The 2-second delay set here is what the elapsed-time check at the end requires.
			svc.TimedDelaySeconds = 2;
			bool sawCountdown = false, whole = false;
			// Polls every 100 ms on the UI thread while the timed capture waits, noting whether
			// any countdown overlay shows and whether every visible one overlaps the virtual
			// screen.
			var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
			poll.Tick += (_, _) =>
			{
				var cs = Application.Current.Windows.OfType<CountdownOverlay>().Where(t => t.IsVisible).ToList();
				if (cs.Count > 0)
				{
					sawCountdown = true;
					// Because of the OR-assignment, a single tick in which all overlays overlap is
					// enough for whole to stay true.
					whole |= cs.All(t => t.Rect is Native.RECT r && r.Left < vs.X + vs.Width && r.Right > vs.X
						&& r.Top < vs.Y + vs.Height && r.Bottom > vs.Y);
				}
			};
			poll.Start();
			// The predicate holds only when no countdown overlay and no library window is visible;
			// it is cleared again once the run ends.
			duringSelect = () => !Application.Current.Windows.OfType<CountdownOverlay>().Any(t => t.IsVisible)
				&& libWin?.IsVisible != true;
			next = new Selection(new Int32Rect(At(stage.Region, vs).X, At(stage.Region, vs).Y, 200, 120), null);
			var sw = Stopwatch.StartNew();
			await svc.Run(CaptureMode.Timed);
			sw.Stop();
			// The poll is stopped before its flags are read, so they no longer change.
			poll.Stop();
			duringSelect = null;
			var win = await NewestEditor(5000);
			bool imageOk = win?.Document.Original.PixelWidth == 200;
			Close(win);
			bool ok = imageOk && sawCountdown && whole && selectOk && sw.Elapsed.TotalSeconds >= 2;
			return (ok, $"waited {sw.Elapsed.TotalSeconds:0.0}s, countdown shown={sawCountdown} "
				+ $"(all on screen={whole}), screen clean when shot={selectOk}, image ok={imageOk}");
		}
		}
	}
}
