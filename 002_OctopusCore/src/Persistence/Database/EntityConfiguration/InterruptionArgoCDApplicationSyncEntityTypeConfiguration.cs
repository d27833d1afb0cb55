/*
 * Entity Framework Core mapping for InterruptionArgoCDApplicationSync. The entity is keyed by Id
 * and stores ApplicationSources as an owned JSON collection. DataVersion serves as a row version
 * for concurrency checks, and InterruptionId links one-to-one to Interruption without navigation
 * properties.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Persistence.Database.EntityConfiguration
{
    public class InterruptionArgoCDApplicationSyncEntityTypeConfiguration : IEntityTypeConfiguration<InterruptionArgoCDApplicationSync>
    {
        public void Configure(EntityTypeBuilder<InterruptionArgoCDApplicationSync> builder)
        {
            builder.HasKey(e => e.Id);
            
            builder.OwnsMany<ApplicationSourceCommitSha>(x => x.ApplicationSources, b => b.ToJson());

            builder.Property(e => e.DataVersion).IsRowVersion();

            builder.HasOne<Interruption>()
                   .WithOne()
                   .HasForeignKey<InterruptionArgoCDApplicationSync>(e => e.InterruptionId);
        }
    }
}
