/*
 * Tracks the progress of a batched cleanup of files: the total to process, how many are done, a
 * per-file attempt limit, a batch size and the last file that failed. All of these live in one
 * immutable JsonData record, and the [NotMapped] properties read from it or swap in a changed copy
 * of it. Only the protected Json property is persisted, as a single "Json" column, through the
 * converter that the configuration class at the end applies. GetPercentComplete turns the
 * processed and total counts into a percentage.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.DataMigrations;

public class CleanUpNodeNamedScheduledTaskLogsMigrationState : DataMigrationState, IAmExcludedFromAuditFilterDocumentTypes
{
    public const string JsonColumnName = "Json";

    public override string Type
    {
        // The setter discards any value, so the type string is fixed per class; it must equal the
        // discriminator value registered for this class in
        // DataMigrationStateEntityTypeConfiguration.
        get => "CleanUpNodeNamedScheduledTaskLogs";
        protected set { }
    }

    public override int Ordinal => 1;

    [NotMapped]
    public int TotalFilesToProcess
    {
        get => Json.TotalFilesToProcess;
        // Init-only record fields cannot be assigned directly, so each setter builds a copy with
        // one field changed and replaces Json; the other fields carry over unchanged.
        set => Json = Json with { TotalFilesToProcess = value };
    }

    [NotMapped]
    public int FilesProcessed
    {
        get => Json.FilesProcessed;
        set => Json = Json with { FilesProcessed = value };
    }

    [NotMapped]
    public int FileAttemptLimit
    {
        get => Json.FileAttemptLimit;
        set => Json = Json with { FileAttemptLimit = value };
    }

    [NotMapped]
    public int BatchSize
    {
        get => Json.BatchSize;
        set => Json = Json with { BatchSize = value };
    }

    [NotMapped]
    public string? LatestFailedFileName
    {
        get => Json.LatestFailedFileName;
        set => Json = Json with { LatestFailedFileName = value };
    }
    
    public override decimal GetPercentComplete()
    {
        // Nothing processed yet, or a negative count, reports 0. Otherwise 250 processed of 1000
        // gives 250 / 1000 * 100 = 25.
        if (this.FilesProcessed <= 0)
        {
            return 0;
        }

        return (Convert.ToDecimal(this.FilesProcessed) / Convert.ToDecimal(this.TotalFilesToProcess)) * 100;
    }

    /// <summary>
    /// This is the only persisted member of the class; it is protected, so the configuration refers
    /// to it by the name "Json" rather than by a lambda.
    /// </summary>
    protected JsonData Json { get; set; } = new();

    public record JsonData
    {
        public JsonData() { }
        
        public int TotalFilesToProcess { get; init; }
        public int FilesProcessed { get; init; }
        /// <summary>
        /// The defaults of 3 attempts and 5000 per batch apply to a record built with new(), as the
        /// Json initializer does.
        /// </summary>
        public int FileAttemptLimit { get; init; } = 3;
        public int BatchSize { get; init; } = 5000;
        public string? LatestFailedFileName { get; init; }
    }
}

public class CleanUpNodeNamedScheduledTaskLogsMigrationStateEntityTypeConfiguration : IEntityTypeConfiguration<CleanUpNodeNamedScheduledTaskLogsMigrationState>
{
    readonly JsonValueConverter<CleanUpNodeNamedScheduledTaskLogsMigrationState.JsonData> jsonValueConverter;

    public CleanUpNodeNamedScheduledTaskLogsMigrationStateEntityTypeConfiguration(
        JsonValueConverter<CleanUpNodeNamedScheduledTaskLogsMigrationState.JsonData> jsonValueConverter)
    {
        this.jsonValueConverter = jsonValueConverter;
    }

    public void Configure(EntityTypeBuilder<CleanUpNodeNamedScheduledTaskLogsMigrationState> builder)
    {
        // Binds the protected Json property, by name, to a column of the same name, converting
        // JsonData to and from the stored value with the injected converter.
        builder.Property(CleanUpNodeNamedScheduledTaskLogsMigrationState.JsonColumnName)
            .HasColumnName(CleanUpNodeNamedScheduledTaskLogsMigrationState.JsonColumnName)
            .HasConversion(this.jsonValueConverter);
    }
}
