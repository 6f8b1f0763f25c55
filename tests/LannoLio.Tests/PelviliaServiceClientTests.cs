using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LannoLio.Services;
using Xunit;

namespace LannoLio.Tests;

/// <summary>
/// Each test serves the client's pipe itself; on Linux the client's session check goes through
/// stubs/kernel32, which takes a server run by root for session 0.
/// </summary>
public class PelviliaServiceClientTests
{
    private static async Task<(JsonElement request, T result)> ServeOnceAsync<T>(string reply, Func<Task<T>> call)
    {
        // Same name as the client's pipe, one instance at a time; Asynchronous lets
        // WaitForConnectionAsync wait without blocking.
        using var server = new NamedPipeServerStream("LannoLioService", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Started before waiting, so the client can connect while the server listens.
        var pending = call();
        await server.WaitForConnectionAsync();
        using var reader = new StreamReader(server, leaveOpen: true);
        var request = JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.Clone();
        await server.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
        return (request, await pending);
    }

    [Fact]
    public async Task SetSendsTheProtocolsFieldsAndShowsTheServiceError()
    {
        // A null flag should go as 1 and an empty password not at all.
        var settings = new ServiceSettings { Enabled = null, Port = 8081, Password = "", Privacy = false, AllowTls = true, Firewall = FirewallScope.AllNetworks };

        var (request, message) = await ServeOnceAsync("""{"ok":false,"error":"port in use"}""", () => PelviliaServiceClient.SetAsync(settings));

        Assert.Equal("SET", request.GetProperty("cmd").GetString());
        Assert.Equal(1, request.GetProperty("enabled").GetInt32());
        Assert.Equal(0, request.GetProperty("privacy").GetInt32());
        Assert.Equal(2, request.GetProperty("firewall").GetInt32());
        Assert.Equal(1, request.GetProperty("apply").GetInt32());
        Assert.False(request.TryGetProperty("password", out _));
        // The service's error comes back capitalized and with a full stop.
        Assert.Equal("Port in use.", message);
    }

    [Fact]
    public async Task GetTakesOnlyAJsonTrueAndBindsTheSnapshot()
    {
        // A numeric 1 is not JSON true, so this reply is refused; each serve uses a fresh pipe.
        var (_, rejected) = await ServeOnceAsync("""{"ok":1,"enabled":1,"port":9000}""", PelviliaServiceClient.GetAsync);
        var (request, snapshot) = await ServeOnceAsync("""{"ok":true,"enabled":1,"port":9000,"privacy":0,"allowTls":1,"firewall":2}""", PelviliaServiceClient.GetAsync);

        Assert.Null(rejected);
        Assert.Equal("GET", request.GetProperty("cmd").GetString());
        Assert.Equivalent(new ServiceSnapshot { Enabled = 1, Port = 9000, Privacy = 0, AllowTls = 1, Firewall = FirewallScope.AllNetworks }, snapshot);
    }

    [Fact]
    public async Task SetWithNoServerSaysTheServiceCantBeReached()
    {
        // No pipe server is running here.
        var message = await PelviliaServiceClient.SetAsync(new ServiceSettings { Port = 8080 });

        Assert.StartsWith("Couldn’t reach the LannoLio background service", message);
    }
}
