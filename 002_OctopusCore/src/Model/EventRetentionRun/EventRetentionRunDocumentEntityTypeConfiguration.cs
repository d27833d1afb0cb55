/*
 * Maps retention runs with Id as the key. DataVersion is a row version, so concurrent saves of the
 * same run are detected.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.EventRetentionRun;

public class EventRetentionRunDocumentEntityTypeConfiguration : IEntityTypeConfiguration<EventRetentionRun>
{
    public void Configure(EntityTypeBuilder<EventRetentionRun> builder)
    {
        builder.HasKey(e => e.Id);

        builder.Property(e => e.DataVersion)
            .IsRowVersion();
    }
}
