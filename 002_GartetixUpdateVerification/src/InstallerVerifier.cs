using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Gartetix.UpdateVerification;

/// <summary>
/// An installer that passed verification, still held open and locked against writers.
/// </summary>
public sealed class VerifiedInstaller : IDisposable
{
    internal VerifiedInstaller(string path, FileStream stream)
    {
        Path = path;
        Stream = stream;
    }

    public string Path { get; }

    /// <summary>
    /// The open, locked stream <see cref="Path"/> resolves to — the object that was verified.
    /// </summary>
    public FileStream Stream { get; }

    public void Dispose() => Stream.Dispose();
}

/// <summary>
/// Whether an already-downloaded installer may be run.
/// </summary>
public static class InstallerVerifier
{
    /// <param name="path">The installer on disk, read in place — never re-downloaded.</param>
    /// <param name="manifest">The channel file describing the installer.</param>
    /// <param name="currentVersion">The installed product version.</param>
    /// <param name="updateRoot">The directory every file handled here lives under; everything outside is refused.</param>
    /// <param name="manifestPublicKey">The channel-file key, Base64 of its SubjectPublicKeyInfo.</param>
    /// <param name="publisher">The signer identity the installer must carry.</param>
    /// <param name="checkRevocation">Whether the certificate chain is checked for revocation.</param>
    /// <param name="requireAuthenticode">Whether the Authenticode signature and signer identity are checked.</param>
    public static VerificationResult Verify(
        string path,
        UpdateManifest manifest,
        string currentVersion,
        out VerifiedInstaller? verified,
        string? updateRoot = null,
        string? manifestPublicKey = null,
        PublisherPin? publisher = null,
        bool checkRevocation = true,
        bool requireAuthenticode = true)
    {
        verified = null;
        updateRoot ??= UpdateDirectory.Root;
        manifestPublicKey ??= UpdateTrust.ManifestPublicKey;
        publisher ??= UpdateTrust.Publisher;

        // Both versions are normalized first, so the comparison only ever sees plain numeric
        // dotted strings.
        var v = UpdateManifest.NormalizeVersion(manifest.Version);
        var current = UpdateManifest.NormalizeVersion(currentVersion);
        if (v is null || current is null)
            return VerificationResult.Fail(VerificationFailure.BadVersion,
                $"Not a plain version: '{manifest.Version}' / '{currentVersion}'");

        // Checked before the file is touched, so a bad manifest fails without opening anything.
        if (!UpdateManifest.IsValidSha256(manifest.Sha256) || manifest.Length <= 0)
            return VerificationResult.Fail(VerificationFailure.MissingManifestFields,
                "The update check gave no SHA-256 or length");

        if (UpdateManifest.CompareVersions(v, current) <= 0)
            return VerificationResult.Fail(VerificationFailure.NotNewer, v + " is not newer than " + current);

        // The path is checked before opening; the reparse-point check cannot rule out a swap after
        // it.
        if (!UpdateDirectory.Contains(updateRoot, path))
            return VerificationResult.Fail(VerificationFailure.OutsideUpdateDirectory,
                "The installer is not in the update directory");

        FileStream? stream = null;
        try
        {
            // FileShare.Read keeps writers out from the hash until the VerifiedInstaller is
            // disposed.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Comparing the length first keeps an oversized file from being hashed at all.
            if (stream.Length != manifest.Length)
                return VerificationResult.Fail(VerificationFailure.LengthMismatch,
                    $"Length {stream.Length}, expected {manifest.Length}");

            var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            // The hash read the stream to its end; it is rewound for the stream's next reader.
            stream.Position = 0;

            // Compares equal-length ASCII hex; a length difference just returns false.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(manifest.Sha256!)))
                return VerificationResult.Fail(VerificationFailure.HashMismatch,
                    "SHA-256 does not match the update check");
            // An empty key turns off the signature check entirely; the default comes from
            // UpdateTrust.
            if (!string.IsNullOrEmpty(manifestPublicKey) && !VerifyManifestSignature(
                    v, manifest.Sha256!, manifest.Length, manifest.Signature, manifestPublicKey))
                return VerificationResult.Fail(VerificationFailure.BadManifestSignature,
                    "The release signature is missing or wrong");

            if (requireAuthenticode)
            {
                var authenticode = AuthenticodeVerifier.Verify(
                    stream.SafeFileHandle, path, publisher, checkRevocation);
                if (!authenticode.Ok) return authenticode;
            }

            // The installer's own version, as the OS reports it for the file, must equal the manifest's.
            var reported = UpdateManifest.LeadingVersion(FileVersionInfo.GetVersionInfo(path).ProductVersion);
            if (reported is null || UpdateManifest.CompareVersions(reported, v) != 0)
                return VerificationResult.Fail(VerificationFailure.VersionMismatch,
                    "Installer version '" + reported + "' is not " + v);

            // The stream is handed over still open, still locked against the writer, holding the file
            // the just-taken hash describes.
            verified = new VerifiedInstaller(path, stream);
            // Clearing the local leaves the finally block alone, so the stream it now owns stays
            // open.
            stream = null;
            return VerificationResult.Success;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures are reported under InvalidAuthenticode; there is no separate kind for
            // them.
            return VerificationResult.Fail(VerificationFailure.InvalidAuthenticode,
                "Could not read the installer: " + ex.Message);
        }
        finally
        {
            stream?.Dispose();
        }
    }

    /// <summary>
    /// Verifies the channel file's EC-DSA P-256 signature, in IEEE P1363 form, over <see cref="UpdateManifest.Message"/>.
    /// </summary>
    public static bool VerifyManifestSignature(string version, string sha256, long length,
        string? signatureBase64, string publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return false;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            var data = Encoding.UTF8.GetBytes(UpdateManifest.Message(version, sha256, length));
            var signature = Convert.FromBase64String(signatureBase64);
            // P1363 needs exactly 64 bytes here (r and s, 32 each); a DER signature fails instead
            // of being converted.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }
}
