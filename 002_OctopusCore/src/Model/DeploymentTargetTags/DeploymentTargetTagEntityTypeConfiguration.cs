/*
 * Entity Framework mapping for deployment target tags: each tag is keyed by its text and space,
 * and its machines are stored as owned rows that point back to that key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.DeploymentTargetTags;

public class DeploymentTargetTagEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentTargetTag>
{
    public void Configure(EntityTypeBuilder<DeploymentTargetTag> builder)
    {
        builder.Property(t => t.Tag);

        // The same tag text can exist once per space; Id and Name are left out of the mapping.
        builder.HasKey(t => new { t.Tag, t.SpaceId });
        builder.Property(t => t.Tag).HasMaxLength(200).IsRequired();
        builder.Ignore(t => t.Id);
        builder.Ignore(t => t.Name);

        builder.OwnsMany(u => u.DeploymentTargets, identityBuilder =>
        {
            identityBuilder.WithOwner()
                .HasForeignKey(nameof(DeploymentTargetTagMachine.TargetTag), nameof(DeploymentTargetTagMachine.SpaceId));

            identityBuilder.Property<DeploymentTargetTagId>(nameof(DeploymentTargetTagMachine.TargetTag));
            identityBuilder.Property<SpaceId>(nameof(DeploymentTargetTagMachine.SpaceId));
            identityBuilder.Property<MachineId>(nameof(DeploymentTargetTagMachine.MachineId));
            // Owned rows are keyed by tag, space and machine, so a machine is listed at most once
            // under a tag within a space.
            identityBuilder.HasKey(d => new { d.TargetTag, d.SpaceId, d.MachineId });
        });
    }
}
