using System.Windows;
using Clip.Ai;
using Clip.Capture;
using Clip.Setup;
using Clip.Ui;
using Forms = System.Windows.Forms;
using CaptureMode = Clip.Capture.CaptureMode;

namespace Clip;

/// <summary>The tray icon and its menu, the windows the app keeps, and solvivan: links.</summary>
public sealed partial class CaptureService
{
    /// <summary>Shows (and returns) the one library window; set by the start.</summary>
    public Func<LibraryWindow>? ShowLibrary { get; set; }

    /// <summary>Shows (and returns) the one capture bar; set by the start.</summary>
    public Func<CaptureWindow>? ShowCapture { get; set; }

    public Forms.ContextMenuStrip? TrayMenu => _tray?.ContextMenuStrip;

    /// <summary>The tray icon: double-click shows or hides the capture bar, the menu reaches everything.</summary>
    public void CreateTray()
    {
        if (_tray != null) return;
        _tray = new Forms.NotifyIcon { Text = "Solvivan", Icon = AppIcons.Tray(_recording), Visible = true };
        _tray.ContextMenuStrip = BuildTrayMenu();
        _tray.DoubleClick += (_, _) => TrayDoubleClick();
        _tray.BalloonTipClicked += (_, _) => _balloonClick?.Invoke();
    }

    /// <summary>Shows the capture bar, or puts it away when it shows.</summary>
    public void TrayDoubleClick()
    {
        var bar = Application.Current.Windows.OfType<CaptureWindow>().FirstOrDefault(w => w.IsVisible);
        if (bar == null) ShowCapture?.Invoke();
        else
        {
            bar.SaveBounds();
            bar.Hide();
        }
    }

    public Forms.ContextMenuStrip BuildTrayMenu()
    {
        var s = AiSettings.Load();
        var menu = new Forms.ContextMenuStrip();
        Forms.ToolStripMenuItem leaf(string text, Action run, CaptureMode? mode = null)
        {
            var key = mode is { } m ? EffectiveHotkey(m, s) : "";
            var item = new Forms.ToolStripMenuItem(L.T(text) + (key.Length > 0 ? "\t" + ShortcutLabel(key) : ""));
            item.Click += (_, _) => run();
            menu.Items.Add(item);
            return item;
        }
        void capture(string text, CaptureMode mode) => leaf(text, () => _ = Run(mode), mode);

        leaf("Open capture bar", () => ShowCapture?.Invoke());
        leaf("Open library", () => ShowLibrary?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        capture("Capture (as the bar is set)", CaptureMode.Capture);
        capture("Capture an area", CaptureMode.Image);
        capture("Scrolling capture", CaptureMode.Scrolling);
        capture("Grab text", CaptureMode.Text);
        capture("Multiple areas", CaptureMode.MultiArea);
        capture("Capture exact size…", CaptureMode.FixedSize);
        capture(string.Format(L.T("Timed ({0} s)"), TimedDelaySeconds), CaptureMode.Timed);
        capture("Time-lapse…", CaptureMode.TimeLapse);
        leaf("Step capture", () => _ = RunSetupAsync(new CaptureSetup { ImageSelection = "Steps" }));
        menu.Items.Add(new Forms.ToolStripSeparator());
        capture("Record video", CaptureMode.Video);
        capture("Record camera", CaptureMode.Camera);
        leaf("Record a meeting…", () => _ = RecordMeetingAsync());
        leaf(string.Format(L.T("Rewind the last {0} seconds…"), ScreenMemory.Seconds), () => _ = RewindFromTrayAsync(DateTime.UtcNow));
        menu.Items.Add(new Forms.ToolStripSeparator());
        leaf("Send from phone…", () => OpenPhoneDrop());
        leaf("Solvivan Text", () => OpenText("", "New text"));
        leaf("Ask Solvivan…", () => new AssistantWindow([], this).Show());

        if (s.Presets.Count > 0)
        {
            var presets = new Forms.ToolStripMenuItem(L.T("Presets"));
            foreach (var p in s.Presets)
            {
                var item = new Forms.ToolStripMenuItem(p.Name + (string.IsNullOrEmpty(p.Hotkey) ? "" : "\t" + p.Hotkey));
                item.Click += (_, _) => _ = RunPreset(p);
                presets.DropDownItems.Add(item);
            }
            menu.Items.Add(presets);
        }
        menu.Items.Add(new Forms.ToolStripSeparator());
        leaf("Check for updates", () => _ = CheckUpdatesAsync(true));
        leaf("Settings…", () => Dialogs.Settings(null, this));
        if (!Installer.RunningInstalled)
            leaf("Install Solvivan…", () => App.HandOver(Installer.Install(), ""));
        leaf("Exit", () => Application.Current.Shutdown());
        return menu;
    }

    /// <summary>solvivan://capture, record, rewind and library; false for any other link.</summary>
    public bool HandleAppLink(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "solvivan") return false;
        switch (uri.Host.ToLowerInvariant())
        {
            case "capture": _ = Run(CaptureMode.Image); return true;
            case "record": _ = Run(CaptureMode.Video); return true;
            case "rewind": _ = RewindFromTrayAsync(DateTime.UtcNow); return true;
            case "library": ShowLibrary?.Invoke(); return true;
            default: return false;
        }
    }
}
