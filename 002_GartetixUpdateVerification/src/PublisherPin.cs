using System.Security.Cryptography.X509Certificates;

namespace Gartetix.UpdateVerification;

/// <summary>
/// The certificate the updater accepts, reduced to the subject's common name, organization and country
/// and the organization of the issuer. The thumbprint stays out of it, since it changes with every renewal.
/// </summary>
/// <remarks>
/// Each attribute must appear in exactly one single-valued RDN; a name that repeats it or hides it in a
/// multi-valued RDN does not match.
/// </remarks>
/// <param name="CommonName">The subject's common name (OID 2.5.4.3).</param>
/// <param name="Organization">The subject's organization (OID 2.5.4.10).</param>
/// <param name="Country">The subject's country (OID 2.5.4.6).</param>
/// <param name="IssuerOrganization">The issuer's organization (OID 2.5.4.10).</param>
public sealed record PublisherPin(
    string CommonName, string Organization, string Country, string IssuerOrganization)
{
    /// <summary>The publisher of the Gartetix product line.</summary>
    public static readonly PublisherPin Gartetix = new(
        CommonName: "Syvozo Ltd.",
        Organization: "Syvozo Ltd.",
        Country: "GB",
        IssuerOrganization: "Asseco Data Systems S.A.");

    /// <summary>
    /// True when the verified certificate is Gartetix's.
    /// </summary>
    public bool Matches(X509Certificate2 signer)
    {
        // Subject and issuer are read as X.500 names, so a name that only looks right when printed
        // as a string cannot match.
        var s = signer.SubjectName;
        var i = signer.IssuerName;
        // Ordinal string equality: case, spacing and punctuation must match the pin exactly.
        return Rdn(s, "2.5.4.3") == CommonName
            && Rdn(s, "2.5.4.10") == Organization
            && Rdn(s, "2.5.4.6") == Country
            && Rdn(i, "2.5.4.10") == IssuerOrganization;
    }

    private static string? Rdn(X500DistinguishedName name, string oid)
    {
        string? v = null;
        // Multi-valued RDNs are skipped, so an attribute found only inside one stays null and
        // never matches a non-null pin field.
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames(true))
            if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
            {
                // A second single-valued RDN with the same OID makes the attribute ambiguous, so
                // the whole lookup fails.
                if (v is not null) return null;
                v = rdn.GetSingleElementValue();
            }
        return v;
    }
}
