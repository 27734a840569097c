using System.Net.Sockets;
using System.Text;
using Clip.Share;
using Xunit;

namespace Clip.Tests;

public class PhoneDropTests
{
    static async Task<string> Send(PhoneDrop drop, string request, byte[]? body = null)
    {
        var uri = new Uri(drop.Url);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", uri.Port);
        var s = tcp.GetStream();
        await s.WriteAsync(Encoding.ASCII.GetBytes(request.Replace("{token}", uri.AbsolutePath.Trim('/'))));
        if (body is not null) await s.WriteAsync(body);
        return await new StreamReader(s).ReadToEndAsync();
    }

    [Fact]
    public async Task OnlyTheTokenReachesThePageAndTheUpload()
    {
        using var drop = new PhoneDrop();
        var got = new List<(byte[] Bytes, string Name)>();
        drop.FileReceived += (b, n) => got.Add((b, n));

        Assert.StartsWith("HTTP/1.1 200", await Send(drop, "GET /{token} HTTP/1.1\r\nHost: x\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404", await Send(drop, "GET /wrong HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404", await Send(drop, "POST /wrong/upload HTTP/1.1\r\nContent-Length: 3\r\n\r\n", [1, 2, 3]));
        Assert.Empty(got);

        var photo = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        var ok = await Send(drop, $"POST /{{token}}/upload HTTP/1.1\r\nX-File-Name: caf%C3%A9.jpg\r\nContent-Length: {photo.Length}\r\n\r\n", photo);
        Assert.StartsWith("HTTP/1.1 200", ok);
        Assert.Equal("café.jpg", Assert.Single(got).Name);
        Assert.Equal(photo, got[0].Bytes);
        Assert.Equal(1, drop.Received);

        Assert.StartsWith("HTTP/1.1 400", await Send(drop, "POST /{token}/upload HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 400", await Send(drop, "POST /{token}/upload HTTP/1.1\r\ncontent-length: 60000001\r\n\r\n"));
        Assert.Equal(1, drop.Received);
    }
}
