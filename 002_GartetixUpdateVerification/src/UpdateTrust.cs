namespace Gartetix.UpdateVerification;

/// <summary>
/// The key and the publisher the updater trusts, and only them.
/// </summary>
/// <remarks>
/// Two identities: this P-256 key, which verifies the channel file, and the publisher of the
/// installer itself, Authenticode over the file's own bytes.
/// The key is public.
/// </remarks>
public static class UpdateTrust
{
    /// <summary>
    /// Base64 SubjectPublicKeyInfo for P-256; replacing it means manifests signed with the old key
    /// no longer verify.
    /// </summary>
    public const string ManifestPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuq+uadyXasoTdnd2uFIAm8Y7GQ+1fLYRUta4m1jeOSURw47UIHRDX0qCJO7aaXM71Ht/bT8FbQMln0HvEbjDxA==";

    public static PublisherPin Publisher => PublisherPin.Gartetix;
}
