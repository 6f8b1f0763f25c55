/*
 * Talks to the background service over a local named pipe, with one newline-terminated JSON
 * request and one JSON reply line per connection. GetAsync, SetAsync and SetGateAsync build
 * anonymous payloads with a cmd field and pass them to SendAsync, which runs the blocking Send on
 * the thread pool. Send writes nothing unless the pipe server reports session 0. It turns timeout,
 * I/O, access and parse failures into null. Describe turns a null or non-ok reply into a message
 * for the user and logs it under the caller's event name; it returns null on success.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace LannoLio.Services;

internal static class PelviliaServiceClient
{
    /// <summary>
    /// The same name is used for the service's registry key and for its ProgramData folder.
    /// </summary>
    private const string ServiceName = "LannoLio";
    private const string PipeName = "LannoLioService";
    /// <summary>
    /// Connect waits up to this many milliseconds, then throws TimeoutException, which Send maps to
    /// null.
    /// </summary>
    private const int ConnectTimeoutMs = 3000;

    /// <summary>
    /// IsServiceProcess uses this to read the session of the process that owns the server end of
    /// the pipe.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerSessionId(nint pipe, out uint serverSessionId);

    // %ProgramData%\LannoLio — the service's data directory.
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName);

    public static string EventsPath => Path.Combine(DataDir, "host-events.jsonl");

    // True when the service is registered in HKLM.
    public static bool IsInstalled
    {
        get
        {
            try
            {
                // Any exception here, such as denied registry access, counts as not installed.
                using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
                return key != null;
            }
            catch { return false; }
        }
    }

    public static async Task<ServiceSnapshot?> GetAsync()
    {
        var root = await SendAsync(new { cmd = "GET" }).ConfigureAwait(false);
        // A missing reply and a reply without "ok": true both give null, so callers can't tell an
        // unreachable service from a rejected request.
        if (root == null || !Ok(root.Value)) return null;
        // The whole reply object, including the ok field, is mapped onto ServiceSnapshot.
        try { return root.Value.Deserialize<ServiceSnapshot>(); }
        catch { return null; }
    }

    public static async Task<string?> SetAsync(ServiceSettings s)
    {
        // A null boolean setting counts as on, because only an explicit false sends 0.
        var reply = await SendAsync(new
        {
            cmd = "SET",
            enabled = s.Enabled != false ? 1 : 0,
            port = s.Port,
            // An empty password is sent as null and therefore left out.
            password = string.IsNullOrEmpty(s.Password) ? null : s.Password,
            privacy = s.Privacy != false ? 1 : 0,
            allowTls = s.AllowTls != false ? 1 : 0,
            firewall = (int)s.Firewall,
            apply = 1,
        }).ConfigureAwait(false);
        // Null means the service accepted the settings; any other value is a message ready to
        // show.
        return Describe(reply, "tray_service_config_fail");
    }

    public static async Task<string?> SetGateAsync(string blob)
    {
        var reply = await SendAsync(new { cmd = "SETGATE", gate = blob }).ConfigureAwait(false);
        return Describe(reply, "tray_gate_fail");
    }

    /// <summary>
    /// Only a JSON true counts; a missing field, the string "true" or the number 1 do not.
    /// </summary>
    private static bool Ok(JsonElement root) => root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

    private static string? Describe(JsonElement? reply, string failEvent)
    {
        if (reply == null)
        {
            HostEventLog.Append(failEvent, "service not reachable");
            return "Couldn’t reach the LannoLio background service. Restart this PC, or reinstall LannoLio if it keeps happening.";
        }
        if (Ok(reply.Value)) return null;
        var error = reply.Value.TryGetProperty("error", out var e) ? e.GetString() : null;
        HostEventLog.Append(failEvent, error ?? "rejected");
        // The service's error text is shown with its first letter raised and a period added, so
        // "port in use" becomes "Port in use.".
        return string.IsNullOrWhiteSpace(error)
            ? "The LannoLio service rejected that change."
            : char.ToUpper(error[0]) + error[1..] + ".";
    }

    /// <summary>
    /// Task.Run keeps the synchronous connect, write and read off the caller's thread.
    /// </summary>
    private static Task<JsonElement?> SendAsync(object payload) => Task.Run(() => Send(payload));

    private static JsonElement? Send(object payload)
    {
        // WhenWritingNull drops null members, which is how an empty password is left out of SET.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        }) + "\n";
        try
        {
            // Identification level only: the server may identify us but not act as us.
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Identification);
            pipe.Connect(ConnectTimeoutMs);
            // The check comes after Connect and before any write, so the request, password
            // included, never reaches a listener outside session 0.
            if (!IsServiceProcess(pipe))
            {
                HostEventLog.Append("tray_pipe_untrusted", "pipe server is not the LannoLio service");
                return null;
            }
            var bytes = Encoding.UTF8.GetBytes(json);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 2048, leaveOpen: true);
            // Only the first line of the reply is read; anything after it is ignored.
            var line = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) return null;
            using var doc = JsonDocument.Parse(line);
            // Clone copies the root out of the document so it stays valid after doc is disposed at
            // the end of this block.
            return doc.RootElement.Clone();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    // The service runs in session 0. Reject any other listener before writing to it.
    private static bool IsServiceProcess(NamedPipeClientStream pipe)
        => GetNamedPipeServerSessionId(pipe.SafePipeHandle.DangerousGetHandle(), out var session)
           && session == 0;
}
