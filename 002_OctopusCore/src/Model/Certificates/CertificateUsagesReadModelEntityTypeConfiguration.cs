/*
 * Maps the certificate usages read model for EF Core. It caps the Id length and stores Usages as
 * an owned collection keyed by certificate id, referrer type and referrer id. DataVersion is a
 * row-version concurrency token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Certificates;

public class CertificateUsagesReadModelEntityTypeConfiguration : IEntityTypeConfiguration<CertificateUsagesReadModel>
{
    public void Configure(EntityTypeBuilder<CertificateUsagesReadModel> builder)
    {
        builder.Property(x => x.Id).HasMaxLength(210);
        builder.OwnsMany(x => x.Usages, usageBuilder =>
        {
            usageBuilder.HasKey("CertificateId", "ReferrerType", "ReferrerId");
            usageBuilder.WithOwner().HasForeignKey("CertificateId");
        });
        builder.Property(x => x.DataVersion).IsRowVersion();
    }
}
