using System.Net;
using System.Net.Sockets;

namespace LannoLio.Tests;

/// <summary>
/// An HttpListener on a free loopback port that answers every request with one body and records
/// the paths it was asked for.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public List<string> Requests { get; } = new();
    public string Address { get; }

    public LoopbackServer(byte[] body, int status = 200)
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Locked because this loop runs apart from the test thread.
                lock (Requests) Requests.Add(context.Request.Url!.AbsolutePath);
                // Every request gets the same status and body.
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public LoopbackServer(string json, int status = 200) : this(System.Text.Encoding.UTF8.GetBytes(json), status) { }

    public void Dispose() => _listener.Close();
}
