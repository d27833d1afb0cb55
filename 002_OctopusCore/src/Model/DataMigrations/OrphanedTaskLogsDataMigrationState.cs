/*
 * Persisted state for a migration that keeps no progress data. Its JsonData record has no members,
 * but it is still mapped to a "Json" column through a converter, like the other state types. It
 * fixes its discriminator string and ordinal, and GetPercentComplete reports 0 at every call.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.DataMigrations;

public class OrphanedTaskLogsDataMigrationState : DataMigrationState, IAmExcludedFromAuditFilterDocumentTypes
{
    public const string JsonColumnName = "Json";

    public override string Type
    {
        get => "OrphanedTaskLogs";
        protected set { }
    }

    public override int Ordinal => 2;

    /// <summary>
    /// No counts are kept, so there is nothing to compute progress from; the result is always 0.
    /// </summary>
    public override decimal GetPercentComplete()
    {
        return 0;
    }

    protected JsonData Json { get; set; } = new();

    /// <summary>
    /// This record is empty, but it still gives the converter and the "Json" column a type to map.
    /// </summary>
    public record JsonData
    {
        public JsonData() { }
    }
}

public class OrphanedTaskLogsDataMigrationStateEntityTypeConfiguration : IEntityTypeConfiguration<OrphanedTaskLogsDataMigrationState>
{
    readonly JsonValueConverter<OrphanedTaskLogsDataMigrationState.JsonData> jsonValueConverter;

    public OrphanedTaskLogsDataMigrationStateEntityTypeConfiguration(
        JsonValueConverter<OrphanedTaskLogsDataMigrationState.JsonData> jsonValueConverter)
    {
        this.jsonValueConverter = jsonValueConverter;
    }

    public void Configure(EntityTypeBuilder<OrphanedTaskLogsDataMigrationState> builder)
    {
        builder.Property(OrphanedTaskLogsDataMigrationState.JsonColumnName)
            .HasColumnName(OrphanedTaskLogsDataMigrationState.JsonColumnName)
            .HasConversion(this.jsonValueConverter);
    }
}
