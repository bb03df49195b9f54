/*
 * Asks Windows, through WinVerifyTrust, whether the file open on a given handle carries a valid
 * Authenticode signature, then takes the signing certificate and matches it against a
 * PublisherPin. Verify fills the native structs and runs a verify call that leaves state data
 * open. It reads the signer out of that state through the WTHelper functions. In finally it always
 * runs a close call with the same data, then frees the unmanaged file-info block.
 * InstallerVerifier calls it after its hash check and passes the handle of the stream it keeps
 * open.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Gartetix.UpdateVerification;

/// <summary>
/// Whether a file is signed by the publisher, decided by the OS itself rather than by parsing the signature.
/// </summary>
/// <remarks>
/// WinVerifyTrust walks the whole chain against the operating system's trust stores and reports the verdict.
/// </remarks>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// Passed as the window handle to both WinVerifyTrust calls, alongside WTD_UI_NONE.
    /// </summary>
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

#pragma warning disable CS0649

    /// <summary>
    /// The field order must match the native struct, because WinVerifyTrust reads it by position;
    /// cbStruct is filled from Marshal.SizeOf of this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

#pragma warning restore CS0649

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x0000_0010;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x0000_0080;
    private const uint WTD_DISABLE_MD2_MD4 = 0x0000_2000;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

    /// <summary>
    /// Verifies the file for which <paramref name="handle"/> is open: Authenticode over its own bytes,
    /// then the signer against the pin.
    /// </summary>
    public static VerificationResult Verify(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        string path, PublisherPin pin, bool checkRevocation = true)
    {
        // The open handle goes in with the path, so the bytes checked come from the same open file
        // that InstallerVerifier hashed and keeps open with FileShare.Read.
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = handle.DangerousGetHandle(),
        };
        // pFile is a raw pointer, so the file info is copied into unmanaged memory, which is freed
        // only in finally, after the close call.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

        // With checkRevocation, revocation is checked along the chain with the root excluded;
        // otherwise no revocation check is made. MD2/MD4 are refused in both cases.
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = fileInfoPtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_DISABLE_MD2_MD4
                | (checkRevocation ? WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT : WTD_REVOCATION_CHECK_NONE),
        };

        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            var status = WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);
            // Any nonzero status is a failure. It is reported as eight hex digits plus the system
            // message for that code.
            if (status != 0)
                return VerificationResult.Fail(VerificationFailure.InvalidAuthenticode,
                    $"Authenticode check failed: 0x{status:X8} {new Win32Exception(status).Message}");

            // The state data stays open until the close call in finally, so the certificate is
            // read and matched inside the try; the using disposes it before finally runs.
            using var signer = SignerCertificate(data.hWVTStateData);
            if (signer is null)
                return VerificationResult.Fail(VerificationFailure.InvalidAuthenticode,
                    "No signer certificate after verification");

            return pin.Matches(signer)
                ? VerificationResult.Success
                : VerificationResult.Fail(VerificationFailure.WrongPublisher,
                    $"Signed by '{signer.Subject}' (issuer '{signer.Issuer}'), not the pinned publisher");
        }
        finally
        {
            // Runs on every path, including the early returns, and hands back the same data with
            // its hWVTStateData. It must come before FreeHGlobal because data.pFile still points
            // into that block.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    // The signer's certificate is reached through the wintrust.dll helpers from the state data of the
    // verification. The CRYPT_PROVIDER_CERT they return holds its CERT_CONTEXT pointer right after cbStruct,
    // read from that offset rather than through a declaration of the whole struct.
    private static X509Certificate2? SignerCertificate(IntPtr stateData)
    {
        var prov = WTHelperProvDataFromStateData(stateData);
        if (prov == IntPtr.Zero) return null;

        // Index 0 picks the first signer, and not a countersigner; at 140, index 0 picks the first
        // certificate in that signer's chain.
        var signer = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
        if (signer == IntPtr.Zero) return null;

        var cert = WTHelperGetProvCertFromChain(signer, 0);
        if (cert == IntPtr.Zero) return null;

        // cbStruct is a uint, so the pointer that follows it is aligned to pointer size: offset 8
        // in a 64-bit process, 4 in a 32-bit one, which is IntPtr.Size in both.
        var context = Marshal.ReadIntPtr(cert, IntPtr.Size);  // CRYPT_PROVIDER_CERT.pCert
        // A null result from any of these steps makes Verify report InvalidAuthenticode instead of
        // comparing against the pin.
        return context == IntPtr.Zero ? null : new X509Certificate2(context);
    }
}
