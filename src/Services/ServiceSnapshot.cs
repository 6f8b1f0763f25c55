using System.Text.Json.Serialization;

namespace LannoLio.Services;

/// <summary>
/// The GET reply. GetAsync binds with default, case-sensitive options, hence the explicit names;
/// the flags are 0 or 1, as SET sends them.
/// </summary>
internal sealed class ServiceSnapshot
{
    [JsonPropertyName("enabled")] public int Enabled { get; set; }
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("privacy")] public int Privacy { get; set; }
    [JsonPropertyName("allowTls")] public int AllowTls { get; set; }
    [JsonPropertyName("firewall")] public FirewallScope Firewall { get; set; }
}
