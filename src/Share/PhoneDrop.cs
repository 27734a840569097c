/*
 * Runs a small HTTP server on every IPv4 interface so a phone on the same network can upload
 * pictures, and shows its link as a QR code in a WPF window. PhoneDrop accepts each connection on
 * its own task, reads one request by hand, and checks that the first path segment matches a random
 * token. It serves the upload page on GET and raises FileReceived with the body on POST to
 * /upload. PhoneDropWindow subscribes to that event, decodes each upload on the UI thread and
 * hands the bitmap to its caller. Closing the window disposes the server, which ends the accept
 * loop.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Clip.Share;

/// <summary>Sends a photo or screenshot from a phone into Solvivan on the same Wi-Fi. The phone gets a
/// QR code and a page with a file picker / camera. Files end up wherever the window's callback
/// puts them.</summary>
public sealed class PhoneDrop : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// 12 random bytes become a 24-character lowercase hex secret, and every URL must begin with
    /// it, so only someone holding the link or QR code reaches the page.
    /// </summary>
    private readonly string _token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    /// <summary>
    /// Byte cap on a declared Content-Length; larger declarations are never read, and the request
    /// gets a 400.
    /// </summary>
    private const int MaxUpload = 60_000_000;
    public string Url { get; }
    public int Received { get; private set; }
    /// <summary>
    /// Raised on a thread-pool task, not the UI thread, with the raw body and the unescaped file
    /// name.
    /// </summary>
    public event Action<byte[], string>? FileReceived;

    public PhoneDrop(int port = 0)
    {
        // With port 0 the OS chooses a free port, so the real port is read back from LocalEndpoint
        // after Start.
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        int p = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Url = $"http://{LanAddress()}:{p}/{_token}";
        // The loop is not awaited; the constructor returns as soon as the listener is accepting.
        _ = Task.Run(AcceptLoop);
    }

    /// <summary>This PC's address on the local network, preferring 192.168.x / 10.x over virtual
    /// adapters.</summary>
    public static string LanAddress()
    {
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
            .Where(n => !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) && !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .ToList();
        // Private ranges (192.168.x, 10.x, 172.16–31.x) are tried first. With no usable adapter
        // the fallback is loopback, which a phone cannot reach.
        return candidates.FirstOrDefault(a => a.StartsWith("192.168.") || a.StartsWith("10.")
                || a.StartsWith("172.") && int.Parse(a.Split('.')[1]) is >= 16 and <= 31)
            ?? candidates.FirstOrDefault() ?? "127.0.0.1";
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Dispose cancels the token and stops the listener; either makes this await throw, and
            // the catch ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { break; }
            // Each client runs on its own task, so a slow upload never blocks further accepts.
            _ = Task.Run(() => Handle(client));
        }
    }

    private async Task Handle(TcpClient client)
    {
        // Disposing the client on every return path closes the connection, matching the
        // Connection: close header each response sends.
        using var _ = client;
        await using var s = client.GetStream();
        try
        {
            s.ReadTimeout = 15000;
            // Parse the request by hand (headers until blank line, then Content-Length bytes), since
            // images go over the wire as raw bytes, no multipart decoding needed.
            var (method, target, headers, body) = await ReadRequest(s);
            // "/abc/upload?x=1" becomes "abc/upload" and then ["abc", "upload"], so the token is
            // path[0] and the action is path[1].
            var path = target.Split('?')[0].Trim('/').Split('/');
            if (path.Length == 0 || path[0] != _token)
            {
                await Respond(s, 404, "text/plain", "Not found"u8.ToArray()); return;
            }
            if (method == "GET" && path.Length == 1)
            {
                await Respond(s, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page())); return;
            }
            if (method == "POST" && path.Length == 2 && path[1] == "upload")
            {
                // The page URI-encodes the name into this header, so it is decoded here; without
                // the header the name defaults to photo.jpg.
                var name = Uri.UnescapeDataString(headers.GetValueOrDefault("x-file-name") ?? "photo.jpg");
                // ReadRequest returns an empty body both for a missing length and for one over
                // MaxUpload, so both cases answer 400 here.
                if (body.Length == 0 || body.Length > MaxUpload)
                {
                    await Respond(s, 400, "text/plain", "Empty or too large"u8.ToArray()); return;
                }
                // The count goes up before the event fires, so a handler reading Received already
                // includes this file.
                Received++;
                FileReceived?.Invoke(body, name);
                await Respond(s, 200, "text/plain", "ok"u8.ToArray());
                return;
            }
            await Respond(s, 404, "text/plain", "Not found"u8.ToArray());
        }
        catch { /* a client misbehaving isn't our problem */ }
    }

    /// <summary>
    /// Reads the header block one byte at a time so that no body bytes are consumed before
    /// Content-Length is known. It then reads exactly that many body bytes, or fewer if the peer
    /// closes early.
    /// </summary>
    private static async Task<(string method, string target, Dictionary<string, string> headers, byte[] body)> ReadRequest(NetworkStream s)
    {
        var head = new MemoryStream();
        int matched = 0;
        byte[] end = "\r\n\r\n"u8.ToArray();
        var one = new byte[1];
        // The header read stops at the blank line, at end of stream, or after 32768 bytes; in the
        // last two cases whatever arrived is still parsed.
        while (matched < 4 && head.Length < 32768)
        {
            var n = await s.ReadAsync(one);
            if (n == 0) break;
            head.WriteByte(one[0]);
            int b = one[0];
            // Tracks progress through CR LF CR LF. After "\r\n" a stray "x" resets the count to 0,
            // while a stray "\r" restarts it at 1, since that byte may begin a new terminator.
            matched = b == end[matched] ? matched + 1 : b == end[0] ? 1 : 0;
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        // Header names are lowercased for lookup. A repeated header name makes ToDictionary throw,
        // which Handle's catch turns into a closed connection with no response.
        var headers = lines.Skip(1).Where(l => l.Contains(':'))
            .ToDictionary(l => l[..l.IndexOf(':')].Trim().ToLowerInvariant(), l => l[(l.IndexOf(':') + 1)..].Trim());
        int len = int.TryParse(headers.GetValueOrDefault("content-length"), out var cl) ? cl : 0;
        byte[] body;
        if (len <= 0 || len > MaxUpload)
        {
            body = Array.Empty<byte>();
        }
        else
        {
            // Grow the buffer as bytes actually arrive rather than trusting the declared length.
            using var ms = new MemoryStream();
            var buf = new byte[81920];
            while (ms.Length < len)
            {
                // Each read asks for at most the bytes still missing, so data beyond the declared
                // length stays unread on the stream.
                var n = await s.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, len - ms.Length)));
                if (n == 0) break;
                ms.Write(buf, 0, n);
            }
            body = ms.ToArray();
        }
        // A malformed request line yields an empty method and "/" as target, which then fails the
        // token check and gets a 404.
        return (first.ElementAtOrDefault(0) ?? "", first.ElementAtOrDefault(1) ?? "/", headers, body);
    }

    private static async Task Respond(NetworkStream s, int code, string type, byte[] body)
    {
        // Any code other than 200 gets the reason phrase "Error". no-store keeps the phone from
        // caching the page or the replies.
        var head = $"HTTP/1.1 {code} {(code == 200 ? "OK" : "Error")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        await s.WriteAsync(body);
    }

    /// <summary>
    /// The page script posts each chosen file in turn, as the raw request body, to the current path
    /// plus /upload. It then marks each file as sent or failed from the response status.
    /// </summary>
    private string Page() => """
        <!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Send to Solvivan</title>
        <style>body{font:17px system-ui,sans-serif;margin:0;padding:28px 20px;background:#f5f5f7;color:#1d1d1f}h1{font-size:24px;margin:0 0 6px}p{color:#6e6e73}
        label{display:block;background:#0071e3;color:#fff;text-align:center;padding:16px;border-radius:14px;font-weight:600;margin:22px 0}input{display:none}
        #log div{background:#fff;border-radius:10px;padding:10px 12px;margin:8px 0}@media(prefers-color-scheme:dark){body{background:#1c1c1e;color:#f5f5f7}#log div{background:#2c2c2e} }</style></head>
        <body><h1>Send to Solvivan</h1><p>Photos and screenshots go straight to Solvivan on your PC.</p>
        <label>Choose photos or screenshots<input id="f" type="file" accept="image/*" multiple></label>
        <label>Take a photo<input id="c" type="file" accept="image/*" capture="environment"></label><div id="log"></div>
        <script>
        async function send(files){ for (const f of files){ const d=document.createElement('div'); d.textContent='Sending '+f.name+'…'; log.prepend(d);
          const r = await fetch(location.pathname.replace(/\/$/,'')+'/upload',{method:'POST',headers:{'x-file-name':encodeURIComponent(f.name)},body:f});
          d.textContent=(r.ok?'✓ Sent ':'✗ Failed ')+f.name; } }
        f.onchange=e=>send(e.target.files); c.onchange=e=>send(e.target.files);
        </script></body></html>
        """;

    /// <summary>A WPF image of a QR code for any text.</summary>
    public static BitmapSource Qr(string text)
    {
        using var gen = new QRCodeGenerator();
        // Error correction level M is used, and GetGraphic(8) draws each module as 8 pixels.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the whole stream during EndInit, and Freeze then lets the image be used
        // from any thread.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(png);
        img.EndInit();
        img.Freeze();
        return img;
    }

    public void Dispose()
    {
        // Cancelling first makes the accept loop exit rather than retry once Stop closes the
        // socket.
        _cts.Cancel();
        _listener.Stop();
    }
}

