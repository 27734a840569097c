using Clip.Setup;

namespace Clip;

/// <summary>Update checks asked for from Settings or a notice.</summary>
public sealed partial class CaptureService
{
    /// <summary>The updater the start runs.</summary>
    public AutoUpdater? Updates { get; set; }

    /// <summary>Checks for an update now; a check someone asked for says what it found.</summary>
    public async Task<string> CheckUpdatesAsync(bool manual = false)
    {
        var result = Updates == null ? "no updater" : await Updates.CheckAsync();
        // Asked for with automatic updates off: what's new, and the update now on Yes.
        if (manual && result.StartsWith("reminded") && Updates!.Found is { } u
            && Ui.Prompt.Ask(null, $"Solvivan {u.Version} is available.\n\n{u.Notes}\n\nUpdate now?") == System.Windows.MessageBoxResult.Yes)
            try
            {
                Updater.ApplyOnExit(await Updater.DownloadAsync(u), "--show-bar");
                System.Windows.Application.Current.Shutdown();
                return "downloaded";
            }
            catch (Exception ex) { result = "failed: " + ex.Message; }
        if (manual) Toast.Show("Updates: " + result, 4000);
        return result;
    }
}
