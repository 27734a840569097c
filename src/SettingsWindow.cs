/*
 * Builds the settings window as a column of rounded cards. Each card has a header button and a
 * collapsed body, and the constructor fills the controls from the loaded AiSettings. While
 * `_loading` is set, control changes don't mark the form dirty; it clears once the window has
 * loaded and gone idle, and after that any edit sets `_dirty`. Save reloads the settings from
 * disk, lays the form over them with FromForm, writes them and tells the capture service. The
 * OpenAI and Claude keys and models are kept in separate fields and swapped into the one key box
 * and model box when the provider changes. Layout turns each card's flat list of elements into
 * bordered rows, and closing with unsaved edits asks whether to save.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Setup;
using Clip.Share;
using Clip.Ui;

namespace Clip;

/// <summary>
/// Settings as one page: dark, rounded panels with switch rows and search, like a
/// Mac's System Settings, instead of one long flat window.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The first entry's code is what FromForm saves when automatic detection is picked, and it is
    /// also FromForm's fallback when nothing is selected. Each other code is the Tag of one item in
    /// the spoken-language combo box.
    /// </summary>
    public static readonly (string Code, string Name)[] SpeechLanguages =
    [
        ("", "Detect automatically"),
        ("en", "English"),
        ("sq", "Albanian"),
        ("ar", "Arabic"),
        ("zh", "Chinese"),
        ("nl", "Dutch"),
        ("fr", "French"),
        ("de", "German"),
        ("el", "Greek"),
        ("hi", "Hindi"),
        ("it", "Italian"),
        ("ja", "Japanese"),
        ("ko", "Korean"),
        ("pl", "Polish"),
        ("pt", "Portuguese"),
        ("ro", "Romanian"),
        ("ru", "Russian"),
        ("sr", "Serbian"),
        ("es", "Spanish"),
        ("sv", "Swedish"),
        ("tr", "Turkish"),
        ("uk", "Ukrainian"),
    ];

    /// <summary>
    /// The text box shows null as empty, and every change to its text goes through Dirty, so edits
    /// made during construction don't count.
    /// </summary>
    TextBox Field(string v) { var t = new TextBox { Text = v ?? "" }; t.Margin = new Thickness(0, 4, 0, 0); t.TextChanged += (_, _) => Dirty(); return t; }
    /// <summary>
    /// Same as Field, for secrets: a null value shows as an empty password box, and each
    /// PasswordChanged goes through Dirty.
    /// </summary>
    PasswordBox Secret(string v) { var p = new PasswordBox { Password = v ?? "" }; p.Padding = new Thickness(6, 5, 6, 5); p.Margin = new Thickness(0, 4, 0, 0); p.PasswordChanged += (_, _) => Dirty(); return p; }
    void Changed(object _, RoutedEventArgs _1) => Dirty();
    /// <summary>
    /// Only Click marks the form dirty, and setting IsChecked in code doesn't raise Click, so
    /// checking a box programmatically is never treated as an edit.
    /// </summary>
    CheckBox Switch(string text, bool on)
    {
        var c = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 6, 0, 0) };
        c.Click += (_, _) => Dirty();
        return c;
    }
    /// <summary>
    /// FindResource throws when the "Label" style isn't in the application resources, so this needs
    /// the app's resources to be loaded first.
    /// </summary>
    internal static TextBlock Heading(string t) => new()
    { Text = t, Style = (Style)System.Windows.Application.Current.FindResource("Label") };
    /// <summary>Small text under the heading it explains, styled alike on every page.</summary>
    internal static TextBlock Note(string t) => new()
    {
        Tag = "note", Text = t, Foreground = Theme.Brush("Muted"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 0),
    };
    /// <summary>
    /// The "field" tag keeps this label apart from "note" and "sub" in Layout, which puts it beside
    /// or above the control that follows it.
    /// </summary>
    internal static TextBlock FieldLabel(string t) => new()
    { Tag = "field", Text = t, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// While `_loading` is true, changes made by the constructor, by LoadModelsAsync or by the
    /// first layout pass are ignored.
    /// </summary>
    void Dirty() { if (!_loading) _dirty = true; }

    internal bool IsDirty => _dirty;

    /// <summary>
    /// Null when the window is opened without a capture service; every use goes through `?.`, and
    /// Save then sets the captures folder directly instead of moving the library.
    /// </summary>
    readonly CaptureService? _service;
    /// <summary>
    /// The settings as of the last load or save. The combo-box matchers and FromForm's OpenAI check
    /// compare against it.
    /// </summary>
    AiSettings _s;
    /// <summary>
    /// `_loading` starts true in the constructor and is cleared at ContextIdle after Loaded;
    /// LoadModelsAsync sets it briefly and then restores it.
    /// </summary>
    bool _dirty, _loading;
    /// <summary>
    /// Set by ShowModal; OnSave and OnCancel use it to choose between setting DialogResult and
    /// calling Close.
    /// </summary>
    bool _modal;

    /// <summary>
    /// Each of these readonly controls is assigned once in the constructor, which replaces the
    /// null! initializer. They are internal so other code can reach the controls directly.
    /// </summary>
    internal readonly ComboBox AiProvider = null!, AiModel = null!;
    internal readonly PasswordBox AiKey = null!;
    internal readonly Button RefreshModelsButton = null!;
    internal readonly TextBlock ModelNote = null!;
    internal readonly TextBox ServerUrl = null!, Slack = null!;
    internal readonly PasswordBox ServerToken = null!;
    internal readonly CheckBox AutoUpdate = null!, NewsTips = null!, SoundsCheck = null!;
    internal readonly ComboBox PrivateCombo = null!, CrashCombo = null!, KeepLinksCombo = null!;
    internal readonly CheckBox CrashCheck = null!;
    internal readonly TextBox JiraUrl = null!, JiraEmail = null!, JiraProject = null!, LinearTeam = null!, GitHubRepo = null!, SlackChannel = null!;
    internal readonly PasswordBox JiraToken = null!, LinearKey = null!, GitHubToken = null!, SlackBotToken = null!;
    internal readonly TextBlock AccountText = null!;
    internal readonly Button AccountSignIn = null!, AccountSignOut = null!;
    internal readonly StackPanel AccountPanel = null!, SharedLinksPanel = null!;
    internal readonly CheckBox AutoDescribe = null!, AutoTranscribe = null!, UseProxy = null!, StartWithWindows = null!,
        GrabTextWindow = null!, Semantic = null!, CheckSharing = null!, AutoSummary = null!, RecordQuiet = null!;
    /// <summary>
    /// Maps each group title to its header button and body panel. It is filled in the constructor's
    /// card loop and read by OpenGroup, Reveal and the search box.
    /// </summary>
    internal readonly Dictionary<string, (Button Header, FrameworkElement Panel)> Groups = null!;
    internal readonly Button SaveButton = null!, CancelButton = null!, TestButton = null!, WhisperButton = null!;
    internal readonly TextBlock TestResult = null!, WhisperStatus = null!, LibraryFolderText = null!;
    internal readonly Button ChangeFolderButton = null!;
    internal readonly WrapPanel CloudButtons = null!;
    /// <summary>
    /// One box per CaptureService.Hotkeys entry, in the same order, and each box's Tag holds its
    /// CaptureMode. FromForm and the Shortcuts rows rely on that Tag.
    /// </summary>
    internal readonly List<HotkeyBox> HotkeyBoxes = null!;

    /// <summary>
    /// Becomes true on the first Save and stays true even if later edits are discarded.
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>The speech model picked in the list, or the one in use when none is picked.</summary>
    internal string ChosenSpeechModel =>
        (SpeechModelCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? LocalModels.Selected.Id;

    /// <summary>
    /// Builds the speech-model status from three checks. `working` is true only when an unfinished
    /// install task belongs to the chosen model; `installed` is whether that model is on disk;
    /// `use` is the model used in the meantime, if there is one.
    /// </summary>
    void RefreshWhisper()
    {
        var c = LocalModels.Model(ChosenSpeechModel);
        var working = LocalModels.Installing is { IsCompleted: false } && LocalModels.InstallingModel == c.Id;
        var installed = LocalModels.Installed(c);
        var use = LocalModels.Usable;
        // Four cases, in order: installed; a faulted install of this model, which shows its
        // innermost error message; not downloaded, with its size and any fallback; otherwise
        // downloading.
        WhisperStatus.Text = installed
            ? "Installed: " + c.Name +
              ". Recordings and audio files are transcribed on this PC; only the parts where someone speaks."
            : !working
                ? LocalModels.Installing?.Exception is { } boom && LocalModels.InstallingModel == c.Id
                    ? "Download failed: " + boom.GetBaseException().Message
                    : $"{c.Name} isn't downloaded yet ({c.SizeMb} MB)." +
                      (use != null ? " " + use.Name + " is used until then." : " Needed for transcribing recordings and audio.")
                : "Downloading " + c.Name + "…" + (use != null ? " (" + use.Name + " is used until it's ready.)" : "");
        WhisperButton.Content = $"Download {c.Name} ({c.SizeMb} MB)";
        // The download button is hidden once the model is installed and disabled while its
        // download runs. Layout binds the row to this button's visibility, so the whole row
        // disappears with it.
        WhisperButton.Visibility = installed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        WhisperButton.IsEnabled = !working;
    }

    /// <summary>
    /// Copies what the key and model boxes show into the fields of the provider currently
    /// displayed. It must run before `_shownProvider` changes, or one provider's key would be saved
    /// under the other's.
    /// </summary>
    void Stash()
    {
        if (_shownProvider == 0) { _openAiKey = AiKey.Password; _openAiModel = AiModel.Text; }
        else { _claudeKey = AiKey.Password; _claudeModel = AiModel.Text; }
    }

    // The newest models the key can actually use, so the dropdown holds real
    // names (each provider ships new models as it updates). Whatever is shown
    // comes back as the current value even when the list can't be fetched.
    CancellationTokenSource? _modelsCts;
    /// <summary>
    /// Fetches the newest model names for the key in the box and makes them the model box's
    /// drop-down, keeping whatever name is already there.
    /// </summary>
    async Task LoadModelsAsync()
    {
        // Each call cancels the previous fetch. The local `cts` keeps this call's own token even
        // after a newer call has replaced `_modelsCts`.
        _modelsCts?.Cancel();
        var cts = _modelsCts = new();
        // Any index other than 1, including -1 when nothing is selected, is treated as OpenAI.
        var openAi = AiProvider.SelectedIndex != 1;
        var key = AiKey.Password;

        // Shown until the server answers (and whenever it can't be reached).
        var models = openAi ? new List<string>() : new List<string>(ClaudeService.KnownModels);

        // With no key, nothing is fetched: OpenAI gets an empty list and Claude gets its known
        // models.
        if (string.IsNullOrWhiteSpace(key))
        {
            ModelNote.Text = openAi ? "Paste your OpenAI key to see its newest models."
                                    : "Claude's current models: paste your key to see the newest ones it can use.";
        }
        else
        {
            ModelNote.Text = "Looking up the newest models…";
            try
            {
                // Asks for at most four names. The OpenAI lookup uses TestBaseUrl when it is set,
                // otherwise the public OpenAI address.
                models = openAi
                    ? await new OpenAiCompatService(new AiSettings { CustomBaseUrl = TestBaseUrl ?? "https://api.openai.com/v1", CustomApiKey = key }).LatestModelsAsync(limit: 4, cts.Token)
                    : await ClaudeService.LatestModelsAsync(key, limit: 4, cancellationToken: cts.Token);
                if (cts.IsCancellationRequested) return; // the field moved while we were fetching.
                ModelNote.Text = models.Count == 0 ? "No models found for this key."
                                                   : $"The {models.Count} newest models your key can use.";
            }
            catch (Exception ex)
            {
                // A cancelled fetch can also end here with an exception; the newer call owns the
                // note and the list, so this one leaves them alone.
                if (cts.IsCancellationRequested) return;
                ModelNote.Text = "Couldn't load the models (" + ex.Message + "). You can type a model name.";
            }
        }

        // Setting ItemsSource and Text below would otherwise mark the form dirty. The old value is
        // restored instead of set to false, so a load started by the constructor stays inside the
        // loading period.
        var loading = _loading;
        _loading = true;
        var current = AiModel.Text; // read after the answer, so a name typed while it loaded stays
        var list = models.ToList();
        // A typed name that isn't in the fetched list goes first. Example: fetched [a, b] with "x"
        // typed gives [x, a, b] with Text "x"; with an empty box it gives [a, b] with Text "a".
        if (!string.IsNullOrWhiteSpace(current) && !list.Contains(current)) list.Insert(0, current);
        AiModel.ItemsSource = list;
        AiModel.Text = !string.IsNullOrWhiteSpace(current) ? current : list.FirstOrDefault() ?? "";
        _loading = loading;
    }

    /// <summary>
    /// Writes every control into the given settings object and returns that same object. Save
    /// passes the settings freshly loaded from disk; TestAsync passes a new, empty AiSettings.
    /// </summary>
    AiSettings FromForm(AiSettings s)
    {
        // Stash first, so the key and model typed into the visible provider's boxes reach the
        // per-provider fields read below.
        Stash();
        // Index 1 stores "cloud"; any other index, including -1, stores "custom".
        s.Provider = AiProvider.SelectedIndex == 1 ? "cloud" : "custom";
        s.AutoDescribe = AutoDescribe.IsChecked == true;
        // The form sets up OpenAI; a connection set elsewhere (a local server, another provider) is
        // kept until its key or model is changed here.
        var openAi = TestBaseUrl != null || _s.CustomBaseUrl == null || NullIfBlank(_openAiKey) != _s.CustomApiKey || NullIfBlank(_openAiModel) != _s.CustomModel;
        s.CustomName = openAi ? "OpenAI" : _s.CustomName;
        s.CustomBaseUrl = openAi ? TestBaseUrl ?? OpenAiCompatService.OpenAiUrl : _s.CustomBaseUrl;
        s.CustomApiKey = NullIfBlank(_openAiKey);
        s.CustomModel = NullIfBlank(_openAiModel);
        s.CustomVision = openAi || _s.CustomVision;
        s.ApiKey = NullIfBlank(_claudeKey);
        // A blank Claude model falls back to the first known Claude model, so the saved model is
        // never null.
        s.Model = NullIfBlank(_claudeModel) ?? ClaudeService.KnownModels[0];
        // Trailing slashes are trimmed so the "/ai" appended below never doubles a slash. The
        // constructor checks for the same ServerUrl + "/ai" shape when it sets UseProxy.
        s.ServerUrl = NullIfBlank(ServerUrl.Text)?.TrimEnd('/');
        s.ServerToken = NullIfBlank(ServerToken.Password);
        // BaseUrl is set only when the proxy switch is on and a server address exists; otherwise
        // it is cleared.
        s.BaseUrl = UseProxy.IsChecked == true && s.ServerUrl != null ? s.ServerUrl + "/ai" : null;
        s.SlackWebhook = NullIfBlank(Slack.Text);
        s.JiraUrl = NullIfBlank(JiraUrl.Text);
        s.JiraEmail = NullIfBlank(JiraEmail.Text);
        s.JiraProject = NullIfBlank(JiraProject.Text);
        // These tokens are handed to Secrets.Protect, unlike the plain text fields around them,
        // which go through NullIfBlank.
        s.JiraToken = Secrets.Protect(JiraToken.Password);
        s.LinearKey = Secrets.Protect(LinearKey.Password);
        s.LinearTeam = NullIfBlank(LinearTeam.Text);
        s.GitHubToken = Secrets.Protect(GitHubToken.Password);
        s.GitHubRepo = NullIfBlank(GitHubRepo.Text);
        s.SlackBotToken = Secrets.Protect(SlackBotToken.Password);
        s.SlackChannel = NullIfBlank(SlackChannel.Text);
        s.AutoTranscribe = AutoTranscribe.IsChecked == true;
        s.AutoSummary = AutoSummary.IsChecked == true;
        s.RecordQuiet = RecordQuiet.IsChecked == true;
        s.SpeechModel = ChosenSpeechModel;
        s.SpeechLanguage = (SpeechLanguageCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // Text that isn't a number saves 5; numbers are clamped to 1–60. Example: "0" saves 1,
        // "90" saves 60, "abc" saves 5.
        s.TimedDelay = int.TryParse(TimedDelay.Text, out var td) ? Math.Clamp(td, 1, 60) : 5;
        s.IncludeCursor = IncludeCursor.IsChecked == true;
        s.PictureFormat = (PictureFormatCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "png";
        s.HoldToCapture = HoldCheck.IsChecked == true;
        // Each hold-seconds item's Tag is a boxed int from 1 to 5; with no selection, 3 is saved.
        s.HoldSeconds = (HoldSecondsCombo.SelectedItem as ComboBoxItem)?.Tag is int hs ? hs : 3;
        s.HoldQuick = HoldQuickCheck.IsChecked == true;
        // The switch starts as the opposite of SnippingHasPrintScreen, so this holds only when the
        // user flipped it. Example: Print Screen is held elsewhere (true), the switch starts off,
        // the user turns it on, and true == true applies it.
        if ((PrintScreenCheck.IsChecked == true) == Presence.SnippingHasPrintScreen)
        {
            // A failure to change the Print Screen assignment is swallowed; the choice is still
            // recorded below.
            try { Presence.PrintScreenForSolvivan(PrintScreenCheck.IsChecked == true); }
            catch { }
            s.PrintScreenTaken = PrintScreenCheck.IsChecked == true;
            s.PrintScreenAsked = true;
            // Asks the service to claim the key after the current work finishes; without a service
            // it does nothing.
            Dispatcher.BeginInvoke(new Action(() => _service?.ClaimPrintScreenSoon()));
        }
        var copy = (PictureCopyCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // An empty Tag ("Nowhere else") and the "?" of "Choose a folder…" both save as no copy
        // folder.
        s.PictureCopyFolder = string.IsNullOrEmpty(copy) || copy == "?" ? null : copy;
        s.HoldExcludedApps = HoldExclude.Text.Trim();
        s.ScreenMemorySeconds = (MemoryCombo.SelectedItem as ComboBoxItem)?.Tag is int ms ? ms : 5;
        // With no theme selected, a fixed theme name is saved.
        s.AnnotationTheme = ThemeCombo.SelectedItem as string ?? "Solvivan";
        // An index of -1 is clamped to 0, so the first language is saved.
        s.Language = L.Languages[Math.Max(0, LanguageCombo.SelectedIndex)].Code;
        s.Appearance = (AppearanceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "System";
        s.BrandColors = NullIfBlank(BrandColors.Text);
        s.BrandFont = NullIfBlank(BrandFont.Text);
        // What's saved per mode: only the hotkeys changed from the seeded default.
        s.Hotkeys = HotkeyBoxes.Where(b => b.Text != CaptureService.Hotkeys.First(h => h.Mode == (CaptureMode)b.Tag).Default)
                               .ToDictionary(b => ((CaptureMode)b.Tag).ToString(), b => b.Text);
        s.Presets = _presets;
        s.GrabTextOpensWindow = GrabTextWindow.IsChecked == true;
        s.SemanticSearch = Semantic.IsChecked == true;
        var privateDetails = (PrivateCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Hide";
        s.PrivateDetails = privateDetails;
        // Sharing checks stay on for "Hide" and "Ask" and turn off only for "Off".
        s.CheckBeforeSharing = privateDetails != "Off";
        // The switch saves as "Always" or "Never"; the constructor checks it for any stored value
        // except "Never".
        s.CrashReports = CrashCheck.IsChecked == true ? "Always" : "Never";
        s.CrashScreen = (CrashCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Always";
        s.KeepLinks = KeepLinksCombo.SelectedIndex == 1;
        s.StartWithWindows = StartWithWindows.IsChecked == true;
        s.AutoUpdate = AutoUpdate.IsChecked == true;
        s.NewsTips = NewsTips.IsChecked == true;
        s.Sounds = SoundsCheck.IsChecked == true;
        return s;
    }

    /// <summary>
    /// Shows the sign-in button only when nobody is signed in and Microsoft sign-in is available,
    /// and the sign-out button only when someone is signed in.
    /// </summary>
    internal void RefreshAccount()
    {
        AccountPanel.Visibility = System.Windows.Visibility.Visible;
        var person = Account.Current;
        AccountText.Text = person != null
            ? $"Signed in as {person.FirstName} {person.LastName}, {person.Email}. Solvivan keeps only your name and email."
            : "Not signed in. A Solvivan account is free. One click with your Microsoft account.";
        AccountSignIn.Visibility = person == null && MicrosoftSignIn.Available
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AccountSignOut.Visibility = person != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    internal TextBlock VersionText { get; } = new()
    {
        Foreground = Theme.Brush("Muted"), FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center,
    };

    StackPanel VersionPanel()
    {
        VersionText.Text = "Solvivan " + Installer.CurrentVersion.ToString(3);
        var check = new Button
        {
            Content = L.T("Check for updates"),
            Style = (Style)System.Windows.Application.Current.FindResource("Btn"),
            Foreground = Theme.Brush("Accent"), FontSize = 12, Padding = new Thickness(8, 4, 8, 4),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // The update check is started but not awaited, and does nothing without a service.
        check.Click += (_, _) => _service?.CheckUpdatesAsync(manual: true);
        var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        p.Children.Add(VersionText);
        p.Children.Add(check);
        DockPanel.SetDock(p, System.Windows.Controls.Dock.Top);
        return p;
    }

    static UIElement Right(UIElement e) { DockPanel.SetDock(e, System.Windows.Controls.Dock.Right); return e; }

    /// <summary>Opens the section with this heading (and closes the rest).</summary>
    internal void OpenGroup(string title, bool open = true)
    {
        // Header clicks toggle, so the click is raised only when the panel's state differs from
        // the one asked for; asking twice for the same state changes nothing. An unknown title is
        // ignored.
        if (Groups.TryGetValue(title, out var g) && (g.Panel.Visibility == System.Windows.Visibility.Visible) != open)
            g.Header.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    /// <summary>Opens whatever section holds this control (a cog control, an error, a deep link).</summary>
    internal void Reveal(System.Windows.FrameworkElement control)
    {
        // Walks the logical parents of the control until it reaches a group's body panel, then
        // opens that group. A control in no group opens nothing.
        foreach (var (title, g) in Groups)
            for (System.Windows.DependencyObject? o = control; o != null; o = System.Windows.LogicalTreeHelper.GetParent(o))
                if (ReferenceEquals(o, g.Panel))
                { OpenGroup(title); return; }
    }

    /// <summary>Writes the page to disk without closing it.</summary>
    public void Save()
    {
        // Both paths are compared as full paths, ignoring case and trailing backslashes. Example:
        // "D:\Caps\" and "d:\caps" count as the same folder, so nothing is asked.
        if (_newFolder != null && !string.Equals(Path.GetFullPath(_newFolder).TrimEnd('\\'),
                Path.GetFullPath(AppPaths.CapturesDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            var move = Ask("Move your existing captures to\n" + _newFolder + "?\n\nYes = move them (recommended)   No = leave them where they are");
            // Cancel leaves the folder as it was. Yes and No both change it, and No leaves the
            // existing captures in place.
            if (move != MessageBoxResult.Cancel)
            {
                if (_service != null) _service.MoveLibrary(_newFolder, move == MessageBoxResult.Yes);
                else AppPaths.CapturesDir = _newFolder;
                _s.CapturesFolder = _newFolder;
            }
            // The pending folder is cleared whatever was answered, and the label goes back to the
            // real folder, dropping the "applies when you click Save" hint.
            _newFolder = null;
            LibraryFolderText.Text = AppPaths.CapturesDir;
        }
        // The resolved language before and after the save is compared; when it changed, a restart
        // is offered once the current work is done.
        var was = L.Resolve(_s.Language);
        // The page goes onto the settings as they are now, so a sign-out or a stopped link since it opened stays.
        var s = FromForm(AiSettings.Load());
        // FromForm doesn't write the captures folder, so it is copied from `_s`, which the move
        // above may have just changed.
        s.CapturesFolder = _s.CapturesFolder;
        s.Save();
        _s = s;
        Dialogs.SetStartup(_s.StartWithWindows);
        _service?.ReloadSettings();
        Saved = true;
        // Cleared after the save, so closing straight afterwards asks nothing.
        _dirty = false;
        var now = L.Resolve(_s.Language);
        if (now != was) Dispatcher.BeginInvoke(new System.Action(() => App.OfferRestart(now)));
    }

    /// <summary>
    /// The keys and models of both providers, kept apart. `_shownProvider` is 0 when OpenAI is in
    /// the boxes and 1 when Claude is.
    /// </summary>
    string? _openAiKey, _openAiModel, _claudeKey, _claudeModel; int _shownProvider;
    /// <summary>
    /// The most recent LoadModelsAsync task, so callers can wait for the list to arrive.
    /// </summary>
    internal System.Threading.Tasks.Task? ModelsLoaded { get; private set; }

    /// <summary>
    /// Checks the connection with the values in the form without saving them, and the finally block
    /// re-enables the button however the test ends.
    /// </summary>
    async Task TestAsync()
    {
        TestButton.IsEnabled = false;
        TestResult.Foreground = Theme.Brush("Muted");
        TestResult.Text = "Testing…";
        try
        {
            var form = FromForm(new AiSettings());
            if (AiProvider.SelectedIndex == 1)
            {
                if (string.IsNullOrWhiteSpace(form.ApiKey))
                    throw new InvalidOperationException("Paste your Anthropic API key first.");
                // Works even without the chat model: /v1/models only needs the key and any valid version
                // header. A valid key that can't run the chat model is still worth knowing before saving.
                var models = await ClaudeService.LatestModelsAsync(form.ApiKey, 20);
                // Counts as ready when the key can use the chosen model, or when the lookup
                // returned no models at all.
                TestResult.Text = models.Contains(form.Model) || models.Count == 0
                    ? "Connected to Claude: " + form.Model + " is ready."
                    : "Connected, but this key can't use \"" + form.Model + "\". Pick one from the list.";
            }
            else
            {
                // For OpenAI, the message shown is whatever the service's own test returns.
                TestResult.Text = await new OpenAiCompatService(form).TestAsync();
            }
            TestResult.Foreground = System.Windows.Media.Brushes.SeaGreen;
            // The offer to save appears only when there are unsaved edits, and only Yes saves.
            if (_dirty && Ask("Connection works. Save these settings now?") == MessageBoxResult.Yes)
            {
                Save();
                TestResult.Text += "  ✓ Saved.";
            }
        }
        catch (Exception ex)
        {
            TestResult.Text = ex.Message + "\nYou can still Save; fix the field above and test again.";
            TestResult.Foreground = System.Windows.Media.Brushes.OrangeRed;
            // The model name in the fields may be what was rejected: put the real ones there.
            ModelsLoaded = LoadModelsAsync();
        }
        finally { TestButton.IsEnabled = true; }
    }

    /// <summary>
    /// Rebuilds the shared-links list from scratch, so it can be called again after a link is
    /// stopped.
    /// </summary>
    internal void RefreshSharedLinks()
    {
        SharedLinksPanel.Children.Clear();
        var active = SolvivanLinks.Active();
        if (active.Count == 0)
        {
            SharedLinksPanel.Children.Add(new TextBlock
            {
                Text = L.T("No links shared right now."), Foreground = Theme.Brush("Muted"),
                Margin = new Thickness(0, 6, 0, 0),
            });
            return;
        }
        var stats = new Dictionary<string, TextBlock>(); // the counts are added once the server answers
        foreach (var l in active)
        {
            // Days left are rounded up and never shown below 1. Example: 1.2 days shows "2 days
            // left", 0.3 days and expired links show "1 day left".
            var days = Math.Max(1, (int)Math.Ceiling((l.Expires - DateTime.UtcNow).TotalDays));
            var info = (l.Kept ? L.T("kept") : $"{days} {L.T(days == 1 ? "day left" : "days left")}");

            var optionsButton = new Button
            {
                Content = L.T("Options…"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3),
            };
            System.Windows.Automation.AutomationProperties.SetName(optionsButton, "Options for " + l.Title);
            optionsButton.Click += (_, _) => new LinkOptionsWindow(l, this).Show();
            var copy = new Button
            {
                Content = L.T("Copy"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3),
            };
            var stop = new Button
            {
                Content = L.T("Stop sharing"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3),
            };
            System.Windows.Automation.AutomationProperties.SetName(copy, "Copy link to " + l.Title);
            System.Windows.Automation.AutomationProperties.SetName(stop, "Stop sharing " + l.Title);
            copy.Click += (_, _) => { SafeClipboard.SetText(l.Url); Toast.Show(L.T("Link copied")); };
            // The button stays disabled while the request runs. Success rebuilds the list, which
            // removes this row; failure turns the button back on and shows the error.
            stop.Click += async (_, _) =>
            {
                stop.IsEnabled = false;
                try { await SolvivanLinks.StopAsync(l.Id); RefreshSharedLinks(); Toast.Show(L.T("That link no longer works.")); }
                catch (Exception ex) { stop.IsEnabled = true; Prompt.Error(this, ex.Message); }
            };

            var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(l.Title) ? l.Url : l.Title, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            text.Children.Add(new TextBlock
            {
                Text = l.Url.Replace("https://", "") + " · " + info,
                Foreground = Theme.Brush("Muted"), FontSize = 11,
            });
            // The second line is kept by link id so the view counts can be added to it later.
            stats[l.Id] = (TextBlock)text.Children[1]; // showed again with the counts once the server answers

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            buttons.Children.Add(optionsButton);
            buttons.Children.Add(copy);
            buttons.Children.Add(stop);
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(text);
            SharedLinksPanel.Children.Add(row);
        }
        // The counts are fetched after the rows exist. A null answer leaves the lines as they are,
        // and counts for ids not in this list are ignored.
        Dispatcher.InvokeAsync(async () =>
        {
            var counts = await LinkExtras.StatsAsync();
            if (counts == null) return;
            foreach (var c in counts)
                if (stats.TryGetValue(c.Id, out var t))
                    t.Text += " · " + LinkOptionsWindow.Describe(c);
        });
    }

    internal readonly TextBox TimedDelay = null!;
    internal readonly ComboBox ThemeCombo = null!, LanguageCombo = null!, AppearanceCombo = null!;
    internal readonly Button PrinterButton = null!;
    internal readonly Button SearchButton = null!;
    internal readonly TextBox BrandColors = null!, BrandFont = null!;
    internal readonly CheckBox IncludeCursor = null!;
    internal readonly ComboBox PictureFormatCombo = null!, PictureCopyCombo = null!;
    internal readonly CheckBox HoldQuickCheck = null!, PrintScreenCheck = null!;
    internal readonly TextBlock PictureCopyNote = null!;
    internal readonly CheckBox HoldCheck = null!;
    internal readonly ComboBox HoldSecondsCombo = null!, MemoryCombo = null!;
    internal readonly TextBox HoldExclude = null!;
    internal readonly TextBlock MemoryInfo = null!;
    internal readonly StackPanel PresetList = null!;
    internal readonly Button AddPresetButton = null!;
    List<CapturePreset> _presets = null!;
    string? _newFolder;
    internal readonly ComboBox SpeechModelCombo = null!;

    internal readonly ComboBox SpeechLanguageCombo = null!;

    /// <summary>
    /// When set, questions go to this function instead of a message box.
    /// </summary>
    internal Func<string, MessageBoxResult>? AskOverride;

    /// <summary>
    /// Reads the settings and builds every control with `_loading` set, then groups them into
    /// cards, lays out the window and starts the refreshes.
    /// </summary>
    public SettingsWindow(Window? owner, CaptureService? service)
    {
        Theme.Dress(this);
        Title = L.T("Solvivan settings");
        Width = 620; MinWidth = 480; MinHeight = 420;
        // The window is at most 760 tall and at least 40 shorter than the work area. Example: a
        // 1040-high work area gives 760; a 700-high work area gives 660.
        Height = Math.Min(760, Theme.WorkArea().Height - 40);
        // The window is centred on its owner only when the owner is visible; otherwise it is
        // centred on the screen.
        if (owner is not null && owner.IsVisible) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _s = AiSettings.Load();
        _service = service;
        _loading = true;
        _presets = new(_s.Presets);
        _openAiKey = _s.CustomApiKey; _openAiModel = _s.CustomModel; _claudeKey = _s.ApiKey; _claudeModel = _s.Model;
        // The provider shown first is the one the router would pick from the saved settings.
        _shownProvider = AiRouter.Create(_s) is ClaudeService ? 1 : 0;

        // Selects the first item that matches the saved value before the handler is attached, so
        // the initial selection never reaches the handler.
        ComboBox Pick(IEnumerable<(string Text, object Tag)> items, Func<ComboBoxItem, bool> isIt, SelectionChangedEventHandler changed)
        {
            var c = new ComboBox();
            foreach (var (text, tag) in items) c.Items.Add(new ComboBoxItem { Content = L.T(text), Tag = tag });
            c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(isIt);
            c.SelectionChanged += changed;
            return c;
        }
        Button Act(string text, RoutedEventHandler click) { var b = Btn(L.T(text)); b.Click += click; return b; }

        // AI
        AiProvider = new ComboBox { ItemsSource = new[] { "OpenAI", "Claude" }, SelectedIndex = _shownProvider };
        AiProvider.SelectionChanged += OnProvider;
        // Each keystroke in the key box marks the form dirty and starts a new model lookup, which
        // cancels the one before it.
        AiKey = Secret(_shownProvider == 0 ? _openAiKey : _claudeKey);
        AiKey.PasswordChanged += OnReloadModels;
        AiModel = new ComboBox { IsEditable = true, Text = (_shownProvider == 0 ? _openAiModel : _claudeModel) ?? "" };
        // An editable combo box's typing is raised as the TextChanged event of its inner text box,
        // so the handler is attached by routed event.
        AiModel.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Dirty()));
        RefreshModelsButton = Act("Refresh the list", OnRefresh);
        ModelNote = Note("");
        TestButton = Act("Test the connection", OnTest);
        TestResult = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        AutoDescribe = Switch(L.T("Describe each new capture with AI (title, tags)"), _s.AutoDescribe);
        Semantic = Switch(L.T("Search the library in plain words (sends text to your AI provider)"), _s.SemanticSearch);
        ServerUrl = Field(_s.ServerUrl);
        ServerToken = Secret(_s.ServerToken);
        UseProxy = Switch(L.T("Send AI requests through this server"), _s.BaseUrl != null && _s.BaseUrl == _s.ServerUrl + "/ai");

        // Capture
        TimedDelay = Field(_s.TimedDelay.ToString());
        TimedDelay.Width = 80;
        IncludeCursor = Switch(L.T("Include the mouse pointer in pictures"), _s.IncludeCursor);
        GrabTextWindow = Switch(L.T("Grab text opens the text in a window"), _s.GrabTextOpensWindow);
        PrintScreenCheck = Switch(L.T("Print Screen opens Solvivan"), !Presence.SnippingHasPrintScreen);
        HoldCheck = Switch(L.T("Hold the mouse button down to capture"), _s.HoldToCapture);
        HoldQuickCheck = Switch(L.T("Quick hold: half the time over empty space"), _s.HoldQuick);
        PictureFormatCombo = Pick([("PNG (sharp)", "png"), ("JPG (smaller)", "jpg")], i => (string)i.Tag == _s.PictureFormat, PictureFormatChanged);
        var copies = new List<(string, object)> { ("Nowhere else", ""), ("Desktop", "Desktop"), ("Choose a folder…", "?") };
        // A saved copy folder that isn't the desktop gets its own item, placed before "Choose a
        // folder…" so that item stays last, as OnPictureCopy expects.
        if (_s.PictureCopyFolder is { } own && own != "Desktop") copies.Insert(2, (own, own));
        PictureCopyCombo = Pick(copies, IsPictureCopy, (_, _) => { Dirty(); OnPictureCopy(); });
        PictureCopyNote = Note(L.T("A copy of each picture is also saved there."));
        // Tags are boxed ints, which IsHoldSeconds and FromForm both read back as int.
        HoldSecondsCombo = Pick(new[] { 1, 2, 3, 4, 5 }.Select(n => ($"{n} s", (object)n)), IsHoldSeconds, HoldSecondsChanged);
        HoldExclude = Field(_s.HoldExcludedApps);
        MemoryCombo = Pick(new[] { 5, 10, 15, 30, 60 }.Select(n => ($"{n} s", (object)n)), IsMemorySeconds, MemoryChanged);
        MemoryInfo = new TextBlock
        {
            Text = "ⓘ", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = new ToolTip { Content = new TextBlock { Text = L.T("Solvivan keeps the last seconds of your screen in memory, so a capture can go back in time. Nothing is saved unless you capture."), TextWrapping = TextWrapping.Wrap, MaxWidth = 320 } },
        };
        var memory = new StackPanel { Orientation = Orientation.Horizontal, Children = { MemoryCombo, MemoryInfo } };

        // Shortcuts and presets (under Capture)
        HotkeyBoxes = CaptureService.Hotkeys.Select(h =>
        {
            // Each box starts with the shortcut in effect for its mode, either the saved one or
            // the default.
            var b = new HotkeyBox(CaptureService.EffectiveHotkey(h.Mode, _s)) { Tag = h.Mode };
            b.Changed += Changed;
            return b;
        }).ToList();
        PresetList = new StackPanel();
        AddPresetButton = Act("Add a preset…", OnAddPreset);

        // Recording and speech
        SpeechModelCombo = Pick(LocalModels.SpeechModels.Select(m => ($"{m.Name} ({m.SizeMb} MB, {m.Note})", (object)m.Id)), IsSpeechModel, OnSpeechModel);
        SpeechLanguageCombo = Pick(SpeechLanguages.Select(l => (l.Name, (object)l.Code)), IsSpeechLanguage, SpeechLanguageChanged);
        WhisperButton = Act("Download", OnWhisper);
        WhisperStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        AutoTranscribe = Switch(L.T("Transcribe recordings when they stop"), _s.AutoTranscribe);
        AutoSummary = Switch(L.T("Write a title and summary for each recording"), _s.AutoSummary);
        RecordQuiet = Switch(L.T("Turn on Do Not Disturb while recording"), _s.RecordQuiet);

        // Privacy and shared links
        PrivateCombo = Pick([("Hide them", "Hide"), ("Ask each time", "Ask"), ("Leave them", "Off")], IsPrivateMode, PrivateChanged);
        CrashCheck = Switch(L.T("Send crash reports"), _s.CrashReports != "Never");
        CrashCheck.Click += OnCrashCheck;
        CrashCombo = Pick([("With a screenshot", "Always"), ("Without a screenshot", "Never")], IsCrashScreen, CrashScreenChanged);
        // The screenshot choice is editable only while crash reports are switched on; OnCrashCheck
        // keeps them in step.
        CrashCombo.IsEnabled = CrashCheck.IsChecked == true;
        KeepLinksCombo = new ComboBox { Items = { L.T("Expire after 30 days"), L.T("Keep until I stop them") }, SelectedIndex = _s.KeepLinks ? 1 : 0 };
        KeepLinksCombo.SelectionChanged += KeepLinksChanged;
        SharedLinksPanel = new StackPanel();

        // Sharing and bug trackers
        Slack = Field(_s.SlackWebhook);
        JiraUrl = Field(_s.JiraUrl); JiraEmail = Field(_s.JiraEmail); JiraProject = Field(_s.JiraProject);
        // Stored tokens are read back into plain text for the boxes; FromForm passes them to
        // Secrets.Protect again when saving.
        JiraToken = Secret(_s.JiraToken.Read());
        LinearKey = Secret(_s.LinearKey.Read()); LinearTeam = Field(_s.LinearTeam);
        GitHubToken = Secret(_s.GitHubToken.Read()); GitHubRepo = Field(_s.GitHubRepo);
        SlackBotToken = Secret(_s.SlackBotToken.Read()); SlackChannel = Field(_s.SlackChannel);

        // Account
        AccountText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AccountSignIn = Act("Sign in with Microsoft", OnSignIn);
        AccountSignOut = Act("Sign out", OnSignOut);
        AccountPanel = new StackPanel { Children = { AccountText, AccountSignIn, AccountSignOut } };

        // Library and system
        LibraryFolderText = new TextBlock { Text = AppPaths.CapturesDir, TextWrapping = TextWrapping.Wrap };
        ChangeFolderButton = Act("Change…", OnChangeFolder);
        CloudButtons = new WrapPanel();
        // Each detected cloud folder gets a button that proposes a subfolder inside it; as with
        // Change…, it takes effect only on Save.
        foreach (var cloud in CloudFolders.Detect())
            CloudButtons.Children.Add(Act("Use " + cloud.Name, (_, _) => SetFolder(Path.Combine(cloud.Path, "Solvivan"))));
        StartWithWindows = Switch(L.T("Start Solvivan when I sign in to Windows"), _s.StartWithWindows);
        AutoUpdate = Switch(L.T("Install updates automatically"), _s.AutoUpdate);
        NewsTips = Switch(L.T("Show news and tips"), _s.NewsTips);
        SoundsCheck = Switch(L.T("Play sounds"), _s.Sounds);
        PrinterButton = Act("Add the Solvivan printer…", OnPrinterButton);
        SearchButton = Act("Let Windows Search read your captures…", OnSearchButton);

        // Look and language
        ThemeCombo = new ComboBox { ItemsSource = Editor.EditorWindow.Themes.Keys.Append("Brand").ToList(), SelectedItem = _s.AnnotationTheme };
        ThemeCombo.SelectionChanged += ThemeChanged;
        // The first language whose code equals the stored one, or the one it resolves to, is
        // selected; with no match the index is -1, which FromForm treats as 0.
        LanguageCombo = new ComboBox { ItemsSource = L.Languages.Select(l => l.Name).ToList(), SelectedIndex = Array.FindIndex(L.Languages, l => IsLanguage(l) || l.Code == L.Resolve(_s.Language)) };
        LanguageCombo.SelectionChanged += LanguageChanged;
        AppearanceCombo = Pick([("Like Windows", "System"), ("Light", "Light"), ("Dark", "Dark")], IsAppearance, OnAppearance);
        BrandColors = Field(_s.BrandColors);
        BrandFont = Field(_s.BrandFont);

        // Each group is a flat list of elements that Layout turns into rows: a label followed by
        // its control, sub-headings, notes that go under the row before them, and switches.
        var groups = new (string Title, UIElement[] Rows)[]
        {
            ("AI", [FieldLabel(L.T("Provider")), AiProvider, FieldLabel(L.T("API key")), AiKey, FieldLabel(L.T("Model")), AiModel, ModelNote,
                RefreshModelsButton, TestButton, TestResult, AutoDescribe, Semantic,
                SubHeading("Solvivan server"), FieldLabel(L.T("Server address")), ServerUrl, FieldLabel(L.T("Server token")), ServerToken, UseProxy]),
            ("Capture", [FieldLabel(L.T("Timed capture delay (seconds)")), TimedDelay, IncludeCursor, GrabTextWindow, PrintScreenCheck,
                FieldLabel(L.T("Save pictures as")), PictureFormatCombo, FieldLabel(L.T("Also save a copy to")), PictureCopyCombo, PictureCopyNote,
                SubHeading("Hold to capture"), HoldCheck, HoldQuickCheck, FieldLabel(L.T("Hold for")), HoldSecondsCombo,
                FieldLabel(L.T("Not in these apps (comma-separated)")), HoldExclude, FieldLabel(L.T("Screen memory")), memory,
                SubHeading("Shortcuts"), .. HotkeyBoxes.SelectMany(b => new UIElement[] { FieldLabel(L.T(CaptureService.Hotkeys.First(h => h.Mode == (CaptureMode)b.Tag).Label)), b }),
                SubHeading("Presets"), PresetList, AddPresetButton]),
            ("Recording", [AutoTranscribe, AutoSummary, RecordQuiet]),
            ("Speech-to-text", [FieldLabel(L.T("Speech model")), SpeechModelCombo, WhisperStatus, WhisperButton,
                FieldLabel(L.T("Spoken language")), SpeechLanguageCombo]),
            ("Privacy and shared links", [FieldLabel(L.T("Private details in what you share")), PrivateCombo, CrashCheck, CrashCombo,
                .. SolvivanLinks.CanShare ? new UIElement[] { FieldLabel(L.T("Shared links")), KeepLinksCombo, SharedLinksPanel } : []]),
            ("Bug reports", [FieldLabel(L.T("Slack webhook")), Slack, FieldLabel(L.T("Slack bot token")), SlackBotToken, FieldLabel(L.T("Slack channel")), SlackChannel,
                SubHeading("Jira"), FieldLabel(L.T("Site")), JiraUrl, FieldLabel(L.T("Email")), JiraEmail, FieldLabel(L.T("API token")), JiraToken, FieldLabel(L.T("Project key")), JiraProject,
                SubHeading("Linear"), FieldLabel(L.T("API key")), LinearKey, FieldLabel(L.T("Team")), LinearTeam,
                SubHeading("GitHub"), FieldLabel(L.T("Token")), GitHubToken, FieldLabel(L.T("Repository (owner/repo)")), GitHubRepo]),
            ("Library and system", [AccountPanel, FieldLabel(L.T("Captures folder")), LibraryFolderText, ChangeFolderButton, CloudButtons,
                StartWithWindows, AutoUpdate, NewsTips, SoundsCheck, PrinterButton, SearchButton]),
            ("Look and language", [FieldLabel(L.T("Appearance")), AppearanceCombo, FieldLabel(L.T("Language")), LanguageCombo,
                FieldLabel(L.T("Annotation theme")), ThemeCombo, FieldLabel(L.T("Brand colours")), BrandColors, FieldLabel(L.T("Brand font")), BrandFont]),
        };
        Groups = new();
        var list = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        foreach (var (title, rows) in groups)
        {
            // Every body starts collapsed, so the window opens with all groups closed.
            var body = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(14, 0, 14, 8) };
            foreach (var row in Layout(rows)) body.Children.Add(row);
            var header = new Button
            {
                Content = L.T(title), Style = (Style)Application.Current.FindResource("Btn"), FontSize = 14, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 10, 14, 10),
            };
            // One group open at a time: opening one closes the rest.
            header.Click += (_, _) =>
            {
                // Read before everything is collapsed; otherwise every click would only open the
                // group.
                var open = body.Visibility != Visibility.Visible;
                foreach (var g in Groups.Values) g.Panel.Visibility = Visibility.Collapsed;
                body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            };
            Groups[title] = (header, body);
            var card = new Border { CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 8, 0, 0), Child = new StackPanel { Children = { header, body } } };
            card.SetResourceReference(Border.BackgroundProperty, "Panel");
            list.Children.Add(card);
        }

        // The search box shows only the groups whose words match, opened.
        var search = new TextBox { Margin = new Thickness(16, 8, 16, 0), ToolTip = L.T("Search settings") };
        // An empty query shows every card closed. Otherwise a card shows, opened, when any of its
        // words contains the query. Example: "token" shows AI (Server token) and Bug reports.
        search.TextChanged += (_, _) =>
        {
            var q = search.Text.Trim();
            foreach (var (title, g) in Groups)
            {
                var hit = q.Length == 0 || Words(g.Header).Concat(Words(g.Panel)).Any(w => w.Contains(q, StringComparison.CurrentCultureIgnoreCase));
                ((FrameworkElement)((FrameworkElement)g.Header.Parent).Parent).Visibility = hit ? Visibility.Visible : Visibility.Collapsed;
                g.Panel.Visibility = hit && q.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        };

        // IsDefault lets Enter press Save, and IsCancel lets Esc press Cancel.
        SaveButton = new Button { Content = L.T("Save"), IsDefault = true, Style = (Style)Application.Current.FindResource("Primary"), Margin = new Thickness(8, 0, 0, 0) };
        SaveButton.Click += OnSave;
        CancelButton = new Button { Content = L.T("Cancel"), IsCancel = true };
        CancelButton.Click += OnCancel;
        var bar = new Border
        {
            Padding = new Thickness(16, 10, 16, 10), BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { CancelButton, SaveButton } },
        };
        bar.SetResourceReference(Border.BackgroundProperty, "Panel");
        bar.SetResourceReference(Border.BorderBrushProperty, "Line");
        var version = VersionPanel();
        version.Margin = new Thickness(16, 12, 16, 0);
        DockPanel.SetDock(bar, Dock.Bottom);
        DockPanel.SetDock(search, Dock.Top);
        // In a DockPanel the last child fills the remaining space, so the scrolling list of cards
        // has to be added after the bar, the version line and the search box.
        var root = new DockPanel();
        root.Children.Add(bar);
        root.Children.Add(version);
        root.Children.Add(search);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        Content = root;

        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnWindowClosed;
        // The model-download event is static, so this handler is removed in OnWindowClosed to stop
        // a closed window from still receiving progress.
        LocalModels.InstallProgress += OnInstallProgress;
        RefreshPresets();
        RefreshWhisper();
        RefreshAccount();
        RefreshSharedLinks();
        // Started while `_loading` is still true, so filling the model list doesn't mark the form
        // dirty.
        ModelsLoaded = LoadModelsAsync();
    }

    /// <summary>The words shown inside an element, for the search box.</summary>
    static IEnumerable<string> Words(DependencyObject o)
    {
        // Collects TextBlock text and string content of content controls, from hidden parts too.
        // The text typed into boxes is not collected, and ItemsSource strings aren't dependency
        // objects, so they are skipped.
        if (o is TextBlock t) yield return t.Text;
        if (o is ContentControl { Content: string s }) yield return s;
        foreach (var child in LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>())
            foreach (var w in Words(child)) yield return w;
    }

    /// <summary>"Choose a folder…" asks for the folder and selects it; cancelling goes back to the saved choice.</summary>
    void OnPictureCopy()
    {
        // Runs only for the "?" item and only after loading.
        if ((PictureCopyCombo.SelectedItem as ComboBoxItem)?.Tag as string != "?" || _loading) return;
        var chosen = Prompt.Folder(this, "Save a copy of each picture to");
        // On cancel, the item matching the saved folder is selected again.
        if (chosen == null) { PictureCopyCombo.SelectedItem = PictureCopyCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(IsPictureCopy); return; }
        var item = new ComboBoxItem { Content = chosen, Tag = chosen };
        // The new folder goes just before "Choose a folder…", which stays last. Selecting it runs
        // this handler again, but its Tag isn't "?", so that call returns at once.
        PictureCopyCombo.Items.Insert(PictureCopyCombo.Items.Count - 1, item);
        PictureCopyCombo.SelectedItem = item;
    }

    /// <summary>Runs the page as a window of its own; true when Save was pressed.</summary>
    public bool ShowModal()
    {
        // DialogResult becomes true only in OnSave; Cancel, Esc and closing the window all return
        // false.
        _modal = true;
        return ShowDialog() == true;
    }

    /// <summary>The presets the form is about to save.</summary>
    internal IReadOnlyList<CapturePreset> PendingPresets => _presets;

    /// <summary>The folder the form is about to use, for partial saves.</summary>
    internal string? PendingFolder => _newFolder;

    /// <summary>
    /// When a preset hook is set, it edits the preset instead of the dialog.
    /// </summary>
    bool EditPreset(CapturePreset p) =>
        Prompt.PresetHook != null ? Prompt.PresetHook(p) : new PresetWindow(this, p).ShowModal() == true;

    /// <summary>
    /// Rebuilds the rows from `_presets`. The label shows the width × height only for a "Fixed"
    /// area, and the hotkey only when one is set.
    /// </summary>
    void RefreshPresets()
    {
        PresetList.Children.Clear();
        if (_presets.Count == 0) PresetList.Children.Add(new TextBlock
        {
            Text = "No presets yet. A preset saves a capture type with its extras and destination, e.g. “800×600 with border → clipboard” on Ctrl+Alt+1.",
            TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush("Muted"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0),
        });
        foreach (var p in _presets.ToList())
        {
            var edit = new Button { Content = "Edit", Margin = new Thickness(6, 0, 0, 0) };
            // The editor changes the preset object itself, so only the rows are redrawn and the
            // form marked dirty.
            edit.Click += (_, _) => { if (EditPreset(p)) { RefreshPresets(); Dirty(); } };
            var del = new Button { Content = "Remove", Margin = new Thickness(6, 0, 0, 0) };
            del.Click += (_, _) => { _presets.Remove(p); RefreshPresets(); Dirty(); };
            var label = new TextBlock
            {
                Text = $"{p.Name}   ·   {p.Mode} · {p.Area}{(p.Area == "Fixed" ? $" {p.Width}×{p.Height}" : "")} → {p.Output}" +
                       (string.IsNullOrEmpty(p.Hotkey) ? "" : "   ·   " + p.Hotkey),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0), Tag = p.Id };
            DockPanel.SetDock(del, System.Windows.Controls.Dock.Right);
            DockPanel.SetDock(edit, System.Windows.Controls.Dock.Right);
            row.Children.Add(del);
            row.Children.Add(edit);
            row.Children.Add(label);
            PresetList.Children.Add(row);
        }
    }

    /// <summary>
    /// The override's answer is used when there is one; otherwise a Yes/No/Cancel question box is
    /// shown.
    /// </summary>
    MessageBoxResult Ask(string q) => AskOverride?.Invoke(q) ?? Prompt.Ask(this, q, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

    /// <summary>
    /// When set, this address is used for the OpenAI model lookup and makes FromForm write an
    /// OpenAI connection with this URL.
    /// </summary>
    internal string? TestBaseUrl
    {
        get;
        set;
    }

    void Changed(object? _, EventArgs __) => Dirty();

    private void Changed(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private void OnRefresh(object a, RoutedEventArgs b)
    {
        ModelsLoaded = LoadModelsAsync();
    }

    private void OnProvider(object a, SelectionChangedEventArgs b)
    {
        // Ignores an empty selection and a re-selection of the provider already shown.
        if (AiProvider.SelectedIndex < 0 || AiProvider.SelectedIndex == _shownProvider) return;
        Stash();
        _shownProvider = AiProvider.SelectedIndex;
        // Setting the password raises PasswordChanged, which starts a model lookup; the explicit
        // call below then cancels and replaces it.
        AiKey.Password = _shownProvider == 0 ? _openAiKey ?? "" : _claudeKey ?? "";
        AiModel.Text = _shownProvider == 0 ? _openAiModel ?? "" : _claudeModel ?? "";
        Dirty();
        ModelsLoaded = LoadModelsAsync();
    }

    private void OnReloadModels(object a, RoutedEventArgs b)
    {
        ModelsLoaded = LoadModelsAsync();
    }

    private async void OnTest(object a, RoutedEventArgs b)
    {
        await TestAsync();
    }

    private bool IsPrivateMode(ComboBoxItem i)
    {
        return (string?)i.Tag == _s.PrivateMode;
    }

    private void PrivateChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private bool IsCrashScreen(ComboBoxItem i)
    {
        // Any stored value other than "Never" selects "With a screenshot".
        return (string?)i.Tag == (_s.CrashScreen == "Never" ? "Never" : "Always");
    }

    private void CrashScreenChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private void OnCrashCheck(object a, RoutedEventArgs b)
    {
        CrashCombo.IsEnabled = CrashCheck.IsChecked == true;
    }

    private void KeepLinksChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private bool IsSpeechModel(ComboBoxItem i)
    {
        // Goes through LocalModels.Model, so the stored id is matched the way that call resolves
        // it.
        return (string?)i.Tag == LocalModels.Model(_s.SpeechModel).Id;
    }

    private bool IsSpeechLanguage(ComboBoxItem i)
    {
        return (string?)i.Tag == _s.SpeechLanguage;
    }

    private void SpeechLanguageChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    /// <summary>Downloads a speech model, refreshing the status before and after.</summary>
    private async Task StartWhisperInstall(string id)
    {
        // RefreshWhisper runs before the wait to show that the download started, and after it to
        // show the result. A failure is swallowed here because RefreshWhisper shows it from the
        // install task.
        var download = LocalModels.StartWhisperInstall(id);
        RefreshWhisper();
        try { await download; } catch { } // shown by RefreshWhisper
        RefreshWhisper();
    }

    private async void OnSpeechModel(object a, SelectionChangedEventArgs b)
    {
        Dirty();
        // Changes made while the form loads don't start a download.
        if (_loading || SpeechModelCombo.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        RefreshWhisper();
        // Picking a model that isn't installed starts its download straight away, except when
        // Prompt.Testing is set.
        if (!LocalModels.Installed(LocalModels.Model(id)) && !Prompt.Testing)
            await StartWhisperInstall(id);
    }

    private async void OnWhisper(object a, RoutedEventArgs b)
    {
        await StartWhisperInstall(ChosenSpeechModel);
    }

    private void OnInstallProgress(LocalModels.Progress p)
    {
        // Progress can arrive off the UI thread, so the text is set through the Dispatcher. Sizes
        // are whole megabytes; for example 123,456,789 bytes shows as 123.
        Dispatcher.InvokeAsync(() => WhisperStatus.Text =
            $"Downloading {LocalModels.Model(LocalModels.InstallingModel).Name}: {p.Done / 1e6:0} / {p.Total / 1e6:0} MB…");
    }

    private void OnWindowClosed(object? a, EventArgs b)
    {
        LocalModels.InstallProgress -= OnInstallProgress;
    }

    private void SetFolder(string folder)
    {
        _newFolder = folder;
        // The label says the folder is only pending; Save moves or switches to it and resets the
        // label.
        LibraryFolderText.Text = folder + "   (applies when you click Save)";
        Dirty();
    }

    private void OnChangeFolder(object a, RoutedEventArgs b)
    {
        var chosen = Prompt.Folder(this, "Where should Solvivan keep your captures?");
        if (chosen != null) SetFolder(chosen);
    }

    private void OnFormatChanged(object? a, EventArgs b)
    {
        Dirty();
    }

    private void OnPrinterButton(object a, RoutedEventArgs b)
    {
        var added = PrinterCapture.InstallElevated();
        // The service watches the printer folder only when the printer was installed.
        if (added) _service?.WatchPrinter(PrinterCapture.Folder);
        PrinterButton.Content = added
            ? "✓ The “Solvivan” printer is installed"
            : "The printer wasn't added (administrator approval needed)";
    }

    private void OnSearchButton(object a, RoutedEventArgs b)
    {
        try
        {
            // Runs this same program again, elevated, with the --register-search argument, and
            // waits for it to exit. Exit code 0 means it worked; a refused elevation throws and
            // lands in the catch.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath!, "--register-search") { UseShellExecute = true, Verb = "runas" })!;
            p.WaitForExit();
            SearchButton.Content = p.ExitCode == 0
                ? "✓ Windows Search reads what's in your captures"
                : "Not changed";
        }
        catch { SearchButton.Content = "Not changed (administrator approval needed)"; }
    }

    private bool IsLanguage((string Code, string Name) l)
    {
        return l.Code == _s.Language;
    }

    private void LanguageChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private bool IsAppearance(ComboBoxItem i)
    {
        return (string?)i.Tag == _s.Appearance;
    }

    /// <summary>
    /// Writes only the appearance to disk and applies it straight away, so closing without saving
    /// keeps the new appearance.
    /// </summary>
    private void OnAppearance(object a, SelectionChangedEventArgs b)
    {
        Dirty();
        // Applies before Save so the rest of the window already wears the new skin.
        var s = AiSettings.Load();
        s.Appearance = (string)((ComboBoxItem)AppearanceCombo.SelectedItem).Tag;
        s.Save();
        Theme.Apply();
    }

    private void ThemeChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private void PictureFormatChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private bool IsPictureCopy(ComboBoxItem i)
    {
        return (string?)i.Tag == (_s.PictureCopyFolder ?? "");
    }

    private bool IsHoldSeconds(ComboBoxItem i)
    {
        return (int)i.Tag == _s.HoldSeconds;
    }

    private void HoldSecondsChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private bool IsMemorySeconds(ComboBoxItem i)
    {
        return (int)i.Tag == _s.ScreenMemorySeconds;
    }

    private void MemoryChanged(object a, SelectionChangedEventArgs b)
    {
        Dirty();
    }

    private void OnAddPreset(object a, RoutedEventArgs b)
    {
        // The suggested name counts the existing presets, for example "Preset 3" when two exist.
        // Nothing is added if the editor is cancelled.
        var p = new CapturePreset { Name = "Preset " + (_presets.Count + 1) };
        if (!EditPreset(p)) return;
        _presets.Add(p);
        RefreshPresets();
        Dirty();
    }

    internal static Button Btn(string t)
    {
        return new Button
        {
            Content = t,
            Margin = new Thickness(0, 6, 8, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// The window closes before the account window opens, so unsaved edits are asked about first.
    /// </summary>
    private void OnSignIn(object a, RoutedEventArgs b)
    {
        Close();
        AccountWindow.Present(AccountWindow.Step.SignIn);
    }

    private async void OnSignOut(object a, RoutedEventArgs b)
    {
        await Account.SignOutAsync();
        RefreshAccount();
    }

    /// <summary>
    /// The "sub" tag tells Layout to start a new section, and Layout replaces this margin.
    /// </summary>
    internal static TextBlock SubHeading(string t)
    {
        return new TextBlock
        {
            Tag = "sub", Text = L.T(t), FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Brush("Muted"), Margin = new Thickness(0, 16, 0, 2), TextWrapping = TextWrapping.Wrap,
        };
    }

    /// <summary>
    /// Controls that take a label's place on its row, either beside it or under it, instead of
    /// being treated as text.
    /// </summary>
    internal static bool WidePair(UIElement e)
    {
        return e is ComboBox || e is TextBox || e is PasswordBox || e is Panel;
    }

    /// <summary>
    /// Turns a group's flat list into rows: bordered rows, with sub-headings and notes placed
    /// between and under them.
    /// </summary>
    internal static List<UIElement> Layout(UIElement[] items)
    {
        var rows = new List<UIElement>();
        StackPanel? last = null;
        var first = true;
        for (var i = 0; i < items.Length; i++)
        {
            var e = items[i];
            var follow = i + 1 < items.Length ? items[i + 1] : null;

            // A sub-heading breaks and styles the items beneath it.
            if (e is TextBlock { Tag: "sub" } head)
            {
                // A sub-heading gets a smaller top gap when it is the first row of the card, and
                // the row after it has no top border.
                head.Margin = new Thickness(0, rows.Count == 0 ? 6 : 18, 0, 2);
                rows.Add(head);
                first = true;
                continue;
            }

            // Labels the control after it: placed beside one short control,
            // otherwise it sits above that control.
            if (e is TextBlock note && note.Tag is not "note" and not "sub" && follow != null && WidePair(follow))
            {
                // The control after the label is consumed here, so the loop skips it.
                i++;
                note.Margin = new Thickness(0);
                note.TextWrapping = TextWrapping.Wrap;
                note.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                if (follow is FrameworkElement fw) fw.Margin = new Thickness(0);
                // Only a ComboBox, a horizontal StackPanel holding a ComboBox, or a TextBox with
                // an explicit width under 160 can sit beside its label. An unset Width is NaN,
                // which fails the width test. Example: TimedDelay at 80 goes beside its label;
                // ServerUrl goes under its label.
                var pair = follow as ComboBox ?? (FrameworkElement?)(follow is StackPanel sp
                               && sp.Orientation == System.Windows.Controls.Orientation.Horizontal
                               && sp.Children.OfType<ComboBox>().FirstOrDefault() != null ? (FrameworkElement)sp
                               : follow is TextBox tb && tb.Width > 0 && tb.Width < 160 ? tb : null);
                // A label longer than 44 characters always goes above its control, even one short
                // enough to sit beside it.
                if (pair != null && note.Text.Length <= 44)
                {
                    if (pair is ComboBox pc) pc.Width = 210;
                    else if (pair is StackPanel psp)
                    {
                        var c = psp.Children.OfType<ComboBox>().First();
                        c.Width = 186;
                        c.Margin = new Thickness(0, 0, 6, 0);
                        c.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    }
                    pair.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    var row = new DockPanel { LastChildFill = true };
                    DockPanel.SetDock(pair, System.Windows.Controls.Dock.Right);
                    row.Children.Add(pair);
                    note.Margin = new Thickness(0, 0, 12, 0);
                    row.Children.Add(note);
                    AddRow(row, pair);
                }
                else
                {
                    // A label that can't sit beside its control goes above it, in the same row.
                    if (follow is FrameworkElement fields) fields.Margin = new Thickness(0, 6, 0, 0);
                    var stack = new StackPanel();
                    stack.Children.Add(note);
                    stack.Children.Add(follow);
                    AddRow(stack, follow);
                }
                continue;
            }

            // A stray note renders smaller and directly under the last row.
            if (e is TextBlock tail && last != null)
            {
                tail.Margin = new Thickness(0, 4, 0, 0);
                // Only text tagged as a note is shrunk, and only when it is larger than 11.
                if (tail.Tag as string == "note" && tail.FontSize > 11) tail.FontSize = 11;
                last.Children.Add(tail);
                continue;
            }

            if (e is CheckBox check)
            {
                check.Style = (Style)System.Windows.Application.Current.FindResource("SwitchRow");
                check.Margin = new Thickness(0);
                AddRow(check, check);
                continue;
            }

            if (e is FrameworkElement fe)
            {
                if (e is Button) fe.Margin = new Thickness(0, 0, 0, 0);
                else fe.Margin = new Thickness(0, fe.Margin.Top > 6 ? 0 : fe.Margin.Top, 0, 0); // a leading margin would leave a gap at the card's top edge
            }
            if (e is Button b) b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            AddRow(e, e);
        }
        // Rows go back to the caller in the order the elements were given.
        return rows;

        // The row's content; follow is what the row's visibility tracks.
        void AddRow(UIElement content, UIElement follow)
        {
            // The row's inner stack becomes `last`, so notes that follow go into this row.
            last = new StackPanel();
            last.Children.Add(content);
            var row = new System.Windows.Controls.Border
            {
                Padding = new Thickness(0, 9, 0, 9),
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
                Child = last,
            };
            row.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Line");
            if (follow is FrameworkElement fe)
                row.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = fe });
            rows.Add(row);
            first = false;
        }
    }

    private void OnSave(object a, RoutedEventArgs b)
    {
        Save();
        // In a dialog, setting DialogResult closes it; otherwise Close is called. Either way
        // `_dirty` is already false, so closing asks nothing.
        if (_modal) DialogResult = true;
        else Close();
    }

    private void OnCancel(object a, RoutedEventArgs b)
    {
        // In a dialog, IsCancel closes it by itself. Either way OnClosing still asks about unsaved
        // edits.
        if (!_modal) Close();
    }

    private void OnClosing(object? a, CancelEventArgs e)
    {
        // Nothing is asked when nothing changed since the last save.
        if (!_dirty) return;
        // Cancel keeps the window open, Yes saves and closes, No closes without saving.
        var choice = Ask("Save your changes to Solvivan settings?");
        if (choice == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        if (choice == MessageBoxResult.Yes) Save();
    }

    private void OnLoaded(object a, RoutedEventArgs b)
    {
        // Runs at ContextIdle so that selection and text events from the first layout pass are
        // still treated as loading, not as edits.
        Dispatcher.BeginInvoke(() => _loading = false, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    void ProveCaptureKeys()
    {
        // Does nothing without a service.
        _service?.ClaimPrintScreenSoon();
    }

    /// <summary>The trimmed text, or null when it is blank.</summary>
    internal static string? NullIfBlank(string? v)
    {
        // Example: "  abc " becomes "abc"; "   " and null both become null.
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }
}
