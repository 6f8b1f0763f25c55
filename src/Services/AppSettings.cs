using System.IO;
using System.Text.Json;

namespace LannoLio.Services;

/// <summary>
/// Per-user tray settings in %LocalAppData%\LannoLio\settings.json.
/// </summary>
internal sealed class AppSettings
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LannoLio", "settings.json");

    public bool StartAtLogon { get; set; }

    /// <summary>
    /// The licence server's base address. With none set, no server is asked.
    /// </summary>
    public string? LicenseServer { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    public void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A temporary file and then a move, so a reader never sees half-written JSON.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }
}
