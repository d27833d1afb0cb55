/*
 * A per-certificate read model, keyed by the certificate id, holding the set of places that use
 * the certificate. It is skipped by automatic auditing. AddUsage and RemoveUsage build a record
 * from this model's Id and rely on record value equality. Adding the same referrer twice keeps one
 * entry, and removing an absent one does nothing.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Certificates
{
    [Table("CertificateUsagesReadModel")]
    [SkipAutomaticAuditing]
    public class CertificateUsagesReadModel : Aggregate, IId<string>, IAmExcludedFromAuditFilterDocumentTypes
    {
        readonly HashSet<CertificateUsageRecord> usages = new();
        
        public CertificateUsagesReadModel(Certificate certificate, ICollection<CertificateUsageRecord> usages)
            : this(certificate.Id)
        {
            // Swaps the empty initial set for a deduplicated set built from the given records.
            // These records keep whatever certificate id they already carry.
            this.usages = usages.ToHashSet();
        }

        CertificateUsagesReadModel(string id)
        {
            Id = id;
        }
        
        public string Id { get; private set; }
        public IReadOnlySet<CertificateUsageRecord> Usages => usages;
        
        public void AddUsage(CertificateUsageReferrerType referrerType, string referrerId)
        {
            usages.Add(new CertificateUsageRecord(Id, referrerType, referrerId));
        }
        
        public void RemoveUsage(CertificateUsageReferrerType referrerType, string referrerId)
        {
            // Matches by value, so referrer type, referrer id and this Id must all be equal for
            // the record to be removed.
            usages.Remove(new CertificateUsageRecord(Id, referrerType, referrerId));
        }
    }
}
