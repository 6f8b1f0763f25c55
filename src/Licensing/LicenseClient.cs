using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LannoLio.Licensing;

/// <summary>
/// JSON client of the licence server: each call POSTs to a path under the base address.
/// </summary>
internal sealed class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Uri? _baseAddress;

    /// <summary>
    /// With no address (AppSettings.LicenseServer unset), no server is asked.
    /// </summary>
    public LicenseClient(string? baseAddress)
    {
        if (Uri.TryCreate(baseAddress?.TrimEnd('/') + "/", UriKind.Absolute, out var uri)) _baseAddress = uri;
    }

    public async Task<LicenseStatus> GetStatusAsync(string hardwareId, CancellationToken ct = default)
        => await PostAsync<LicenseStatus>("status", new { hardwareId }, ct).ConfigureAwait(false) ?? new LicenseStatus();

    public async Task<UpdateCheckResult> CheckLatestUpdateAsync(string licenseId, string hardwareId, string channel, CancellationToken ct = default)
        => await PostAsync<UpdateCheckResult>("updates/latest", new { licenseId, hardwareId, channel }, ct).ConfigureAwait(false)
           ?? new UpdateCheckResult { Message = "Couldn’t reach the license server. Try again later." };

    /// <summary>
    /// Binds the body whatever the status code, so a refusal's message reaches the user. Null when
    /// there is no address, no answer, or a body that doesn't bind.
    /// </summary>
    private async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        if (_baseAddress == null) return null;
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(_baseAddress, path), body, Json, ct).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
