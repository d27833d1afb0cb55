/*
 * Base for the persisted state of each data migration. Every subclass fixes Type, and EF Core uses
 * that string as the discriminator, so rows for all migrations share one mapping and load back as
 * their own subclass. Ordinal and GetPercentComplete are supplied by each subclass.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Data.Model;

namespace Octopus.Core.Model.DataMigrations;

public abstract class DataMigrationState : IId<string>, ICanBePersisted
{
    public abstract string Type { get; protected set; }

    public string Id { get; set; } = null!;
    
    public DataMigrationStatus Status { get; set; }

    /// <summary>
    /// Newtonsoft's JsonIgnore leaves Ordinal out of Newtonsoft serialization; it is a fixed
    /// per-class value, not stored state.
    /// </summary>
    [JsonIgnore]
    public abstract int Ordinal { get; }

    public abstract decimal GetPercentComplete();
}

public class DataMigrationStateEntityTypeConfiguration : IEntityTypeConfiguration<DataMigrationState>
{
    public void Configure(EntityTypeBuilder<DataMigrationState> builder)
    {
        // Each string here has to equal the Type getter of the matching subclass. For example,
        // "DedupeBuildInformationMigration" is both the value registered here and what
        // DedupeBuildInformationMigrationState.Type returns.
        builder.HasDiscriminator(x => x.Type)
            .HasValue<Core.Features.DataMigrations.TaskLogAggregationMigrationState>("TaskLogAggregation")
            .HasValue<CleanUpNodeNamedScheduledTaskLogsMigrationState>("CleanUpNodeNamedScheduledTaskLogs")
            .HasValue<DedupeBuildInformationMigrationState>("DedupeBuildInformationMigration")
            .HasValue<EventDetailsDataMigrationState>("EventDetails")
            .HasValue<OrphanedTaskLogsDataMigrationState>("OrphanedTaskLogs");
    }
}
