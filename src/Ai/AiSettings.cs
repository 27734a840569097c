using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clip.Ai;

/// <summary>
/// Everything the user sets, kept in settings.json in the data folder. Each Load is a new copy;
/// Save writes the whole object back (default property names; computed members are left out).
/// Bug-tracker tokens are stored "dpapi:…" through Secrets by the Settings window.
/// </summary>
public sealed class AiSettings
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // AI providers
    public string Provider { get; set; } = "auto";
    public string? CustomName { get; set; }
    public string? CustomBaseUrl { get; set; }
    public string? CustomApiKey { get; set; }
    public string? CustomModel { get; set; }
    public bool CustomVision { get; set; } = true;
    public string? ApiKey { get; set; }
    [JsonIgnore]
    public string? EffectiveKey => !string.IsNullOrWhiteSpace(ApiKey) ? ApiKey
        : Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") is { Length: > 0 } env ? env : null;
    public string Model { get; set; } = ClaudeService.KnownModels[0];
    public string? BaseUrl { get; set; }
    public string? ServerUrl { get; set; }
    public string? ServerToken { get; set; }
    public bool AutoDescribe { get; set; }
    public bool SemanticSearch { get; set; }
    public string? EmbeddingModel { get; set; }

    // Speech
    public string SpeechModel { get; set; } = "base";
    public string SpeechLanguage { get; set; } = "";
    public bool AutoTranscribe { get; set; }
    public bool AutoSummary { get; set; }

    // Bug trackers and integrations
    public string? SlackWebhook { get; set; }
    public string? JiraUrl { get; set; }
    public string? JiraEmail { get; set; }
    public string? JiraProject { get; set; }
    public string? JiraToken { get; set; }
    public string? JiraIssueType { get; set; }
    public string? LinearKey { get; set; }
    public string? LinearTeam { get; set; }
    public string? GitHubToken { get; set; }
    public string? GitHubRepo { get; set; }
    public string? SlackBotToken { get; set; }
    public string? SlackChannel { get; set; }
    public string? BugDestination { get; set; }

    // Capture
    public List<CapturePreset> Presets { get; set; } = new();
    /// <summary>Key = CaptureMode name; only hotkeys changed from the defaults.</summary>
    public Dictionary<string, string> Hotkeys { get; set; } = new();
    public int TimedDelay { get; set; } = 5;
    public bool IncludeCursor { get; set; }
    public string PictureFormat { get; set; } = "png";
    public string? PictureCopyFolder { get; set; }
    public bool HoldToCapture { get; set; } = true;
    public int HoldSeconds { get; set; } = 3;
    public bool HoldThreeSeconds { get; set; } = true;
    public bool HoldQuick { get; set; } = true;
    public bool HoldPreview { get; set; }
    public string HoldExcludedApps { get; set; } = "";
    public int ScreenMemorySeconds { get; set; } = 5;
    public bool GrabTextOpensWindow { get; set; } = true;
    public bool PrintScreenTaken { get; set; }
    public bool PrintScreenAsked { get; set; }
    public bool CaptureOnTop { get; set; }
    public bool CaptureAtStartup { get; set; }
    public string? CaptureBounds { get; set; }
    public string? CapturesFolder { get; set; }
    public string? LastSaveFolder { get; set; }
    public string LastSaveExt { get; set; } = ".png";
    public bool CloseAfterSave { get; set; }
    public int CapturesMade { get; set; }
    public bool TourDone { get; set; }
    public bool TrayTipShown { get; set; }

    // Recording
    public bool RecordHighlightCursor { get; set; }
    public bool RecordShowClicks { get; set; }
    public bool RecordDenoise { get; set; }
    public bool RecordCountdown { get; set; }
    public bool RecordDim { get; set; }
    public bool RecordQuiet { get; set; }
    public bool RecordNotes { get; set; }
    public bool RecordCameraBlur { get; set; }
    public string RecordCameraShape { get; set; } = "circle";
    public int RedoSeconds { get; set; } = 5;
    public int? QuietRestore { get; set; }
    public string? TeleprompterNotes { get; set; }

    // Privacy and sharing
    /// <summary>What to do with private details before sharing: Hide, Ask or Off.</summary>
    public string PrivateMode { get; set; } = "Hide";
    /// <summary>The same setting as PrivateMode.</summary>
    [JsonIgnore]
    public string PrivateDetails { get => PrivateMode; set => PrivateMode = value; }
    public bool CheckBeforeSharing { get; set; } = true;
    public string CrashReports { get; set; } = "Always";
    public string CrashScreen { get; set; } = "Always";
    public bool KeepLinks { get; set; }
    public Dictionary<string, int> SeenComments { get; set; } = new();

    // Account, cloud, updates, news
    public string? AccountToken { get; set; }
    public string? AccountEmail { get; set; }
    public string? AccountFirstName { get; set; }
    public string? AccountLastName { get; set; }
    public string? AccountProvider { get; set; }
    public DateTime? AccountVerifiedAt { get; set; }
    public DateTime? AccountExpires { get; set; }
    public DateTime? SignInNudgeAt { get; set; }
    public string? CloudUrl { get; set; }
    public DateTime? FirstRunAt { get; set; }
    public string? DeviceId { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public string? UpdateRemindedVersion { get; set; }
    public DateTime? UpdateRemindedAt { get; set; }
    public bool NewsTips { get; set; } = true;
    public List<string> NewsSeen { get; set; } = new();
    public DateTime? NewsLastShownAt { get; set; }
    public bool StartWithWindows { get; set; }
    public bool Sounds { get; set; }

    // Look, language, window state
    public string Language { get; set; } = "";
    public string Appearance { get; set; } = "System";
    public string AnnotationTheme { get; set; } = "Solvivan";
    public string? BrandColors { get; set; }
    public string? BrandFont { get; set; }
    public List<FavoriteStyle> Favorites { get; set; } = new();
    public bool EditorShowRecent { get; set; }
    public bool EditorSidePanel { get; set; }
    public bool VideoSidePanel { get; set; }
    public double LibraryTileSize { get; set; } = 200;
    public bool TextWrap { get; set; } = true;
    public string? TextFont { get; set; }
    public double TextSize { get; set; }
    public bool TextBold { get; set; }

    /// <summary>A new copy of the saved settings; defaults when the file is missing or unreadable.</summary>
    public static AiSettings Load()
    {
        try
        {
            var path = Library.AppPaths.SettingsPath;
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(path), Json) ?? new AiSettings();
        }
        catch { }
        return new AiSettings();
    }

    /// <summary>Writes the whole object; through a temp file, since many windows load and save on their own.</summary>
    public void Save()
    {
        var path = Library.AppPaths.SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, path, overwrite: true);
    }

    // Setup: points the update and news feed at another server (Cloud.UpdatesUrl), as CloudUrl does for accounts.
    public string? UpdatesUrl { get; set; }

    // Capture: the capture bar's last setup (CaptureWindow, AllInOneChooser, RecorderBar).
    public CaptureSetup Capture { get; set; } = new();

    // Share: the links made and not yet expired (SolvivanLinks.Active, the links list in Settings).
    public List<Share.SolvivanLinks.Link> SharedLinks { get; set; } = new();

    // Text: Solvivan Text shows its status bar (View › Status bar).
    public bool TextStatusBar { get; set; } = true;
}
