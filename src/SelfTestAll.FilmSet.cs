/*
 * Provides throwaway props for self-tests. Set builds a borderless window over the primary screen,
 * with a gradient wallpaper and a rounded, shadowed card that scales the given content into a
 * screen region. FakeLinks runs a loopback HTTP server that answers every request with the same
 * JSON link record. Tts speaks text into an audio file in the test folder.
 */
#pragma warning disable CS1591
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Clip;

public static partial class SelfTestAll
{
    private sealed partial class Set : IDisposable
    {
        public static async Task<Set> ShowAsync(System.Windows.Int32Rect region,
            FrameworkElement content, bool showApp = true, double appHeight = 860)
        {
            var b = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;

            var wallpaper = new Canvas { Background = new LinearGradientBrush(
                Color.FromRgb(232, 238, 247), Color.FromRgb(247, 239, 232), 35) };
            var app = new Grid { Width = appHeight * 1400 / 860, Height = appHeight, Background = Brushes.White };
            // NaN size plus Stretch makes the content fill the grid instead of keeping its own
            // size.
            content.Width = double.NaN;
            content.Height = double.NaN;
            content.HorizontalAlignment = HorizontalAlignment.Stretch;
            content.VerticalAlignment = VerticalAlignment.Stretch;
            app.Children.Add(content);
            var appCard = new Border
            {
                CornerRadius = new CornerRadius(12), ClipToBounds = true,
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), BorderThickness = new Thickness(1),
                Child = new Viewbox { Child = app, Stretch = Stretch.Uniform },
                Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 10, Opacity = 0.18, Direction = 270 },
            };

            if (showApp)
                wallpaper.Children.Add(appCard);

            var w = new Window
            {
                Tag = "stage", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, Content = wallpaper, Left = 0, Top = 0, Width = 400, Height = 300,
                Title = "Acme Cloud",
            };
            // The window must be shown before GetDpi can report its real scale, so it opens small
            // and is resized afterwards.
            w.Show();
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(w).DpiScaleX;
            // Screen bounds are in device pixels, and WPF positions are logical, so each value is
            // divided by the DPI scale; the X scale is used for both axes.
            w.Left = b.Left / dpi;
            w.Top = b.Top / dpi;
            w.Width = b.Width / dpi;
            w.Height = b.Height / dpi;

            var pad = 34; // logical px of wallpaper around the app
            // The card sits inside the region with pad on every side: for region X 200 at scale
            // 1.25, Left is 160 + 34 = 194.
            Canvas.SetLeft(appCard, (region.X - b.Left) / dpi + pad);
            Canvas.SetTop(appCard, (region.Y - b.Top) / dpi + pad);
            appCard.Width = region.Width / dpi - pad * 2;
            appCard.Height = region.Height / dpi - pad * 2;
            // Matches the app's aspect to the card so the Uniform Viewbox fills it: a 956×500 card
            // with height 860 gives a width of about 1644.
            app.Width = app.Height * appCard.Width / appCard.Height;

            w.Activate();
            // Pauses 700 ms before the stage is handed back.
            await Task.Delay(700);

            return new Set(w, app) { Scale = dpi };
        }

        public void Dispose() => Window.Close();
    }

    private sealed class FakeLinks : IDisposable
    {
        private readonly HttpListener _http = new();
        public string Url { get; }

        public FakeLinks()
        {
            // Tries ports from 49800 upward and rethrows once 49901 also fails.
            for (var port = 49800; ; port++)
            {
                try
                {
                    _http.Prefixes.Clear();
                    _http.Prefixes.Add($"http://127.0.0.1:{port}/");
                    _http.Start();
                    Url = $"http://127.0.0.1:{port}";
                    break;
                }
                catch (HttpListenerException)
                {
                    if (port > 49900)
                        throw;
                    // A failed start closes the listener, so the next port needs a new one.
                    _http = new HttpListener();
                }
            }

            // Serves requests in the background until GetContextAsync throws, for example after
            // Stop.
            _ = Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = await _http.GetContextAsync();
                    }
                    catch
                    {
                        break;
                    }

                    // The request body is read and dropped; every reply is the same, with an
                    // expiry 30 days after the request in round-trip format.
                    using (var ms = new MemoryStream())
                        ctx.Request.InputStream.CopyTo(ms);

                    var resp = Encoding.UTF8.GetBytes(
                        "{\"id\":\"k3Fq9xLm2P\",\"url\":\"https://share.example/s/k3Fq9xLm2P\",\"expires\":\"" +
                        DateTime.UtcNow.AddDays(30).ToString("o") + "\"}");
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(resp);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            try { _http.Stop(); } catch { }
        }
    }

    private static async Task<string> Tts(string file, string text)
    {
        // File.Create replaces any existing file with this name.
        var path = Path.Combine(_dir, file);
        using (var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer())
        using (var s = await synth.SynthesizeTextToStreamAsync(text))
        using (var fs = File.Create(path))
            await s.AsStreamForRead().CopyToAsync(fs);
        return path;
    }
}
