using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects.DeploymentCompletions;

/*
 * No mapping at present - this is a brand new table that is only accessed with EF, so we can avoid the mapping process
 */
public class DeploymentCompletionEntityTypeConfiguration() : IEntityTypeConfiguration<DeploymentCompletion>
{
    public void Configure(EntityTypeBuilder<DeploymentCompletion> builder)
    {
        builder.HasKey(c => c.Id);
        // The database produces this value on both add and update, so EF reads it back after
        // saving.
        builder.Property(c => c.SequenceNumber).ValueGeneratedOnAddOrUpdate();
        builder.Property(c => c.DeploymentId);
        builder.Property(c => c.State);
        builder.Property(c => c.CompletedTime);
        builder.Property(c => c.SpaceId);
    }
}
