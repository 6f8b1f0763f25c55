namespace LannoLio.Licensing;

/// <summary>
/// The licence server's answer for this PC. Kind None stands for no licence, and for no answer.
/// </summary>
internal sealed class LicenseStatus
{
    public LicenseKind Kind { get; set; }
    public string? LicenseId { get; set; }
    public bool UpdatesEntitled { get; set; }
    public DateTimeOffset? UpdatesEntitledUntil { get; set; }

    /// <summary>
    /// The blob that the service takes with SETGATE.
    /// </summary>
    public string? Gate { get; set; }
}
