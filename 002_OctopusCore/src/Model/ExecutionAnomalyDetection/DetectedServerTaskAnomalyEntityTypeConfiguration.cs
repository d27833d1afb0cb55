/*
 * Maps DetectedServerTaskAnomaly for Entity Framework Core, with Id as the key and DataVersion as
 * a row version for optimistic concurrency checks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.ExecutionAnomalyDetection
{
    public class DetectedServerTaskAnomalyEntityTypeConfiguration : IEntityTypeConfiguration<DetectedServerTaskAnomaly>
    {
        public void Configure(EntityTypeBuilder<DetectedServerTaskAnomaly> builder)
        {
            builder.HasKey(x => x.Id);
            builder.Property(x => x.DataVersion).IsRowVersion();

            // Caps each of these four string columns at 50 characters in the mapped schema.
            builder.Property(x => x.ServerTaskId).HasMaxLength(50);
            builder.Property(x => x.ServerTaskName).HasMaxLength(50);
            builder.Property(x => x.ProjectId).HasMaxLength(50);
            builder.Property(x => x.RunbookId).HasMaxLength(50);
        }
    }
}
