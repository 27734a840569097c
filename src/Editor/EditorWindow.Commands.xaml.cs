/*
 * Holds the editor window's routed commands, its theme and stamp tables, its tool groups and its
 * handlers for drawing-surface events. Command wrappers and the undo, redo, save, copy and
 * duplicate handlers route keyboard and button actions to the surface or to save and copy.
 * Surface_Changed sets the shared _dirty flag and restarts a debounce timer whose tick rebuilds
 * the effects preview once. Autosave, MarkClean and OnClosing all read or reset _dirty, and
 * OnClosing uses it to choose between a silent save, a prompt and cancelling the close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Setup;
using Clip.Share;
using Clip.Ui;

namespace Clip.Editor;

public partial class EditorWindow : Window
{
    /// <summary>
    /// The Execute wrappers below fire these commands with this window as the target, so code paths
    /// reach the same bound handlers as keys and buttons do.
    /// </summary>
    public static readonly RoutedUICommand UndoCmd = new("Undo", "Undo", typeof(EditorWindow));
    public static readonly RoutedUICommand RedoCmd = new("Redo", "Redo", typeof(EditorWindow));
    public static readonly RoutedUICommand SaveCmd = new("Save", "Save", typeof(EditorWindow));
    public static readonly RoutedUICommand CopyCmd = new("Copy", "Copy", typeof(EditorWindow));
    public static readonly RoutedUICommand DupCmd  = new("Duplicate", "Duplicate", typeof(EditorWindow));

    /// <summary>
    /// The first theme reuses this array.
    /// </summary>
    private static readonly string[] DefaultPalette = { "#E5484D", "#F76B15", "#FFC53D", "#30A46C", "#3E63DD", "#8E4EC6", "#1C2024", "#FFFFFF" };

    /// <summary>
    /// Maps a theme name to its palette and font; every entry shown has eight colours and uses
    /// Segoe UI.
    /// </summary>
    public static readonly Dictionary<string, (string[] Palette, string Font)> Themes = new()
    {
        ["Solvivan"]   = (DefaultPalette, "Segoe UI"),
        ["Ocean"]  = (new[] { "#0B5FFF", "#00A3BF", "#18C29C", "#FFB020", "#F2545B", "#2E3A59", "#9AA5B1", "#FFFFFF" }, "Segoe UI"),
        ["Sunset"] = (new[] { "#FF5E5B", "#FF9F1C", "#FFD166", "#C44569", "#6C5B7B", "#355C7D", "#2B2B2B", "#FFFFFF" }, "Segoe UI"),
        ["Forest"] = (new[] { "#2D6A4F", "#40916C", "#95D5B2", "#E9C46A", "#E76F51", "#264653", "#1B1B1B", "#FFFFFF" }, "Segoe UI"),
        ["Mono"]   = (new[] { "#111111", "#3C3C3C", "#6E6E73", "#AEAEB2", "#E5484D", "#0071E3", "#000000", "#FFFFFF" }, "Segoe UI"),
    };

    /// <summary>
    /// Plain glyphs sit beside entries with a cursor: or badge: prefix in the same list.
    /// </summary>
    private static readonly string[] StampGlyphs =
    {
        "✔", "✖", "⚠", "★", "?", "!", "➜", "♥", "☝", "✎",
        "cursor:arrow", "cursor:hand", "badge:NEW", "badge:BETA", "badge:FIXED", "badge:BUG", "badge:TODO", "badge:DONE",
    };

    // Tool groups in toolbar order, each with its member tools.
    internal static readonly (string Id, string Label, string[] Tools)[] Groups =
    {
        ("select", "SELECT",             new[] { "Select", "Move" }),
        ("draw",   "ARROWS AND LINES",   new[] { "Arrow", "Line", "Pen", "Highlight" }),
        ("shapes", "SHAPES",             new[] { "Rect", "Ellipse", "Callout", "Shape" }),
        ("text",   "TEXT AND STEPS",     new[] { "Text", "Step", "Stamp", "Replace" }),
        ("hide",   "HIDE",               new[] { "Redact", "Simplify", "Fill" }),
        ("focus",  "FOCUS",              new[] { "Magnify", "Spotlight" }),
        ("crop",   "CROP AND CUT",       new[] { "Crop", "CutOut" }),
    };

    internal ContextMenu? ShareMenu { get; private set; }

    /// <summary>
    /// Opens the share menu, deferring it until the window has loaded.
    /// </summary>
    internal void ShowShareMenu()
    {
        // Once the window has loaded, the menu opens at once; before that, it is posted at Input
        // priority from Loaded, so the queued layout and render work runs first.
        if (IsLoaded)
        {
            Share_Click(ShareBtn, new RoutedEventArgs());
            return;
        }
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            new Action(() => Share_Click(ShareBtn, new RoutedEventArgs())),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    internal ClipDocument Document => _doc;

    /// <summary>
    /// Going through Execute rather than calling the handlers directly keeps the CanExecute checks,
    /// so Undo does nothing when Surface.CanUndo is false.
    /// </summary>
    internal void UndoCmdExecute() => UndoCmd.Execute(null, this);
    internal void RedoCmdExecute() => RedoCmd.Execute(null, this);
    internal void DupCmdExecute() => DupCmd.Execute(null, this);
    internal void SaveCmdExecute() => SaveCmd.Execute(null, this);

    private void Undo_Exec(object s, ExecutedRoutedEventArgs e) { Surface.Undo(); LoadEffects(); }   // the page's effects came back too
    private void Undo_Can(object s, CanExecuteRoutedEventArgs e) => e.CanExecute = Surface.CanUndo;
    /// <summary>
    /// Effects are reloaded for the same reason as in Undo_Exec.
    /// </summary>
    private void Redo_Exec(object s, ExecutedRoutedEventArgs e) { Surface.Redo(); LoadEffects(); }
    private void Redo_Can(object s, CanExecuteRoutedEventArgs e) => e.CanExecute = Surface.CanRedo;
    /// <summary>
    /// The Save command always goes through SaveAs, while autosave and closing call Save.
    /// </summary>
    private void Save_Exec(object s, ExecutedRoutedEventArgs e) => SaveAs();
    private void CopyCmd_Exec(object s, ExecutedRoutedEventArgs e) => CopyImage();
    private void Dup_Exec(object s, ExecutedRoutedEventArgs e) => Surface.DuplicateSelected();

    private string PromptCalloutText() => Dialogs.Prompt(this, "Add text", "Callout text:", null);
    private string PromptEditText(string current) => Dialogs.Prompt(this, "Edit text", "Text:", current);

    private void Surface_Cropped(object? s, EventArgs e)
    {
        // Only the next Surface_Changed clears this flag.
        _justCropped = true;
        SyncCropUi();
    }

    private void Surface_Changed(object? s, EventArgs e)
    {
        _dirty = true;
        _justCropped = false;
        RefreshInfo();
        SyncCropUi();
        FollowSize();
        // Stopping before starting restarts the interval, so a burst of edits leads to one preview
        // update after the last edit.
        _fxDebounce.Stop();
        _fxDebounce.Start();
        // Makes WPF re-query CanExecute, so the undo and redo enabled state follows the new
        // history.
        CommandManager.InvalidateRequerySuggested();
    }

    private void Surface_SelectionChanged(object? s, EventArgs e) => SyncPropsFromSelection();

    private void Recent_Loaded(object s, RoutedEventArgs e) => LoadRecent();

    private void Surface_EditStarting(object? s, EventArgs e) => SignInNudge.BeforeEdit(this);

    private void FxDebounce_Tick(object? s, EventArgs e)
    {
        // Stopping the timer makes each debounce fire only once per burst.
        _fxDebounce.Stop();
        UpdateFxPreview();
    }

    private void StatusFade_Tick(object? s, EventArgs e)
    {
        // A one-shot timer that hides the status pill after a message.
        _statusFade.Stop();
        StatusPill.Visibility = Visibility.Collapsed;
    }

    private void Caption_LayoutUpdated(object? s, EventArgs e) => PlaceCaption();

    private void Autosave_Tick(object? s, EventArgs e)
    {
        // Only captures that already have a file path are autosaved; a capture that was never
        // saved waits for an explicit save.
        if (_dirty && _doc.FilePath is not null) Save(quiet: true);
    }

    private async void OcrPane_Opened(object s, RoutedEventArgs e)
    {
        // OCR runs only when no words are stored, so a capture whose OCR found no words is scanned
        // again on every open.
        if (_doc.Meta.OcrWords.Count == 0) await RunOcrAsync();
    }

    private void Export()
    {
        // The default name comes from the capture time, with a .png extension.
        var name = AppPaths.FriendlyName(_doc.Meta.CapturedAt) + ".png";
        var path = Prompt.SaveFile(this, ShareService.ExportFilter, name);
        if (path is null) return;

        try
        {
            // The chosen extension, compared case-insensitively, picks the format: .snagx keeps
            // the full document, and anything else is exported as a flattened render.
            if (path.EndsWith(".snagx", StringComparison.OrdinalIgnoreCase))
                SnagxFormat.Export(_doc, path);
            else
                ShareService.Export(Renderer.Flatten(_doc), path, _doc.DisplayTitle);
        }
        catch (Exception ex) { SetStatus(ex.Message); return; }
        // Reached only on success, because the catch returns after showing the error, so failed
        // exports are not logged.
        ShareService.Log(_library, _doc, "File", path);
        SetStatus("Exported " + path);
    }

    /// <summary>Marks the open capture as saved so closing does not prompt.</summary>
    public void MarkClean() => _dirty = false;

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Autosave is stopped first so that a tick cannot save while the prompt is open.
        _autosave.Stop();
        if (!_dirty) return;

        // A capture that already has a file path is saved on close, with no prompt. Only captures
        // that have never been saved, or whose save just failed (Save says why), ask the user.
        if (_doc.FilePath is not null && Save()) return;

        var r = Prompt.Ask(this, "Save changes to this capture?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No closes without saving; Cancel, or Yes followed by a failed save, keeps the window
        // open and restarts autosave.
        if (r == MessageBoxResult.Cancel || (r == MessageBoxResult.Yes && !Save())) { e.Cancel = true; _autosave.Start(); }   // still open: still autosaved
    }
}
