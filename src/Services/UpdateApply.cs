/*
 * Carries out an in-place update from a verified release. UpdateApplier.ApplyAsync downloads the
 * MSI into the user's local data folder, compares its SHA-256 with the manifest value and checks
 * its Authenticode signature. It then saves UpdateResumeState and starts an elevated PowerShell
 * helper, which repeats the hash and signer checks on a copy in a ProgramData folder, runs msiexec
 * quietly and writes UpdateInstallResult as JSON. A second, unelevated PowerShell process polls
 * for that JSON and then starts the installed tray with --after-update, which reads both files.
 * The old result drop is deleted before the helper starts, so the waiter reacts only to this run.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using LannoLio.Licensing;

namespace LannoLio.Services;

// ---------------------------------------------------------------- result drop

// The elevated installer helper writes this result after it runs the MSI.
// The relaunched tray reads it.
internal sealed class UpdateInstallResult
{
    /// <summary>
    /// Both PowerShell scripts embed this same path, so the helper, the waiter and TryLoad agree on
    /// where the result lives.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LannoLio", "update-result.json");

    // The msiexec exit code, or -1 when the helper failed. The name matches
    // the JSON that the helper script writes.
    public int ExitCode { get; set; } = -1;
    public string? Version { get; set; }
    public string? Log { get; set; }   // the /l*v verbose install log
    public string? Error { get; set; }

    /// <summary>
    /// A missing file and unreadable or malformed JSON both give null.
    /// </summary>
    public static UpdateInstallResult? TryLoad()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<UpdateInstallResult>(File.ReadAllText(FilePath)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Errors such as a locked file are swallowed, so callers can delete without checking first.
    /// </summary>
    public static void Delete() { try { File.Delete(FilePath); } catch { } }
}

// ----------------------------------------------------------------------- apply

// Download the MSI and verify its hash and Authenticode signature. Then hand it
// to an elevated helper that copies it to a protected folder, checks it again
// and runs msiexec.
internal sealed class UpdateApplier
{
    private readonly AppSettings _settings;

    public UpdateApplier(AppSettings settings)
    {
        _settings = settings;
    }

    private static string DownloadDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LannoLio", "updates");

    // Returns (started, detail).
    public async Task<(bool started, string detail)> ApplyAsync(UpdateCheckResult update, bool wasEnabled, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Without a trusted manifest the expected hash proves nothing, so nothing is downloaded.
        if (!update.HasTrustedManifest)
            return (false, "This update could not be verified. Download it from your account page instead.");

        var version = update.Version.Trim();
        // Spaces are removed and letters lowered, so "AB 12" becomes "ab12" before the
        // case-insensitive compare below.
        var expectedSha = update.Sha256.Trim().Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        Directory.CreateDirectory(DownloadDir);
        // Sanitize stops the version from adding path separators. For example, "1.2/3" becomes
        // "LannoLio-1.2_3.msi".
        var msiPath = Path.Combine(DownloadDir, "LannoLio-" + Sanitize(version) + ".msi");

        progress?.Report("Downloading update…");
        // Any download failure, including cancellation, becomes a (false, message) result instead
        // of an exception.
        try { await DownloadAsync(update.DownloadUrl!, msiPath, ct).ConfigureAwait(true); }
        catch (Exception ex) { return (false, "Download failed: " + ex.Message); }

        progress?.Report("Verifying installer…");
        // The whole file is hashed after download, and a mismatch deletes it so a bad MSI isn't
        // left under its final name.
        if (!string.Equals(Sha256Hex(msiPath), expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(msiPath);
            return (false, "The downloaded installer doesn’t match the signed release. Update cancelled.");
        }
        if (!Authenticode.Verify(msiPath, out var err))
        {
            TryDelete(msiPath);
            return (false, err);
        }

        // Clears any earlier result so the waiter only sees the drop from this run.
        UpdateInstallResult.Delete();
        // Resume state is written before elevation, and each failure path after this deletes it
        // again.
        UpdateResumeState.Save(new UpdateResumeState
        {
            TargetVersion = version,
            PreviousVersion = AppVersion.Current,
            WasEnabled = wasEnabled,
            StartAtLogon = _settings.StartAtLogon || AutostartHelper.IsEnabled(),
        });

        progress?.Report("Starting installer (Windows will ask for administrator approval)…");
        try { StartElevatedInstall(msiPath, expectedSha, version); }
        catch (System.ComponentModel.Win32Exception)
        {
            UpdateResumeState.Delete();
            return (false, "The update needs administrator approval. It wasn’t installed.");
        }
        catch (Exception ex)
        {
            UpdateResumeState.Delete();
            return (false, "Could not start the installer: " + ex.Message);
        }

        // A waiter in the user session starts the tray again once the installer
        // has written its result.
        StartRelaunchWaiter();

        return (true, $"Installing LannoLio {version}…");
    }

    private static async Task DownloadAsync(string url, string destPath, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Downloading to ".partial" and then moving means destPath only ever holds a complete
        // file; FileMode.Create truncates a leftover partial on the next try.
        var tmp = destPath + ".partial";
        await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
        }
        File.Move(tmp, destPath, overwrite: true);
    }

    // Runs an elevated PowerShell helper. It copies the MSI to a folder that only
    // SYSTEM and administrators can write, checks the hash and signer again,
    // installs quietly and writes the result drop.
    private static void StartElevatedInstall(string msiPath, string expectedSha, string version)
    {
        // Every interpolated value goes through PsQuote, so a quote in a path or version can't end
        // the script's string literal.
        var script = string.Join("\n", new[]
        {
            "$ErrorActionPreference = 'Stop'",
            $"$result = {PsQuote(UpdateInstallResult.FilePath)}",
            "function Save($code, $err, $log) {",
            $"  @{{ ExitCode = $code; Version = {PsQuote(version)}; Error = $err; Log = $log }} |",
            "    ConvertTo-Json | Set-Content -LiteralPath $result -Encoding UTF8",
            "}",
            "try {",
            @"  $dir = Join-Path $env:ProgramData 'LannoLio\updates'",
            "  New-Item -ItemType Directory -Force -Path $dir | Out-Null",
            "  & icacls.exe $dir /inheritance:r /grant:r '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' | Out-Null",
            $"  $msi = Join-Path $dir {PsQuote(Path.GetFileName(msiPath))}",
            $"  Copy-Item -LiteralPath {PsQuote(msiPath)} -Destination $msi -Force",
            $"  if ((Get-FileHash -LiteralPath $msi -Algorithm SHA256).Hash -ne {PsQuote(expectedSha)}) {{",
            "    Save -1 'Installer changed after it was verified.' $null; exit 1 }",
            "  $sig = Get-AuthenticodeSignature -LiteralPath $msi",
            "  $cn = $sig.SignerCertificate.GetNameInfo('SimpleName', $false)",
            "  if ($sig.Status -ne 'Valid' -or @('Jordan Sample','Northwind Tools Inc') -notcontains $cn) {",
            "    Save -1 'Installer signature is not valid.' $null; exit 1 }",
            $"  $log = Join-Path $dir ('install-' + {PsQuote(Sanitize(version))} + '.log')",
            "  $msiArgs = '/i \"' + $msi + '\" /qn REBOOT=ReallySuppress STARTATLOGON=0 /l*v \"' + $log + '\"'",
            @"  $p = Start-Process -FilePath (Join-Path $env:SystemRoot 'System32\msiexec.exe') -ArgumentList $msiArgs -Wait -PassThru",
            "  Remove-Item -LiteralPath $msi -Force -ErrorAction SilentlyContinue",
            "  Save $p.ExitCode $null $log",
            "} catch {",
            "  Save -1 $_.Exception.Message $null",
            "}",
        });

        // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode, and avoids
        // quoting a multi-line script on the command line.
        var psi = new ProcessStartInfo
        {
            FileName = PowerShellPath,
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // A null process is treated as failure, so ApplyAsync removes the resume state.
        if (Process.Start(psi) == null)
            throw new InvalidOperationException("The installer helper did not start.");
    }

    // Waits up to 20 minutes for the result drop, then starts the installed tray
    // with --after-update.
    private static void StartRelaunchWaiter()
    {
        // The tray path is resolved now and baked into the script as a literal.
        var tray = InstalledTrayPath();
        var script = string.Join("\n", new[]
        {
            $"$result = {PsQuote(UpdateInstallResult.FilePath)}",
            "$deadline = (Get-Date).AddMinutes(20)",
            "while (-not (Test-Path -LiteralPath $result) -and (Get-Date) -lt $deadline) { Start-Sleep -Seconds 2 }",
            "Start-Sleep -Seconds 2",
            $"Start-Process -FilePath {PsQuote(tray)} -ArgumentList '--minimized','--after-update'",
        });

        // Started without elevation, so the tray it launches runs as the current user, with no
        // window.
        Process.Start(new ProcessStartInfo
        {
            FileName = PowerShellPath,
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    private static string InstalledTrayPath()
    {
        try
        {
            // The 64-bit registry view is read even from a 32-bit process.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var manufacturer = root.OpenSubKey(@"Software\Pelvilia\LannoLio");
            var installDir = manufacturer?.GetValue("InstallDir") as string;
            if (!string.IsNullOrWhiteSpace(installDir))
                return Path.Combine(installDir, "LannoLio.exe");
        }
        catch { }
        // Without an install entry, the path of the running executable is used.
        return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "LannoLio.exe");
    }

    private static string PowerShellPath =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    private static string Sha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string Sanitize(string version)
    {
        // Any character other than a letter, digit, '-' or '.' becomes '_'.
        return new string(version.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_').ToArray());
    }

    private static string PsQuote(string value)
    {
        // PowerShell single-quoted strings escape a quote by doubling it, so O'Brien becomes
        // 'O''Brien'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
