/*
 * Each test points a LicenseClient at a LoopbackServer that replies with a fixed JSON body and
 * records the paths it was asked for, then calls UpdateChecker.CheckAsync. The tests check the
 * returned result and detail text, and the recorded requests.
 */
using LannoLio.Licensing;
using LannoLio.Services;
using Xunit;

namespace LannoLio.Tests;

public class UpdateCheckerTests
{
    private static readonly LicenseStatus Licensed = new() { Kind = LicenseKind.Full, LicenseId = "L-1" };

    [Fact]
    public async Task NoLicenseAsksForTrialWithoutAskingTheServer()
    {
        using var server = new LoopbackServer("""{"ok":true}""");

        // A default LicenseStatus has no licence set, so the checker must answer without any
        // network call; the empty Requests list confirms this.
        var (result, detail) = await UpdateChecker.CheckAsync(new LicenseClient(server.Address), new LicenseStatus());

        Assert.Null(result);
        Assert.Contains("Start the free trial or activate", detail);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task RefusalWithoutEntitlementShowsTheUndatedOrDatedWording()
    {
        using var server = new LoopbackServer("""{"ok":false,"entitled":false,"message":"refused"}""", 403);
        var client = new LicenseClient(server.Address);

        var (_, undated) = await UpdateChecker.CheckAsync(client, Licensed);
        // Same client and refusing server as above; only UpdatesEntitledUntil differs, so the
        // switch to the dated wording depends on that date alone.
        var ended = new LicenseStatus { Kind = LicenseKind.Full, LicenseId = "L-1", UpdatesEntitledUntil = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero) };
        var (_, dated) = await UpdateChecker.CheckAsync(client, ended);

        Assert.Contains("aren’t included right now", undated);
        Assert.Contains("Updates ended", dated);
        Assert.Equal(["/updates/latest", "/updates/latest"], server.Requests);
    }

    [Theory]
    [InlineData("1.0.1", "version 1.0.1 is available")]
    [InlineData("1.0.0", "up to date")]
    public async Task TrustedManifestOffersOnlyANewerVersion(string version, string expected)
    {
        // This guard keeps the inline cases meaningful: 1.0.1 is newer and 1.0.0 is equal only
        // while the current version is 1.0.0.
        Assert.Equal("1.0.0", AppVersion.Current);
        using var server = new LoopbackServer($$"""{"ok":true,"entitled":true,"hasTrustedManifest":true,"version":"{{version}}"}""");

        var (result, detail) = await UpdateChecker.CheckAsync(new LicenseClient(server.Address), Licensed);

        // The result carries the manifest version in both cases, so only the detail text tells a
        // newer version from an equal one.
        Assert.Equal(version, result?.Version);
        Assert.Contains(expected, detail);
    }
}
