/*
 * One usage of a certificate: the certificate id plus the referrer's type and id. Record value
 * equality lets equal usages match in a set.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Octopus.Core.Model.Certificates;

[Table("CertificateUsagesReadModelRecord")]
public record CertificateUsageRecord (
    string CertificateId,
    CertificateUsageReferrerType ReferrerType,
    string ReferrerId);
