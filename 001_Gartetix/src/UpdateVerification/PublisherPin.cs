/*
 * Pins an update signer by comparing its certificate's subject common name, organization and
 * country, and its issuer organization, to fixed strings; Matches succeeds only when all four are
 * equal, with Rdn reading each attribute.
 */
using System.Security.Cryptography.X509Certificates;

namespace Gartetix.UpdateVerification;

public sealed record PublisherPin(
    string CommonName,
    string Organization,
    string Country,
    string IssuerOrganization)
{
    public static readonly PublisherPin Gartetix = new(
        CommonName: "Syvozo Ltd.",
        Organization: "Syvozo Ltd.",
        Country: "GB",
        IssuerOrganization: "Asseco Data Systems S.A.");

    public bool Matches(X509Certificate2 signer)
    {
        var subject = signer.SubjectName;
        var issuer = signer.IssuerName;

        // The OIDs are the X.500 commonName, organizationName and countryName attributes; string
        // == compares ordinally and case-sensitively.
        return Rdn(subject, "2.5.4.3") == CommonName &&
               Rdn(subject, "2.5.4.10") == Organization &&
               Rdn(subject, "2.5.4.6") == Country &&
               Rdn(issuer, "2.5.4.10") == IssuerOrganization;
    }

    private static string? Rdn(X500DistinguishedName name, string oid)
    {
        string? value = null;
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (rdn.HasMultipleElements || rdn.GetSingleElementType().Value != oid)
            {
                continue;
            }

            // A repeated attribute, such as two CN entries, yields null and so never matches, as
            // does an absent one; multi-valued RDNs are skipped.
            if (value is not null)
            {
                return null;
            }

            value = rdn.GetSingleElementValue();
        }

        return value;
    }
}
