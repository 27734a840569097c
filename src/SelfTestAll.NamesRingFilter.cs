/*
 * Self-checks that each return a pass flag together with a readable detail line, using the scratch
 * folder _dir for any files they write. They cover moving the old data and capture folders to the
 * new name, the hold ring filling over time, the chooser closing when another window gets focus,
 * the transcript line filter, and the shape of suggested file names. Tests that touch the static
 * AppPaths properties or the Prompt.SaveFileHook swap them for test values and put the saved
 * values back before returning. The small one-line helpers find visible windows or match buttons
 * and menu items by automation name or Tag.
 */
namespace Clip;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Recording;
using Clip.Ui;
using Clip.Video;

public static partial class SelfTestAll
{
	/// <summary>Moving the old folders to the new name keeps what was in them, happens only once, and
	/// leaves an old folder that is in use where it is.</summary>
	static (bool, string) RenameOld()
	{
		// Builds an old layout with a "Clip" folder under a data root and under a captures root,
		// each holding one file, so a move can be proven by those files appearing under
		// "Solvivan".
		string local = Path.Combine(_dir, "rename", "local");
		string capturesRoot = Path.Combine(_dir, "rename", "docs");
		Directory.CreateDirectory(Path.Combine(local, "Clip", "models"));
		Directory.CreateDirectory(Path.Combine(capturesRoot, "Clip", "2026-10"));
		File.WriteAllText(Path.Combine(local, "Clip", "settings.json"), "{}");
		File.WriteAllText(Path.Combine(capturesRoot, "Clip", "2026-10", "a.clip"), "x");

		// The current paths are saved here and restored at the end, because AppPaths is static and
		// is pointed at scratch folders for this test.
		string data = AppPaths.DataDir, captures = AppPaths.CapturesDir;
		AppPaths.DataDir = Path.Combine(local, "Solvivan");
		AppPaths.CapturesDir = Path.Combine(capturesRoot, "Solvivan");
		AppPaths.MoveFromOldName(local, capturesRoot);

		// Passing needs both files at their new place, the old data folder gone, MovedCaptures
		// set, and DataDir still on the new name.
		bool moved = File.Exists(Path.Combine(local, "Solvivan", "settings.json"))
			&& File.Exists(Path.Combine(capturesRoot, "Solvivan", "2026-10", "a.clip"))
			&& !Directory.Exists(Path.Combine(local, "Clip"))
			&& AppPaths.MovedCaptures && AppPaths.DataDir.EndsWith("Solvivan");

		AppPaths.MoveFromOldName(local, capturesRoot); // the second start does nothing
		// After nothing is left to move, MovedCaptures must be false and CapturesDir must stay on
		// the new name.
		bool second = !AppPaths.MovedCaptures && AppPaths.CapturesDir.EndsWith("Solvivan");

		// A held-open file is not moved: the old folder is kept in use.
		string old2 = Path.Combine(_dir, "rename", "local2", "Clip");
		Directory.CreateDirectory(old2);
		bool kept;
		// FileShare.None holds library.db exclusively until the using block ends, so the move runs
		// while that file cannot be opened elsewhere; passing needs DataDir to end up on the old
		// local2\Clip folder.
		using (FileStream hold = File.Open(Path.Combine(old2, "library.db"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
		{
			AppPaths.DataDir = Path.Combine(_dir, "rename", "local2", "Solvivan");
			AppPaths.MoveFromOldName(Path.Combine(_dir, "rename", "local2"), capturesRoot);
			kept = AppPaths.DataDir.EndsWith(Path.Combine("local2", "Clip"));
		}

		AppPaths.DataDir = data;
		AppPaths.CapturesDir = captures;
		return (moved && second && kept,
			$"moved settings + captures={moved}, only once={second}, old folder in use → kept using it={kept}");
	}

	/// <summary>
	/// A window needs attention when it is visible and is either topmost or a region selector.
	/// </summary>
	static bool IsAttentionWindow(Window f) => f.IsVisible && (f.Topmost || f is RegionSelectWindow);
	/// <summary>
	/// A region selector gets its Hint in brackets, as "RegionSelectWindow[hint]".
	/// </summary>
	static string Describe(Window f) => f.GetType().Name + (f is RegionSelectWindow r ? $"[{r.Hint}]" : "");
	static bool IsShown(Window w) => w.IsVisible;
	static string TypeName(Window w) => w.GetType().Name;

	/// <summary>The ring over the pointer: visible, filling with the hold and full when it's spent.</summary>
	static async Task<(bool, string)> ProvesTheRingFills()
	{
		var ring = new HoldRing();
		var point = System.Windows.Forms.Cursor.Position;
		ring.ShowAt(point.X, point.Y, TimeSpan.FromMilliseconds(600));

		var watch = Stopwatch.StartNew();
		var levels = new List<double>();
		int shotIndex = 0;
		// Sample times in milliseconds after the 600 ms hold starts; the first sample must read
		// below 0.5 and the last at least 0.999.
		int[] stops = { 60, 200, 330, 470, 560 };

		foreach (int stop in stops)
		{
			// Polls in 8 ms steps, so each sample can land up to one delay after its stop.
			while (watch.ElapsedMilliseconds < stop)
			{
				await Task.Delay(8);
			}

			levels.Add(ring.Level);

			var content = (FrameworkElement)ring.Content;

			// The bitmap is three times the window size at 288 DPI, which is 3 × 96, so its pixel
			// grid matches the rendered content.
			var picture = new RenderTargetBitmap(
				(int)(ring.ActualWidth * 3),
				(int)(ring.ActualHeight * 3),
				288, 288,
				System.Windows.Media.PixelFormats.Pbgra32);

			picture.Render(content);

			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(picture));

			using FileStream file = File.Create(Path.Combine(_dir, $"hold-indicator-{shotIndex++}-{stop}ms.png"));
			encoder.Save(file);
		}

		ring.Hide();
		ring.Close();

		// Zip pairs each level with the next, giving four pairs for five samples; every pair must
		// be non-decreasing.
		bool grows = levels.Zip(levels.Skip(1)).All(p => p.Second >= p.First) && levels[0] < 0.5 && levels[^1] >= 0.999;

		// Casts assume the content is a Grid whose second child is a Grid; another layout would
		// throw here.
		var images = ((Grid)((Grid)ring.Content).Children[1]).Children.OfType<Image>();

		// The app's own icon sits on the ring.
		bool logo = images.Any(i => i.Source == AppIcons.Window);

		return (grows && logo, $"levels={string.Join(" → ", levels.Select(l => l.ToString("0.00")))}, app icon={logo}");
	}

	/// <summary>The chooser closes, without an answer, once another window is clicked.</summary>
	static async Task<(bool, string)> ChooserClosesWhenClickingElsewhere()
	{
		// The answer starts as "not yet", so the final check for null passes only if the chooser
		// run clears it.
		ChooserAnswer wait = new() { answer = "not yet" };
		// Ask runs on the UI dispatcher without being awaited, so the test carries on while the
		// chooser is open.
		_ = Application.Current.Dispatcher.InvokeAsync<string>(wait.Ask);
		AllInOneChooser? chooser = await Until(() => Application.Current.Windows.OfType<AllInOneChooser>()
			.FirstOrDefault(w => w.IsVisible), 3000);
		await Task.Delay(300);

		Window other = new()
		{
			Width = 300,
			Height = 200,
			Left = 900,
			Top = 300,
			Title = "Something else",
			ShowInTaskbar = false,
		};
		other.Show();
		// Showing and activating another window stands in for clicking elsewhere.
		other.Activate();
		await Until<string>(wait.Answered, 3000);

		// The lookup may return null, and then closed is false as well.
		bool closed = chooser != null && !chooser.IsVisible;
		other.Close();
		return (chooser != null && closed && wait.answer == null,
			$"chooser shown={chooser != null}, closed after clicking elsewhere={closed}, answer={wait.answer ?? "(none)"}");
	}

	static AllInOneChooser? ShortcutChooser() => Application.Current.Windows.OfType<AllInOneChooser>()
		.FirstOrDefault(w => w.IsVisible);
	static string? TagOf(MenuItem m) => m.Tag as string;
	static bool MenuItemIsGif(MenuItem m) => m.Tag as string == "Record as GIF";
	static string ImageLabel() => "Image";

	static Tour? VisibleTour()
	{
		var t = Tour.Current;
		return t is { IsVisible: true } ? t : null;
	}

	static RegionSelectWindow? VisibleRegionSelect() => Application.Current.Windows.OfType<RegionSelectWindow>()
		.FirstOrDefault(w => w.IsVisible);
	/// <summary>
	/// Returns the tour only while it is visible and on the GotIt step.
	/// </summary>
	static Tour? StillDescribing() => Tour.Current is { IsVisible: true, Showing: Tour.Step.GotIt } t ? t : null;
	static string RecordingKind() => "Image";

	static bool IsCaptureButton(Button b) => AutomationProperties.GetName(b) is "Capture" or "Record";

	static RecorderBar? RecorderBarOpen() => Application.Current.Windows.OfType<RecorderBar>().FirstOrDefault(b => b.IsVisible);

	static bool IsThree(MenuItem m) => m.Tag as string == "3";

	/// <summary>The Close button, found by its automation name.</summary>
	static bool NamedClose(Button b) => AutomationProperties.GetName(b) == "Close";

	static RegionSelectWindow? RegionSelectShowing() => Application.Current.Windows.OfType<RegionSelectWindow>()
		.FirstOrDefault(w => w.IsVisible);
	static bool ChooserIsVisible(AllInOneChooser w) => w.IsVisible;
	static string ImageKind() => "Image";

	/// <summary>Tags, repeats, phantom phrases and unsure lines are dropped from a transcript; real speech stays.</summary>
	static (bool, string) ProvesTheTranscriptFilter()
	{
		TranscriptLog log = new() { said = new List<string>() };
		// Every call shares one log by ref, so lines seen earlier count toward repeats; tags use
		// the same 0.9 and 0.1 as the real line at the end, so their text alone decides.
		bool tags = !KeepLine("[Song]", 0.9f, 0.1f, ref log) && !KeepLine("(music)", 0.9f, 0.1f, ref log)
			&& !KeepLine("♪ ♪", 0.9f, 0.1f, ref log) && !KeepLine("*typing*", 0.9f, 0.1f, ref log)
			&& !KeepLine("[BLANK_AUDIO]", 0.9f, 0.1f, ref log);
		bool first = KeepLine("2.5-2 tbsp of water.", 0.9f, 0.1f, ref log);
		// The line kept just before is offered twice more, and both copies must be dropped.
		bool repeats = !KeepLine("2.5-2 tbsp of water.", 0.9f, 0.1f, ref log) && !KeepLine("2.5-2 tbsp of water.", 0.9f, 0.1f, ref log);
		// Differs from the kept calls only in the first number, 0.5 instead of 0.9.
		bool phantom = !KeepLine("Thank you for watching.", 0.5f, 0.1f, ref log);
		bool unsure = !KeepLine("Some words nobody said.", 0.4f, 0.8f, ref log);
		bool real = KeepLine("The Solvivan capture window has to be removed.", 0.9f, 0.1f, ref log);

		return (tags && first && repeats && phantom && unsure && real,
			$"tags dropped={tags}, first kept={first}, repeats dropped={repeats}, phantom dropped={phantom}, " +
			$"no-speech+unsure dropped={unsure}, real kept={real}");
	}

	static bool EditorIsVisible(EditorWindow e) => e.IsVisible;
	static bool EditorIsShown(EditorWindow e) => e.IsVisible;
	static (bool, string) NoEditor() => (false, "no editor");

	/// <summary>The names suggested for captures and for saving are valid file names, and the dialog is
	/// offered a lower-case extension.</summary>
	static (bool, string) ProvesTheDatedNameShape()
	{
		// A fixed moment makes both names predictable, so they are compared literally at the end;
		// false gives the picture name, true the recording name.
		DateTime when = new(2026, 10, 27, 14, 5, 32);
		string shortName = AppPaths.FriendlyName(when, false), longName = AppPaths.FriendlyName(when, true);

		// A title can be anything: a quote mark, a path separator, an invalid file-name character, or a
		// reserved DOS device name, as "CON" here.
		string[] titles = { "Inbox (3) | Gmail: a/b?*<x>\"y\"", "https://www.example.com/a?b=c", "CON", "...", new string('a', 300), "   " };
		List<string> names = titles.Select(t => AppPaths.SafeFileName(t, "Screenshot")).ToList();

		// Each name must be 1 to 121 characters, hold no invalid file-name characters, not end in
		// a dot, and have no leading or trailing spaces; "...", "   " and the 300-letter title
		// probe those edges.
		bool valid = names.All(n => n is { Length: > 0 and <= 121 }
			&& n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !n.EndsWith('.') && n.Trim() == n);
		// Index 2 is the "CON" title.
		bool reserved = names[2] != "CON"; // a reserved DOS device name never becomes the whole name

		string? offered = null;
		var hook = Prompt.SaveFileHook;
		// The hook records the name handed to the dialog and returns null, so no real dialog
		// opens; the previous hook is put back right after.
		Prompt.SaveFileHook = (_, n) => { offered = n; return null; };
		Prompt.SaveFile(null, "PNG|*.png", "Solvivan Studio | Edit: \"Hello\"?.png", null);
		Prompt.SaveFileHook = hook;
		// The title holds '|', ':', '"' and '?', so passing needs them removed while ".png" stays
		// lower case.
		bool suggested = offered != null && offered.EndsWith(".png") && offered.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

		// A new capture is filed under its own name.
		string recording = AppPaths.NewCapturePath(when, ".mp4");
		bool filed = Path.GetFileName(recording).StartsWith(longName);

		// Every safe name can be written and removed again.
		bool touches = names.All(n =>
		{
			try
			{
				string p = Path.Combine(_dir, n + ".txt");
				File.WriteAllText(p, "x");
				File.Delete(p);
				return true;
			}
			catch
			{
				return false;
			}
		});

		// The detail cuts names longer than 40 characters to 40 plus an ellipsis, as for the
		// 300-letter title.
		return (shortName == "Screenshot 2026-10-27 at 14.05.32" && longName == "Screen Recording 2026-10-27 at 14.05.32"
			&& valid && reserved && suggested && filed && touches,
			$"picture \"{shortName}\", video \"{longName}\", " +
			$"titles → [{string.Join(" | ", names.Select(n => n.Length > 40 ? n[..40] + "…" : n))}] " +
			$"valid={valid} CON→{names[2]}, dialog offered \"{offered}\", " +
			$"new recording {Path.GetFileName(recording)}, writable={touches}");
	}

	static bool IsEffectItem(MenuItem i) => i.Tag as string == "Effect";
	static bool IsStage(Window w) => w.Tag as string == "stage";
	static bool Always() => true;
	static bool IsOurWindow(Window w) => w is EditorWindow || w is VideoWindow || w is AllInOneChooser;
}
