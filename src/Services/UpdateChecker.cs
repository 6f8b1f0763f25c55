/*
 * Turns the license state and the licensing service's reply into an optional update result and a
 * one-line status text. Unlicensed users get no network call. Otherwise the order of checks picks
 * the message: not entitled, service error, untrusted or versionless reply, up to date, and
 * finally a newer version available.
 */
using Microsoft.Win32;
using LannoLio.Licensing;

namespace LannoLio.Services;

// Update check that depends on the user's account. It asks the licensing
// service about the latest "stable" release.
internal static class UpdateChecker
{
    // Returns (result, detail).
    public static async Task<(UpdateCheckResult? result, string detail)> CheckAsync(LicenseClient client, LicenseStatus license, CancellationToken ct = default)
    {
        var current = AppVersion.Current;

        if (license.Kind == LicenseKind.None || string.IsNullOrWhiteSpace(license.LicenseId))
            return (null, $"Updates: version {current}. Start the free trial or activate a license to get updates.");

        // The license id goes along with the hashed hardware id and the "stable" channel.
        var result = await client.CheckLatestUpdateAsync(license.LicenseId, HardwareId.GetHashedId(), "stable", ct).ConfigureAwait(true);
        // The not-entitled text appears only when the call failed and neither the reply nor the
        // local license grants updates; other failures fall through to the service message.
        if (!result.Ok && !result.Entitled && !license.UpdatesEntitled)
        {
            var until = license.UpdatesEntitledUntil?.ToLocalTime().ToString("MMM d, yyyy");
            return (null, until == null
                ? $"Updates: version {current}. Updates aren’t included right now — LannoLio keeps working; add a year in your account for newer versions."
                : $"Updates: version {current}. Updates ended {until} — LannoLio keeps working; add a year in your account for newer versions.");
        }
        if (!result.Ok) return (result, $"Updates: {result.Message}");

        // With no trusted manifest or no version, show a neutral state.
        if (!result.HasTrustedManifest || string.IsNullOrWhiteSpace(result.Version))
            return (result, $"Updates: version {current}. {result.Message}");

        // The result is still returned when up to date, so callers keep the manifest details.
        if (!AppVersion.IsNewer(current, result.Version!))
            return (result, $"Updates: you’re up to date ({current}).");

        return (result, $"Updates: version {result.Version} is available (you have {current}).");
    }
}
