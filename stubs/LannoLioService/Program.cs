// Stand-in for the LannoLio Windows background service: it answers the tray's pipe protocol (GET,
// SET, SETGATE) from state held in memory, and its "service" is a loopback TcpListener on the port.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;

namespace LannoLio.Stubs;

internal static class Program
{
    private const string PipeName = "LannoLioService";

    private static readonly JsonObject State = new()
    {
        ["enabled"] = 0,
        ["port"] = 8080,
        ["privacy"] = 1,
        ["allowTls"] = 1,
        ["firewall"] = 1,
    };
    private static string? _password;
    private static string? _gate;
    private static TcpListener? _listener;

    private static void Main()
    {
        Console.WriteLine($"LannoLio service stand-in: serving pipe {PipeName}");
        // One connection after another, as the client opens one per request.
        while (true)
        {
            using var pipe = CreatePipe();
            pipe.WaitForConnection();
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                using var writer = new StreamWriter(pipe, leaveOpen: true);
                writer.Write(Handle(reader.ReadLine()).ToJsonString() + "\n");
            }
            catch (IOException) { }
        }
    }

    private static JsonObject Handle(string? line)
    {
        try
        {
            var request = JsonNode.Parse(line ?? "")!.AsObject();
            switch ((string?)request["cmd"])
            {
                case "GET":
                    var reply = State.DeepClone().AsObject();
                    reply.Insert(0, "ok", true);
                    return reply;
                case "SET":
                    return Set(request);
                case "SETGATE":
                    _gate = (string?)request["gate"];
                    Console.WriteLine($"gate: {_gate?.Length ?? 0} characters");
                    return new JsonObject { ["ok"] = true };
                default:
                    return Error("unknown command");
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or NullReferenceException)
        {
            return Error("bad request");
        }
    }

    private static JsonObject Set(JsonObject request)
    {
        var port = (int)request["port"]!;
        if (port is < 1 or > 65535) return Error("invalid port");
        var enabled = (int)request["enabled"]! == 1;
        // Read before anything changes, so a malformed request changes nothing.
        int privacy = (int)request["privacy"]!, allowTls = (int)request["allowTls"]!, firewall = (int)request["firewall"]!;
        if ((int?)request["apply"] == 1)
        {
            if (!enabled)
            {
                _listener?.Stop();
                _listener = null;
            }
            // The one before stays open when the port doesn't change.
            else if ((_listener?.LocalEndpoint as IPEndPoint)?.Port != port)
            {
                var next = new TcpListener(IPAddress.Loopback, port);
                try { next.Start(); }
                catch (SocketException) { return Error("port in use"); }
                _listener?.Stop();
                _listener = next;
            }
        }
        State["enabled"] = enabled ? 1 : 0;
        State["port"] = port;
        State["privacy"] = privacy;
        State["allowTls"] = allowTls;
        State["firewall"] = firewall;
        // No password in the request keeps the old one.
        _password = (string?)request["password"] ?? _password;
        Console.WriteLine($"SET: {State.ToJsonString()}, password {(_password == null ? "unset" : "set")}");
        return new JsonObject { ["ok"] = true };
    }

    private static JsonObject Error(string error) => new() { ["ok"] = false, ["error"] = error };

    /// <summary>
    /// On Windows this runs as SYSTEM, so the pipe must let signed-in users read and write it.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows()) return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
    }
}
