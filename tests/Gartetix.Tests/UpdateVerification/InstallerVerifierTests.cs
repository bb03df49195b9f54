/*
 * Exercises the update check with a throwaway P-256 key. Each test signs a manifest of version,
 * SHA-256 hash and byte length, copies a real file into a fresh folder under its own temporary
 * root, and asks InstallerVerifier.Verify to accept or refuse it. Authenticode is switched off, so
 * these tests cover the manifest signature, hash, length, version order and folder check. The
 * publisher pin is tested on its own against self-made certificates. Each instance gets its own
 * root and key, removed in Dispose.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Gartetix.UpdateVerification;

namespace Gartetix.Tests.UpdateVerification;

/// The updater's job: a downloaded installer runs only when the signed channel file vouches for it.
public sealed class InstallerVerifierTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so a GUID folder per instance keeps tests from seeing
    /// each other's files.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "gartetix-tests", Guid.NewGuid().ToString("N"));
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public InstallerVerifierTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        _key.Dispose();
        // Deleting can fail while a file is still held open; a leftover temp folder does not fail
        // the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Signs the exact bytes of UpdateManifest.Message in the fixed 64-byte r-then-s layout, the
    /// format the verifier receives in the manifest.
    /// </summary>
    string Sign(string version, string sha, long length) => Convert.ToBase64String(_key.SignData(
        Encoding.UTF8.GetBytes(UpdateManifest.Message(version, sha, length)),
        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// A managed assembly stands in for the installer: its product version is readable on Linux too.
    (string Path, UpdateManifest Manifest) Download()
    {
        var source = typeof(UpdateManifest).Assembly.Location;
        // LeadingVersion keeps the numeric part of the product version, so 1.2.3+abc becomes
        // 1.2.3, as tested below.
        var version = UpdateManifest.LeadingVersion(
            System.Diagnostics.FileVersionInfo.GetVersionInfo(source).ProductVersion)!;
        // CreateFresh makes the folder inside _root, so the copy lies within the update root that
        // Verify checks.
        var path = Path.Combine(UpdateDirectory.CreateFresh(_root), "setup.exe");
        File.Copy(source, path);
        var bytes = File.ReadAllBytes(path);
        // The lower-case hex SHA-256 and the byte count of the copied bytes are the manifest
        // values that get signed.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return (path, new UpdateManifest(version, sha, bytes.Length, Sign(version, sha, bytes.Length)));
    }

    VerificationResult Verify(string path, UpdateManifest manifest, string current = "0.1")
    {
        // Verify hands back the opened file through verified. These tests read only the result, so
        // it is disposed at once.
        var result = InstallerVerifier.Verify(path, manifest, current, out var verified,
            updateRoot: _root, manifestPublicKey: PublicKey, requireAuthenticode: false);
        verified?.Dispose();
        return result;
    }

    [Fact]
    public void A_signed_newer_installer_in_the_update_folder_is_accepted()
    {
        var (path, manifest) = Download();
        var result = InstallerVerifier.Verify(path, manifest, "0.1", out var verified,
            updateRoot: _root, manifestPublicKey: PublicKey, requireAuthenticode: false);
        using (verified)
        {
            Assert.True(result.Ok, result.Reason);
            Assert.Equal(path, verified!.Path);
            // The returned stream is at the start of the file.
            Assert.Equal(0, verified.Stream.Position);
        }
    }

    [Fact]
    public void The_manifest_signature_covers_version_hash_and_length()
    {
        // 64 hex characters, the length of a SHA-256 digest.
        var sha = new string('a', 64);
        var signature = Sign("2026.1.2", sha, 100);
        Assert.True(InstallerVerifier.VerifyManifestSignature("2026.1.2", sha, 100, signature, PublicKey));
        // Changing any one of version, hash or length by one step breaks the signature.
        Assert.False(InstallerVerifier.VerifyManifestSignature("2026.1.3", sha, 100, signature, PublicKey));
        Assert.False(InstallerVerifier.VerifyManifestSignature("2026.1.2", new string('b', 64), 100, signature, PublicKey));
        Assert.False(InstallerVerifier.VerifyManifestSignature("2026.1.2", sha, 101, signature, PublicKey));
        var tampered = Convert.FromBase64String(signature);
        // Flipping one bit inside the signature is caught too, and a null signature is refused
        // rather than thrown on.
        tampered[5] ^= 1;
        Assert.False(InstallerVerifier.VerifyManifestSignature("2026.1.2", sha, 100, Convert.ToBase64String(tampered), PublicKey));
        Assert.False(InstallerVerifier.VerifyManifestSignature("2026.1.2", sha, 100, null, PublicKey));
    }

    [Fact]
    public void An_installer_that_differs_from_the_manifest_is_refused()
    {
        var (path, manifest) = Download();
        // Each case changes one field of a valid manifest, so the failure names the check it hit.
        // The bad signature is a real signature, but over length 1.
        Assert.Equal(VerificationFailure.LengthMismatch,
            Verify(path, manifest with { Length = manifest.Length + 1 }).Failure);
        Assert.Equal(VerificationFailure.HashMismatch,
            Verify(path, manifest with { Sha256 = new string('0', 64) }).Failure);
        Assert.Equal(VerificationFailure.BadManifestSignature,
            Verify(path, manifest with { Signature = Sign(manifest.Version!, manifest.Sha256!, 1) }).Failure);
        Assert.Equal(VerificationFailure.MissingManifestFields,
            Verify(path, manifest with { Sha256 = null }).Failure);
    }

    [Fact]
    public void A_version_not_newer_than_the_running_one_is_refused()
    {
        var (path, manifest) = Download();
        // An equal version is refused as well as an older one; 99.0 plays a running build ahead of
        // the download.
        Assert.Equal(VerificationFailure.NotNewer, Verify(path, manifest, current: manifest.Version!).Failure);
        Assert.Equal(VerificationFailure.NotNewer, Verify(path, manifest, current: "99.0").Failure);
        // 1.0-beta is not plain dotted numbers, so it is refused as a bad version instead of
        // compared.
        Assert.Equal(VerificationFailure.BadVersion, Verify(path, manifest with { Version = "1.0-beta" }).Failure);
    }

    [Fact]
    public void A_file_outside_the_update_folder_is_refused()
    {
        var (path, manifest) = Download();
        // This copy sits in the shared temp folder next to the per-test roots, not inside _root.
        var outside = Path.Combine(Path.GetTempPath(), "gartetix-tests", Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(path, outside);
        try
        {
            Assert.Equal(VerificationFailure.OutsideUpdateDirectory, Verify(outside, manifest).Failure);
            // A sibling folder whose name only starts like the root is outside too.
            var sibling = _root + "2";
            Directory.CreateDirectory(sibling);
            File.Copy(path, Path.Combine(sibling, "setup.exe"));
            // Contains refuses the sibling, so the check compares whole folder names, not a text
            // prefix.
            Assert.False(UpdateDirectory.Contains(_root, Path.Combine(sibling, "setup.exe")));
            Directory.Delete(sibling, true);
        }
        finally { File.Delete(outside); }
    }

    [Fact]
    public void Versions_compare_as_numbers_and_tags_are_normalized()
    {
        // The parts compare as numbers, 10 > 9, whereas text order would put 2026.10.0 lower.
        Assert.True(UpdateManifest.CompareVersions("2026.10.0", "2026.9.9") > 0);
        // A missing part counts as zero.
        Assert.Equal(0, UpdateManifest.CompareVersions("1.2", "1.2.0"));
        Assert.Equal("2026.1.1", UpdateManifest.NormalizeVersion("v2026.1.1"));
        // Only one leading v is stripped.
        Assert.Null(UpdateManifest.NormalizeVersion("vv1.0"));
        Assert.Equal("1.2.3", UpdateManifest.LeadingVersion("1.2.3+abc"));
        // A five-part version gives null.
        Assert.Null(UpdateManifest.LeadingVersion("1.2.3.4.5"));
    }

    [Fact]
    public void The_publisher_pin_matches_only_its_own_names()
    {
        // Make builds a certificate with the given subject, signed by a fresh RSA key under the
        // given issuer name, valid from a day ago to a day ahead.
        static X509Certificate2 Make(string subject, string issuer)
        {
            using var key = RSA.Create(2048);
            return new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .Create(new X500DistinguishedName(issuer), X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1),
                    DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), new byte[] { 1, 2, 3 });
        }

        const string issuer = "CN=Certum, O=Asseco Data Systems S.A., C=PL";
        // The pin needs the exact subject and issuer: a missing full stop in the common name, or
        // another issuer, fails the match.
        Assert.True(PublisherPin.Gartetix.Matches(Make("CN=Syvozo Ltd., O=Syvozo Ltd., C=GB", issuer)));
        Assert.False(PublisherPin.Gartetix.Matches(Make("CN=Syvozo Ltd, O=Syvozo Ltd., C=GB", issuer)));
        Assert.False(PublisherPin.Gartetix.Matches(Make("CN=Syvozo Ltd., O=Syvozo Ltd., C=GB", "CN=Other, O=Other CA, C=US")));
        // The organization repeated in a second RDN makes the name ambiguous.
        Assert.False(PublisherPin.Gartetix.Matches(Make("CN=Syvozo Ltd., O=Syvozo Ltd., O=Syvozo Ltd., C=GB", issuer)));
    }
}
