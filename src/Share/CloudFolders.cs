using System.Text.Json;

namespace Clip.Share;

/// <summary>
/// The folders that cloud sync clients (OneDrive, Google Drive, Dropbox, iCloud) keep on this PC.
/// A file saved there is uploaded by the client itself, so no sign-in is needed here.
/// </summary>
public static class CloudFolders
{
    /// <summary>A synced folder: the name shown in menus and its root folder on disk.</summary>
    public sealed record Folder(string Name, string Path);

    /// <summary>Test-only: when set, <see cref="Detect"/> returns exactly this list.</summary>
    public static List<Folder>? Override { get; set; }

    /// <summary>The sync folders present on this PC, existing folders only, each once.</summary>
    public static List<Folder> Detect()
    {
        if (Override is not null) return Override;
        var found = new List<Folder>();
        void Add(string name, string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            path = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
            if (!found.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) found.Add(new(name, path));
        }
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        Add("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer") ?? Environment.GetEnvironmentVariable("OneDrive"));
        // A work or school OneDrive is named after its organisation, e.g. "OneDrive - Contoso".
        if (Environment.GetEnvironmentVariable("OneDriveCommercial") is { Length: > 0 } work)
            Add(System.IO.Path.GetFileName(work.TrimEnd('\\', '/')), work);

        // Google Drive for desktop shows "My Drive" on a drive of its own; older clients used a folder in the profile.
        Add("Google Drive", System.IO.Path.Combine(home, "Google Drive"));
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
            Add("Google Drive", System.IO.Path.Combine(d.RootDirectory.FullName, "My Drive"));

        // Dropbox writes where its folders are to info.json ("personal" and "business").
        foreach (var root in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
        {
            try
            {
                var info = System.IO.Path.Combine(Environment.GetFolderPath(root), "Dropbox", "info.json");
                if (!File.Exists(info)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(info));
                foreach (var account in doc.RootElement.EnumerateObject())
                    if (account.Value.ValueKind == JsonValueKind.Object && account.Value.TryGetProperty("path", out var p))
                        Add("Dropbox", p.GetString());
            }
            catch { /* an unreadable info.json just leaves Dropbox out */ }
        }

        Add("iCloud Drive", System.IO.Path.Combine(home, "iCloudDrive"));
        return found;
    }
}
