namespace LannoLio.Licensing;

/// <summary>
/// The licence server's reply to updates/latest.
/// </summary>
internal sealed class UpdateCheckResult
{
    public bool Ok { get; set; }
    public bool Entitled { get; set; }
    public string? Message { get; set; }
    public bool HasTrustedManifest { get; set; }
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string? DownloadUrl { get; set; }
}
