using System.Text.Json.Serialization;

namespace LannoLio.Licensing;

/// <summary>
/// Written as a string in the licence server's JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LicenseKind>))]
internal enum LicenseKind
{
    None,
    Trial,
    Full,
}