/// <summary>A small window showing the link's QR code and a live status line as photos arrive.
/// Closing it stops the listener.</summary>
public sealed class PhoneDropWindow : Window
{
    private readonly PhoneDrop _drop;
    private readonly TextBlock _status;
    internal PhoneDrop Drop => _drop;

    public PhoneDropWindow(Action<BitmapSource, string> onImage)
    {
        _status = global::Clip.Ui.L.Follow(new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        global::Clip.Ui.Theme.Dress(this);
        Title = "Send from phone";
        Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _drop = new PhoneDrop();
        // FileReceived arrives on a pool thread, so decoding and the status update are posted to
        // this window's dispatcher.
        _drop.FileReceived += (bytes, name) => Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit();
                // Whatever format the phone sent, the callback always receives a frozen Bgra32
                // bitmap.
                var bmp = new FormatConvertedBitmap(bi, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                bmp.Freeze();
                onImage(bmp, name);
                _status.Text = $"Received {_drop.Received} picture{(_drop.Received == 1 ? "" : "s")}, keep sending, or close this window.";
            }
            catch (Exception ex)
            {
                // Bytes that do not decode as an image are reported in the status line, and the
                // callback is not invoked.
                _status.Text = $"Couldn't read {name}: {ex.Message}";
            }
        });

        // A resource reference, unlike a fixed brush, picks up a new value whenever the Muted
        // resource changes.
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        _status.Text = "Waiting… (Windows may ask to allow Solvivan on private networks. That's this connection.)";

        var link = new TextBox { Text = _drop.Url, IsReadOnly = true, Margin = new Thickness(0, 12, 0, 0), FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"), FontSize = 12 };

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = "Scan with your phone's camera", FontSize = 18, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = "Phone and PC must be on the same Wi-Fi. Photos and screenshots you pick land in Solvivan.", Margin = new Thickness(0, 4, 0, 14), Foreground = global::Clip.Ui.Theme.Brush("Muted"), TextWrapping = TextWrapping.Wrap },
                new Border
                {
                    Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new Image { Source = PhoneDrop.Qr(_drop.Url), Width = 260, Height = 260 }
                },
                link,
                _status
            }
        };
        // Closing the window is the only place this server is disposed.
        Closed += (_, _) => _drop.Dispose();
    }
}
