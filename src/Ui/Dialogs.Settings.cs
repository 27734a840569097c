using System.Windows;

namespace Clip;

public static partial class Dialogs
{
    /// <summary>The Settings window (or the test hook); true when saved.</summary>
    public static bool Settings(Window? owner, CaptureService? service)
        => Ui.Prompt.SettingsHook != null ? Ui.Prompt.SettingsHook() : new SettingsWindow(owner, service).ShowModal();
}
