/*
 * Drives the app end to end against real surfaces and writes a pass/fail log to a chosen folder.
 * RunAsync redirects the app's capture and data folders into that folder and points the AI
 * settings at an in-process mock HTTP server. It then runs a fixed sequence of steps through Step,
 * which times each one and turns exceptions into failures. Test helpers supply the inputs:
 * FakeDevice feeds generated or file-based audio in place of a capture device, Stage shows an
 * on-screen window to record or scroll, MockAi and MockSlack answer HTTP, and AnalyseAudio checks
 * tones in a recorded file. Later steps reuse results of earlier ones (the recorded video and a
 * shared billing document), so an early failure makes those steps fail too.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Guides;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Render;
using Clip.Share;
using Clip.Vision;
using Clip.Video;
using NAudio.Wave;

namespace Clip;

/// <summary>
/// End-to-end coverage against real surfaces — real HTTP to a mock AI server, a real recording of a
/// real window, the server started as a separate process. Unit tests prove a function; this proves
/// the function does what it's called in the app.
/// </summary>
public static class SelfTestIntegration
{
    /// <summary>
    /// Shared by every step: Step appends one line per step here, and RunAsync adds the summary
    /// line and returns the whole text.
    /// </summary>
    static readonly StringBuilder Log = new();
    /// <summary>
    /// Updated only by Step; a step that throws still increments _total but never _pass.
    /// </summary>
    static int _pass, _total;
    /// <summary>
    /// Output folder set by RunAsync; Step and the scrolling step write their files relative to it.
    /// </summary>
    static string _dir = "";

    /// <summary>A microphone substitute: delivers a generated tone or recorded samples at real speed.</summary>
    internal sealed class FakeDevice(WaveFormat f, int startDelayMs, Func<float, float>? gen) : IWaveIn
    {
        /// <summary>
        /// When _gen is non-null it produces every sample; otherwise samples are read from
        /// _samples.
        /// </summary>
        readonly Func<float, float>? _gen = gen;
        readonly float[]? _samples;
        Thread? _thread;
        /// <summary>
        /// Volatile because StopRecording and Dispose write it on the caller's thread while the
        /// delivery loop reads it on the background thread.
        /// </summary>
        volatile bool _run;
        /// <summary>
        /// Milliseconds to wait before the first delivery, which makes the device start late on
        /// purpose.
        /// </summary>
        readonly int _delay = startDelayMs;
        public WaveFormat WaveFormat { get; set; } = f;
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;
        /// <summary>
        /// Length of the file-based samples at the format's rate, e.g. 96,000 samples at 48 kHz
        /// gives 2 s; zero for a generator, which has no end.
        /// </summary>
        public TimeSpan Duration => _samples != null ? TimeSpan.FromSeconds(_samples.Length / (double)WaveFormat.SampleRate) : TimeSpan.Zero;
        /// <summary>
        /// Chains to the primary constructor with a null generator so that output comes from the
        /// stored samples instead.
        /// </summary>
        FakeDevice(WaveFormat f, int startDelayMs, float[] samples) : this(f, startDelayMs, gen: null) => _samples = samples;

        /// <summary>A real recording standing in for a device — so a transcription test is exercising
        /// real speech, not a tone. Delivered mono 48 kHz.</summary>
        public static FakeDevice FromFile(string wav, int startDelayMs)
        {
            // Decodes the whole file into memory before returning. It downmixes to mono with equal
            // 0.5 gains, resamples to 48 kHz when needed, then drains the provider one second
            // (48,000 samples) at a time, so the device format below matches the samples exactly.
            using var reader = new MediaFoundationReader(wav);
            ISampleProvider sp = reader.ToSampleProvider();
            if (sp.WaveFormat.Channels > 1) sp = sp.ToMono(0.5f, 0.5f);
            if (sp.WaveFormat.SampleRate != 48000) sp = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sp, 48000);
            var all = new List<float>();
            var tmp = new float[48000];
            int n;
            while ((n = sp.Read(tmp, 0, tmp.Length)) > 0) all.AddRange(tmp.Take(n));
            return new FakeDevice(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1), startDelayMs, all.ToArray());
        }

        public void StartRecording()
        {
            // Set before the thread starts so the loop's first check already sees it true.
            _run = true;
            // Pacing follows wall-clock time rather than a fixed buffer size. Every ~10 ms the
            // loop emits however many frames the elapsed time calls for, so DataAvailable buffers
            // vary in size but total output tracks real time.
            _thread = new Thread(() =>
            {
                // The delay runs before the stopwatch starts, so sample time 0 is the first
                // delivered sample rather than the moment StartRecording was called.
                Thread.Sleep(_delay);
                var sw = Stopwatch.StartNew();
                long sent = 0;
                while (_run)
                {
                    Thread.Sleep(10);
                    // Frames owed since start minus frames already sent. Example at 48 kHz: 0.05 s
                    // elapsed gives 2,400 wanted; with 1,920 already sent, this pass emits 480.
                    long want = (long)(sw.Elapsed.TotalSeconds * WaveFormat.SampleRate) - sent;
                    if (want <= 0) continue;
                    var buf = new byte[want * WaveFormat.BlockAlign];
                    for (long i = 0; i < want; i++)
                    {
                        long idx = sent + i;
                        // The generator is given the sample index divided by the rate, so the
                        // phase stays continuous across buffers; past the end of file samples the
                        // device emits silence.
                        float v = _gen != null ? _gen(idx / (float)WaveFormat.SampleRate) : idx < _samples!.Length ? _samples[idx] : 0;
                        for (int c = 0; c < WaveFormat.Channels; c++)
                        {
                            // Byte offset of channel c in frame i. For example, 16-bit stereo has
                            // BlockAlign 4, so frame 3 channel 1 starts at 3*4 + 1*2 = 14. Every
                            // channel gets the same value.
                            int o = (int)(i * WaveFormat.BlockAlign + c * (WaveFormat.BitsPerSample / 8));
                            // Float formats get the raw float; anything else is written as 16-bit
                            // PCM scaled by 32767, so a 0.25 amplitude becomes 8191.
                            if (WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
                                BitConverter.TryWriteBytes(buf.AsSpan(o), v);
                            else BitConverter.TryWriteBytes(buf.AsSpan(o), (short)(v * 32767));
                        }
                    }
                    // Advanced before the event fires so the next pass computes its deficit from
                    // the updated count.
                    sent += want;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buf, buf.Length));
                }
            }) { IsBackground = true };
            _thread.Start();
        }
        /// <summary>
        /// Clears the flag, waits up to 500 ms for the loop thread to notice it, then raises
        /// RecordingStopped whether or not the join finished.
        /// </summary>
        public void StopRecording() { _run = false; _thread?.Join(500); RecordingStopped?.Invoke(this, new StoppedEventArgs()); }
        /// <summary>
        /// Only clears the flag: it neither joins the thread nor raises RecordingStopped.
        /// </summary>
        public void Dispose() => _run = false;
    }

    /// <summary>A real window, made to have real pixels: an animated gradient with a clock. One label,
    /// one border — enough for capture, redaction and OCR to have something to find and miss.</summary>
    public sealed class Stage : IDisposable
    {
        readonly Window _w;
        readonly DispatcherTimer _anim;
        /// <summary>
        /// Window frame in physical screen pixels, filled in by Locate after the window has been
        /// shown.
        /// </summary>
        public Int32Rect Region { get; private set; }
        private Stage(Window w, DispatcherTimer anim) { _w = w; _anim = anim; }

        /// <summary>
        /// Shows the window without activating it and starts a 40 ms timer that changes the colour
        /// and label on each tick. It waits 400 ms for rendering, and only then reads the physical
        /// bounds.
        /// </summary>
        public static async Task<Stage> ShowAsync(int w, int h)
        {
            // Tagged, borderless, topmost and without a title, so it stays out of the taskbar and
            // doesn't take focus from whatever the test drives.
            var label = new TextBlock { FontSize = 36, Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var border = new Border { Child = label };
            var win = new Window
            {
                Tag = "stage", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                Topmost = true, ShowInTaskbar = false, Left = 60, Top = 60, Width = w, Height = h, Content = border, ShowActivated = false
            };
            int tick = 0;
            var anim = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            anim.Tick += (_, _) =>
            {
                tick++;
                // Channel values are cast to byte, which wraps in the default unchecked context:
                // at tick 40 red is 280, giving 24; at tick 60 blue is 255 - 300 = -45, giving
                // 211. The colour therefore keeps cycling for as long as the timer runs.
                border.Background = new SolidColorBrush(Color.FromRgb((byte)(tick * 7), 90, (byte)(255 - tick * 5)));
                // The counter in the text makes consecutive frames differ.
                label.Text = $"Solvivan test {tick}";
            };
            anim.Start();
            win.Show();
            await Task.Delay(400);
            var stage = new Stage(win, anim);
            stage.Locate();
            return stage;
        }

        /// <summary>A back-office-sized table in a scrolling viewer under a fixed header, on a real
        /// window so the test proves capture, not just the stitcher.</summary>
        public static async Task<Stage> ShowScrollingAsync(int w, int h, int rows)
        {
            // Rows alternate backgrounds and carry a zero-padded number. For example, row 7 reads
            // "Row 007, invoice 1259, status open", and every third row is "paid". The three-digit
            // padding is what the scrolling step's OCR checks look for.
            var content = new StackPanel { Background = Brushes.White };
            for (int r = 1; r <= rows; r++)
                content.Children.Add(new Border
                {
                    Background = r % 2 == 0 ? new SolidColorBrush(Color.FromRgb(244, 246, 250)) : Brushes.White,
                    Padding = new Thickness(16, 10, 16, 10),
                    Child = new TextBlock { Text = $"Row {r:000}, invoice {1000 + r * 37}, status {(r % 3 == 0 ? "paid" : "open")}", FontSize = 20, FontFamily = new FontFamily("Segoe UI"), Foreground = Brushes.Black }
                });
            var header = new Border { Background = new SolidColorBrush(Color.FromRgb(43, 47, 54)), Height = 44, Child = new TextBlock { Text = "Fixed header", Foreground = Brushes.White, FontSize = 18, Margin = new Thickness(16, 10, 0, 0) } };
            // CanContentScroll false makes the viewer scroll by pixels rather than by item, and
            // the scrollbar is always shown, so capture has a strip at the side to remove.
            var sv = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Visible, CanContentScroll = false };
            var panel = new DockPanel();
            // Added first and docked to the top, the header stays fixed while the viewer, as the
            // last child, fills the rest.
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);
            panel.Children.Add(sv);
            var win = new Window
            {
                Tag = "stage", Title = "Solvivan scroll stage", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                Topmost = true, ShowInTaskbar = false, Left = 80, Top = 60, Width = w, Height = h, Content = panel
            };
            win.Show();
            // Unlike ShowAsync, this window is activated, and it waits 500 ms before measuring.
            win.Activate();
            await Task.Delay(500);
            // No animation timer is created here. Scroller is exposed so the test can read and
            // reset the scroll offset.
            var stage = new Stage(win, null!) { Scroller = sv };
            stage.Locate();
            return stage;
        }

        public ScrollViewer? Scroller { get; private set; }

        void Locate()
        {
            // The frame in physical pixels — Width/Height are DIPs and break the size comparison on
            // any display above 100% scaling.
            var bounds = Native.FrameBounds(new System.Windows.Interop.WindowInteropHelper(_w).Handle);
            // Bounds are copied into Region as left, top, width and height in physical pixels.
            Region = new Int32Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Stops the animation if one exists, then closes the window.
        /// </summary>
        public void Dispose() { _anim?.Stop(); _w.Close(); }
    }

    /// <summary>A stand-in "OpenAI-compatible" server that answers /models with a fixed list,
    /// /embeddings with bag-of-words vectors and anything else as a chat completion from canned
    /// content. The app's real HTTP path — request building, JSON extraction, error handling — runs
    /// against it unchanged.</summary>
    public sealed class MockAi : IDisposable
    {
        readonly HttpListener _listener = new();
        public string BaseUrl { get; }
        /// <summary>When set, every chat completion answers this text.</summary>
        public string? Reply { get; set; }
        /// <summary>
        /// Starts listening in the constructor. A background loop serves requests one at a time
        /// until Dispose stops the listener.
        /// </summary>
        public MockAi()
        {
            // Random port between 18500 and 18899, since Next(400) returns 0 to 399.
            int port = 18500 + Random.Shared.Next(400);
            BaseUrl = $"http://localhost:{port}/v1";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Stopping the listener makes this await throw, which ends the loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { break; }
                    // The body is read for every request, including GETs, because both the
                    // embedding and the chat branches inspect it.
                    string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url!.AbsolutePath.EndsWith("/models"))
                    {
                        // A fixed, unordered list that mixes ids of different shapes with distinct
                        // created stamps, so any sorting or filtering of models runs on varied
                        // input.
                        var list = new[] { new { id = "gpt-old", created = 100 }, new { id = "gpt-newest", created = 900 }, new { id = "gpt-newest-2026-09-01", created = 950 }, new { id = "gpt-second", created = 800 }, new { id = "o9-mini", created = 700 }, new { id = "text-embedding-new", created = 990 }, new { id = "gpt-fourth", created = 600 }, new { id = "gpt-image-new", created = 980 }, new { id = "gpt-fifth", created = 500 } };
                        byte[] mb = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { data = list }));
                        ctx.Response.ContentType = "application/json"; ctx.Response.OutputStream.Write(mb); ctx.Response.Close(); continue;
                    }
                    if (ctx.Request.Url!.AbsolutePath.EndsWith("/embeddings"))
                    {
                        using var doc = JsonDocument.Parse(body);
                        // Expects input to be an array of strings; a null entry becomes empty text
                        // and therefore an all-zero vector.
                        var inputs = doc.RootElement.GetProperty("input").EnumerateArray().Select(x => x.GetString() ?? "").ToList();
                        var data = inputs.Select((text, i) =>
                        {
                            // A 64-bucket bag of words: each lowercase run of four or more letters
                            // adds one to the bucket given by its hash mod 64. In "the declined
                            // card", only "declined" and "card" count, so texts that share words
                            // score as similar. The uint cast keeps negative hash codes in range,
                            // e.g. -1 maps to bucket 63. String hashes are stable within one
                            // process, where both the mock and the app run.
                            var v = new float[64];
                            foreach (Match m in Regex.Matches(text.ToLowerInvariant(), "[a-z]{4,}")) v[(uint)m.Value.GetHashCode() % 64]++;
                            return new { index = i, embedding = v };
                        });
                        byte[] eb = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { data }));
                        ctx.Response.ContentType = "application/json"; ctx.Response.OutputStream.Write(eb); ctx.Response.Close(); continue;
                    }
                    string content;
                    var translated = Regex.Match(body, @"exactly (\d+) strings");
                    // Branches are tried in order and the first match wins. Reply overrides
                    // everything, then each prompt phrase picks a canned answer, and anything
                    // unrecognised gets "OK".
                    if (Reply != null) content = Reply;
                    else if (body.Contains("translate video subtitles into") && translated.Success)
                    {
                        // Echo a distinguishable line per input line — same count, in order.
                        int n = int.Parse(translated.Groups[1].Value);
                        // For "exactly 3 strings" this returns three items, "[de] Zeile 0" through
                        // "[de] Zeile 2".
                        content = JsonSerializer.Serialize(new { translations = Enumerable.Range(0, n).Select(i => $"[de] Zeile {i}") });
                    }
                    else if (body.Contains("title and summary for a screen recording"))
                        content = "{\"title\":\"Updating a card in billing\",\"summary\":\"Shows how to replace a declined card in the billing settings.\",\"points\":[\"Open billing\",\"Replace the card\",\"Check the receipt\"],\"message\":\"Here's how to fix the declined card in two minutes.\"}";
                    else if (body.Contains("split video transcripts"))
                        content = "{\"chapters\":[{\"t\":0,\"title\":\"Introduction\"},{\"t\":2,\"title\":\"The demo\"}]}";
                    else if (body.Contains("label screenshots")) content = "{\"title\":\"Declined card on billing page\",\"caption\":\"Billing settings with a declined card.\",\"tags\":[\"billing\",\"zebracorn\"],\"entities\":[\"INV-20931\"]}";
                    else if (body.Contains("search keywords")) content = "declined billing";
                    else if (body.Contains("sensitive text")) content = "{\"items\":[{\"category\":\"email\",\"text\":\"maria.kovacs@northwind\"}]}";
                    else if (body.Contains("bug report")) content = "## Summary\nPayment declined (mock bug report).";
                    else if (body.Contains("how-to guides")) content = "{\"title\":\"How to update a card\",\"intro\":\"Three steps.\",\"steps\":[{\"instruction\":\"Open billing\",\"note\":\"\"},{\"instruction\":\"Open the deploy log\",\"note\":\"\"},{\"instruction\":\"Message support\",\"note\":\"\"}]}";
                    else content = "OK";
                    // Any request that is neither models nor embeddings gets a single-choice chat
                    // completion whose message content is the chosen text.
                    string payload = JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } });
                    byte[] b = Encoding.UTF8.GetBytes(payload);
                    ctx.Response.ContentType = "application/json"; ctx.Response.OutputStream.Write(b); ctx.Response.Close();
                }
            });
        }
        /// <summary>
        /// Stopping the listener is what ends the serving loop.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    /// <summary>A fake Slack: records whatever webhook POST it receives and answers 200 — enough to see
    /// what payload the app posted.</summary>
    internal sealed class MockSlack : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Url { get; }
        /// <summary>
        /// Holds only the most recent request body, and stays empty until a request arrives.
        /// </summary>
        public string Payload { get; private set; } = "";
        public MockSlack()
        {
            // Random port between 18950 and 18989.
            int port = 18950 + Random.Shared.Next(40);
            // The trailing slash is required because HttpListener prefixes must end in "/".
            Url = $"http://localhost:{port}/hook/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { break; }
                    Payload = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    // Every request is answered 200 with no body, whatever its method or content.
                    ctx.Response.StatusCode = 200; ctx.Response.Close();
                }
            });
        }
        public void Dispose() => _listener.Stop();
    }

    /// <summary>Point at a real folder and drive the product the way a human does: windows on screen,
    /// buttons, files on disk, a second process. Writes artifacts to the folder for inspection.</summary>
    public static async Task<string> RunAsync(string dir)
    {
        _dir = dir; Directory.CreateDirectory(dir);
        // Read before the folders are redirected and then pinned back through RootOverride, so
        // whatever location Root gave beforehand stays in use.
        string bundled = LocalModels.Root;
        AppPaths.CapturesDir = Path.Combine(dir, "captures");
        AppPaths.DataDir = Path.Combine(dir, "data");
        LocalModels.RootOverride = bundled;
        Directory.CreateDirectory(AppPaths.DataDir);
        using var library = new ClipLibrary();
        using var mockAi = new MockAi();
        // Saved before CaptureService is constructed, so settings loaded after this point target
        // the mock server.
        new AiSettings { Provider = "custom", CustomName = "Mock", CustomBaseUrl = mockAi.BaseUrl, CustomApiKey = "k", CustomModel = "mock", CustomVision = true }.Save();
        using var svc = new CaptureService(library);

        string? recorded = null;
        await Step("record video with mic + system audio, pause/resume; voice really in the file", async () =>
        {
            using var stage = await Stage.ShowAsync(480, 300);
            string mp4 = Path.Combine(dir, "voice.mp4");
            // The mic is a 440 Hz tone at 0.35 amplitude in 48 kHz mono float, starting 400 ms
            // late. The system device is a 1 kHz tone at 0.25 in 44.1 kHz 16-bit stereo, starting
            // 1200 ms late. Two different formats feed one mixer.
            var mic = new FakeDevice(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1), 400, t => 0.35f * MathF.Sin(2 * MathF.PI * 440 * t));
            var sys = new FakeDevice(new WaveFormat(44100, 16, 2), 1200, t => 0.25f * MathF.Sin(2 * MathF.PI * 1000 * t));
            // MixerFactory replaces the device mixer with one over the two fake devices.
            var o = new RecordOptions(RecordFormat.Mp4, true, true, false, 30) { MixerFactory = () => new AudioMixer(new (IWaveIn, bool)[] { (sys, false), (mic, true) }) };
            var rec = new ScreenRecorder(stage.Region, mp4, o);
            // The recording runs 2.5 s, pauses 1 s, then runs another 1.5 s, so the file should
            // hold about 4 s of content.
            rec.Start();
            await Task.Delay(2500);
            rec.TogglePause();
            await Task.Delay(1000);
            rec.TogglePause();
            await Task.Delay(1500);
            rec.Stop();
            recorded = mp4;

            // Verify both tones and their continuity from what is in the file: each device starts
            // late on purpose, and a device that arrived late leaves a hole in its tone.
            var (secs, micTone, sysTone, rms) = AnalyseAudio(mp4);
            // Passes when the duration is within 0.6 s of 4 s (3.4 to 4.6 s), both tones are
            // continuous, and more than 60 frames were written.
            return (Math.Abs(secs - 4.0) < 0.6 && micTone && sysTone && rec.FramesWritten > 60,
                $"duration {secs:0.0}s (4 s expected, pause excluded), mic tone={micTone}, system tone={sysTone}, rms={rms:0.000}, frames={rec.FramesWritten}; {_tones}");
        });

        await Step("record GIF of a region", async () =>
        {
            using var stage = await Stage.ShowAsync(320, 200);
            string gif = Path.Combine(dir, "clip.gif");
            var rec = new ScreenRecorder(stage.Region, gif, new RecordOptions(RecordFormat.Gif, false, false, false, 10));
            rec.Start(); await Task.Delay(1500); rec.Stop();
            using var s = File.OpenRead(gif);
            // The expected width is the region width rounded down to even, e.g. a 321-pixel region
            // yields 320.
            var dec = new GifBitmapDecoder(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // GIF frames come from quantising capture frames at a set delay, so the count has to match
            // the ticks that arrived rather than the duration — a late first tick costs a frame, and
            // that's the recorder being accurate about what it saw.
            return (dec.Frames.Count >= 8 && dec.Frames[0].PixelWidth == stage.Region.Width - stage.Region.Width % 2, $"{dec.Frames.Count} frames, {dec.Frames[0].PixelWidth}x{dec.Frames[0].PixelHeight}");
        });

        await Step("speak into the recorder → transcript → find the video by a spoken word", async () =>
        {
            // A missing speech model is reported as a failure, not a skip.
            if (!Transcriber.Available) return (false, "speech model not installed");
            // Speech is synthesised to a WAV file with the Windows speech synthesiser and replayed
            // through a FakeDevice, so transcription runs on real speech without a microphone.
            string wav = Path.Combine(dir, "speech.wav");
            using (var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer())
            using (var stream = await synth.SynthesizeTextToStreamAsync("Remember to renew the Contoso license before the auditors arrive on Tuesday."))
            using (var input = stream.AsStreamForRead())
            using (var file = File.Create(wav))
                await input.CopyToAsync(file);
            using var stage = await Stage.ShowAsync(400, 240);
            // Unlike the other recordings, this file goes under the redirected captures folder
            // through AppPaths.
            string mp4 = AppPaths.NewCapturePath(DateTime.Now, ".mp4");
            var voice = FakeDevice.FromFile(wav, 300);
            var rec = new ScreenRecorder(stage.Region, mp4, new RecordOptions(RecordFormat.Mp4, false, true, false, 30)
            {
                MixerFactory = () => new AudioMixer(new[] { (voice as IWaveIn, true) })
            });
            rec.Start();
            // Records for the clip's length plus 1.2 s, which covers the 300 ms start delay with
            // room to spare.
            await Task.Delay((int)voice.Duration.TotalMilliseconds + 1200);
            rec.Stop();
            // Registered in the library before transcription; the pass condition needs a search
            // for "auditors" to return this path.
            library.UpsertMedia(new MediaEntry(Guid.NewGuid().ToString("N"), mp4, DateTime.Now, "Screen recording", "Solvivan test", "video", "", ""));
            // A null result becomes an empty list so that ToText still runs.
            var words = await svc.TranscribeInBackgroundAsync(mp4, onChanged: null, wait: true) ?? new();
            string text = Transcriber.ToText(words);
            bool found = library.Search("auditors", 500).Any(i => i.Path == mp4);
            // Passes when the transcript contains "license", the search finds the video and an
            // .srt file exists beside the mp4.
            return (found && text.Contains("license", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.ChangeExtension(mp4, ".srt")),
                $"transcript \"{text}\", .srt saved, search 'auditors' finds the video={found}");
        });

        // A full-size document, AI-described, redacted, exported and guide-built. Built once and
        // shared between the steps below.
        ClipDocument? billing = null;
        await Step("editor ✦ Describe → saved → library finds it by AI tag; ✦ Ask keywords", async () =>
        {
            // Renders the mock billing page at 1400x860, converts it to BGRA32 and freezes it.
            var shot = Freeze(new FormatConvertedBitmap(Demo.RenderElement(Demo.MockBilling(), 1400, 860), PixelFormats.Bgra32, null, 0));
            billing = new ClipDocument { Original = shot, Meta = { App = "Acme Cloud Console", WindowTitle = "Billing settings: Acme Cloud" } };
            (billing.Meta.OcrText, billing.Meta.OcrWords) = await LocalVision.OcrAsync(shot);
            // Saved as a .clip and indexed before the editor opens; later steps locate the
            // document through the FilePath set by this save.
            ClipFile.Save(billing, AppPaths.NewCapturePath(billing.Meta.CapturedAt, ".clip"));
            library.Upsert(billing);
            // Placed 20,000 units off screen and not activated, so the editor runs its UI without
            // appearing or taking focus.
            var ed = new EditorWindow(billing, library, svc.Ai, svc) { Left = -20000, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual };
            ed.Show();
            await Settle();
            await ed.AutoDescribeAsync();
            await Settle();
            ed.Close();
            // "zebracorn" appears only as a tag in the mock's labelling answer, so finding it
            // shows the AI result reached the search index.
            bool found = library.Search("zebracorn", 500).Any(i => i.Path == billing.FilePath);
            // The mock answers keyword prompts with "declined billing", and a search with those
            // words must find the same document.
            string keywords = await svc.Ai.SearchKeywordsAsync("that page where the card got declined");
            bool byAsk = library.Search(keywords, 500).Any(i => i.Path == billing.FilePath);
            return (found && byAsk && billing.Meta.Ai.Title == "Declined card on billing page",
                $"AI title \"{billing.Meta.Ai.Title}\", tag search 'zebracorn'→{found}, ✦ Ask \"{keywords}\"→{byAsk}, provider={svc.Ai.Name}");
        });

        await Step("Smart Redact → export PNG → OCR of the export no longer contains any secret", async () =>
        {
            // Throws, and so logs a FAIL, if the Describe step never set billing. Annotations are
            // added to the shared document in memory, so the later Slack share sends it with them.
            var doc = billing!;
            var hits = SmartRedact.Find(doc.Meta.OcrWords);
            doc.Page.Objects.AddRange(EditorWindow.SmartRedactAnnotations(hits, RedactStyle.Pixelate));
            string png = Path.Combine(dir, "redacted.png");
            ShareService.Export(Renderer.Flatten(doc), png);
            // OnLoad reads the whole file when EndInit runs; the bitmap is frozen before OCR.
            var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.UriSource = new Uri(png); bmp.EndInit(); Freeze(bmp);
            var (text, _) = await LocalVision.OcrAsync(bmp);
            // Fragments of sensitive values drawn on the mock page. The exported image's OCR must
            // contain none of them, the page title must still be readable, and at least five items
            // must have been found.
            var leaked = new[] { "kovacs@", "555 0142", "4242 4242", "203.0.113", "sk_live" }.Where(s => text.Contains(s, StringComparison.OrdinalIgnoreCase)).ToList();
            bool readable = text.Contains("Billing settings"); // the rest of the page survived
            return (leaked.Count == 0 && readable && hits.Count >= 5, $"{hits.Count} items redacted; leaked in export: [{string.Join(", ", leaked)}]; rest of page still readable={readable}");
        });

        await Step("step captures → AI guide → HTML + images with no secrets", async () =>
        {
            // Three steps of the same flow, each a full-size render with its own content
            var steps = new List<ClipDocument>();
            // One click point per step, paired by index with the three mock screens.
            var clicks = new[] { new Point(330, 302), new Point(352, 397), new Point(130, 132) };
            var mocks = new Func<FrameworkElement>[] { Demo.MockBilling, Demo.MockError, Demo.MockChat };
            for (int i = 0; i < 3; i++)
            {
                var shot = new FormatConvertedBitmap(Demo.RenderElement(mocks[i](), 1400, 860), PixelFormats.Bgra32, null, 0);
                // Tightly packed BGRA: a stride of 1400 * 4 = 5600 bytes over 860 rows.
                byte[] px = new byte[1400 * 4 * 860];
                shot.CopyPixels(px, 1400 * 4, 0);
                var doc = StepRecorder.ToDocument(new StepShot(i + 1, new FrameData { Width = 1400, Height = 860, Pixels = px, Time = TimeSpan.Zero }, 0, 0, clicks[i], "Acme", $"Window {i + 1}", new Int32Rect(0, 0, 1400, 860)), "s");
                (doc.Meta.OcrText, doc.Meta.OcrWords) = await LocalVision.OcrAsync(doc.Original);
                steps.Add(doc);
            }
            // The mock answers the guide prompt with three steps and the title that the pass
            // condition checks.
            var g = await GuideBuilder.BuildAsync(steps, svc.Ai);
            // Redaction runs after the AI has seen the steps and before Write, so the written
            // files get the redacted images.
            GuideBuilder.RedactForSharing(steps);
            string html = GuideBuilder.Write(g, steps, Path.Combine(dir, "guide"));
            string all = File.ReadAllText(html) + File.ReadAllText(Path.Combine(dir, "guide", "guide.md"));
            // Both the HTML and the Markdown output are scanned for these fragments.
            var leaks = new[] { "kovacs@", "ghp_", "Winter2026", "DE89" }.Where(s => all.Contains(s, StringComparison.OrdinalIgnoreCase)).ToList();
            // The image inside the guide must be the redacted one, not the original pixels
            var stepImg = new BitmapImage(new Uri(Path.Combine(dir, "guide", "step-1.png")));
            // OCR of the first written step image must not show the email fragment.
            bool imgClean = !(await LocalVision.OcrAsync(stepImg)).Text.Contains("kovacs@", StringComparison.OrdinalIgnoreCase);
            // The existence of step-3.png confirms that all three step images were written.
            return (g.Title == "How to update a card" && leaks.Count == 0 && imgClean && File.Exists(Path.Combine(dir, "guide", "step-3.png")), $"\"{g.Title}\", text leaks [{string.Join(",", leaks)}], step image clean={imgClean}");
        });

        await Step("scrolling capture of a real scrolling window (mouse wheel + stitch + OCR)", async () =>
        {
            // 80 rows of a table that extends past the window, so the test exercises the wheel
            // reaching the panel, frames arriving over real latency, and a long stitch.
            using var stage = await Stage.ShowScrollingAsync(520, 420, 80);
            // Probe once: does a wheel notch over the region move this panel, and which window is
            // under that point? Logged so a failure comes with a message.
            var r0 = stage.Region;
            var mid = new Point(r0.X + r0.Width / 2.0, r0.Y + r0.Height / 2.0);
            // The cursor is parked at the region's centre so the wheel notch lands over the panel.
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point((int)mid.X, (int)mid.Y);
            await Task.Delay(100);
            double before = stage.Scroller!.VerticalOffset;
            // -120 is one wheel notch downward; the offset before and after only goes to the log,
            // not into the pass condition.
            ScrollingCapture.Wheel(-120);
            await Task.Delay(400);
            double after = stage.Scroller.VerticalOffset;
            POINT p = new() { X = (int)mid.X, Y = (int)mid.Y };
            var under = Native.WindowTitle(WindowFromPoint(p));
            Log.AppendLine($"  probe: offset {before}→{after}, window under cursor \"{under}\", cursor {System.Windows.Forms.Cursor.Position}, region {r0}");
            // Reset to the top so the capture starts at row 1.
            stage.Scroller!.ScrollToTop();
            await Task.Delay(200);
            var diag = new List<string>();
            // The callback reads the offset through the viewer's Dispatcher, because the WPF
            // control may only be touched on its own thread.
            ScrollingCapture.Diagnostics = d =>
            {
                diag.Add(d + $" offset={stage.Scroller.Dispatcher.Invoke(() => stage.Scroller.VerticalOffset)}");
            };
            try { File.WriteAllLines(Path.Combine(_dir, "scroll-diag.txt"), diag); } catch { }
            // Stops after at most 40 steps or at a height of 30,000 pixels.
            var img = await ScrollingCapture.RunAsync(stage.Region, null, CancellationToken.None, maxSteps: 40, maxHeight: 30000);
            // Written after the run, so the file holds every diagnostic line that was collected.
            File.WriteAllLines(Path.Combine(_dir, "scroll-diag.txt"), diag);
            if (img == null) return (false, "no image");
            File.WriteAllBytes(Path.Combine(dir, "scrolling.png"), ClipFile.EncodePng(img));
            string text = (await LocalVision.OcrAsync(img)).Text;
            bool first = text.Contains("Row 001");
            bool last = text.Contains("Row 080");
            bool middle = text.Contains("Row 040");
            bool chromeRemoved = img.PixelWidth < stage.Region.Width;
            // Passes when the stitch is taller than five window heights (over 2,100 px for a 420
            // px frame), rows 1, 40 and 80 are readable, and the image is narrower than the window
            // because the side strip was cut.
            bool ok = img.PixelHeight > stage.Region.Height * 5 && first && middle && last && chromeRemoved;
            return (ok, $"{img.PixelWidth}x{img.PixelHeight} from a {stage.Region.Width}x{stage.Region.Height} window; OCR sees Row 001={first}, 040={middle}, 080={last}; scrollbar strip removed={chromeRemoved}");
        });

        await Step("share link via the Solvivan server + Slack post with that link", async () =>
        {
            // The server build is looked for in a server-dist folder beside the app's base
            // directory; if it is absent the step fails rather than being skipped.
            string server = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "server-dist", "Clip.Server.dll"));
            if (!File.Exists(server)) return (false, "server-dist not built");
            // Random port between 19000 and 19499, bound to loopback through ASPNETCORE_URLS.
            int port = 19000 + Random.Shared.Next(500);
            var psi = new ProcessStartInfo("dotnet", "\"" + server + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["CLIP_TOKENS"] = "it-token:tester"; psi.Environment["CLIP_DATA_DIR"] = Path.Combine(dir, "server-data"); psi.Environment["ASPNETCORE_URLS"] = $"http://127.0.0.1:{port}";
            using var srv = Process.Start(psi)!;
            using var slack = new MockSlack();
            try
            {
                using var http = new HttpClient();
                bool up = false;
                // Polls /healthz up to 150 times with 200 ms gaps, about 30 s, and stops early if
                // the process exits.
                for (int i = 0; i < 150 && !up && !srv.HasExited; i++)
                {
                    try { var r = await http.GetAsync($"http://127.0.0.1:{port}/healthz"); up = r.IsSuccessStatusCode; } catch { }
                    if (!up) await Task.Delay(200);
                }
                // On timeout the process is killed and its output, cut to 300 characters by Short,
                // goes into the detail.
                if (!up) { bool exited = srv.HasExited; try { srv.Kill(); } catch { } return (false, $"server didn't start (exited={exited}): {Short(await srv.StandardError.ReadToEndAsync() + await srv.StandardOutput.ReadToEndAsync())}"); }

                // The saved settings now point at the spawned server, with the token named in
                // CLIP_TOKENS, and at the fake webhook.
                var s = AiSettings.Load(); s.ServerUrl = $"http://127.0.0.1:{port}"; s.ServerToken = "it-token"; s.SlackWebhook = slack.Url; s.Save();
                string link = await ShareService.SlackAsync(billing!);
                string page = await http.GetStringAsync(link);
                byte[] img = await http.GetByteArrayAsync(link + "/raw");
                bool slackOk = slack.Payload.Contains(link) && slack.Payload.Contains("\"image\"");
                // The page must carry og:image, the raw image must exceed 10,000 bytes, and the
                // webhook body must hold the link and an image block.
                return (page.Contains("og:image") && img.Length > 10000 && slackOk, $"link {link} serves page+image ({img.Length / 1024} KB); Slack got the link + image block={slackOk}");
            }
            finally { try { srv.Kill(); } catch { } }
        });

        await Step("trim the recorded video (keep 1.0–2.5 s)", async () =>
        {
            // Depends on the first step's recording; if that step failed, this one fails too.
            if (recorded == null) return (false, "no recording");
            using var src = new MediaFoundationReader(recorded);
            // Keeps 1.0 to 2.5 s, so the output should last 1.5 s within 0.25 s.
            string outgoing = await VideoWindow.RenderEditAsync(recorded, src.TotalTime, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), true);
            using var outMedia = new MediaFoundationReader(outgoing);
            TimeSpan d = outMedia.TotalTime;
            bool ok = Math.Abs(d.TotalSeconds - 1.5) < 0.25;
            return (ok, $"{src.TotalTime.TotalSeconds:0.0}s → {d.TotalSeconds:0.00}s");
        });

        await Step("editor autosaves edits without being asked", async () =>
        {
            // A fresh copy is loaded from disk, separate from the in-memory document that the
            // earlier steps changed.
            var doc = ClipFile.Load(billing!.FilePath);
            var ed = new EditorWindow(doc, library, svc.Ai, svc)
            { Left = -20000, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual, AutosaveInterval = TimeSpan.FromMilliseconds(500) };
            ed.Show();
            await Settle();
            // The object count is read from the file itself, so only a write to disk can change
            // it.
            int before = ClipFile.Load(doc.FilePath).Page.Objects.Count;
            ed.Surface.AddAnnotations([new Annotation { Kind = ShapeKind.Rect, X1 = 10, Y1 = 10, X2 = 90, Y2 = 60 }]);
            // 1.5 s spans three autosave intervals of 500 ms.
            await Task.Delay(1500);
            int after = ClipFile.Load(doc.FilePath).Page.Objects.Count;
            ed.MarkClean();
            ed.Close();
            return (after == before + 1, $"objects on disk {before} → {after} with no save action");
        });

        // The totals cover every step that Step ran.
        Log.AppendLine($"SUMMARY {_pass}/{_total} passed");
        File.WriteAllText(Path.Combine(dir, "integration.txt"), Log.ToString());
        return Log.ToString();
    }

    /// <summary>
    /// Runs one test, counting it in _total before it starts and in _pass only when it succeeds. An
    /// exception becomes a FAIL line with its type and message. The log file is rewritten after
    /// each step, so earlier results stay on disk if a later step hangs.
    /// </summary>
    static async Task Step(string name, Func<Task<(bool ok, string detail)>> test)
    {
        _total++;
        var sw = Stopwatch.StartNew();
        try
        {
            var (ok, detail) = await test();
            if (ok) _pass++;
            Log.AppendLine($"{(ok ? "PASS" : "FAIL")} {name} ({sw.Elapsed.TotalSeconds:0.0} s): {detail}");
        }
        catch (Exception e) { Log.AppendLine($"FAIL {name} ({sw.Elapsed.TotalSeconds:0.0} s): {e.GetType().Name}: {e.Message}"); }
        File.WriteAllText(Path.Combine(_dir, "integration.txt"), Log.ToString());
    }

    /// <summary>
    /// Each of the three empty callbacks at ApplicationIdle priority waits until the dispatcher has
    /// cleared higher-priority work such as layout and rendering, then a further 100 ms follows.
    /// </summary>
    static async Task Settle()
    {
        for (int i = 0; i < 3; i++) await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        await Task.Delay(100);
    }

    /// <summary>
    /// Freezes in place and returns the same object, so it can be used inline in expressions.
    /// </summary>
    static BitmapSource Freeze(BitmapSource b) { b.Freeze(); return b; }
    /// <summary>
    /// For example, a 1,000-character string becomes its first 300 characters plus an ellipsis.
    /// </summary>
    static string Short(string t) => t.Length > 300 ? t[..300] + "…" : t;

    /// <summary>
    /// Sequential layout matches the Win32 POINT, so it can be passed by value to WindowFromPoint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [DllImport("user32.dll")] static extern nint WindowFromPoint(POINT p);
    /// <summary>
    /// Detail text left by AnalyseAudio, which the recording step appends to its log line.
    /// </summary>
    static string _tones = "";

    /// <summary>Reads what actually came out of the file rather than trusting the recorder's own
    /// log: Goertzel per tone over 100 ms windows tells a tone that is continuous from one with holes.
    /// O(n) and exact, no FFT dependency needed.</summary>
    static (double secs, bool mic, bool sys, double rms) AnalyseAudio(string mp4)
    {
        // Decodes the whole file and keeps only the first channel of each frame.
        using var reader = new MediaFoundationReader(mp4);
        var sp = reader.ToSampleProvider();
        int rate = sp.WaveFormat.SampleRate, ch = sp.WaveFormat.Channels;
        var all = new List<float>();
        var buf = new float[rate * ch];
        int n;
        while ((n = sp.Read(buf, 0, buf.Length)) > 0) for (int i = 0; i < n; i += ch) all.Add(buf[i]); // mono

        // One second taken from the middle of the audio, used for the single-shot magnitudes and
        // the RMS.
        var middleSecond = all.Skip(all.Count / 2).Take(rate).ToArray(); // one second from the middle
        double Goertzel(double f)
        {
            // Goertzel recurrence at frequency f. Dividing by the window length makes a sine of
            // amplitude A read about A/2; a 0.35 tone at full level reads about 0.175.
            double w = 2 * Math.PI * f / rate, coef = 2 * Math.Cos(w), s0 = 0, s1 = 0;
            foreach (var x in middleSecond) { double s = x + coef * s0 - s1; s1 = s0; s0 = s; }
            return Math.Sqrt(s0 * s0 + s1 * s1 - coef * s0 * s1) / Math.Max(1, middleSecond.Length);
        }
        // 700 Hz matches neither tone and is only logged as a noise reference.
        var g440 = Goertzel(440); var g1000 = Goertzel(1000); var gNoise = Goertzel(700);
        // DefaultIfEmpty keeps Average from throwing when the window is empty.
        var rms = Math.Sqrt(middleSecond.Select(x => (double)x * x).DefaultIfEmpty(0).Average());
        // Continuity per tone: the fraction of its 100 ms windows, from the tone's start on, that carry
        // the tone. A late-starting device leaves a hole that a single "tone present" check would miss.
        double contFraction(double freq, double from, double expected)
        {
            // Windows of 100 ms, e.g. 4,800 samples at 48 kHz; the loop bound leaves the last 200
            // ms of the file out.
            int win = rate / 10, good = 0, total = 0;
            for (int start = (int)(from * rate); start + win <= all.Count - rate / 5; start += win)
            {
                var w = all.Skip(start).Take(win).ToArray();
                double om = 2 * Math.PI * freq / rate, co = 2 * Math.Cos(om), s0 = 0, s1 = 0;
                foreach (var x in w) { double s = x + co * s0 - s1; s1 = s0; s0 = s; }
                double mag = Math.Sqrt(s0 * s0 + s1 * s1 - co * s0 * s1) / w.Length;
                total++;
                // A window counts when its magnitude reaches half the expected level.
                if (mag >= expected * 0.5) good++;
            }
            // Returns zero when the audio is too short to hold any window.
            return total == 0 ? 0 : (double)good / total;
        }
        // The expected levels are the tones' amplitudes halved (0.175 and 0.125), so windows pass
        // at 0.0875 and 0.0625. The start points of 0.8 s and 1.6 s sit past the devices' 400 ms
        // and 1200 ms start delays.
        var mic = contFraction(440, 0.8, 0.350 / 2);
        var sys = contFraction(1000, 1.6, 0.250 / 2);
        _tones = $"mic continuity {mic:P0}, system continuity {sys:P0}; g440={g440:0.000} g1000={g1000:0.000} noise={gNoise:0.0000}";
        // The duration comes from the reader, and each tone passes at 95% continuity or more.
        return (reader.TotalTime.TotalSeconds, mic >= 0.95, sys >= 0.95, rms);
    }
}
