using System.IO;
using System.Text.Json;

namespace LannoLio.Services;

/// <summary>
/// Appends one JSON line per event to the service's host-events.jsonl, beside the service's own log.
/// </summary>
internal static class HostEventLog
{
    public static void Append(string name, string detail)
    {
        // Logging must never stop the tray, so any failure to write is dropped.
        try
        {
            var path = PelviliaServiceClient.EventsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var line = JsonSerializer.Serialize(new { at = DateTime.UtcNow.ToString("O"), @event = name, detail });
            File.AppendAllText(path, line + "\n");
        }
        catch { }
    }
}
