/*
 * Maps InterruptionPullRequest for Entity Framework Core. Id is the key, and DataVersion is a row
 * version for optimistic concurrency.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.ServerTasks;

public class InterruptionPullRequestEntityTypeConfiguration : IEntityTypeConfiguration<InterruptionPullRequest>
{
    public void Configure(EntityTypeBuilder<InterruptionPullRequest> builder)
    {
        builder.Property(e => e.DataVersion).IsRowVersion();
        builder.HasKey(e => e.Id);
        // Makes InterruptionId a one-to-one foreign key to Interruption, so each interruption has
        // at most one pull request row.
        builder.HasOne<Interruption>().WithOne().HasForeignKey<InterruptionPullRequest>(e => e.InterruptionId);
    }
}
