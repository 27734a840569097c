using System.Net;
using System.Net.Sockets;

namespace Clip.Tests;

/// <summary>A small HttpListener server on 127.0.0.1 for the tests: each request goes to the handler.</summary>
public sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; }

    public LocalServer(Func<HttpListenerContext, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await handle(ctx); }
                    catch { ctx.Response.StatusCode = 500; }
                    finally { try { ctx.Response.Close(); } catch { } }
                });
            }
        });
    }

    public static async Task Reply(HttpListenerContext ctx, string body, int status = 200, string type = "application/json")
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
}
