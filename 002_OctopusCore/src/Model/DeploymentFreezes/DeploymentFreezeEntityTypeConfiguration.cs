/*
 * Entity Framework mapping for DeploymentFreeze, using an injected JSON converter and comparer for
 * its JsonColumn.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.DeploymentFreezes;

public class DeploymentFreezeEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentFreeze>
{
    readonly JsonValueConverter<DeploymentFreeze.JsonColumn> converter;
    readonly JsonValueComparer<DeploymentFreeze.JsonColumn> comparer;

    public DeploymentFreezeEntityTypeConfiguration(JsonValueConverter<DeploymentFreeze.JsonColumn> converter,
        JsonValueComparer<DeploymentFreeze.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<DeploymentFreeze> builder)
    {
        // The private Json property is named by string; the comparer lets change tracking notice
        // edits inside the stored object.
        builder.Property("Json").HasConversion(converter, comparer);
        // DataVersion becomes a row version, which EF Core uses as an optimistic concurrency
        // token.
        builder.Property<byte[]>(x => x.DataVersion).IsRowVersion();
    }
}
