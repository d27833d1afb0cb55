/*
 * Maps ServerTask for EF Core: length limits on three string columns, a converted JSON column and
 * a store-generated row version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.ServerTasks;

public class ServerTaskEntityTypeConfiguration(
    JsonValueConverter<ServerTask.JsonColumn> converter,
    JsonValueComparer<ServerTask.JsonColumn> comparer) : IEntityTypeConfiguration<ServerTask>
{
    public void Configure(EntityTypeBuilder<ServerTask> builder)
    {
        builder.Property(s => s.Name).HasMaxLength(50);
        builder.Property(s => s.ConcurrencyTag).HasMaxLength(100);
        builder.Property(s => s.ServerNodeId).HasMaxLength(250);
        builder.Property<ServerTask.JsonColumn>("Json").HasConversion(converter, comparer);

        // IsRowVersion also makes the property a concurrency token; the second call turns that
        // off, so stale DataVersion values do not fail updates.
        builder.Property(t => t.DataVersion).IsRowVersion().IsConcurrencyToken(false);
    }
}
