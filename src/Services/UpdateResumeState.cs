/*
 * Saves, loads and removes the JSON that carries update context across the elevated install and
 * the tray's restart.
 */
using System.IO;
using System.Text.Json;

namespace LannoLio.Services;

// Per-user staging for an in-place update. It is written before the elevated
// installer runs and read by the relaunched tray (`LannoLio.exe --after-update`).
public sealed class UpdateResumeState
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LannoLio", "update-resume.json");

    public string? TargetVersion { get; set; }
    public string? PreviousVersion { get; set; }
    public bool WasEnabled { get; set; }
    public bool StartAtLogon { get; set; }
    public string? WrittenAt { get; set; }

    public static void Save(UpdateResumeState state)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A WrittenAt already set by the caller is kept; otherwise the current UTC time is stored
        // in round-trip "O" format.
        state.WrittenAt ??= DateTimeOffset.UtcNow.ToString("O");
        // Writing to a temporary file and then moving it over the target means readers never see a
        // half-written file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }

    public static UpdateResumeState? TryLoad()
    {
        // A missing file and malformed JSON both give null.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<UpdateResumeState>(File.ReadAllText(FilePath)) : null; }
        catch { return null; }
    }

    public static void Delete() { try { File.Delete(FilePath); } catch { } }
}
