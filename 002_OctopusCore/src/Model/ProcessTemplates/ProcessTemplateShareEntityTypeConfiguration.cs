/*
 * Maps the share aggregate for Entity Framework Core. Id is the key and DataVersion is a row
 * version for concurrency checks. Spaces is an owned collection keyed by the owner's id plus
 * SpaceId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.ProcessTemplates;

public class ProcessTemplateShareEntityTypeConfiguration : IEntityTypeConfiguration<ProcessTemplateShare>
{
    public void Configure(EntityTypeBuilder<ProcessTemplateShare> builder)
    {
        builder.HasKey(p => p.Id);
        builder.Property(f => f.DataVersion).IsRowVersion();
        builder.OwnsMany(x => x.Spaces, b =>
        {
            b.HasKey("ProcessTemplateShareId", nameof(ProcessTemplateShareSpace.SpaceId));
            b.WithOwner()
             .HasForeignKey("ProcessTemplateShareId");
        });
    }
}
