/*
 * Records how far a batched pass over events has got, by event id. LastEventId is the id reached
 * so far and EndEventId is the target, and the state also holds a batch size and a delay between
 * batches. All of these sit in one immutable JsonData record, stored as the "Json" column. After
 * each batch the caller passes the id it reached to FinishBatch. FinishBatch then either schedules
 * another run after the delay or reports completion, and GetPercentComplete measures the same ids
 * against the target.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Features.DataMigrations;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.DataMigrations;

public class EventDetailsDataMigrationState : DataMigrationState, IAmExcludedFromAuditFilterDocumentTypes
{
    public const string JsonColumnName = "Json";

    public override string Type
    {
        get => "EventDetails";
        protected set { }
    }

    public override int Ordinal => 1;

    [NotMapped]
    public int BatchSize
    {
        get => Json.BatchSize;
        set => Json = Json with { BatchSize = value };
    }

    [NotMapped]
    public int DelayBetweenBatchesInSeconds
    {
        get => Json.DelayBetweenBatchesInSeconds;
        set => Json = Json with { DelayBetweenBatchesInSeconds = value };
    }

    [NotMapped]
    public long LastEventId
    {
        get => Json.LastEventId;
        set => Json = Json with { LastEventId = value };
    }

    [NotMapped]
    public long EndEventId
    {
        get => Json.EndEventId;
        set => Json = Json with { EndEventId = value };
    }

    public override decimal GetPercentComplete()
    {
        // An EndEventId of 0 means no target is set, and it would also divide by zero, so progress
        // is 0.
        if (this.EndEventId != 0)
        {
            // Math.Min caps the result at 100. With an end of 1000, a last id of 400 gives 40, and
            // a last id of 1200 gives 100 rather than 120.
            return ((decimal)Math.Min(LastEventId, EndEventId) / EndEventId) * 100.0M;
        }

        return 0;
    }

    /// <summary>
    /// This stores the id reached before comparing, so the saved state and the decision agree. With
    /// an end of 1000, a last id of 400, a time T and a delay of 30, it returns RunAgainAfter(T +
    /// 30 seconds). A last id of 1000 or more returns MigrationCompleted.
    /// </summary>
    public DataMigrationResult FinishBatch(long lastEventId, DateTimeOffset timeInUtc)
    {
        LastEventId = lastEventId;
        if (EndEventId > LastEventId)
        {
            return DataMigrationResult.RunAgainAfter(timeInUtc.AddSeconds(DelayBetweenBatchesInSeconds));
        }

        return DataMigrationResult.MigrationCompleted();
    }

    protected JsonData Json { get; set; } = new();

    public record JsonData
    {
        public JsonData() { }

        public int BatchSize { get; init; }
        public int DelayBetweenBatchesInSeconds { get; init; }
        public long LastEventId { get; init; }
        public long EndEventId { get; init; }
    }
}

public class EventDetailsDataMigrationStateEntityTypeConfiguration : IEntityTypeConfiguration<EventDetailsDataMigrationState>
{
    readonly JsonValueConverter<EventDetailsDataMigrationState.JsonData> jsonValueConverter;

    public EventDetailsDataMigrationStateEntityTypeConfiguration(
        JsonValueConverter<EventDetailsDataMigrationState.JsonData> jsonValueConverter)
    {
        this.jsonValueConverter = jsonValueConverter;
    }

    public void Configure(EntityTypeBuilder<EventDetailsDataMigrationState> builder)
    {
        builder.Property(EventDetailsDataMigrationState.JsonColumnName)
            .HasColumnName(EventDetailsDataMigrationState.JsonColumnName)
            .HasConversion(this.jsonValueConverter);
    }
}
