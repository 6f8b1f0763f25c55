namespace LannoLio.Services;

/// <summary>
/// The settings that SET sends. The flags are nullable because a check box's IsChecked is, and
/// SetAsync counts a null as on.
/// </summary>
internal sealed class ServiceSettings
{
    public bool? Enabled { get; set; }
    public int Port { get; set; }
    public string? Password { get; set; }
    public bool? Privacy { get; set; }
    public bool? AllowTls { get; set; }
    public FirewallScope Firewall { get; set; }
}
