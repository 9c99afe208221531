using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace HG1Discover.Tests;

// A device on localhost for the tests: each request's path and body go to `respond`, whose text
// is the answer; null answers 500.
internal sealed class DeviceListener : IDisposable
{
    private readonly HttpListener _listener = new();

    // What the program takes as a device's ip: "localhost:PORT".
    public string Host { get; }

    public DeviceListener(Func<string, byte[], string?> respond)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Host = $"localhost:{port}";
        _listener.Prefixes.Add($"http://{Host}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx  = await _listener.GetContextAsync();
                var body = new MemoryStream();
                await ctx.Request.InputStream.CopyToAsync(body);
                var text = respond(ctx.Request.Url!.AbsolutePath, body.ToArray());
                ctx.Response.StatusCode = text is null ? 500 : 200;
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
