using System;
using System.Windows;

namespace Clip.Ui;

/// <summary>
/// Central way to ask the user a question: a Yes/No, an error, a folder, file save/open or a pick-list.
/// Test hooks route the questions somewhere scriptable.
/// </summary>
public static class Prompt
{
    /// <summary>Test hook: answer the question programmatically instead of showing a dialog.</summary>
    public static Func<string, MessageBoxButton, MessageBoxResult>? AskHook;
    /// <summary>
    /// Each of these hooks, when set, replaces the real dialog, so tests can script the answer
    /// without any UI appearing.
    /// </summary>
    public static Func<string, string, string?>? SaveFileHook;       // (filter, suggested)
    public static Func<string, string[]?>? OpenFilesHook;            // (filter)
    public static Func<string, string[], string?>? ChooseHook;       // (title, options)
    public static Func<string, string?>? TextHook;                   // (title) → single line of text
    public static Action<string>? ShellHook;                         // (target and arguments) — see Shell
    public static Action<string>? ErrorHook;                         // (message)
    public static Action<string, string>? ShowTextHook;              // (title, content)
    public static Func<bool>? SettingsHook;                          // settings dialog: OK / Cancel
    public static Func<Dialogs.GifOpts>? GifHook;                    // GIF options
    public static Func<Dialogs.FontChoice>? FontHook;                // font picker
    public static Func<string>? FolderHook;                          // → folder, null for cancel
    public static Func<Dialogs.BatchOpts>? BatchHook;                // batch options
    /// <summary>
    /// Returning true should mean the hook has already written its changes into the preset it was
    /// given.
    /// </summary>
    public static Func<Clip.Ai.CapturePreset, bool>? PresetHook;     // preset editor — mutates in place, bool = saved (not cancelled)

    public static string? Folder(Window? owner, string title)
    {
        // The hook returns null to stand in for the user cancelling.
        if (FolderHook is not null) return FolderHook();
        var d = new Microsoft.Win32.OpenFolderDialog { Title = title };
        return d.ShowDialog(owner) == true ? d.FolderName : null;
    }

    public static MessageBoxResult Ask(Window? owner, string text, MessageBoxButton buttons = MessageBoxButton.YesNo, MessageBoxImage icon = MessageBoxImage.Question)
    {
        // The hook receives the text before translation, so tests can match on the untranslated
        // string.
        if (AskHook is not null) return AskHook(text, buttons);
        text = L.T(text);
        // The owner is used only while it is visible. Otherwise the message box has no owner.
        return owner is not null && owner.IsVisible
            ? MessageBox.Show(owner, text, "Solvivan", buttons, icon)
            : MessageBox.Show(text, "Solvivan", buttons, icon);
    }

    public static void Error(Window? owner, string text)
    {
        if (ErrorHook is not null) { ErrorHook(text); return; }
        text = L.T(text);
        if (owner is not null && owner.IsVisible) MessageBox.Show(owner, text, "Solvivan", MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(text, "Solvivan", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public static string? SaveFile(Window? owner, string filter, string suggestedName, string? initialDir = null)
    {
        // A junk "extension" (too long or with spaces in it) is cleared and the name sanitised BEFORE anything else,
        // so the test hooks get the same name as the real dialog.
        var ext = System.IO.Path.GetExtension(suggestedName);
        // A dot in the middle of a name, as in "Report 2.final draft", would otherwise be taken as
        // an extension. Anything longer than six characters or containing a space is treated as
        // part of the name.
        if (ext.Length > 6 || ext.Contains(' ')) ext = "";
        // When ext is empty, [..^0] keeps the whole name.
        suggestedName = Clip.Library.AppPaths.SafeFileName(suggestedName[..^ext.Length], "Screenshot") + ext;

        if (SaveFileHook is not null) return SaveFileHook(filter, suggestedName);
        var d = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = suggestedName, AddExtension = true };
        // Read again after sanitising, because SafeFileName may have changed the name.
        ext = System.IO.Path.GetExtension(suggestedName);
        var parts = filter.Split('|');
        // A filter has the form "label|wildcards|label|wildcards". The wildcards at part i belong
        // to FilterIndex i/2+1, which is 1-based; for example, parts[3] gives index 2.
        for (int i = 1; i < parts.Length; i += 2)           // odd indices hold the wildcards
            if (System.Linq.Enumerable.Any(parts[i].Split(';'), p => p.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            { d.FilterIndex = i / 2 + 1; break; }
        if (initialDir is not null && System.IO.Directory.Exists(initialDir)) d.InitialDirectory = initialDir;
        return d.ShowDialog(owner) == true ? d.FileName : null;
    }

    public static string[]? OpenFiles(Window? owner, string filter, string? initialDir = null)
    {
        if (OpenFilesHook is not null) return OpenFilesHook(filter);
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filter, Multiselect = true, InitialDirectory = initialDir ?? "" };
        return d.ShowDialog(owner) == true ? d.FileNames : null;
    }

    public static string? Choose(Window? owner, string title, string label, string[] options)
        => ChooseHook is not null ? ChooseHook(title, options) : Dialogs.Choose(owner, title, label, options);

    public static void Shell(string target, string? args = null)
    {
        // The hook gets one string holding the target and arguments separated by a space.
        if (ShellHook is not null) { ShellHook(target + (args is null ? "" : " " + args)); return; }
        // With arguments, the target is started as an executable. Without them, ShellExecute opens
        // it, so files and links go to the program associated with them.
        if (args is not null) System.Diagnostics.Process.Start(target, args);
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>True when the Ask test hook is set.</summary>
    public static bool Testing => AskHook is not null;
}
