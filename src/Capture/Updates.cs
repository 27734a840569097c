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
        if (manual) Toast.Show("Updates: " + result, 4000);
        return result;
    }
}
