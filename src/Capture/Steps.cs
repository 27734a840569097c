using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using Clip.Capture;
using Clip.Model;
using Clip.Recording;
using static Clip.Capture.Native;

namespace Clip;

/// <summary>Step capture: every click becomes a numbered step, and Finish makes a guide of them.</summary>
public sealed partial class CaptureService
{
    /// <summary>The bar of the step capture that runs now.</summary>
    public StepBar? CurrentStepBar { get; private set; }

    private async Task StepsAsync()
    {
        if (CurrentStepBar != null) { CurrentStepBar.Activate(); return; }
        var bar = new StepBar();
        CurrentStepBar = bar;
        var shots = new List<StepShot>();
        HookProc proc = (code, wParam, lParam) =>
        {
            if (code >= 0 && wParam == 0x0201 /* WM_LBUTTONDOWN */ && !HoldGesture.IsReplay(lParam))
                try { Step(Marshal.PtrToStructure<POINT>(lParam)); } catch { }
            return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        };
        var hook = SetWindowsHookEx(14 /* WH_MOUSE_LL */, proc, GetModuleHandle(null), 0);
        bool finish;
        try
        {
            bar.Show();
            finish = await bar.Done.Task;
        }
        finally
        {
            UnhookWindowsHookEx(hook);
            GC.KeepAlive(proc);
            CurrentStepBar = null;
            if (bar.IsVisible) bar.Close();
        }
        if (!finish || shots.Count == 0) return;
        var tag = "steps-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var docs = new List<ClipDocument>();
        foreach (var shot in shots)
        {
            var doc = StepRecorder.ToDocument(shot, tag);
            SaveNew(doc);
            docs.Add(doc);
        }
        await WriteGuideAsync(docs);

        // The window under a click, taken as the click goes down (so before it takes effect).
        void Step(POINT at)
        {
            var window = GetAncestor(WindowFromPoint(at), GA_ROOT);
            GetWindowThreadProcessId(window, out var pid);
            if (window == IntPtr.Zero || pid == Environment.ProcessId) return;   // our own bar
            var b = FrameBounds(window);
            var bounds = new Int32Rect(b.Left, b.Top, b.Width, b.Height);
            var shot = ScreenCapture.CaptureRect(bounds);
            var px = new byte[bounds.Width * bounds.Height * 4];
            shot.CopyPixels(px, bounds.Width * 4, 0);
            var frame = new FrameData { Width = bounds.Width, Height = bounds.Height, Pixels = px };
            string app = ScreenCapture.AppName(window), title = WindowTitle(window);   // before the click can close the window
            // The control's name after the hook has returned: Windows drops a hook that keeps a click waiting.
            bar.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The clicked control's name and kind, for the guide's wording ("Tick “X” in …").
                string label = "", role = "";
                try
                {
                    var el = AutomationElement.FromPoint(new Point(at.X, at.Y)).Current;
                    label = el.Name ?? "";
                    role = RoleOf(el.ControlType);
                }
                catch (Exception) { }
                shots.Add(new StepShot(shots.Count + 1, frame, bounds.X, bounds.Y, new Point(at.X, at.Y),
                    app, title, bounds, label, role));
                bar.Count = shots.Count;
            }));
        }
    }

    /// <summary>The guide's word for a kind of control (Guide.Phrase); "" when it has none.</summary>
    static string RoleOf(ControlType t) =>
        t == ControlType.MenuItem ? "menu item"
        : t == ControlType.Edit || t == ControlType.ComboBox ? "box"
        : t == ControlType.CheckBox ? "checkbox"
        : t == ControlType.RadioButton ? "option"
        : t == ControlType.TabItem ? "tab"
        : t == ControlType.Hyperlink ? "link"
        : t == ControlType.ListItem || t == ControlType.TreeItem ? "item"
        : t == ControlType.Button || t == ControlType.SplitButton ? "button"
        : "";
}
