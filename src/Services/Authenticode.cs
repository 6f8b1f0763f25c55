using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LannoLio.Services;

/// <summary>
/// Checks an installer's Authenticode signature with WinVerifyTrust and its signer against the two
/// names that the elevated helper script accepts, so a refusal comes before elevation.
/// </summary>
internal static class Authenticode
{
    private static readonly string[] TrustedSigners = { "Jordan Sample", "Northwind Tools Inc" };
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);

    public static bool Verify(string path, out string error)
    {
        error = "The installer’s signature couldn’t be verified. Update cancelled.";
        var filePath = Marshal.StringToHGlobalUni(path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath }, file, false);
            // dwUIChoice 2 is WTD_UI_NONE and dwUnionChoice 1 is WTD_CHOICE_FILE; -1 as the window
            // also keeps any UI away.
            var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = file };
            var action = GenericVerifyV2;
            if (WinVerifyTrust(-1, ref action, ref data) != 0) return false;

#pragma warning disable SYSLIB0057 // the signer of a signed file has no X509CertificateLoader form
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            if (!TrustedSigners.Contains(signer.GetNameInfo(X509NameType.SimpleName, false)))
            {
                error = "The installer isn’t signed by LannoLio’s publisher. Update cancelled.";
                return false;
            }
            error = "";
            return true;
        }
        // No wintrust (any OS but Windows) or an unreadable signature: refused the same way.
        catch { return false; }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(filePath);
        }
    }
}
