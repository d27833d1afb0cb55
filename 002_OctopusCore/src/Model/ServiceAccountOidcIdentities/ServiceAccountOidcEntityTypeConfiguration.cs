/*
 * Configures the EF Core mapping for ServiceAccountOidcIdentity, marking DataVersion as a row
 * version so that concurrent saves of one identity are detected.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.ServiceAccountOidcIdentities
{
    public class ServiceAccountOidcEntityTypeConfiguration : IEntityTypeConfiguration<ServiceAccountOidcIdentity>
    {
        public void Configure(EntityTypeBuilder<ServiceAccountOidcIdentity> builder)
        {
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
