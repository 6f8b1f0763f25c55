using System.Security.Cryptography;
using LannoLio.Licensing;
using LannoLio.Services;
using Xunit;

namespace LannoLio.Tests;

public class UpdateApplierTests
{
    /// <summary>
    /// Hashable but unsigned, so the hash check can pass while Authenticode refuses.
    /// </summary>
    private static readonly byte[] Installer = "not a signed installer"u8.ToArray();
    /// <summary>
    /// Uppercase hex, which the unsigned-installer test needs to get past the hash check.
    /// </summary>
    private static readonly string InstallerSha = Convert.ToHexString(SHA256.HashData(Installer));

    private static string DownloadDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LannoLio", "updates");

    private static UpdateCheckResult Update(LoopbackServer server, string sha, bool trusted = true) => new()
    {
        Ok = true, Entitled = true, HasTrustedManifest = trusted, Version = "9.9.9", Sha256 = sha, DownloadUrl = server.Address + "LannoLio.msi",
    };

    [Fact]
    public async Task UntrustedManifestIsRefusedBeforeAnyDownload()
    {
        using var server = new LoopbackServer(Installer);

        // No request at all: an untrusted manifest is refused before downloading.
        var (started, detail) = await new UpdateApplier(new AppSettings()).ApplyAsync(Update(server, InstallerSha, trusted: false), wasEnabled: true);

        Assert.False(started);
        Assert.Contains("could not be verified", detail);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task MismatchedDownloadIsRefusedAndDeleted()
    {
        using var server = new LoopbackServer(Installer);

        // A well-formed hash that differs from the download's, so the file is fetched once and
        // then removed.
        var (started, detail) = await new UpdateApplier(new AppSettings()).ApplyAsync(Update(server, new string('0', 64)), wasEnabled: true);

        Assert.False(started);
        Assert.Contains("doesn’t match the signed release", detail);
        Assert.Single(server.Requests);
        Assert.Empty(Directory.GetFiles(DownloadDir, "LannoLio-9.9.9*"));
    }

    [Fact]
    public async Task UnsignedInstallerIsRefusedAndLeavesNoResumeState()
    {
        using var server = new LoopbackServer(Installer);
        // Cleared first, so the null check reflects only this run.
        UpdateResumeState.Delete();

        var (started, detail) = await new UpdateApplier(new AppSettings()).ApplyAsync(Update(server, InstallerSha), wasEnabled: true);

        Assert.False(started);
        Assert.Contains("signature couldn’t be verified", detail);
        Assert.Empty(Directory.GetFiles(DownloadDir, "LannoLio-9.9.9*"));
        Assert.Null(UpdateResumeState.TryLoad());
    }
}
