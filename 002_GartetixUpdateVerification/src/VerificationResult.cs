namespace Gartetix.UpdateVerification;

/// <summary>
/// The failures are grouped by what they concern: the trust data, or the installer file.
/// </summary>
public enum VerificationFailure
{
    /// <summary>
    /// The default value, so a default VerificationResult reports success; only Success and Fail
    /// should create results.
    /// </summary>
    None,

    // The trust data
    Unreachable,
    BadSignature,
    BadManifestSignature,
    BadVersion,
    MissingManifestFields,
    NotNewer,

    // The installer
    OutsideUpdateDirectory,
    InvalidAuthenticode,
    WrongPublisher,
    LengthMismatch,
    HashMismatch,
    VersionMismatch,
}

/// <param name="Failure">What failed; <see cref="VerificationFailure.None"/> when everything passed.</param>
/// <param name="Reason">A readable description of the outcome.</param>
public sealed record VerificationResult(VerificationFailure Failure, string Reason)
{
    public static readonly VerificationResult Success = new(VerificationFailure.None, "Verified");

    public static VerificationResult Fail(VerificationFailure failure, string reason) => new(failure, reason);

    /// <summary>
    /// Success is decided by Failure alone; Reason is only text.
    /// </summary>
    public bool Ok => Failure == VerificationFailure.None;
}
