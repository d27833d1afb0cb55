/*
 * Maps the Tenant entity for Entity Framework Core. Icon is an owned value. ProjectEnvironments
 * and TenantTags are owned collections keyed by tenant plus project or tag. Custom field values
 * are owned rows keyed by their own Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.Icons;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Tenants;

public class TenantEntityTypeConfiguration : IEntityTypeConfiguration<Tenant>
{
    public void Configure(EntityTypeBuilder<Tenant> builder)
    {
        // DataVersion is a database row version but takes no part in optimistic concurrency
        // checks, so a stale value does not make a save fail.
        builder.Property(x => x.DataVersion)
            .IsRowVersion()
            .IsConcurrencyToken(false);

        builder.OwnsOne(x => x.Icon);

        builder.OwnsMany(x => x.ProjectEnvironments, b =>
        {
            // The composite key allows only one row per project for each tenant.
            b.HasKey("TenantId", "ProjectId");
            b.WithOwner().HasForeignKey("TenantId");
            // Environment ids are stored as a primitive collection, and each element is converted
            // to and from string by TinyTypeValueConverter.
            b.PrimitiveCollection(p => p.DeploymentEnvironmentIds).ElementType()
                .HasConversion<TinyTypeValueConverter<DeploymentEnvironmentId, string>>();
        });

        builder.OwnsMany(x => x.TenantTags, b =>
        {
            // The composite key allows each tag only once per tenant.
            b.HasKey("TenantId", "TagId");
            b.WithOwner().HasForeignKey("TenantId");
        });

        // Custom field values are owned rows keyed by their Id, like CustomField.Values.
        builder.OwnsMany(x => x.CustomFields, b =>
        {
            b.WithOwner().HasForeignKey("TenantId");
            b.HasKey(nameof(TenantCustomFieldValue.Id));
        });
    }
}
