using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LannoLio.Licensing;

internal static class HardwareId
{
    /// <summary>
    /// Lowercase hex SHA-256 of the MachineGuid, or of the machine name where that can't be read,
    /// so the raw id never leaves the PC.
    /// </summary>
    public static string GetHashedId()
    {
        string? id = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            id = key?.GetValue("MachineGuid") as string;
        }
        catch { }
        if (string.IsNullOrWhiteSpace(id)) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }
}
