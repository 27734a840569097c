using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Setup;
using Clip.Ui;

namespace Clip;

/// <summary>The program's start: argument dispatch, then the tray program.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>Restarts accepted through <see cref="OfferRestart"/> in this process.</summary>
    public static int Restarts { get; private set; }

    static AiSettings? _settings;
    /// <summary>The live settings the running program reads; a change shows without Save().</summary>
    public static AiSettings Settings => _settings ??= AiSettings.Load();

    // One tray program per signed-in user: the mutex says one runs, the pipe takes a later start's arguments.
    static readonly string InstanceName = "Solvivan-" + Environment.UserName;
    static Mutex? _single;

    [STAThread]
    public static int Main(string[] args)
    {
        var start = StartArgs.Parse(args);

        // 1. Modes without UI.
        if (start.Mode == StartMode.ApplyUpdate)
        {
            var (target, pid, restartArgs, restart) = StartArgs.ApplyUpdate(Updater.FixApplyArgs(args));
            return Updater.Apply(target, pid, restartArgs, restart);
        }
        // The Windows Search property handler is machine-wide: this start runs elevated.
        if (start.Mode == StartMode.RegisterSearch) return ShellIntegration.RegisterSearchHandler() ? 0 : 1;

        // 2. The application, its look and language, narration names and the crash hooks.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Theme.Apply();
        L.Lang = L.Resolve(AiSettings.Load().Language);
        A11y.Install();
        app.DispatcherUnhandledException += (_, e) => { Crashed(e.Exception); e.Handled = true; Environment.Exit(1); };   // reported once, then it ends as a crash does
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crashed(e.ExceptionObject as Exception);

        // 3. Modes that need the application and nothing below.
        switch (start.Mode)
        {
            case StartMode.SelfTest:
                // The runners print their lines to the console that started them.
                AttachConsole(-1);
                SignInNudge.Off = true;
                Func<Task<int>>? test = start.Test switch
                {
                    "all" when start.Dir.Length == 0 => () => Task.FromResult(SelfTestAll.Run()),
                    "all" => () => SelfTestAll.RunAllAsync(start.Dir),
                    "film" => () => SelfTestAll.FilmAsync(start.Dir),
                    "" => () => SelfTestAll.ExitCode(SelfTest.RunAsync(start.Dir)),
                    "ui" => () => SelfTestAll.ExitCode(SelfTestUi.RunAsync(start.Dir)),
                    "integration" => () => SelfTestAll.ExitCode(SelfTestIntegration.RunAsync(start.Dir)),
                    "provider" => () => SelfTestAll.ExitCode(SelfTestProvider.RunAsync(start.Dir)),
                    "live" => () => SelfTestAll.ExitCode(SelfTestLive.RunAsync(start.Dir)),
                    "scroll" => () => SelfTestAll.ExitCode(SelfTestAll.ScrollTestAsync(start.Dir, start.Browser, start.Real)),
                    _ => null,
                };
                if (test is null) return 2;
                app.Startup += async (_, _) =>
                {
                    int code;
                    try { code = await test(); }
                    catch (Exception ex) { Console.WriteLine("FAIL " + ex); code = 1; }
                    app.Shutdown(code);
                };
                return app.Run();
            case StartMode.Uninstall:
                if (!start.Quiet && Prompt.Ask(null, "Remove Solvivan from this PC? Your captures stay in Documents\\Solvivan.") != MessageBoxResult.Yes) return 0;
                Installer.Uninstall();
                if (!start.Quiet) Prompt.Shell(Installer.GoodbyeUrl);
                return 0;
            case StartMode.TestStage:
                var stage = new Window { Title = "Solvivan test stage", Width = 640, Height = 420 };
                Theme.Dress(stage);
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                return app.Run(stage);
        }

        // 4. One tray program: a later start hands its arguments to the running one.
        _single = new Mutex(true, @"Local\" + InstanceName, out var first);
        if (!first) return Forward([.. args.Where(a => a.StartsWith("--")), .. start.Links, .. start.Files]);   // files as whole paths
        Listen(app);

        app.Startup += (_, _) => app.Begin(start);
        app.Exit += (_, _) => app.End();
        return app.Run();
    }

    /// <summary>Steps 5-12 of the start, once the dispatcher runs.</summary>
    void Begin(StartArgs start)
    {
        // 5. A start loop stops here; the data folder under its old name moves first, before the guard writes into the new one.
        Library.AppPaths.MoveFromOldName();
        if (StartGuard.Begin(DateTime.UtcNow)) { Shutdown(0); return; }
        // 6. Data folder, first-run stamp.
        if (Settings.CapturesFolder is { Length: > 0 } captures) Library.AppPaths.CapturesDir = captures;
        _ = Account.FirstRun;
        // Do Not Disturb that a recording cut short by a hard exit left on.
        Recording.QuietMode.RestoreAfterCrash();
        // 7. Registrations (this copy is the installed one, or nothing is installed).
        if (Installer.ShouldRegisterThisCopy)
        {
            LinkProtocol.Register(); ShellIntegration.Register(); Presence.RegisterPictureVerbs();
            System.Windows.Shell.JumpList.SetJumpList(this, Presence.JumpList());
            Dialogs.SetStartup(Settings.StartWithWindows);
            if (Installer.RunningInstalled) Installer.Install(Installer.InstallDir);
        }
        // 8-10. Library, capture service, tray, hotkeys, updates, news, account.
        Share.SolvivanLinks.Available = true;
        var library = new Library.ClipLibrary();
        library.QuickSync();
        _service = new CaptureService(library) { Gate = AccountWindow.EnsureAllowed };
        LibraryWindow? libraryWindow = null;
        CaptureWindow? bar = null;
        // One library window and one bar, shown again when asked for (a closed library window is made anew).
        _service.ShowLibrary = () => Bring(libraryWindow = libraryWindow is { IsLoaded: true } ? libraryWindow : new LibraryWindow(_service));
        _service.ShowCapture = () => Bring(bar ??= new CaptureWindow(_service));
        _service.CreateTray();
        _service.StartQuickCapture();
        _ = library.ConvertOlderCapturesAsync(async () => await Dispatcher.Yield(DispatcherPriority.Background));
        // Print jobs of the "Solvivan" printer, once Settings has added it (that made its folder).
        if (Directory.Exists(PrinterCapture.Folder)) _service.WatchPrinter(PrinterCapture.Folder);
        _service.Updates = new AutoUpdater(_service);
        _service.Updates.Start(TimeSpan.FromMinutes(2));
        new NewsService(_service).Start(TimeSpan.FromMinutes(3));
        _ = Account.RefreshAsync();
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        refresh.Tick += async (_, _) => { try { await Account.RefreshAsync(); } catch (Exception) { } };
        refresh.Start();
        // New comments on shared clips, looked for now and then (the team server may be away).
        var feedback = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        feedback.Tick += async (_, _) => { try { await _service.CheckFeedbackAsync(); } catch (Exception) { } };
        feedback.Start();
        // 11. Health signal for the update helper, then the first windows.
        if (start.Updated && EventWaitHandle.TryOpenExisting(Updater.HealthyEvent, out var healthy)) using (healthy) healthy.Set();
        var rolledBack = Path.Combine(Library.AppPaths.DataDir, "update-rolled-back.txt");
        if (File.Exists(rolledBack))
        {
            File.Delete(rolledBack);
            _service.Balloon("Solvivan was put back", "The update didn't start properly, so the version you had before is back.", null);
        }
        // Sign-in is required: a start without it shows the sign-in window, and the bar after it.
        AccountWindow.Completed += () => _service.ShowCapture?.Invoke();
        if (!Account.Allowed && !start.Background) AccountWindow.Present(AccountWindow.Step.SignIn);
        if (start.Background && (start.ShowBar || Settings.CaptureAtStartup)) _service.ShowCapture();
        Tour.Begin(_service);
        // 12. The links and files of this launch.
        Opened(start);
    }

    CaptureService? _service;

    static T Bring<T>(T window) where T : Window
    {
        window.Show();
        window.Activate();
        return window;
    }

    /// <summary>The links and files of a launch: this one, or a later one handed on through the pipe
    /// (a later plain start, with nothing to open, brings the capture bar forward).</summary>
    void Opened(StartArgs start)
    {
        if (_service is not { } svc) return;
        foreach (var link in start.Links)
            if (!svc.HandleAppLink(link)) _ = AccountWindow.HandleLinkAsync(link);
        foreach (var file in start.Files)
            try { Open(svc, file); }
            catch (Exception ex) { Prompt.Error(null, "Couldn't open " + Path.GetFileName(file) + ": " + ex.Message); }
        if (start.Links.Length + start.Files.Length == 0 && !start.Background) svc.ShowCapture?.Invoke();
    }

    /// <summary>A file from Explorer: a capture opens in the editor, a picture or a .snagx becomes a
    /// new capture, a video opens in the player.</summary>
    static void Open(CaptureService svc, string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".clip":
                svc.OpenEditor(Model.ClipFile.Load(path));
                break;
            case ".snagx":
                svc.SaveNewAndOpen(Library.SnagxFormat.Import(path));
                break;
            case ".mp4" or ".gif" or ".webm" or ".mov":
                svc.OpenMedia(path);
                break;
            default:
                svc.SaveNewAndOpen(LibraryWindow.Imported(path));
                break;
        }
    }

    void End()
    {
        // Every camera bubble lets go of the camera.
        Recording.CameraBubble.ReleaseAll();
        if (_service != null)
        {
            _service.Updates?.ApplyOnExit();
            _service.Dispose();
            _service.Library.Dispose();
        }
        StartGuard.Finish();
    }

    /// <summary>Asks, in the new language, to restart so every window uses it; Yes restarts with the bar showing.</summary>
    public static void OfferRestart(string lang)
    {
        var was = L.Lang;
        L.Lang = lang;
        var question = string.Format(L.T("Restart Solvivan now to use {0}?"), L.Languages.FirstOrDefault(l => l.Code == lang).Name ?? lang);
        L.Lang = was;
        if (Prompt.Ask(null, question) != MessageBoxResult.Yes) return;
        Restarts++;
        if (Prompt.Testing) return;
        HandOver(Environment.ProcessPath!, "--show-bar");
    }

    /// <summary>Starts <paramref name="exe"/> as the running copy and ends this one.</summary>
    public static void HandOver(string exe, string args)
    {
        // The new copy must find the instance lock free, or it would only hand its arguments to us.
        _single?.ReleaseMutex();
        _single?.Dispose();   // the name goes with the last handle: the new copy is the first
        _single = null;
        Process.Start(exe, args);
        Current.Shutdown();
    }

    static int Forward(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            pipe.Connect(5000);
            using var w = new StreamWriter(pipe);
            w.Write(string.Join('\n', args));
            return 0;
        }
        catch (Exception) { return 1; }
    }

    static void Listen(App app)
    {
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    var text = new StreamReader(pipe).ReadToEnd();
                    var args = text.Length == 0 ? [] : text.Split('\n');
                    app.Dispatcher.InvokeAsync(() => app.Opened(StartArgs.Parse(args)));
                }
                catch (IOException) { Thread.Sleep(250); }   // the copy that handed over still holds the pipe
            }
        }) { IsBackground = true, Name = "Solvivan start pipe" };
        t.Start();
    }

    /// <summary>Sends the crash report (and, unless turned off, a picture of the screen) when the settings allow.</summary>
    static void Crashed(Exception? ex)
    {
        try
        {
            var s = AiSettings.Load();
            if (ex is null || s.CrashReports == "Never") return;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var report = $"Solvivan {Installer.CurrentVersion.ToString(3)} on {Environment.OSVersion}\n{ex}";
            var reply = http.PostAsync(Cloud.AccountsUrl + "/api/crash", new StringContent(report)).Result;
            var id = System.Text.Json.JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.GetProperty("id").GetString();
            if (s.CrashScreen == "Never") return;
            var png = Model.ClipFile.EncodePng(Capture.ScreenCapture.CaptureVirtualScreen());
            http.PutAsync($"{Cloud.AccountsUrl}/api/crash/{id}/clip/screen.png", new ByteArrayContent(png)).Wait();
        }
        catch { }
    }

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);
}
